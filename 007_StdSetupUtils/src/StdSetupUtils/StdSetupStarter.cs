/*
 * Creates the wizard for an install file and picks its interface from the first command-line
 * argument. It then hides an optional splash form, runs the wizard and closes the wizard engine
 * when done.
 */
using System;
using System.Windows.Forms;

using DaldeVia.Deployment;

using DaldeVia.Deployment.Assistants.DreamWizard;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.StandardWizard;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.MiniWizard;
using DaldeVia.Deployment.Assistants.DreamWizard.WizardInterfaces.Bases;

namespace StdSetupUtils {

    public static class StdSetupStarter {

        public static void StartSetup(Form optionnal_screen, string[] args, string install_file, string product_name) {
            DreamWizardStarter s = null;
            try {
                // If construction is cancelled, the user gets a warning and the method returns;
                // other exceptions propagate to the caller.
                s = new DreamWizardStarter(install_file, true, true);
            } catch (DeploymentCancelledEventException exx) {
                Utils.TraceException(exx, true);
                Utils.TraceMessageBox("--Deployment Cancelled", MessageBoxIcon.Warning);
                MessageBox.Show(string.Format("L'installation a été annulée: {0}", exx.Message), "Attention", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The try starts only after the wizard object exists, so Close is never called on a
            // null starter.
            try {
                bool startup_parameter = false;
                if (args!=null && args.Length>0) {
                    startup_parameter = true;
                    // Lowercasing lets "/MINI" match; any unrecognised argument falls back to the
                    // standard interface.
                    switch (args[0].ToLower()) {
                        case "/mini":
                            s.WizardEngine.WizardInterface = new MiniWizardProvider(s.WizardEngine);
                            break;
                        case "/silent":
                            s.WizardEngine.WizardInterface = new EmptyBaseWizardInterfaceProvider(s.WizardEngine);
                            break;
                        case "/standard":
                        default:
                            s.WizardEngine.WizardInterface = new StandardWizardProvider(s.WizardEngine);
                            break;
                    }
                }

                // With no arguments the standard interface is used.
                if (!startup_parameter) s.WizardEngine.WizardInterface = new StandardWizardProvider(s.WizardEngine);

                // Lets pending window messages, such as splash repaints, run before the splash is
                // hidden and the wizard starts.
                Application.DoEvents();

                if (optionnal_screen != null) {
                    // The splash form may belong to another thread, so Invoke runs Hide on the
                    // form's owning thread and waits for it to finish.
                    if (optionnal_screen.InvokeRequired) {
                        optionnal_screen.Invoke(new MethodInvoker(() => {
                            optionnal_screen.Hide();
                        }));
                    }
                    else {
                        optionnal_screen.Hide();
                    }
                }

                s.StartWizard();
            }
            finally {
                // Runs even when StartWizard throws, so the engine is closed on every path after
                // construction.
                s.WizardEngine.Close();
            }
        }

    }

}
