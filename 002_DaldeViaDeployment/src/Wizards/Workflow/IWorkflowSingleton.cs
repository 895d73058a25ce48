namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// An item containing the workflow datas
    /// </summary>
    /// <remarks>
    /// This interface specifies any item able to be executed individually. 
    /// This will in fact provide a "wrapper" interface for 
    /// metods available on huge wizard components as GUI Pages to simplify their memory management usage.
    /// </remarks>
    public interface IWorkflowSingleton
    {
        /// <summary>
        /// Get the count of workflow steps that the workflow contains
        /// </summary>
        int StepCount { get; }
        /// <summary>
        /// Gets the globaly unique identifiant of this item.
        /// </summary>
        string Id { get;}

        /// <summary>
        /// Gets the workflow datas as title containing unload tags
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Executes the current workflow, containing all the workflow steps
        /// </summary>
        /// <returns>The result of the step execution</returns>
        WizardPageResult Execute(WizardPageResult lastWay);
    }
}
