/*
 * Reports rollback progress against max for an entry, with a ref cancel flag.
 */
namespace DaldeVia.Deployment.Installers.Interfaces
{
    using DaldeVia.Data;

    public delegate void RollBackExecuteEvent(int progress, int max, IDataEntry key, bool success, ref bool cancel);
}
