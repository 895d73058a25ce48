namespace DaldeVia.Deployment.Wizards
{
    /// <summary>
    /// Handle result of wizard step over a separate thread (result is ready in the thread)
    /// </summary>
    /// <param name="outResult">Result of the wizard step</param>
    public delegate void DoWizardAsyncReportMethod(WizardPageResult outResult);
}
