using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace StdSetupUtils {

    /// <summary>
    /// The splash shown while the setup loads: title, subtitle and an optional bitmap. It runs on
    /// its own UI thread, so StartSetup hides it through Invoke.
    /// </summary>
    public class SplashForm : Form {

        public SplashForm(StdSetupConfiguration config) {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Size = new Size(420, 140);
            if (config.SplashBitmap != "" && File.Exists(config.SplashBitmap)) {
                Controls.Add(new PictureBox { Image = Image.FromFile(config.SplashBitmap), Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom });
            }
            Controls.Add(new Label { Text = config.SplashSubTitle, Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(new Label { Text = config.SplashTitle, Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Font.FontFamily, 12, FontStyle.Bold) });
        }

        /// <summary>
        /// Starts the splash on a new UI thread and returns once it is shown.
        /// </summary>
        public static SplashForm ShowOnOwnThread(StdSetupConfiguration config) {
            SplashForm splash = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(() => {
                splash = new SplashForm(config);
                splash.Shown += delegate { shown.Set(); };
                Application.Run(splash);
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            shown.WaitOne();
            return splash;
        }

        public void CloseFromAnyThread() {
            if (IsDisposed) return;
            if (InvokeRequired) Invoke(new MethodInvoker(Close));
            else Close();
        }
    }
}
