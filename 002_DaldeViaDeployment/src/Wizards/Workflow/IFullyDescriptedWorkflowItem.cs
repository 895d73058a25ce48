namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// A workflow item that can be described in the output
    /// </summary>
    public interface IFullyDescriptedWorkflowItem : IWorkflowSingleton
    {
        /// <summary>
        /// Get the description to put in the output file
        /// </summary>
        string Description { get; }

    }
}
