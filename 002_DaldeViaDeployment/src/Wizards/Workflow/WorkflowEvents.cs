using System;

namespace DaldeVia.Deployment.Wizards.Workflow
{
    /// <summary>
    /// Event handler to catch silent errors during the rollback of the installation
    /// </summary>
    /// <param name="ex">The exception thrown</param>
    public delegate void WorkflowSilentError(Exception ex);
}
