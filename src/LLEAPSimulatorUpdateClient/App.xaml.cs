/*
 * Starts the update client. The constructor ends other running copies of the process, reads
 * command-line switches and corrects the TOTP clock against the server. When asked, it also
 * uploads a manifest or payload file before any window appears. OnStartup then shows a splash
 * window while a background loop polls the main view model once a second through the dispatcher;
 * when the model leaves the Initializing state, the main window replaces the splash. The static
 * closing and exitLoop flags, guarded by exitLoopLock, are shared by that loop, CloseRequest and
 * the Exit handler, so a close request stops the loop without showing the main window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Lleap.Simulator.Update.Library;
using System.Runtime.Remoting;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using Laerdal.Events.Models.Enums;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Simulator.Update.Common;
using Lleap.Ui.Base;
using Lleap.Common.Logger;

namespace LLEAPSimulatorUpdateClient
{
    public partial class App
    {
        public App() : base()
        {
            //kill all other processes of this app before doing anything
            try
            {
                // Processes are matched by name and the current process id is skipped. If killing
                // one process fails, the failure is logged and the rest are still tried.
                foreach (var proc in Process.GetProcessesByName("LLEAPSimulatorUpdateClient"))
                {
                    try
                    {
                        if (proc.Id != Process.GetCurrentProcess().Id)
                        {
                            proc.Kill();
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Error(ex, "Error killing process");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error iterating processes");
            }

            var manifestUpload = false;
            var payloadUpload = false;
            string file = null;
            string idpackage = null;
            string host = null;
            string hostName = null;
            string sec = null;

            // Each argument is tested against every prefix, so a later duplicate switch overwrites
            // an earlier one, and a missing switch leaves its value null. For example,
            // "-file:pkg.json" gives file "pkg.json" after trimming.
            foreach(var a in System.Environment.GetCommandLineArgs())
            {
                if(a.StartsWith("-host:"))
                {
                    host = a.Substring("-host:".Length).Trim();
                }
                if (a.StartsWith("-name:"))
                {
                    hostName = a.Substring("-name:".Length).Trim();
                }
                if (a.StartsWith("-file:"))
                {
                    file = a.Substring("-file:".Length).Trim();
                }
                if (a.StartsWith("-idpackage:"))
                {
                    idpackage = a.Substring("-idpackage:".Length).Trim();
                }
                if (a.StartsWith("-sec:"))
                {
                    sec = a.Substring("-sec:".Length).Trim();
                }
                // Upload modes are exact matches, not prefixes. Both may be set, in which case the
                // manifest is uploaded first.
                if (a == "-upload:manifest")
                {
                    manifestUpload = true;
                }
                if(a== "-upload:payload")
                {
                    payloadUpload = true;
                }
            }

            API api = new API(host, hostName, 443, sec);
            // Runs the sync on the thread pool and blocks until it finishes. A failed sync only
            // logs, and startup continues either way.
            Task.Run(async () => await api.TrySyncServerTime()).Wait(); //sync server time for TOTP

            if (manifestUpload)
            {
                int lastProgress = 0;
                var manifest = InstallationPackageManifest.CreateFromFile(file);
                // GetStatus may hand back a WebClientAPI for older servers. The lambda replaces
                // the captured api, so the upload below goes through the matching client.
                api.GetStatus((newAPI)=> { api = newAPI; }).Wait();
                // The package id comes from the manifest file itself, not from -idpackage.
                var uploaded = api.UploadSingleManifest(manifest.idpackage, file,
                    i => {
                        // Progress is logged only when the percentage changes, so repeated reports
                        // of the same value add no log lines.
                        if(i != lastProgress)
                        {
                            lastProgress = i;
                            Log.Info("Progress: "+i+" %");
                        }
                    });
                Log.Info(uploaded.IsSuccessful ? "Upload done" : "Upload failed: " + uploaded.Message);
            }
            if (payloadUpload)
            {
                int lastProgress = 0;
                api.GetStatus((newAPI) => { api = newAPI; }).Wait();
                var uploaded = api.UploadSinglePayload(idpackage, file,
                    i => {
                        if (i != lastProgress)
                        {
                            lastProgress = i;
                            Log.Info("Progress: " + i + " %");
                        }
                    });
                Log.Info(uploaded.IsSuccessful ? "Upload done" : "Upload failed: " + uploaded.Message);
            }
            this.Exit += App_Exit;
        }

        public static DateTime timeStart;

        /// <summary>
        /// Stops the startup loop from any thread. Because closing is set as well, the main window
        /// is not shown afterwards.
        /// </summary>
        public static void CloseRequest()
        {
            lock (exitLoopLock)
            {
                closing = true;
                exitLoop = true;
            }
        }

        private static bool closing = false;
        private static bool exitLoop = false;
        private static object exitLoopLock = new object();

        private void App_Exit(object sender, ExitEventArgs e)
        {
            lock (exitLoopLock)
            {
                closing = true;
                exitLoop = true;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Not awaited: the session-start event is sent in the background while startup
            // continues.
            LleapEventHubHandlerService.Instance(Assembly.GetExecutingAssembly()).SendApplicationSessionStartEventAsync().ConfigureAwait(false);

            var splashScreen = new SplashWindow(LleapEventHubHandlerService.Instance());
            var mainViewModel = new MainViewModel(LleapEventHubHandlerService.Instance());

            MainWindow = splashScreen;
            splashScreen.Show();
            // The wait runs off the UI thread so the splash stays responsive. Each check is
            // marshalled back with Dispatcher.Invoke because it touches view models.
            Task.Factory.StartNew(() =>
            {
                timeStart = DateTime.Now;
                while (true)
                {
                    try
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                // Once more than 7000 ms have passed since timeStart, the splash
                                // is flagged as timed out, but the loop keeps waiting for the view
                                // model.
                                splashScreen.ViewModel.HasTimedOut = DateTime.Now - timeStart > new TimeSpan(0, 0, 0, 0, 7000);
                                Log.Info("Waiting for mainviewmodel: "+MainViewModel.MainViewState.Initializing);
                                if (mainViewModel.State != MainViewModel.MainViewState.Initializing)
                                {
                                    lock (exitLoopLock)
                                    {
                                        exitLoop = true;
                                    }
                                }
                            }
                            catch (Exception x)
                            {
                                // A failure inside a check closes the view model and sets closing,
                                // so the main window is never shown once the loop ends.
                                closing = true;
                                mainViewModel.OnClosed();
                                Log.Error(x, "Error in gui loop");
                            }
                        }));
                        // The flag is read outside the dispatcher call and under the lock, so a
                        // request from CloseRequest or Exit is seen within one tick.
                        lock (exitLoopLock)
                        {
                            if (exitLoop)
                            {
                                break;
                            }
                        }
                        Thread.Sleep(1000);
                    }
                    catch(Exception x)
                    {
                        Log.Error(x, "Error waiting for connection");
                        mainViewModel.OnClosed();
                        closing = true;
                        break;
                    }
                }
                // Closing takes precedence over readiness: after a close request, an exit or an
                // error, the main window is never created.
                if (closing)
                {
                    return;
                }

                this.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // The window is built on the UI thread. It replaces the splash as
                        // MainWindow before the splash closes, so closing the splash is not
                        // closing the application's main window.
                        var mainWindow = new MainWindow(mainViewModel,LleapEventHubHandlerService.Instance());

                        MainWindow = mainWindow;
                        mainWindow.Show();
                        splashScreen.Close();
                    }
                    catch (Exception x)
                    {
                        Log.Error(x, "Error showing mainview");
                    }
                }));
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Waits at most 3000 ms for the session-end event so a slow send cannot hold up
            // shutdown. The result of Wait is ignored.
            LleapEventHubHandlerService.Instance().SendApplicationSessionEndEventAsync(AppEndCause.IntentionalClosed).Wait(3000);
            base.OnExit(e);
        }
    }
}
