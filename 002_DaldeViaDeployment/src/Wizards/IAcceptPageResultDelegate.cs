namespace DaldeVia.Deployment.Wizards
{
    /// <summary>
    /// Even arguments for events that must validate changes in the page or control (e.g. back or next buttons)
    /// </summary>
    /// <param name="accept">Set by reference, allows to specify if the user should leave on the page, event if the canceling is allowed</param>
    public delegate void AcceptPageResultEvent(ref bool accept);
}
