// Small stand-in replacing the third-party InfoBox library (InformationBox): only the members
// the deployment code calls, handing the work on to Windows Forms' MessageBox.
using System;
using System.Windows.Forms;

namespace InfoBox
{
    public static class InformationBox
    {
        /// <summary>
        /// Shows text in a MessageBox. Among the parameters, a string is the title, a
        /// MessageBoxButtons or InformationBoxButtons the buttons, a MessageBoxIcon or
        /// InformationBoxIcon the icon; anything else is ignored.
        /// </summary>
        public static InformationBoxResult Show(string text, params object[] parameters)
        {
            string title = "";
            MessageBoxButtons buttons = MessageBoxButtons.OK;
            MessageBoxIcon icon = MessageBoxIcon.None;
            foreach (object parameter in parameters)
            {
                if (parameter is string)
                    title = (string)parameter;
                else if (parameter is MessageBoxButtons)
                    buttons = (MessageBoxButtons)parameter;
                else if (parameter is InformationBoxButtons)
                    buttons = ToMessageBoxButtons((InformationBoxButtons)parameter);
                else if (parameter is MessageBoxIcon)
                    icon = (MessageBoxIcon)parameter;
                else if (parameter is InformationBoxIcon)
                    icon = ToMessageBoxIcon((InformationBoxIcon)parameter);
            }
            return ToResult(MessageBox.Show(text, title, buttons, icon));
        }

        private static MessageBoxButtons ToMessageBoxButtons(InformationBoxButtons buttons)
        {
            switch (buttons)
            {
                case InformationBoxButtons.OKCancel:
                    return MessageBoxButtons.OKCancel;
                case InformationBoxButtons.YesNo:
                    return MessageBoxButtons.YesNo;
                case InformationBoxButtons.AbortRetryIgnore:
                    return MessageBoxButtons.AbortRetryIgnore;
                default:
                    return MessageBoxButtons.OK;
            }
        }

        private static MessageBoxIcon ToMessageBoxIcon(InformationBoxIcon icon)
        {
            // MessageBox has no shield icon; the warning sign stands for it.
            return (icon == InformationBoxIcon.Question) ? MessageBoxIcon.Question : MessageBoxIcon.Warning;
        }

        private static InformationBoxResult ToResult(DialogResult result)
        {
            switch (result)
            {
                case DialogResult.OK:
                    return InformationBoxResult.OK;
                case DialogResult.Cancel:
                    return InformationBoxResult.Cancel;
                case DialogResult.Yes:
                    return InformationBoxResult.Yes;
                case DialogResult.No:
                    return InformationBoxResult.No;
                case DialogResult.Abort:
                    return InformationBoxResult.Abort;
                case DialogResult.Retry:
                    return InformationBoxResult.Retry;
                case DialogResult.Ignore:
                    return InformationBoxResult.Ignore;
                default:
                    return InformationBoxResult.None;
            }
        }
    }
}
