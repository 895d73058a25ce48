/*
 * Operation a sequencer builds schemas for: install, delete, update, repair or custom.
 */
namespace DaldeVia.Deployment.Sequencers
{
    public enum SchemaMode
    {
        Install,
        Delete,
        Update,
        Repair,
        Custom
    }
}
