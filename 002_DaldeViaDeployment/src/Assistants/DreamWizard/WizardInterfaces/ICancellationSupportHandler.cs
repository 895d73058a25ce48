/*
 * Holds a read-write flag telling whether cancellation is supported.
 */
namespace DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces
{
    public interface ICancellationSupportHandler
    {
        bool SupportCancel { get; set; }
    }
}
