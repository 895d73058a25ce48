/*
 * Lets the user pick the installation language from the globalization service's valid cultures.
 * The choice is written back to that service when the dialog closes with OK. The constructor fills
 * the combo box, then FindUICulture preselects the culture that best matches the current thread
 * culture, so an item is selected whenever the list is not empty.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DaldeVia.Windows.Themes.Forms;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases;
using DaldeVia.Windows.Themes.Gui;
using System.Globalization;

namespace DaldeVia.Deployment.Wizards.Dialogs
{
    public partial class SelectLangageDialog : SForm
    {
        IBaseGUICapableWizardInterfaceProvider provider = null;
        public SelectLangageDialog(IBaseGUICapableWizardInterfaceProvider provider)
        {
            this.provider = provider;
            ArgumentsHelper.CheckNullArg(provider, "provider");

            InitializeComponent();

            this.CanResize = this.MaximizeBox = this.MinimizeBox = CloseBtn.Visible = false;

            SelectLangBox.Items.AddRange(provider.GlobalizationService.ValidCultures);
            FindUICulture(provider);
        }

        /// <summary>
        /// Tries four rules in order and stops at the first hit: an exact name match, a culture
        /// whose parent is the current culture, the current culture's parent itself, and finally
        /// the first item. For example, with current culture fr-CA and valid cultures en-US, fr-FR
        /// and fr, the first two rules fail and the third selects fr. With current culture fr and
        /// only fr-FR available, the second rule selects fr-FR.
        /// </summary>
        protected virtual void FindUICulture(IBaseGUICapableWizardInterfaceProvider provider)
        {
            bool found = false;

            foreach (CultureInfo c1 in provider.GlobalizationService.ValidCultures)
            {
                if (c1.Name == CultureInfo.CurrentCulture.Name)
                {
                    SelectLangBox.SelectedIndex = SelectLangBox.Items.IndexOf(c1);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                foreach (CultureInfo c1 in provider.GlobalizationService.ValidCultures)
                {
                    if (c1.Parent.Name == CultureInfo.CurrentCulture.Name)
                    {
                        SelectLangBox.SelectedIndex = SelectLangBox.Items.IndexOf(c1);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    foreach (CultureInfo c1 in provider.GlobalizationService.ValidCultures)
                    {
                        if (c1.Name == CultureInfo.CurrentCulture.Parent.Name)
                        {
                            SelectLangBox.SelectedIndex = SelectLangBox.Items.IndexOf(c1);
                            found = true;
                            break;
                        }
                    }

                    // An empty culture list leaves nothing selected instead of setting index 0 on
                    // an empty combo box.
                    if (!found && SelectLangBox.Items.Count > 0)
                    {
                        SelectLangBox.SelectedIndex = 0;
                    }
                }
            }
        }

        protected override bool SupportThemeOnVista
        {
            get
            {
                return false;
            }
        }
        public virtual IBaseGUICapableWizardInterfaceProvider Provider
        {
            get { return provider; }
        }

        /// <summary>
        /// Only an OK close changes the service's culture; Cancel leaves it as it was. The Items
        /// count check keeps an empty list from being indexed.
        /// </summary>
        private void SelectLangageDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK)
            {
                if (SelectLangBox.Items.Count > 0)
                {
                    this.Provider.GlobalizationService.CurrentCulture = SelectLangBox.Items[SelectLangBox.SelectedIndex] as CultureInfo;
                }
            }
        }
    }
}
