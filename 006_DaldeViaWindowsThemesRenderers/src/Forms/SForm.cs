using System;
using System.Drawing;
using System.Windows.Forms;
using DaldeVia.Windows.Themes.Renderers;

namespace DaldeVia.Windows.Themes.Forms
{
    /// <summary>
    /// A borderless form that draws its own chrome: a dark frame, a title bar with the icon, the
    /// caption and the minimize, maximize and close buttons, and below it ClientPanel, which holds
    /// the controls of the derived form. The title bar drags the window.
    /// </summary>
    public class SForm : Form
    {
        private static readonly VisualBackgroundRenderer titleRenderer = new VisualBackgroundRenderer() { TopColor = Color.FromArgb(110, 110, 110), BottomColor = Color.FromArgb(35, 35, 35) };

        protected Panel MainPanel;
        protected Panel LayoutMainPanel;
        protected Panel TitleBar;
        protected PictureBox FormIconBox;
        protected Label CaptionLabel;
        protected Panel ControlBoxDelimiter;
        protected Panel ControlBoxPanel;
        protected Button MinimizeBtn;
        protected Button MaximizeBtn;
        protected Button CloseBtn;
        protected Panel ClientPanel;

        private bool canResize = true;
        private bool dragging = false;
        private Point dragOffset;

        public SForm()
        {
            MainPanel = new Panel();
            LayoutMainPanel = new Panel();
            TitleBar = new Panel();
            FormIconBox = new PictureBox();
            CaptionLabel = new Label();
            ControlBoxDelimiter = new Panel();
            ControlBoxPanel = new Panel();
            MinimizeBtn = CreateTitleButton("MinimizeBtn");
            MaximizeBtn = CreateTitleButton("MaximizeBtn");
            CloseBtn = CreateTitleButton("CloseBtn");
            ClientPanel = new Panel();
            SuspendLayout();

            // Docking runs from the last added control to the first, so each Fill control is
            // added before its docked siblings.
            ControlBoxPanel.Dock = DockStyle.Fill;
            ControlBoxPanel.BackColor = Color.Transparent;
            ControlBoxPanel.Controls.Add(MinimizeBtn);
            ControlBoxPanel.Controls.Add(MaximizeBtn);
            ControlBoxPanel.Controls.Add(CloseBtn);
            ControlBoxDelimiter.Dock = DockStyle.Right;
            ControlBoxDelimiter.Width = 3 * MinimizeBtn.Width;
            ControlBoxDelimiter.BackColor = Color.Transparent;
            ControlBoxDelimiter.Controls.Add(ControlBoxPanel);

            FormIconBox.Dock = DockStyle.Left;
            FormIconBox.Width = 22;
            FormIconBox.BackColor = Color.Transparent;
            FormIconBox.SizeMode = PictureBoxSizeMode.CenterImage;
            CaptionLabel.Dock = DockStyle.Fill;
            CaptionLabel.BackColor = Color.Transparent;
            CaptionLabel.ForeColor = Color.White;
            CaptionLabel.Font = new Font(Font, FontStyle.Bold);
            CaptionLabel.TextAlign = ContentAlignment.MiddleLeft;

            TitleBar.Dock = DockStyle.Top;
            TitleBar.Height = 20;
            TitleBar.BackColor = Color.FromArgb(35, 35, 35);
            TitleBar.Controls.Add(CaptionLabel);
            TitleBar.Controls.Add(FormIconBox);
            TitleBar.Controls.Add(ControlBoxDelimiter);
            TitleBar.Paint += new PaintEventHandler(TitleBar_Paint);
            foreach (Control control in new Control[] { TitleBar, CaptionLabel, FormIconBox })
            {
                control.MouseDown += new MouseEventHandler(TitleBar_MouseDown);
                control.MouseMove += new MouseEventHandler(TitleBar_MouseMove);
                control.MouseUp += new MouseEventHandler(TitleBar_MouseUp);
            }

            ClientPanel.Dock = DockStyle.Fill;
            // Plain, so that labels taking this BackColor blend in; derived forms paint over it.
            ClientPanel.BackColor = Color.FromArgb(64, 64, 64);
            LayoutMainPanel.Dock = DockStyle.Fill;
            LayoutMainPanel.Padding = new Padding(0, 1, 0, 0);
            LayoutMainPanel.Controls.Add(ClientPanel);

            MainPanel.Dock = DockStyle.Fill;
            MainPanel.Padding = new Padding(2);
            MainPanel.BackColor = Color.FromArgb(25, 25, 25);
            MainPanel.Controls.Add(LayoutMainPanel);
            MainPanel.Controls.Add(TitleBar);

            FormBorderStyle = FormBorderStyle.None;
            Controls.Add(MainPanel);
            ResumeLayout(false);
        }

