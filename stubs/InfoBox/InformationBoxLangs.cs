// Small stand-in replacing the third-party InfoBox library (InformationBox): only the members
// the deployment code calls, handing the work on to Windows Forms' MessageBox.
namespace InfoBox
{
    /// <summary>
    /// The button texts the callers set for their language. They are only kept: MessageBox
    /// labels its buttons itself.
    /// </summary>
    public static class InformationBoxLangs
    {
        public static string String_Abort = "Abort";
        public static string String_Cancel = "Cancel";
        public static string String_Help = "Help";
        public static string String_Ignore = "Ignore";
        public static string String_No = "No";
        public static string String_OK = "OK";
        public static string String_Retry = "Retry";
        public static string String_Yes = "Yes";
    }
}
