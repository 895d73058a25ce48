// Small stand-in replacing the third-party InfoBox library (InformationBox): only the members
// the deployment code calls, handing the work on to Windows Forms' MessageBox.
namespace InfoBox
{
    public enum InformationBoxIcon
    {
        Warning,
        Question,
        Shield
    }
}
