namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// The delegate to handle the execution events of the workflow
    /// </summary>
    public delegate void WorkflowGlobalStepExecution(WorkflowSequencer rootCaller, WorkflowSequencer caller, IWorkflowSingleton item, WizardPageResult result, int currentIndex, ref bool cancel);
    /// <summary>
    /// The delegate to handle the execution of an item of the workflow
    /// </summary>
    public delegate void WorkflowItemExecution(WorkflowSequencer rootCaller, WorkflowSequencer caller, IWorkflowSingleton item, WizardPageResult result, int currentIndex, ref bool cancel);
}
