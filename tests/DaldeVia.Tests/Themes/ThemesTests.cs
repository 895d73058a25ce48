/*
 * Tests the themed form and progress bar. A nested SForm subclass exposes the close button and
 * caption label, so tests can click the one and read the other.
 */
using System;
using System.Windows.Forms;
using DaldeVia.Windows.Themes.Forms;
using DaldeVia.Windows.Themes.Gui;
using Xunit;

namespace DaldeVia.Tests.Themes
{
    public class ThemesTests
    {
        private class TestForm : SForm
        {
            public Button Close_Button => CloseBtn;
            public Label Caption => CaptionLabel;
        }

        [Fact]
        public void CloseButtonClosesTheForm()
        {
            using (TestForm form = new TestForm())
            {
                bool closed = false;
                // The handler only sets a flag, so the assertion sees whether FormClosed fired
                // during PerformClick.
                form.FormClosed += delegate { closed = true; };
                form.Show();
                form.Close_Button.PerformClick();
                Assert.True(closed);
            }
        }

        [Fact]
        public void CaptionFollowsText()
        {
            using (TestForm form = new TestForm())
            {
                form.Text = "Setup";
                Assert.Equal("Setup", form.Caption.Text);
            }
        }

        [Fact]
        public void ProgressBarRaisesChanges()
        {
            using (ThemedProgressBar bar = new ThemedProgressBar())
            {
                int values = 0, maximums = 0;
                bar.OnValueChanged += delegate { values++; };
                bar.OnMaximumChanged += delegate { maximums++; };
                // Value and Maximum each get one new value, so each counter should reach exactly
                // 1.
                bar.Value = 40;
                bar.Maximum = 50;
                // Setting the same maximum again must not raise a second event, so the count stays
                // at 1.
                bar.Maximum = 50;
                Assert.Equal(1, values);
                Assert.Equal(1, maximums);
            }
        }
    }
}
