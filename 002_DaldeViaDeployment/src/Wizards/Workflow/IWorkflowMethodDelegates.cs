using System;

namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// Method that can be implemented to filter some certain items from execution
    /// </summary>
    /// <returns>Indicates if the item that the workflow must execute yet, can execute</returns>
    public delegate bool WorkflowBooleanMethod();
    /// <summary>
    /// Delegate method to implements for handling flow execution
    /// </summary>
    /// <param name="lastWay">Last result to aggragate with other steps</param>
    /// <returns>The result that the step executed</returns>
    /// <remarks>This method is to implement to execute asynchronously from the wizard interface with the given delegate</remarks>
    public delegate WizardPageResult WorkflowHandlerMethod(WizardPageResult lastWay);
}
