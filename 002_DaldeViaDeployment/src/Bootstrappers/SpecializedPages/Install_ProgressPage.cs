/*
 * Runs the installation or removal of a package on a background thread and shows its progress in a
 * wizard page. The constructor stores the bootstrapper, backup and schema mode. It also installs a
 * nested download handler on the media manager, so media downloads report into this page.
 * StartPage launches the worker, which builds a DefaultSequencer, runs its schemas, then either
 * runs post-install work or unregisters the package. The worker ends by setting PageResult and
 * ProtectedFinished. Progress updates and error reports reach the UI thread through Invoke, and
 * AcceptCancel suspends the worker while the base cancel confirmation runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Windows.Forms;


using DaldeVia.Deployment.Sequencers;
using DaldeVia.Deployment.Wizards.Pages;
using DaldeVia.Deployment.Wizards;

using DaldeVia.Data;
using DaldeVia.IO.Utils.BackupStorage;

using DaldeVia.Data.Collections;
using DaldeVia.Windows;
using DaldeVia.IO.Utils;
using DaldeVia.IO;

using DaldeVia.Deployment.Helpers;

using DaldeVia.Deployment.DreamFromTheWeb;


namespace DaldeVia.Deployment.Bootstrappers.SpecializedPages
{
    public class Install_ProgressPage : InstallationProgressPage
    {
        protected StandardBootstrapper bootstrapper = null;
        protected BackupEntry backup = null;
        /// <summary>
        /// Created in the constructor but started only by StartPage. AcceptCancel suspends and
        /// resumes this same thread, so it relies on the thread having been started.
        /// </summary>
        protected Thread worker = null;


        /// <summary>
        /// Becomes true only after install schemas are created and goes back to false once they
        /// succeed. CanCancel reads it together with the bootstrapper and sequencer state.
        /// </summary>
        private bool canCancel = false;

        public Install_ProgressPage(StandardBootstrapper bootstrapper, BackupEntry backup , SchemaMode mode)
            : base(bootstrapper.InstallerProvider.Package.ProductName)
        {
            worker = new Thread(worker_DoWork);

            this.bootstrapper = bootstrapper;
            this.backup = backup;
            this.mode = mode;

            ArgumentsHelper.CheckNullArg(bootstrapper, "boostrapper");
	        ArgumentsHelper.CheckNullArg(backup, "backup");

            // Routes media downloads made through the installer provider into this page, so their
            // progress appears in the sub-progress bar. A cancelled bootstrapper is handed back to
            // the downloader on each progress callback.
            bootstrapper.InstallerProvider.MediasManager.DownloadMediaHandler = new MediaDownloadHandler(this, bootstrapper);
        }

        /// <summary>
        /// Chooses which schemas are created and which branch runs after success. The constructor
        /// overwrites this default.
        /// </summary>
        protected SchemaMode mode = SchemaMode.Install;
        /// <summary>
        /// Assigned on the worker thread in DoInstallWork. It stays null until then, which keeps
        /// CanCancel false.
        /// </summary>
        DefaultSequencer sequencer = null;

        #region InstallationPage Membres

        /// <summary>
        /// Back and Next are disabled for the whole run; the page ends itself through PageResult
        /// and ProtectedFinished.
        /// </summary>
        public override bool CanNext
        {
            get { return false; }
        }

        public override bool CanBack
        {
            get { return false; }
        }

        /// <summary>
        /// Cancel is offered only while install schemas are running, the bootstrapper is not
        /// already cancelled, and the sequencer exists and itself reports CanCancel.
        /// </summary>
        public override bool CanCancel
        {
            get { return canCancel && !bootstrapper.Cancelled &&  sequencer != null && sequencer.CanCancel ; }
        }

        #endregion

        void worker_DoWork()
        {
            DoInstallWork();
        }

        
        /// <summary>
        /// Runs on the worker thread. Success gives Next. A false return from ExecuteShemas, or an
        /// exception during an install, gives Exit. An exception during a removal is reported but
        /// leaves aborted false, so the page still moves to Next.
        /// </summary>
        protected virtual void DoInstallWork()
        {
            bool aborted = false;
            try
            {
                try
                {
                    sequencer = new DefaultSequencer(bootstrapper.InstallerProvider, backup);
                    // Removal sets OnErrorResumeNext on the sequencer, and a removal that throws
                    // is not rolled back further down.
                    if (mode == SchemaMode.Delete)
                        sequencer.OnErrorResumeNext = true;
                    

                    // Reports the action-generation phase, with zero position and maximum, before
                    // any schemas are built.
                    bootstrapper.OnEnterStep(bootstrapper.GlobalizationService.GetString("Configuration_GeneratingActions"), "", 0, 0);

                    // When the context flags a version overwrite, the delete schemas of the
                    // installed product (found by its ProductGuid) are built first and copied into
                    // this sequencer. They therefore come ahead of the schemas created next. The
                    // context value must be a boxed bool, or the cast throws.
                    if (bootstrapper.InstallerProvider.ContextProperties.ContainsKey("VERSION_OVERWRITE") && ((bool)bootstrapper.InstallerProvider.ContextProperties["VERSION_OVERWRITE"] ))
                    {
                        ApplicationInstallService uninst = new ApplicationInstallService(bootstrapper.Package.ProductGuid);
                        uninst.Sequencer.CreateSchemas(SchemaMode.Delete, null);
                        sequencer.Schemas.AddRange(uninst.Sequencer.Schemas.ToArray());
                    }


                    // Appends the schemas for the chosen mode after any removal schemas added
                    // above.
                    sequencer.CreateSchemas(mode , null);
                    switch (mode)
                    {
                        case SchemaMode.Install:
                            canCancel = true;
                            break;
                        case SchemaMode.Delete:
                            canCancel = false;
                            break;
                    }

                    // Cancel is switched off and the buttons refreshed before the post-success
                    // work, so that phase cannot be cancelled from the page.
                    if (sequencer.ExecuteShemas(bootstrapper))
                    {
                        canCancel = false; 
                        bootstrapper.InstallerForm.BtnStateUpdate(this);

                        switch (mode)
                        {
                            case SchemaMode.Install:
                                AfterInstallEvents();
                                break;
                            case SchemaMode.Delete:
                                UnregisterPackageIfInstalled();
                                break;
                        }
                    }
                    else
                    {
                        aborted = true;
                        switch (mode)
                        {
                            case SchemaMode.Install:
                                break;
                            case SchemaMode.Delete:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every exception is traced. A cancellation exception is not reported to the
                    // user; any other exception is shown through the UI thread.
                    Utils.TraceException(ex, true);
                    if (typeof(DeploymentCancelledEventException).IsAssignableFrom(ex.GetType()))
                    {

                    }
                    else
                    {
                        ReportErrorFromAsync(ex);  
                    }


                    // Only an install is rolled back. A rollback failure is traced and reported in
                    // turn, and the page still ends with Exit.
                    if (mode == SchemaMode.Install)
                    {
                        try
                        {
                            aborted = true;
                            sequencer.RollBackManager.ExecuteRollBack(bootstrapper);
                        }
                        catch (Exception ex2)
                        {
                            Utils.TraceException(ex2, true);
                            ReportErrorFromAsync(ex2);  
                        }
                    }
                }
            }
            finally
            {
                
            }

            // Refreshes shell icons whatever the outcome, before the page result is published.
            Driver.Native.PlatformProvider_Loader.CurrentProvider.UpdateExplorerIcons();

            // ProtectedFinished is set last, so the result is already in place once the page is
            // seen as finished.
            this.PageResult = aborted ? WizardPageResult.Exit : WizardPageResult.Next;
            this.ProtectedFinished = true;
        }

        protected virtual void AfterInstallEvents()
        {
            sequencer.ExecutePostInstallSequence(bootstrapper);
        }

        protected virtual void UnregisterPackageIfInstalled()
        {
            sequencer.UnregisterPackageIfInstalled(false);
        }

        /// <summary>
        /// Invoke blocks the worker until the bootstrapper has handled the error on the UI thread.
        /// </summary>
        protected virtual void ReportErrorFromAsync(Exception ex)
        {
            this.Invoke((MethodInvoker)
                delegate()
                {
                    bootstrapper.OnReportError(bootstrapper.GlobalizationService.Error, ex.ToString(), ex);
                }
                );
        }


        /// <summary>
        /// Last values given to SetAsyncProgressInfo. GetAsyncProgressInfo reads them back, and the
        /// two-argument overload reuses the stored max and progress.
        /// </summary>
        string msg1 = "Configuration du produit ...";
        string msg2 = "";
        int progress = 0;
        int max = 0;

        /// <summary>
        /// Returns the last stored position and maximum without touching the controls or switching
        /// threads.
        /// </summary>
        public virtual void GetAsyncProgressInfo(out int c_pos, out int c_max)
        {
            c_pos = progress;
            c_max = max;
        }

        /// <summary>
        /// Keeps the current maximum and position, so only the texts change. Note that max is
        /// passed before progress, matching the four-argument signature.
        /// </summary>
        public virtual void SetAsyncProgressInfo(string msg1 , string msg2)
        {
            SetAsyncProgressInfo(msg1,msg2,max,progress);
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-enters itself through Invoke and
        /// waits for the update to finish. A null text leaves the matching stored field unchanged.
        /// </summary>
        public virtual void SetAsyncProgressInfo(string msg1 , string msg2 , int max , int progress)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)
                    delegate()
                    {
                        SetAsyncProgressInfo(msg1, msg2, max, progress);
                    }
                    );
            }
            else
            {
                if (msg1 != null)
                    this.msg1 = msg1;

                if (msg2 != null)
                    this.msg2 = msg2;

                this.max = max;
                this.progress = progress;

                this.Progress_Lb1.Text = msg1;
                this.Progress_Lb2.Text = msg2;

                // Maximum is set before Value, because a ProgressBar throws when Value lies
                // outside its range. For example, max 5 with progress 7 throws
                // ArgumentOutOfRangeException.
                this.Progress_Bar.Maximum = max;
                this.Progress_Bar.Value = progress;
            }
        }

        /// <summary>
        /// Shows the page and pumps pending window messages before starting the worker, so the page
        /// is drawn first.
        /// </summary>
        public override bool StartPage()
        {
            base.StartPage();
            Application.DoEvents();
            worker.Start();
            return true;
        }

        /// <summary>
        /// The worker is suspended while the base confirmation runs and resumed in finally, so it
        /// never stays suspended past this call, even if the base throws. The bootstrapper is
        /// marked cancelled only when the user accepted and CanCancel still holds at that moment.
        /// </summary>
        public override bool AcceptCancel()
        {
            worker.Suspend();
            bool res = false;
            try
            {
                res = base.AcceptCancel();
                this.ProtectedFinished = false;

                if (res && CanCancel)
                    bootstrapper.SetCancelled();

                bootstrapper.InstallerForm.BtnStateUpdate(this);
            }
            finally
            {
                worker.Resume();
            }

            return res;
        }




        /// <summary>
        /// Receives web download callbacks for the page. It shows the file being fetched and drives
        /// the sub-progress bar on a 0 to 10000 scale. A one-second timer turns byte deltas into a
        /// speed and remaining-time text.
        /// </summary>
        public class MediaDownloadHandler : MarshalByRefObject  , IWebDownloaderHandler
        {
            private Install_ProgressPage progress;
            public virtual Install_ProgressPage Progress
            {
                get { return progress; }
                set { progress = value; }
            }


            private StandardBootstrapper bootstrapper;
            public virtual StandardBootstrapper Bootstrapper
            {
                get { return bootstrapper; }
            }


            public MediaDownloadHandler(Install_ProgressPage page, StandardBootstrapper bootstrapper)
            {
                this.progress = page;
                this.bootstrapper = bootstrapper;
                ArgumentsHelper.CheckNullArg(bootstrapper, "bootstrapper");
                ArgumentsHelper.CheckNullArg(page, "page");
                // The timer fires at once and then every 1000 ms on a pool thread for the life of
                // the handler. Its callback does nothing while no download is active.
                time_sec = new System.Threading.Timer(time_sec_Tick , null , 0 , 1000);
            }


            /// <summary>
            /// -1 marks an unknown remaining time.
            /// </summary>
            double time_left = -1;
            private System.Threading.Timer time_sec;
            bool in_download = false;
            long last_progress = 0;
            long current_progress = 0;
            long lenght = 0;

            /// <summary>
            /// On each tick, diff is the bytes received since the previous tick, which is the speed
            /// per second. For example, length 10,000,000 with last 2,000,000 and current 3,000,000
            /// gives diff 1,000,000 and time_left (10,000,000 - 2,000,000) / 1,000,000 = 8 seconds.
            /// With no new bytes the time is unknown and only the speed line is shown.
            /// </summary>
            private void time_sec_Tick(object state)
            {
                if (in_download)
                {
                    long diff = current_progress - last_progress;
                    if (diff > 0)
                    {
                        time_left = (lenght - last_progress) / diff;
                    }
                    else
                    {
                        time_left = -1;
                    }
                    last_progress = current_progress;


                    string left_str = Bootstrapper.GlobalizationService.GetStringFmt("Configuration_DownloadingSpeed", false, StringIO_IStreamObject.GetFormattedSizeText(diff));
                    if (time_left > 0)
                    {
                         TimeSpan time = TimeSpan.FromSeconds(time_left);
                        left_str += "\n" + Bootstrapper.GlobalizationService.GetStringFmt("Confirugation_DownloadingTimeLeft", false, time.ToString());
                        
                    }

                    progress.SetSubText(left_str);
                }
            }

            #region IWebDownloaderHandler Membres

            /// <summary>
            /// Resets the counters and the sub-progress before setting in_download, so the first
            /// tick after a start measures from zero.
            /// </summary>
            public virtual void OnDownloadStart(string url, string temporary_file)
            {
                progress.SetAsyncProgressInfo(Bootstrapper.GlobalizationService.GetString("Configuration_DownloadingFiles"), url);
                progress.SetSubProgress(0, 0);
                last_progress = 0;
                current_progress = 0;
                time_left = -1;

                in_download = true;

            }

            /// <summary>
            /// Scales pos/count to 0..10000; for example, 250 of 1000 bytes gives 2500. Every
            /// progress callback passes the bootstrapper's cancelled state back through cancel.
            /// </summary>
            public virtual void OnDownloadProgress(string url, long pos, long count, ref bool cancel)
            {

                lenght = count;
                current_progress = pos;

                int p = (int) ((((double)pos / count) * 10000));
                progress.SetSubProgress(10000, p);

                cancel = bootstrapper.Cancelled;
            }

            /// <summary>
            /// Stops the timer's text updates and clears the sub-progress bar and its text.
            /// </summary>
            public virtual void OnDownloadFinished(string url)
            {
                in_download = false;
                progress.SetSubProgress(0, 0);
                progress.SetSubText("");
                

            }

            #endregion
        }
    }
}
