using System;
using System.Drawing;
using System.Windows.Forms;

namespace DaldeVia.Windows.Themes.Gui
{
    /// <summary>
    /// A one-line label that shortens a path too long for its width by cutting the end of the
    /// folder part: "C:\Program Files\Prod...\file.txt". The file name is kept whole.
    /// </summary>
    public class PathElipsisLabel : Label
    {
        private const TextFormatFlags Flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;

        protected override void OnPaint(PaintEventArgs e)
        {
            Color color = Enabled ? ForeColor : SystemColors.GrayText;
            TextRenderer.DrawText(e.Graphics, ShortenPath(Text), Font, ClientRectangle, color, Flags);
        }

        private string ShortenPath(string text)
        {
            if (TextRenderer.MeasureText(text, Font, Size.Empty, Flags).Width <= ClientSize.Width)
                return text;
            int nameStart = text.LastIndexOfAny(new char[] { '\\', '/' });
            if (nameStart < 0)
                nameStart = text.Length;
            string folder = text.Substring(0, nameStart);
            string name = text.Substring(nameStart);
            while (folder.Length > 0)
            {
                folder = folder.Substring(0, folder.Length - 1);
                string shortened = folder + "..." + name;
                if (TextRenderer.MeasureText(shortened, Font, Size.Empty, Flags).Width <= ClientSize.Width)
                    return shortened;
            }
            return "..." + name;
        }
    }
}