        /// <summary>
        /// False hides the maximize button when the form loads, so the window keeps its size.
        /// </summary>
        public virtual bool CanResize
        {
            get { return canResize; }
            set { canResize = value; }
        }

        /// <summary>
        /// Whether the form would use the Vista glass theme. The chrome is always drawn by this
        /// class, so the value changes nothing here.
        /// </summary>
        protected virtual bool SupportThemeOnVista
        {
            get { return true; }
        }

        /// <summary>
        /// Shows the form's Icon, at 16 pixels, in the title bar.
        /// </summary>
        public virtual void SetFormIcon()
        {
            FormIconBox.Image = (Icon == null) ? null : new Icon(Icon, 16, 16).ToBitmap();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            CaptionLabel.Text = Text;
        }

        /// <summary>
        /// The title bar buttons follow MinimizeBox, MaximizeBox, CanResize and ShowIcon as they
        /// stand when the form is first shown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            MinimizeBtn.Visible = MinimizeBox;
            MaximizeBtn.Visible = MaximizeBox && CanResize;
            FormIconBox.Visible = ShowIcon;
            base.OnLoad(e);
        }

        private Button CreateTitleButton(string name)
        {
            Button button = new Button();
            button.Name = name;
            button.Dock = DockStyle.Right;
            button.Width = 26;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.Transparent;
            button.ForeColor = Color.White;
            button.TabStop = false;
            button.Click += new EventHandler(TitleButton_Click);
            button.Paint += new PaintEventHandler(TitleButton_Paint);
            return button;
        }

        /// <summary>
        /// The glyphs are drawn as lines: a text glyph needs a taller button than the title bar
        /// under Mono, and designer code may reset the buttons' Font.
        /// </summary>
        private void TitleButton_Paint(object sender, PaintEventArgs e)
        {
            Button button = (Button)sender;
            int x = button.Width / 2 - 4;
            int y = button.Height / 2 - 4;
            using (Pen pen = new Pen(button.ForeColor, 2))
            {
                if (button == CloseBtn)
                {
                    e.Graphics.DrawLine(pen, x, y, x + 8, y + 8);
                    e.Graphics.DrawLine(pen, x, y + 8, x + 8, y);
                }
                else if (button == MinimizeBtn)
                    e.Graphics.DrawLine(pen, x, y + 8, x + 8, y + 8);
                else
                    e.Graphics.DrawRectangle(pen, x, y, 8, 8);
            }
        }

        private void TitleButton_Click(object sender, EventArgs e)
        {
            if (sender == CloseBtn)
                Close();
            else if (sender == MinimizeBtn)
                WindowState = FormWindowState.Minimized;
            else
                WindowState = (WindowState == FormWindowState.Maximized) ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        private void TitleBar_MouseDown(object sender, MouseEventArgs e)
        {
            // The pressed control captures the mouse, so moves keep coming while the button is
            // held, even outside the title bar.
            if (e.Button == MouseButtons.Left && WindowState == FormWindowState.Normal)
            {
                dragging = true;
                dragOffset = new Point(MousePosition.X - Left, MousePosition.Y - Top);
            }
        }

        private void TitleBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (dragging)
                Location = new Point(MousePosition.X - dragOffset.X, MousePosition.Y - dragOffset.Y);
        }

        private void TitleBar_MouseUp(object sender, MouseEventArgs e)
        {
            dragging = false;
        }

        private void TitleBar_Paint(object sender, PaintEventArgs e)
        {
            titleRenderer.RenderBackground(e.Graphics, 0, 0, TitleBar.Width, TitleBar.Height);
        }
    }
}
