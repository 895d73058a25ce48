// Small stand-in replacing the third-party InfoBox library (InformationBox): only the members
// the deployment code calls, handing the work on to Windows Forms' MessageBox.
namespace InfoBox
{
    /// <summary>
    /// IgnoreAll is never returned: MessageBox has no such button.
    /// </summary>
    public enum InformationBoxResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No,
        Abort,
        Retry,
        Ignore,
        IgnoreAll
    }
}
