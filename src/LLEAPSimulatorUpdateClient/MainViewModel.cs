/*
 * Connects to a simulator's update service, keeps its module status on screen and runs the
 * install, Windows update, Windows activation, custom file and rescan actions that the UI requests
 * through IInstallationController. The host comes from -host:/-name:/-port:/-sec: arguments or
 * from mDNS discovery, and SetHost/SetAPI build the API client for it. A 2-second timer then pulls
 * status through ModuleStatusManager into ModuleStatus. If no newer service is announced and
 * -firstupgrade is given, a legacy remoting client is used instead, and PerformLegacyInstall
 * drives reboots and image transfers through it. State (Initializing, Idle, Uploading,
 * TriggeringInstall) decides whether closing is allowed, and _lastContact drives the
 * reboot-too-long flag and the 35-minute shutdown.
 */
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.Helpers;
using LLEAPSimulatorUpdateClient.UserInterface;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base;
using ManikinUpdateClient;
using Microsoft.Win32;
using Enums = Lleap.Simulator.Update.Library.Enums;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using LLEAPSimulatorUpdateClient.Properties;

namespace LLEAPSimulatorUpdateClient
{
    public partial class MainViewModel : NotifyPropertyChangedBase, IInstallationController, IDisposable
    {
        /// <summary>
        /// Event hub handler given to every dialog window this class opens (internet check, Windows
        /// update confirm, activation confirm).
        /// </summary>
        private readonly LleapEventHubHandlerService _lleapEventHubHandlerService;

        /// <summary>
        /// Raised by IInstallationController.Close and by CloseCommand. Whoever subscribes does the
        /// actual closing.
        /// </summary>
        public event Action CloseRequest;

        public ModuleStatusViewModel ModuleStatus { get; set; }

        /// <summary>
        /// Status poll period in milliseconds. It is also the wait and sleep step in the Windows
        /// update search loop and in RescanModules.
        /// </summary>
        const int MAIN_TICK_MS = 2000;

        /// <summary>
        /// Holds the server status snapshot and copies it into ModuleStatus. Server polling and
        /// command execution also go through it, so code that edits the status (GetServerStatus)
        /// must call UpdateViewModel afterwards for the UI to see the change.
        /// </summary>
        ModuleStatusManager _moduleStatusManager = new ModuleStatusManager();

        /// <summary>
        /// Static, so every instance shares one state and StaticState can read it without an
        /// instance.
        /// </summary>
        private static MainViewState _state;
        /// <summary>
        /// Set from the UI thread and from background tasks alike. Each set also raises change
        /// notices for MayCloseApplication and CloseCommand, because both are worked out from this
        /// value.
        /// </summary>
        public MainViewState State
        {
            get
            {
                return _state;
            }

            set
            {
                _state = value;
                NotifyPropertyChanged(() => State);
                NotifyPropertyChanged(() => MayCloseApplication);
                NotifyPropertyChanged(() => CloseCommand);
                Log.Info($"State: {value}");
            }
        }

        /// <summary>
        /// Static read-only view of the shared _state field for code that holds no instance.
        /// </summary>
        public static MainViewState StaticState { get { return _state; } }

        /// <summary>
        /// Only Uploading blocks closing. Initializing, Idle and TriggeringInstall all allow it.
        /// </summary>
        public bool MayCloseApplication
        {
            get
            {
                return _state != MainViewState.Uploading;
            }
        }

        /// <summary>
        /// Non-null only in legacy mode. Its presence picks the legacy branch in StartInstallation,
        /// and it is passed to every UpdateStatusFromServer call. SetHost clears it unless
        /// -firstinstall is on the command line, and a response from the new API clears it in the
        /// timer callback.
        /// </summary>
        UpdateService.RemotingClient _legacyRemoting = null;

        /// <summary>
        /// Current API client. It is replaced only through SetAPI, and only when its type or
        /// connection values differ from the new one's.
        /// </summary>
        private API _api = null;
        /// <summary>
        /// Last moment the simulator counted as reachable. Healthy timer ticks, OnModelUpdated and
        /// power mode changes refresh it, and _timer_Elapsed compares it against the 3/6-minute and
        /// 35-minute limits.
        /// </summary>
        DateTime _lastContact = DateTime.Now;
        System.Timers.Timer _timer;
        /// <summary>
        /// mDNS resolver. It is created when -host: is given or when connection problems appear,
        /// and ended once the new service answers. Creating and ending it happens under _mdnsLock.
        /// </summary>
        ManikinUpdateClient.GetManikinIPs _serviceResolver = null;

        /// <summary>
        /// Sentinel meaning no host name has been taken yet. The first timer tick that has both a
        /// resolver and an API copies _api.GetHostName() over it.
        /// </summary>
        const string INITIAL_HOST_NAME = "____";
        string _hostName = INITIAL_HOST_NAME;
        /// <summary>
        /// True between a Suspend power event and the next power event. While true, timer ticks
        /// return at once.
        /// </summary>
        bool _isInSleep;
        object _mdnsLock = new object();

        /// <summary>
        /// Start time of the last StartInstallation. MinValue lets the first call pass the
        /// 10-second debounce.
        /// </summary>
        DateTime _lastUpdateStarted = DateTime.MinValue;

        /// <summary>
        /// Lifecycle of the view. It starts as Initializing (the default value), becomes Idle on
        /// the first server response, and switches to Uploading or TriggeringInstall while commands
        /// run.
        /// </summary>
        public enum MainViewState
        {
            Initializing,
            Idle,
            Uploading,
            TriggeringInstall,
        }

        /// <summary>
        /// Reads the connection arguments, creates the API if a host was given, then starts the
        /// status timer and power-mode tracking. Without -host: no API is created here, so _api
        /// stays null until SetAPI is reached through a status callback.
        /// </summary>
        public MainViewModel(LleapEventHubHandlerService lleapEventHubHandlerService)
        {
            _lleapEventHubHandlerService = lleapEventHubHandlerService;
            // Paired with the removal in Dispose.
            ManagerProvider.DotNetInstallationTimeoutHandler.OnTimeout += OnDotNetInstallationTimeout;

            // Connection arguments are parsed only when "-host:" appears somewhere in the command
            // line. Each argument is then matched by prefix, and a later duplicate overwrites an
            // earlier one.
            if (Environment.CommandLine.Contains("-host:"))
            {
                string host = "";
                string name = "";
                // Default port, used when no -port: argument is given and the host has no ":port"
                // suffix.
                int port = 443;
                string portString = port.ToString();
                string sec = "";
                foreach (var arg in Environment.GetCommandLineArgs())
                {
                    if (arg.StartsWith("-host:"))
                    {
                        host = arg.Substring("-host:".Length).Trim();
                        // A -host: argument also starts mDNS discovery, so the timer can later
                        // move the connection to whatever address the simulator announces.
                        lock (_mdnsLock)
                        {
                            _serviceResolver = new GetManikinIPs(true);
                        }
                        Log.Info("Got host on command line: " + host);
                    }
                    if (arg.StartsWith("-name:"))
                    {
                        name = arg.Substring("-name:".Length).Trim();
                        Log.Info("Got name on command line: " + name);
                    }
                    if (arg.StartsWith("-port:"))
                    {
                        portString = arg.Substring("-port:".Length).Trim();
                        Log.Info("Got port on command line: " + portString);
                    }
                    if (arg.StartsWith("-sec:"))
                    {
                        sec = arg.Substring("-sec:".Length).Trim();
                        Log.Info("Got sec on command line: " + sec);
                    }
                }

                // A non-numeric -port: value makes TryParse set port to 0. For example "-port:abc"
                // gives 0, unless SetHost then takes a port from a "host:port" form.
                int.TryParse(portString, out port);

                // Only an InvalidOperationException whose text contains "Unknown security" is
                // handled, by a message and process exit. Any other exception from SetHost is
                // dropped and startup continues with whatever _api holds.
                try
                {
                    SetHost(host, name, port, sec);
                }
                catch (Exception ex)
                {
                    if (ex is InvalidOperationException && ex.ToString().Contains("Unknown security"))
                    {
                        MessageBox.Show(Resources.Error_UnkownSecurity);
                        Environment.Exit(0);
                    }
                }

            }

            // ModuleStatus gets this instance as its controller, so its commands call back into
            // the IInstallationController methods below.
            ModuleStatus = new ModuleStatusViewModel(this);

            _moduleStatusManager.Initialize();
            // System.Timers.Timer raises Elapsed on thread-pool threads, so ticks run off the UI
            // thread and can overlap. _timer_Elapsed guards against the overlap.
            _timer = new System.Timers.Timer(MAIN_TICK_MS);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();

            NotifyPropertyChanged(() => ModuleStatus);

            try
            {
                // A failure to subscribe to power events is only logged. Sleep detection is then
                // lost, but the client still runs.
                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting up power mode handling");
            }
        }

        /// <summary>
        /// Installs a new API client only when ApiIsDifferent says so. After that it always syncs
        /// server time when the client is exactly of type API (a subclass such as WebClientAPI is
        /// skipped), blocking the calling thread until the sync finishes, even when nothing was
        /// replaced.
        /// </summary>
        private void SetAPI(API api)
        {
            if (ApiIsDifferent(_api, api))
            {
                Log.Info("Creating new API for " + api.GetHost() + " ; " + api.GetHostName() + " ; " + api.GetPort() + ";" + api.GetSec() + "of type: " + api?.GetType());
                _api = api ?? throw new ArgumentNullException(nameof(api));
            }

            if (_api.GetType() == typeof(API))
            {
                // Task.Run plus Wait blocks the caller, including UI-thread callers, until the
                // sync task ends.
                Task.Run(async () => await _api.TrySyncServerTime()).Wait();
            }
        }

        /// <summary>
        /// Two clients count as the same only when type, host, host name, port and sec all match.
        /// For example, the same host on port 443 versus 8443 returns true, and a null old client
        /// always returns true.
        /// </summary>
        private bool ApiIsDifferent(API oldApi, API newApi)
        {
            if (oldApi == null) return true;
            if (oldApi.GetType() != newApi.GetType()) return true;
            if (oldApi.GetHost() != newApi.GetHost()) return true;
            if (oldApi.GetHostName() != newApi.GetHostName()) return true;
            if (oldApi.GetPort() != newApi.GetPort()) return true;
            if (oldApi.GetSec() != newApi.GetSec()) return true;
            return false;
        }

        /// <summary>
        /// Suspend sets the sleep flag, and any other mode (resume or status change) clears it.
        /// _lastContact is reset either way, so time spent asleep does not count towards the reboot
        /// or shutdown timeouts.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            _isInSleep = e.Mode == PowerModes.Suspend;
            _lastContact = DateTime.Now;
            Log.Info("In sleep mode: " + _isInSleep);
        }

        /// <summary>
        /// Callback that ModuleStatusManager gets after status updates. It first tries to start a
        /// queued client-side install, then marks contact and refreshes the view, passing itself
        /// and the queue trigger on as callbacks. Exceptions are only logged.
        /// </summary>
        public void OnModelUpdated()
        {
            try
            {
                TryTriggerQueuedClientSideUpdate();
                _lastContact = DateTime.Now;
                _moduleStatusManager.UpdateViewModel(ModuleStatus, OnModelUpdated, TryTriggerQueuedClientSideUpdate);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Stops mDNS discovery under the lock before the process exits, so the resolver is not
        /// ended while the timer is recreating it.
        /// </summary>
        public void OnClosed()
        {
            Log.Info("OnClosed called");
            lock (_mdnsLock)
            {
                if (_serviceResolver != null)
                {
                    _serviceResolver.EndListener();
                    _serviceResolver = null;
                }
            }

            Environment.Exit(0);
        }


        /// <summary>
        /// Explicit interface member. It does the same as CloseCommand's execute action but skips
        /// the MayCloseApplication check.
        /// </summary>
        void IInstallationController.Close()
        {
            if (CloseRequest != null)
            {
                CloseRequest();
            }
        }

        /// <summary>
        /// Builds the Windows update confirmation window. Cached update info from the last server
        /// status is passed in only when it is complete and usable; otherwise null is passed, along
        /// with a delegate that runs a fresh search on the simulator.
        /// </summary>
        private ConfirmWindowsUpdateWindow CreateWinUpdatesWindow(bool isStandAloneUpdate)
        {
            var simStatus = _moduleStatusManager.GetServerStatus();

            bool shouldTriggerUpdate = false;
            // A fresh search is needed when the info is missing, older than 24 hours, carries an
            // error, or reports zero updates. For example, info checked 30 hours ago, or info with
            // updates_available 0, leads to a new search.
            if (simStatus == null || simStatus.servicing_status == null || simStatus.servicing_status.windows_updates_available == null || DateTime.Now - simStatus.servicing_status.windows_updates_available.date_checked > new TimeSpan(24, 00, 00) || !string.IsNullOrEmpty(simStatus.servicing_status.windows_updates_available.error) || simStatus.servicing_status.windows_updates_available.updates_available == 0)
            {
                Log.Info("Lacking win update information, so we need to trigger a new win updates search");
                shouldTriggerUpdate = true;
            }

            // Version.Parse throws when no module with that ID exists (null version) or the
            // version text is malformed. The exception goes to the caller, whose try block handles
            // it.
            var currentVersion = System.Version.Parse(ModuleStatus.GetModule("LLEAP")?.CurrentVersion);

            // The last delegate argument is the search routine. It returns the fresh Windows
            // update info, or null on timeout or error.
            return new ConfirmWindowsUpdateWindow(Application.Current.MainWindow, currentVersion, shouldTriggerUpdate ? null : simStatus?.servicing_status?.windows_updates_available, () =>
            {
                try
                {
                    Log.Info("Searching for win updates");
                    // Posts the search request and waits at most one second for it, then pauses
                    // one tick so the simulator can start before polling begins.
                    _api.PostCheckWinUpdates().Wait(1000);
                    Thread.Sleep(MAIN_TICK_MS);
                    DateTime startTime = DateTime.Now;
                    // Polls for at most 5 minutes. Each pass waits up to one tick for status, and
                    // reading Result then blocks until the request really finishes.
                    while (DateTime.Now - startTime < new TimeSpan(0, 5, 0))
                    {
                        // Uses retry count 0 and passes SetAPI, so a status call may still swap
                        // the API client during the search.
                        var updateStatusTask = _api.GetStatus(api => SetAPI(api), 0);
                        updateStatusTask.Wait(MAIN_TICK_MS);
                        simStatus = updateStatusTask.Result;
                        // An error reported by the simulator stops the search through the catch
                        // below, which turns it into a null result.
                        if (simStatus != null && simStatus.servicing_status != null && simStatus.servicing_status.windows_updates_available != null && !string.IsNullOrEmpty(simStatus.servicing_status.windows_updates_available.error))
                        {
                            throw new Exception(simStatus.servicing_status.windows_updates_available.error);
                        }
                        // Info that is still missing or older than 24 hours means the new search
                        // has not finished yet, so the loop waits 10 seconds and polls again.
                        if (simStatus == null || simStatus.servicing_status == null || simStatus.servicing_status.windows_updates_available == null || DateTime.Now - simStatus.servicing_status.windows_updates_available.date_checked > new TimeSpan(24, 00, 00))
                        {
                            //Not checked yet...
                            Thread.Sleep(10000);
                            continue;
                        }
                        // Fresh info is returned even when it reports zero updates. Only the
                        // cached-info check above treats zero as a reason to search again.
                        return simStatus.servicing_status.windows_updates_available;
                    }
                    Log.Error("Timed out after 5 minutes");
                    return null;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error searching for win updates");
                    return null;
                }
            }, isStandAloneUpdate, _lleapEventHubHandlerService);
        }

        /// <summary>
        /// Windows update command. It runs an internet check dialog, the update confirmation, a
        /// second internet check, then posts the install, refreshes status and returns to Idle. Any
        /// cancel or failed check sets Idle and stops. Dialogs are shown through Dispatcher.Invoke
        /// so this work waits until they close.
        /// </summary>
        void IInstallationController.StartWindowsUpdate()
        {
            try
            {
                Log.Info("StartWindowsUpdate");
                // The work runs inside ModuleStatusManager.ExecuteCommand together with
                // ModuleStatus.
                _moduleStatusManager.ExecuteCommand(() =>
                {
                    State = MainViewState.TriggeringInstall;
                    bool gotInternet = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Window checkInternetWindow = new CheckInternetConnectionWindow(Application.Current.MainWindow, _api, _lleapEventHubHandlerService);
                        checkInternetWindow.ShowDialog();
                        // Only an explicit false DialogResult counts as no internet. A null result
                        // (closed without setting one) lets the operation go on.
                        if (checkInternetWindow.DialogResult == false)
                        {
                            Log.Error("No internet found");
                            State = MainViewState.Idle;
                            gotInternet = false;
                            return;
                        }
                    });
                    // The return inside the Invoke lambda only leaves the lambda, so the flag is
                    // needed to stop the command here.
                    if (!gotInternet) return;

                    bool cancelOperation = false;
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ModuleStatus.IsConfirmingOperation = true;
                        var confirmWindow = CreateWinUpdatesWindow(true);
                        // "!" on a bool? result gives bool?, and ?? false then handles null. A
                        // false dialog result cancels; a null result is not a cancel.
                        if (!confirmWindow.ShowDialog() ?? false)
                        {
                            Log.Info("Win updates canceled by user");
                            cancelOperation = true;
                        }
                        else if (confirmWindow.ViewModel.UpdateSearchError)
                        {
                            Log.Info("Cancel win updates due to failed search");
                            cancelOperation = true;
                        }
                        else if (confirmWindow.ViewModel.IsAlreadyUpdated)
                        {
                            Log.Info("Cancel due to already updated");
                            cancelOperation = true;
                        }
                        // The maintenance choice is copied even when the operation is cancelled.
                        ModuleStatus.IncludeMaintenance = confirmWindow.ViewModel.IncludeMaintenance;
                        ModuleStatus.IsConfirmingOperation = false;
                    });

                    if (cancelOperation)
                    {
                        Log.Info("Cancel operation due to user cancel or lack of updates available");
                        State = MainViewState.Idle;
                        return;
                    }

                    //Confirm internet again due to newly set proxy settings
                    Log.Info("Set chosen proxy setting and final check for internet");
                    // The flag is reset so the second check decides on its own.
                    gotInternet = true;

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Window checkInternetWindow = new CheckInternetConnectionWindow(Application.Current.MainWindow, _api, _lleapEventHubHandlerService);
                        checkInternetWindow.ShowDialog();
                        if (checkInternetWindow.DialogResult == false)
                        {
                            Log.Error("No internet found");
                            State = MainViewState.Idle;
                            gotInternet = false;
                            return;
                        }
                    });

                    if (!gotInternet)
                    {
                        return;
                    }

                    Log.Info("Trigger windows update");
                    State = MainViewState.TriggeringInstall;
                    // Wait(500) only limits how long this thread waits. A post still running after
                    // that is not awaited, and a fault raised within the 500 ms surfaces as an
                    // AggregateException.
                    _api.PostInstallWindowsUpdatesAsync(ModuleStatus.IncludeMaintenance).Wait(500);

                    // Refreshes status straight after the post. The fourth-position callback is
                    // null here, and the error callback returns the view to Idle.
                    _moduleStatusManager.UpdateStatusFromServer(_legacyRemoting, _api, ModuleStatus, null, () => OnModelUpdated(), () =>
                    {
                        State = MainViewState.Idle;
                        Log.Error("Error in OnStartWindowsUpdate");
                    }, () => TryTriggerQueuedClientSideUpdate(), api => SetAPI(api));
                    // Queued on the UI thread after the refresh call, so the view ends up Idle
                    // whether or not the refresh reported an error.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        State = MainViewState.Idle;
                    }));
                }, ModuleStatus);

            }
            catch (Exception ex)
            {
                State = MainViewState.Idle;
                Log.Error(ex, "Error in OnStartWindowsUpdate");
                MessageBoxes.ShowMessage(ex.ToString(), "Error");
            }
        }
        /// <summary>
        /// Windows activation command. Same sequence as the Windows update command (internet check,
        /// confirm, internet check again, post, refresh, Idle), but it uses the activation
        /// confirmation window and needs no update search.
        /// </summary>
        void IInstallationController.StartWindowsActivation()
        {
            try
            {
                Log.Info("StartWindowsActivation");
                _moduleStatusManager.ExecuteCommand(() =>
                {
                    State = MainViewState.TriggeringInstall;
                    bool gotInternet = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Window checkInternetWindow = new CheckInternetConnectionWindow(Application.Current.MainWindow, _api, _lleapEventHubHandlerService);
                        checkInternetWindow.ShowDialog();
                        if (checkInternetWindow.DialogResult == false)
                        {
                            Log.Error("No internet found");
                            State = MainViewState.Idle;
                            gotInternet = false;
                            return;
                        }
                    });
                    if (!gotInternet) return;


                    bool cancelOperation = false;
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ModuleStatus.IsConfirmingOperation = true;
                        var confirmWindow = new ConfirmWindowsActivationWindow(Application.Current.MainWindow, _lleapEventHubHandlerService);
                        // Same nullable result rule as the update flow: false cancels, null
                        // continues.
                        if (!confirmWindow.ShowDialog() ?? false)
                        {
                            Log.Info("Win activation canceled by user");
                            cancelOperation = true;
                        }
                        ModuleStatus.IsConfirmingOperation = false;
                    });

                    if (cancelOperation)
                    {
                        Log.Info("Cancel operation due to user cancel");
                        State = MainViewState.Idle;
                        return;
                    }

                    //Confirm internet again due to newly set proxy settings
                    Log.Info("Set chosen proxy setting and final check for internet");
                    gotInternet = true;

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Window checkInternetWindow = new CheckInternetConnectionWindow(Application.Current.MainWindow, _api, _lleapEventHubHandlerService);
                        checkInternetWindow.ShowDialog();
                        if (checkInternetWindow.DialogResult == false)
                        {
                            Log.Error("No internet found");
                            State = MainViewState.Idle;
                            gotInternet = false;
                            return;
                        }
                    });

                    if (!gotInternet)
                    {
                        return;
                    }

                    //OK, trigger appropriate activation mode
                    Log.Info("Trigger windows activation");
                    State = MainViewState.TriggeringInstall;
                    // Only the wait is bounded to 500 ms. The activation request itself may still
                    // be running when the status refresh starts.
                    _api.PostInstallWindowsActivationAsync().Wait(500);

                    _moduleStatusManager.UpdateStatusFromServer(_legacyRemoting, _api, ModuleStatus, null, () => OnModelUpdated(), () =>
                    {
                        State = MainViewState.Idle;
                        Log.Error("Error in StartWindowsActivation");
                    }, () => TryTriggerQueuedClientSideUpdate(), api => SetAPI(api));
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        State = MainViewState.Idle;
                    }));
                }, ModuleStatus);

            }
            catch (Exception ex)
            {
                State = MainViewState.Idle;
                Log.Error(ex, "Error in StartWindowsActivation");
                MessageBoxes.ShowMessage(ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Runs two remote scripts over the legacy connection, each with a 3000 ms timeout, and
        /// splits each output on ".exe". Four or more pieces throw "Installation already in
        /// progress". For example "a.exe b.exe c.exe d" splits into 4 pieces and throws, while
        /// "a.exe b.exe" leaves "a" and " b" and passes. Any other failure is logged and swallowed,
        /// so the check then passes.
        /// </summary>
        private void ThrowIfLegacyIsPerformingInstall()
        {
            try
            {
                if (_legacyRemoting == null)
                {
                    // This exception lands in the generic catch below, so a missing legacy
                    // connection only logs and does not block the install.
                    throw new NullReferenceException("No legacy API connection available");
                }
                string output;
                string error;
                _legacyRemoting.RunScript("Ov0UjOS8cLlj4ps0Ojq8/2N5Yih3721nly7Kq/6U1Q7hZjSV8cIvX9NpvZgqv6443GVBaJRbkjVRH89ktz+3VSzDgMCM4iViP1mEsSGgjeZZRcTTpELcvZNGAfUhl12LPpCd0RWFuP7ItH7MZ4KAxmBuMbKtaqx5jCTPJOWz1q6+ydAEsqvn2kwVHZjGbPddIOMaTLqcop41d3QxCJcYRgeeGCr2oxDWMDwG0QQmhiZoVfM12rHXJJgnzqlWos21", 3000, out output, out error);
                // Empty or whitespace output means nothing was found, so the split is skipped.
                if (output != null && output.Trim() != "")
                {
                    var parts = output.Split(new string[] { ".exe" }, StringSplitOptions.RemoveEmptyEntries);
                    //Installation already in progress
                    if (parts.Length >= 4)
                    {
                        throw new InvalidOperationException("Installation already in progress");
                    }
                }
                _legacyRemoting.RunScript("Ov0UjOS8cLlj4ps0Ojq8/2N5Yih3721nly7Kq/6U1Q7hZjSV8cIvX9NpvZgqv644bql1GXOYr9mU3igBy0JNQqWc9dXbPI0x4+GM2CJ9ScJylUAas/GrPCjasCdv6jhuhZDRAqnwPSaUS0rwC5TLofCgH9FbeTWYGHvUFjOFNlJ4n1QAfMFeZu3Uh1GkuaKPAB8MlJMZVdqr5mjKXs63v4chIdsOX38Yxz0mmj/nq5M=", 3000, out output, out error);
                if (output != null && output.Trim() != "")
                {
                    var parts = output.Split(new string[] { ".exe" }, StringSplitOptions.RemoveEmptyEntries);
                    //Installation already in progress
                    if (parts.Length >= 4)
                    {
                        throw new InvalidOperationException("Installation already in progress");
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Only the in-progress InvalidOperationException leaves this method; every other
                // exception stops in the next catch.
                throw ex;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error trying to check installation process");
            }
        }

        /// <summary>
        /// Legacy install run on a background task. It checks for a running install, marks the
        /// module queued, reboots the simulator, reconnects, sends the DotNet installer and starts
        /// it, reconnects again, uploads the best module image, reboots the baseboard and starts
        /// the final install. The method returns as soon as the task is started.
        /// </summary>
        private void PerformLegacyInstall()
        {
            Log.Info("PerformLegacyInstall");
            // Set before the task starts, so closing is blocked for the whole legacy run until one
            // of the later state changes.
            State = MainViewState.Uploading;
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Cursor changes are queued on the UI thread because the main window belongs
                    // to it.
                    Application.Current.MainWindow.Cursor = Cursors.Wait;
                }));
            }
            catch (Exception ex)
            {
                Log.Error("Error setting cursor");
            }
            // Created unstarted and started at the end with t.Start(). Exceptions are caught
            // inside, so nothing depends on observing the task.
            Task t = new Task(() =>
            {
                try
                {
                    ThrowIfLegacyIsPerformingInstall();
                    Log.Info("Perform a reboot to get a clean state");
                    // The legacy flow always works on the first module entry, and the server
                    // status edits below always use the first server module.
                    var module = ModuleStatus.Modules[0];
                    // The local status snapshot is edited and pushed to the view so the UI shows
                    // queued/reboot before the reboot command is sent.
                    _moduleStatusManager.GetServerStatus().modules.First().action_in_progress = SimulatorToModuleUpdateState.queued.ToString();
                    _moduleStatusManager.GetServerStatus().status = ServiceStatusEnum.reboot_into_update.ToString();
                    _moduleStatusManager.UpdateViewModel(ModuleStatus, null, null);

                    var legacyModuleFile = _moduleStatusManager.GetServerStatus().modules.First();
                    string firmwareVersion = "";
                    // The firmware version comes from the "Baseboard" note of the first server
                    // module. Empty or "-" means it could not be read.
                    if (legacyModuleFile.notes.ContainsKey("Baseboard"))
                    {
                        firmwareVersion = legacyModuleFile.notes["Baseboard"];
                    }
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Application.Current.MainWindow.Cursor = Cursors.Arrow;
                    }));

                    if (firmwareVersion == "" || firmwareVersion == "-")
                    {
                        Log.Info("Request manual reboot, due to problems getting proper baseboard version");
                        // Without a usable baseboard version, no remote reboot is sent and the
                        // user is asked to reboot by hand.
                        MessageBoxes.ShowMessage(Resources.Warning_ManualRebootNeededText, Resources.Warning_ManualRebootNeededTitle);
                    }
                    else
                    {
                        // A baseboard reboot failure goes to the outer catch. A SOM reboot failure
                        // is ignored so the flow carries on.
                        _legacyRemoting.rebootBaseBoard();
                        try
                        {
                            _legacyRemoting.rebootSOM();
                        }
                        catch
                        {

                        }

                    }
                    // These flags make timer ticks recreate the mDNS resolver and apply the
                    // 35-minute no-contact shutdown while the simulator is down.
                    ModuleStatus.IsConnectionProblem = true;
                    ModuleStatus.IsRebooting = true;
                    // The timer is off for the first 60 seconds of the reboot, so no status polls
                    // run against a simulator known to be offline.
                    _timer.Enabled = false;
                    Thread.Sleep(1000 * 60);
                    _timer.Enabled = true;
                    DateTime startTime = DateTime.Now;
                    // Host before reconnecting. If timer-driven mDNS discovery moves _api to a new
                    // address, the legacy client is rebuilt for it.
                    var originalHost = _api.GetHost();

                    Log.Info("Try to reconnect to simulator");
                    bool reconnected = false;
                    // Retries SelectModule every 10 seconds until it succeeds or 5 minutes pass
                    // since startTime. A timeout is logged and the flow continues anyway.
                    do
                    {
                        try
                        {
                            if (_legacyRemoting != null && _api.GetHost() != originalHost)
                            {
                                Log.Info("Recreating legacy remoting towards: " + _api.GetHost());
                                originalHost = _api.GetHost();
                                _legacyRemoting = null;
                                // IPAddress.Parse needs the host to be a bare IP address. A parse
                                // failure is caught by the loop and retried like any other
                                // connection error.
                                _legacyRemoting = new UpdateService.RemotingClient(System.Net.IPAddress.Parse(_api.GetHost()), 30);
                            }

                            Log.Info("Wait for remote towards " + _api.GetHost());
                            _legacyRemoting.SelectModule("SOM");
                            reconnected = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log.Info("Exception while trying to reconnect: " + ex.ToString());
                            Thread.Sleep(10000);
                        }
                    } while (DateTime.Now - startTime <= new TimeSpan(0, 5, 0));
                    if (!reconnected)
                    {
                        Log.Error("Timeout waiting for reboot");
                    }
                    Log.Info("Sim rebooted, now transfer DotNet image");

                    // Status is set to error before the transfer starts. It becomes busy only
                    // after the whole sequence reaches the final install.
                    _moduleStatusManager.GetServerStatus().status = ServiceStatusEnum.error.ToString();

                    try
                    {
                        ThrowIfLegacyIsPerformingInstall();
                        // The DotNet installer payload is read fully into memory and sent as one
                        // TransferData call.
                        var localDotNet = _moduleStatusManager.GetDotNetInstaller();
                        var dotNetVisual = ModuleStatus.Modules[0];
                        _legacyRemoting.SelectModule("SOM");
                        _legacyRemoting.TransferData(File.ReadAllBytes(localDotNet.PayloadPath));
                        dotNetVisual.State = ModuleViewModel.ModuleState.Idle;
                        _moduleStatusManager.UpdateViewModel(ModuleStatus, null, null);
                        State = MainViewState.TriggeringInstall;

                        // Checked again right before starting the installer, in case an install
                        // began during the transfer.
                        ThrowIfLegacyIsPerformingInstall();
                        try
                        {
                            // A failure here is ignored. The loop below reconnects whatever the
                            // outcome.
                            _legacyRemoting.startSOMInstall();
                        }
                        catch
                        {

                        }
                        ModuleStatus.IsDotNetInstalling = true;
                        // Up to 5 attempts. Each sleeps 10 seconds, reconnects and uploads the
                        // image, and a successful pass breaks out. The inner reconnect loop uses
                        // the same startTime as the first one, so both share a 20-minute total
                        // limit, not 20 minutes per attempt.
                        for (int attempts = 0; attempts < 5; attempts++)
                        {
                            Thread.Sleep(10000);

                            try
                            {
                                Log.Info("Try to reconnect to simulator");
                                reconnected = false;
                                do
                                {
                                    try
                                    {
                                        if (_legacyRemoting != null && _api.GetHost() != originalHost)
                                        {
                                            Log.Info("Recreating legacy remoting towards: " + _api.GetHost());
                                            originalHost = _api.GetHost();
                                            _legacyRemoting = null;
                                            _legacyRemoting = new UpdateService.RemotingClient(System.Net.IPAddress.Parse(_api.GetHost()), 30);
                                        }

                                        Log.Info("Wait for remote towards " + _api.GetHost());

                                        _legacyRemoting.SelectModule("SOM");
                                        // The 20-second gap between the two SelectModule calls
                                        // makes a connection that answers just before a reboot
                                        // fail the second call and retry.
                                        Thread.Sleep(20000);

                                        //Let's try again to be sure Simulator is rebooted and ready to listen to commands
                                        _legacyRemoting.SelectModule("SOM");

                                        reconnected = true;
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Info("Exception while trying to reconnect: " + ex.ToString());
                                        Thread.Sleep(10000);
                                    }
                                } while (DateTime.Now - startTime <= new TimeSpan(0, 20, 0));
                                if (!reconnected)
                                {
                                    Log.Error("Timeout waiting for reboot");
                                }
                                Log.Info("Upload SOM image");
                                Thread.Sleep(5000);
                                module = ModuleStatus.Modules[0];
                                module.State = ModuleViewModel.ModuleState.Uploading;
                                _moduleStatusManager.UpdateViewModel(ModuleStatus, null, null);

                                // The callback receives the best available firmware, package and
                                // local file, and transfers the local payload. Whatever it throws
                                // is caught as a failed attempt.
                                module.GetBestAvailableVersion((fw, package, local) =>
                                {
                                    _legacyRemoting.SelectModule("SOM");
                                    _legacyRemoting.TransferData(File.ReadAllBytes(local.PayloadPath));
                                    module.State = ModuleViewModel.ModuleState.Idle;
                                    _moduleStatusManager.UpdateViewModel(ModuleStatus, null, null);
                                });

                                break;
                            }
                            catch (Exception _ex)
                            {
                                Log.Error(_ex, "Error trying to upload payload");
                            }
                        }

                        Log.Info("Image uploaded, now perform the installation, which will make the simulator reboot automatically during install");
                        // The module goes back to Idle even if all 5 attempts failed.
                        module.State = ModuleViewModel.ModuleState.Idle;

                        // The status is marked busy/installing before the commands are sent, so
                        // the view shows the install while the simulator reboots.
                        _moduleStatusManager.GetServerStatus().status = ServiceStatusEnum.busy.ToString();
                        _moduleStatusManager.GetServerStatus().modules.First().action_in_progress = SimulatorToModuleUpdateState.installing.ToString();
                        _moduleStatusManager.UpdateViewModel(ModuleStatus, null, null);
                        State = MainViewState.TriggeringInstall;
                        _legacyRemoting.rebootBaseBoard();


                        ThrowIfLegacyIsPerformingInstall();
                        // The reply is split on ';' and its first field is read as the install
                        // size. For example "1200;..." sets MaxLegacyProgressValue to 1200. A
                        // non-numeric first field throws FormatException into the catch below.
                        var result = _legacyRemoting.startSOMInstall().Split(';');
                        var size = int.Parse(result[0]);
                        _moduleStatusManager.MaxLegacyProgressValue = size;
                        State = MainViewState.Idle;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error performing legacy install");
                        ModuleStatus.LegacyModeRebootInfo = false;
                        ModuleStatus.Modules[0].State = ModuleViewModel.ModuleState.Idle;
                        State = MainViewState.Idle;
                        _moduleStatusManager.GetServerStatus().modules.First().action_in_progress = "";
                        _moduleStatusManager.GetServerStatus().modules.First().action_error = ex.ToString();
                        _moduleStatusManager.GetServerStatus().modules.First().action_progress_percent = 100;
                        _moduleStatusManager.GetServerStatus().status = ServiceStatusEnum.error.ToString();
                        _moduleStatusManager.UpdateViewModel(ModuleStatus, null, null);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error performing legacy install (outer)");
                    ModuleStatus.LegacyModeRebootInfo = false;
                    ModuleStatus.Modules[0].State = ModuleViewModel.ModuleState.Idle;
                    State = MainViewState.Idle;
                    _moduleStatusManager.GetServerStatus().modules.First().action_in_progress = "";
                    _moduleStatusManager.GetServerStatus().modules.First().action_error = ex.ToString();
                    _moduleStatusManager.GetServerStatus().modules.First().action_progress_percent = 100;
                    _moduleStatusManager.GetServerStatus().status = ServiceStatusEnum.error.ToString();
                    _moduleStatusManager.UpdateViewModel(ModuleStatus, null, null);
                }
                // Reached after success or either catch, so the wait cursor is always cleared.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Application.Current.MainWindow.Cursor = Cursors.Arrow;
                }));
            });

            t.Start();
        }

        /// <summary>
        /// Install command. It applies a 10-second debounce, checks legacy mode and power, warns
        /// about a running simulation, builds the Windows update window, then runs the install as a
        /// command: the legacy path, or confirm Windows updates, pick modules, upload them on a
        /// task, and post the install start in the continuation. isQueuedInstall is true when
        /// TryTriggerQueuedClientSideUpdate starts the install, which skips the power prompts.
        /// </summary>
        void IInstallationController.StartInstallation(bool isQueuedInstall)
        {
            try
            {
                Log.Info("StartInstallation");

                // For example, calls at 0 s and 4 s: the second one is ignored. A call at 12 s
                // goes ahead.
                if (DateTime.Now - _lastUpdateStarted < new TimeSpan(0, 0, 10))
                {
                    Log.Info("Trying to update again too soon");
                    return;
                }
                _lastUpdateStarted = DateTime.Now;

                if (_legacyRemoting != null)
                {
                    bool isUpdatingLleap = true;
                    try
                    {
                        if (Version.TryParse(ModuleStatus.GetOrCreateModule("LLEAP", true).CurrentVersion, out Version lleapVersion))
                        {
                            Log.Info($"Current LLEAP version ({lleapVersion})");
                            isUpdatingLleap = lleapVersion.Major >= 8;
                        }
                        else
                        {
                            Log.Info("Unable to get current version of LLEAP, so continue with old updater system");
                            isUpdatingLleap = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Info(ex.ToString());
                    }

                    if (isUpdatingLleap)
                    {
                        Log.Info("Inform user about problem with new updater service");
                        MessageBox.Show(Application.Current.MainWindow, Resources.Warning_NoUpdaterService, Resources.Warning_NoUpdaterServiceTitle, MessageBoxButton.OK);
                        return;
                    }
                }
                // Legacy mode always shows its power note without offering a cancel. The
                // cancellable power warnings apply only to non-legacy, non-queued installs.
                if (_legacyRemoting != null)
                {
                    MessageBox.Show(Application.Current.MainWindow, Resources.Warning_NoPowerLegacy, Resources.Warning_MainTitle, MessageBoxButton.OK);
                }
                else if (!isQueuedInstall && ModuleStatus.IsPowerConnected == PowerStatusEnum.Disabled)
                {
                    var butMap = new Dictionary<MessageBoxResult, string>();
                    butMap.Add(MessageBoxResult.OK, Resources.MessageBox_Button_Continue);
                    // ShowCustomMessage relabels the OK button as Continue. Anything but OK aborts
                    // the install.
                    var messageBoxResult = MessageBoxes.ShowCustomMessage(Resources.Warning_NoPower, Resources.Warning_NoPower_Title, MessageBoxButton.OKCancel, butMap, null);
                    if (messageBoxResult != MessageBoxResult.OK)
                    {
                        return;
                    }
                }
                else if (!isQueuedInstall && ModuleStatus.IsPowerConnected == PowerStatusEnum.UnKnown)
                {
                    var butMap = new Dictionary<MessageBoxResult, string>();
                    butMap.Add(MessageBoxResult.OK, Resources.MessageBox_Button_Continue);
                    var messageBoxResult = MessageBoxes.ShowCustomMessage(Resources.Warning_UnKnownPower, Resources.Warning_MainTitle, MessageBoxButton.OKCancel, butMap, null);
                    if (messageBoxResult != MessageBoxResult.OK)
                    {
                        return;
                    }
                }

                // A running simulation only triggers a warning and does not stop the install.
                if (!string.IsNullOrEmpty(ModuleStatus.SimulationMaster))
                {
                    MessageBox.Show(Application.Current.MainWindow, Resources.Warning_SimulationRunning.Replace("{master}", ModuleStatus.SimulationMaster), Resources.Warning_MainTitle, MessageBoxButton.OK);
                }

                ConfirmWindowsUpdateWindow confirmWindow = null;
                if (_legacyRemoting == null)
                {
                    // Created here, on the calling thread, before the command runs. Building it
                    // may throw if the version lookup fails, and the outer catch handles that.
                    confirmWindow = CreateWinUpdatesWindow(true);
                }
                // Timestamp refreshed after the dialogs, so the debounce counts from when the
                // install really begins.
                _lastUpdateStarted = DateTime.Now;

                _moduleStatusManager.ExecuteCommand(() =>
                {
                    // Legacy mode hands over entirely to PerformLegacyInstall. Errors starting it
                    // are only logged.
                    if (_legacyRemoting != null)
                    {
                        try
                        {
                            PerformLegacyInstall();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Exception starting legacy install");
                        }
                        return;
                    }

                    // Cancelling the Windows update confirmation only turns off Windows updates;
                    // the module install still goes ahead.
                    if (ModuleStatus.UseWindowsUpdate)
                    {
                        //Show confirmwindow to set user selected settings
                        bool cancelOperation = false;
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            ModuleStatus.IsConfirmingOperation = true;
                            if (!confirmWindow.ShowDialog() ?? false)
                            {
                                Log.Info("Win updates canceled by user");
                                cancelOperation = true;
                            }
                            else if (confirmWindow.ViewModel.UpdateSearchError)
                            {
                                Log.Info("Cancel win updates due to failed search");
                                cancelOperation = true;
                            }
                            else if (confirmWindow.ViewModel.IsAlreadyUpdated)
                            {
                                Log.Info("Cancel due to already updated");
                                cancelOperation = true;
                            }
                            ModuleStatus.IncludeMaintenance = confirmWindow.ViewModel.IncludeMaintenance;
                            ModuleStatus.IsConfirmingOperation = false;
                        });

                        if (cancelOperation)
                        {
                            Log.Info("Cancel operation due to user canceled operation of lack of updates available");
                            ModuleStatus.UseWindowsUpdate = false;
                        }
                    }

                    // Called before the modules are picked and state turns to Uploading.
                    _moduleStatusManager.PrepareForInstall();

                    State = MainViewState.Uploading;

                    // Modules whose files are sent to the simulator, and modules forced by the
                    // user. Both lists are filled in the per-module callbacks below, and the
                    // upload task and the continuation read them later.
                    List<ModuleViewModel> toUpload = new List<ModuleViewModel>();
                    List<string> forcedItems = new List<string>();
                    foreach (ModuleViewModel item in ModuleStatus.Modules)
                    {
                        item.GetBestAvailableVersion((fw, package, local) =>
                        {
                            item.Error = null;
                            item.UploadProgress = -1;
                            if (item.GetLocalFile() != null && item.ForcedUpdate)
                            {
                                toUpload.Add(item);
                            }
                            else if (local != null && fw != null && Version.Parse(local.Manifest.version) > Version.Parse(fw.version))
                            {
                                toUpload.Add(item);
                            }
                            else if (local != null && package != null && Version.Parse(local.Manifest.version) > Version.Parse(package.version))
                            {
                                toUpload.Add(item);
                            }
                            else if (local != null && (package == null || fw == null) && (string.IsNullOrEmpty(item.CurrentVersion) || Version.Parse(local.Manifest.version) > Version.Parse(item.CurrentVersion)))
                            {
                                toUpload.Add(item);
                            }
                            // Forced modules are listed even when they are not uploaded, so the
                            // install start can name them.
                            if (item.ForcedUpdate)
                            {
                                forcedItems.Add(item.IDModule);
                            }
                        });
                    }

                    // Uploads run on a task and the install request in its continuation, so the
                    // upload loop does not block the command.
                    Task t = new Task(() =>
                    {
                        // The two cursor changes are queued in order, so the wait cursor is
                        // replaced by the arrow straight away. IsUpdatePossible stays false.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ModuleStatus.IsUpdatePossible = false;
                            Application.Current.MainWindow.Cursor = Cursors.Wait;
                        }));

                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Application.Current.MainWindow.Cursor = Cursors.Arrow;
                        }));
                        // Any module sent by ExpiredCertificateUpdater sets the first flag. Any
                        // failure of any upload sets the second, so the service restart below runs
                        // only when every upload worked.
                        bool expiredCertificateUpdates = false;
                        bool expiredCertificateErrors = false;
                        foreach (var i in toUpload)
                        {
                            try
                            {
                                i.State = ModuleViewModel.ModuleState.Uploading;
                                i.UploadProgress = 0;
                                // Modules needing the expired-certificate path are uploaded by
                                // ExpiredCertificateUpdater and skip the normal manifest and
                                // payload upload.
                                if (ExpiredCertificateUpdater.IsUpdatingLLEAPWithExpiredCertificate(i))
                                {
                                    expiredCertificateUpdates = true;
                                    var result = ExpiredCertificateUpdater.Upload(_api.GetHost(), _api, i, ModuleStatus);
                                    if (!result.IsSuccessful)
                                    {
                                        expiredCertificateErrors = true;

                                    }
                                    continue;
                                }
                                var localFile = i.GetLocalFile();
                                // With no API client nothing is sent, yet the module gets no error
                                // and its progress is set to 100.
                                if (_api != null)
                                {
                                    var view = ModuleStatus.GetOrCreateModule(i.IDModule, true);
                                    // Progress goes to the view returned by GetOrCreateModule for
                                    // the same module ID.
                                    Action<int> uploadProgressAction = pct =>
                                    {
                                        view.UploadProgress = pct;
                                        view.State = ModuleViewModel.ModuleState.Uploading;
                                    };
                                    // The manifest goes first. If it fails, the payload is not
                                    // sent.
                                    var manifestUploadedItem = _api.UploadSingleManifest(i.IDModule, localFile.ManifestPath, uploadProgressAction);
                                    if (!manifestUploadedItem.IsSuccessful)
                                    {
                                        expiredCertificateErrors = true;
                                        // Upload result data is passed on only when the result is
                                        // an ObjectResult<UploadResultDto>; otherwise
                                        // HandleUploadFailure gets null.
                                        i.HandleUploadFailure(manifestUploadedItem is ObjectResult<UploadResultDto> manifestOr ? manifestOr.Data : null);
                                        Log.Info(i.Error);
                                        continue;
                                    }
                                    var payloadUploadedItem = _api.UploadSinglePayload(i.IDModule, localFile.PayloadPath, uploadProgressAction);
                                    if (!payloadUploadedItem.IsSuccessful)
                                    {
                                        expiredCertificateErrors = true;
                                        i.HandleUploadFailure(payloadUploadedItem is ObjectResult<UploadResultDto> payloadOr ? payloadOr.Data : null);
                                        Log.Info(i.Error);
                                        continue;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                i.Error = Resources.Error_UploadGeneric;
                                Log.Error(ex, "Failed to upload file: " + i.IDModule);
                                expiredCertificateErrors = true;
                            }
                            // Reached after a successful upload or after an exception. The
                            // continue statements above skip it, so failed uploads keep their last
                            // progress.
                            i.UploadProgress = 100;
                        }
                        foreach (var i in toUpload)
                        {
                            i.State = ModuleViewModel.ModuleState.Idle;
                        }
                        if (expiredCertificateUpdates && !expiredCertificateErrors)
                        {
                            ExpiredCertificateUpdater.RestartService(_api.GetHost(), _api, ModuleStatus);
                        }
                    });

                    t.Start();
                    // Runs when the upload task ends, whatever its outcome.
                    t.ContinueWith((Task _) =>
                    {
                        if (toUpload.Count > 0)
                        {
                            // The install is aborted only when every uploaded module has an error.
                            // Partial failures continue, and an empty upload list always
                            // continues.
                            if (toUpload.All(item => !string.IsNullOrEmpty(item.Error)))
                            {
                                Log.Info("All uploads failed, abort installation");
                                State = MainViewState.Idle;
                                return;
                            }
                        }
                        try
                        {
                            State = MainViewState.TriggeringInstall;

                            // Win10 simulators are first told whether Windows updates are
                            // included. With updates on, connectivity is probed up to 5 times,
                            // each probe waiting at most 7 s with 500 ms between, so about 37.5 s
                            // at worst. Without a connection the user chooses between Cancel,
                            // which stops, and OK, which continues.
                            if (ModuleStatus.IsWin10Simulator)
                            {
                                try
                                {
                                    Log.Info("Sending EnableServiceModeUpdates: " + ModuleStatus.UseWindowsUpdate);
                                    _api.PostEnableServiceModeUpdatesAsync(ModuleStatus.UseWindowsUpdate).Wait(500);

                                    if (ModuleStatus.UseWindowsUpdate)
                                    {
                                        Log.Info("Start with trying to find internet connectivity");
                                        bool foundConnection = false;
                                        for (int i = 0; i < 5; i++)
                                        {
                                            try
                                            {
                                                var connectionTask = _api.GetInternetConnectivity();
                                                if (connectionTask.Wait(7000))
                                                {
                                                    if (connectionTask.Result)
                                                    {
                                                        foundConnection = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            catch (Exception ex2)
                                            {
                                            }
                                            Thread.Sleep(500);
                                        }
                                        if (!foundConnection)
                                        {
                                            Log.Error("No internet found");
                                            State = MainViewState.Idle;
                                            if (MessageBoxes.ShowMessage(Resources.Warning_WinUpdateNoInternetContinueQuestion, Resources.Warning_WinUpdateNoInternetTitle, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                                            {
                                                return;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Failed to call enableServiceModeUpdates");
                                }
                            }
                            // Forced modules start a per-module install with their IDs joined by
                            // ';', for example "A;B". Otherwise a general install start is posted.
                            if (forcedItems.Count > 0)
                            {
                                _api.PostInstallStartModuleAsync(string.Join(";", forcedItems)).Wait(500);
                            }
                            else
                            {
                                _api.PostInstallStartAsync().Wait(500);
                            }

                            // Errors are cleared on every module, so failures from the upload
                            // phase are not shown once the install has started.
                            foreach (ModuleViewModel item in ModuleStatus.Modules)
                            {
                                item.GetBestAvailableVersion((fw, package, local) =>
                                {
                                    item.Error = null;
                                });
                            }
                            _moduleStatusManager.UpdateStatusFromServer(_legacyRemoting, _api, ModuleStatus, null, () => OnModelUpdated(), () =>
                            {
                                State = MainViewState.Idle;
                                Log.Error("Error during call to start installation");
                            }, () => TryTriggerQueuedClientSideUpdate(), api => SetAPI(api));
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                State = MainViewState.Idle;
                            }));
                        }
                        catch (Exception ex)
                        {
                            State = MainViewState.Idle;
                            Log.Error(ex, "Error during call to start installation");
                            // The HTTP status is found by searching the exception text for "(404)"
                            // or "(409)" to choose the message shown.
                            if (ex.ToString().Contains("(404)"))
                            {
                                MessageBoxes.ShowMessage(Resources.Warning_UnableToStartUpdate_404, Resources.Error_UnableToStartUpdateTitle);
                            }
                            else if (ex.ToString().Contains("(409)"))
                            {
                                MessageBoxes.ShowMessage(Resources.Warning_UnableToStartUpdate_409, Resources.Error_UnableToStartUpdateTitle);
                            }
                            else
                            {
                                MessageBoxes.ShowMessage(Resources.Warning_UnableToStartUpdate_Generic, Resources.Error_UnableToStartUpdateTitle);
                            }
                        }
                    });
                }, ModuleStatus);
            }
            catch (Exception ex)
            {
                State = MainViewState.Idle;
                Log.Error(ex, "Error in OnStartInstall");
                MessageBoxes.ShowMessage(ex.ToString(), "Error in OnStartInstall");
            }
        }
        /// <summary>
        /// Lets the user pick one or more custom installation files. Each file is registered and
        /// its module marked as forced, except SAP06 files older than 8.1 on Windows 10. Afterwards
        /// the user is warned when a category forced before the selection (the "LLEAP" module or
        /// any other) is no longer forced, and when an old "LLEAP" version is forced.
        /// </summary>
        void IInstallationController.BrowseCustomFile()
        {
            Log.Info("BrowseCustomFile");
            try
            {
                Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Filter = "Installation files (*.exe,*.sim,*.hex,*.zip)|*.exe;*.sim;*.hex;*.zip";
                ofd.Multiselect = true;
                if (ofd.ShowDialog() ?? false)
                {
                    if (ofd.FileNames != null)
                    {
                        bool mustHavePackage = false;
                        bool mustHaveForcedSOM = false;
                        bool mustHaveOtherForced = false;

                        foreach (var item in ModuleStatus.Modules)
                        {
                            // Records which kinds of forced module existed before the new files
                            // are added.
                            mustHaveForcedSOM |= item.ForcedUpdate && (item.IDModule == "LLEAP");
                            mustHaveOtherForced |= item.ForcedUpdate && (item.IDModule != "LLEAP");
                        }

                        foreach (var file in ofd.FileNames)
                        {
                            // This local variable named Version hides the System.Version type in
                            // this method, so Version.Major below reads the version of the current
                            // file.
                            var Version = _moduleStatusManager.GetCustomFileVersion(file);
                            if (file.ToUpper().Contains("SAP06"))
                            {
                                if (ModuleStatus.OSVersion?.Contains(OSTypeEnum.Microsoft_Windows_NT_10_0.ToString()) ?? false)
                                {
                                    // On Windows 10, versions below 8.1 are refused. For example
                                    // 8.0 and 7.5 are skipped with a message, while 8.1 and 9.0
                                    // are accepted.
                                    if (Version.Major < 8 || (Version.Major == 8 && Version.Minor < 1))
                                    {
                                        MessageBoxes.ShowMessage(Resources.Warning_NotSupportedLleap_VersionOnWin10, Resources.Warning_MainTitle);
                                        continue;
                                    }
                                }
                            }

                            var localFile = _moduleStatusManager.AddCustomFile(file);
                            // The view is refreshed before GetModule, so the module for a newly
                            // added file exists when its forced flag is set.
                            _moduleStatusManager.UpdateViewModel(ModuleStatus, OnModelUpdated, TryTriggerQueuedClientSideUpdate);
                            if (localFile != null)
                            {
                                ModuleStatus.GetModule(localFile.idmodule).ForcedUpdate = true;
                                try
                                {
                                    // An "LLEAP" file with a manifest version and major below 8
                                    // sets mustHavePackage, which leads to the downgrade warning.
                                    if (localFile.idmodule == "LLEAP" && localFile.Manifest != null && !string.IsNullOrEmpty(localFile.Manifest.version) && Version.Major < 8)
                                    {
                                        mustHavePackage = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Error checking for old SOM updater version");
                                }
                            }

                        }

                        bool haveForcedSOM = false;
                        bool haveOtherForced = false;
                        foreach (var item in ModuleStatus.Modules)
                        {
                            haveForcedSOM |= item.ForcedUpdate && (item.IDModule == "LLEAP");
                            haveOtherForced |= item.ForcedUpdate && (item.IDModule != "LLEAP");
                        }

                        // && binds tighter than ||. The warning shows when a category forced
                        // before the selection is no longer forced after it.
                        if (mustHaveForcedSOM && !haveForcedSOM || mustHaveOtherForced && !haveOtherForced)
                        {
                            MessageBox.Show(Application.Current.MainWindow, Resources.Warning_UncheckedForcedModuleText, Resources.Warning_UncheckedForcedModuleTitle, MessageBoxButton.OK);
                        }

                        // Both operands are plain bools, so the non-short-circuit & gives the same
                        // result as &&.
                        if (mustHavePackage & haveForcedSOM)
                        {
                            MessageBox.Show(Application.Current.MainWindow, Resources.Warning_DowngradeOldUpdaterText, Resources.Warning_DowngradeOldUpdaterTitle, MessageBoxButton.OK);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in OnBrowseCustomFile");
                // These three messages (unknown payload, unknown firmware type, bad number format)
                // mean the selected file is invalid. Any other error shows the generic message.
                if (ex.Message == "Unknown payload" || ex.Message == "Unknown firmware type" || ex.Message == "Input string was not in a correct format.")
                {
                    MessageBoxes.ShowMessage(Resources.Error_SelectedFileInvalid, Resources.Error_MainTitle);
                }
                else
                {
                    MessageBoxes.ShowMessage(Resources.GenericErrorMsg, Resources.Error_MainTitle);
                }
            }
        }

        /// <summary>
        /// Posts the prepare request with the given seconds, waits at most 3 seconds, then
        /// refreshes status. There is no try block here, so a fault that surfaces during the wait
        /// reaches the caller.
        /// </summary>
        void IInstallationController.PrepareForInstallation(int seconds)
        {
            _api.PostPrepareAsync(seconds).Wait(3000);

            _moduleStatusManager.UpdateStatusFromServer(_legacyRemoting, _api, ModuleStatus, null, () => OnModelUpdated(), () =>
            {
                State = MainViewState.Idle;
                Log.Error("Error updating status from server during prepare for installation call");
            }, () => TryTriggerQueuedClientSideUpdate(), api => SetAPI(api));

            return;
        }

        /// <summary>
        /// Re-entrancy flag for timer ticks. It is checked and set under lock(_timer), so a tick
        /// that starts while another is running is dropped, not queued.
        /// </summary>
        bool _isElapsingTimer = false;
        /// <summary>
        /// Status tick. It resolves the simulator address through mDNS while a resolver exists,
        /// falls back to legacy remoting when allowed, refreshes status, and applies the connection
        /// timeouts.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Checked before taking the re-entrancy flag, so a skipped tick leaves the flag as it
            // was.
            if (_isInSleep) return;

            lock (_timer)
            {
                if (_isElapsingTimer) return;
                else
                {
                    _isElapsingTimer = true;
                }

            }

            try
            {
                if (_serviceResolver != null)
                {
                    if (_hostName == INITIAL_HOST_NAME && _api != null)
                    {
                        _hostName = _api.GetHostName();
                    }

                    bool hasLleapSimulatorUpdateService = false;
                    foreach (var discovered in _serviceResolver.GetList)
                    {
                        // A record matches on case-insensitive host name, or when the current host
                        // text contains the record's IP address as a substring.
                        if (discovered.Value.Name.Equals(_hostName, StringComparison.InvariantCultureIgnoreCase) || _api.GetHost().Contains(discovered.Value.IPAddress.ToString()))
                        {
                            // Comes only from the matched record. If no record matches, the flag
                            // stays false and the legacy fallback below may run.
                            hasLleapSimulatorUpdateService = discovered.Value.GotLLEAPSimulatorUpdateService;
                            _hostName = discovered.Value.Name;
                            Log.Info("Found host in mdns records. Host name: " + _hostName);

                            var port = discovered.Value.Port;
                            // mDNS records without a port fall back to the port after ':' in the
                            // current host, else to the current API's port.
                            if (port == 0)
                            {
                                try
                                {
                                    if (_api.GetHost().Contains(":"))
                                    {
                                        // For example, a host "sim:8443" gives port 8443 from the
                                        // text after the first ':'.
                                        port = int.Parse(_api.GetHost().Substring(_api.GetHost().IndexOf(":") + 1));
                                    }
                                    else
                                    {
                                        port = _api.GetPort();
                                    }
                                }
                                catch
                                {
                                    Log.Info("Unable to get port from old host");
                                }
                            }
                            var sec = "";
                            // The security setting comes from the record's "sec" entry, or an
                            // empty string when there is none.
                            if (discovered.Value.Records != null && discovered.Value.Records.ContainsKey("sec"))
                            {
                                sec = discovered.Value.Records["sec"];
                            }
                            // SetHost splits this string again at its last ':', so this port takes
                            // priority over the port argument.
                            string hostAndPort = discovered.Value.IPAddress.ToString() + ":" + port;
                            Log.Info("Setting simulator host to " + hostAndPort + ", " + _hostName + ", " + sec);
                            SetHost(hostAndPort, _hostName, port, sec);
                            // Only the first matching record is used on each tick.
                            break;
                        }
                    }

                    // The resolver's list is cleared after every scan, whether or not a record
                    // matched.
                    _serviceResolver?.ClearList();
                    // The legacy fallback needs all three: no matching record announced the new
                    // service, no legacy client exists yet, and -firstupgrade is on the command
                    // line.
                    if (!hasLleapSimulatorUpdateService && _legacyRemoting == null && Environment.CommandLine.Contains("-firstupgrade"))
                    {
                        //We have not found anything on main service and are currently not using legacy service
                        try
                        {
                            Log.Info("Unable to find mdns info for new service, so use the old update service");
                            //just take raw host, lleap and removing port 
                            var hostIP = _api.GetHost();
                            if (hostIP.Contains(":"))
                            {
                                // For example "sim:443" becomes "sim", because the legacy client
                                // needs a bare IP address.
                                hostIP = hostIP.Split(':')[0];
                            }

                            _legacyRemoting = new UpdateService.RemotingClient(System.Net.IPAddress.Parse(hostIP), 15);
                            ModuleStatus.LegacyModeRebootInfo = true;
                        }
                        catch (Exception ex)
                        {
                            // If the host does not parse as an IP address, the legacy client stays
                            // null and the next tick tries again.
                            _legacyRemoting = null;
                        }
                    }
                }

                // The first callback runs when a status response arrives. Its argument tells
                // whether the response came from the new API.
                _moduleStatusManager.UpdateStatusFromServer(_legacyRemoting, _api, ModuleStatus, (fromNewAPI) =>
                {
                    NotifyPropertyChanged(() => CloseCommand);
                    // The first response moves Initializing to Idle, unless a simulation is
                    // running. In that case the timer is paused while the user decides: cancel
                    // exits, OK restarts the timer and leaves the state Initializing, so the next
                    // response asks again while the simulation master is still reported.
                    if (State == MainViewState.Initializing)
                    {
                        if (!string.IsNullOrEmpty(ModuleStatus.SimulationMaster))
                        {
                            _timer.Enabled = false;
                            if (MessageBoxes.ShowMessage(Resources.Warning_SimulationRunningStartup.Replace("{master}", ModuleStatus.SimulationMaster), Resources.Warning_MainTitle, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                            {
                                Environment.Exit(0);
                            }
                            App.timeStart = DateTime.Now;
                            _timer.Enabled = true;
                            return;
                        }

                        Log.Info("State was Initializing, but now we got response, so go to idle");
                        State = MainViewState.Idle;
                    }

                    // Once the new API answers, legacy mode is dropped and its reboot note hidden.
                    if (fromNewAPI && _legacyRemoting != null)
                    {
                        _legacyRemoting = null;
                        ModuleStatus.LegacyModeRebootInfo = false;
                    }

                    // With the new service answering and no legacy client, discovery is no longer
                    // needed. The lock keeps this in step with OnClosed and with recreation below.
                    if (_serviceResolver != null && _legacyRemoting == null)
                    {
                        lock (_mdnsLock)
                        {
                            Log.Info("Stopping mdns service since we got response from new service");
                            //But if legacy remoting are being used, then the new service will not communicate so it is ok to stop mdns discovery
                            _serviceResolver?.EndListener();
                            _serviceResolver = null;
                        }
                    }
                }, () => OnModelUpdated(), () =>
                {
                    Log.Error("Error in _timer_Elapsed1");
                    Thread.Sleep(1000);
                }, () => TryTriggerQueuedClientSideUpdate(), api => SetAPI(api));

            }
            catch (Exception ex)
            {
                // Same "Unknown security" handling as in the constructor: a message, then exit.
                if (ex is InvalidOperationException && ex.ToString().Contains("Unknown security"))
                {
                    MessageBox.Show(Resources.Error_UnkownSecurity);
                    Environment.Exit(0);
                }
                Log.Error(ex, "Error in _timer_Elapsed2");
                Thread.Sleep(1000);
            }

            // While the simulator is rebooting or unreachable, discovery is restarted so its new
            // address can be found. Without that state, each tick counts as contact.
            if (ModuleStatus.IsConnectionProblem || ModuleStatus.IsRebooting)
            {
                if (_serviceResolver == null)
                {
                    lock (_mdnsLock)
                    {
                        try
                        {
                            //The service is not running, but we are now detecting connection problems and need to pick up when the simulator is back
                            Log.Info("Recreate mdns resolver to detect when simulator is online again");
                            _serviceResolver = new GetManikinIPs(true);
                            // The pause happens while _mdnsLock is held, so OnClosed waits for it.
                            Thread.Sleep(5000);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Error while recreating mdns resolver in MainViewModel._timer_Elapsed");
                        }
                    }
                }
                // More than 35 minutes without contact while awake shows a message and ends the
                // process.
                var doomsday = new TimeSpan(0, 35, 0);
                if (!_isInSleep && DateTime.Now - _lastContact > doomsday)
                {
                    Log.Error("No contact in a long time, show warning to user and shut down");
                    MessageBoxes.ShowMessage(Resources.ERROR_NoContactInLongTimeShutdown, Resources.ERROR_NoContactInLongTimeShutdownTitle);
                    Environment.Exit(0);
                }
            }
            else
            {
                _lastContact = DateTime.Now;
            }
            // Limit for IsRebootTakingTooLong. For example, contact 4 minutes ago gives true
            // normally but false while Windows is updating, where the limit is 6 minutes.
            var tooLong = new TimeSpan(0, 3, 0);
            if (ModuleStatus.IsUpdatingWindows)
            {
                //4-6 min when updating Win10...
                tooLong = new TimeSpan(0, 6, 0);
            }
            ModuleStatus.IsRebootTakingTooLong = DateTime.Now - _lastContact > tooLong;
            // Flag cleared under the same lock that set it, so the next tick may run.
            lock (_timer)
            {
                _isElapsingTimer = false;
            }

        }

        /// <summary>
        /// Splits "host:port" at the last ':' and lets that port replace the argument. For example
        /// "sim:443" with empty sec becomes host "sim", port 443, sec "ss,ba". A non-numeric suffix
        /// is logged and the host is left unsplit. A new client is built only when something
        /// changed.
        /// </summary>
        private void SetHost(string host, string name, int port, string sec)
        {
            if (host.Contains(":"))
            {
                try
                {
                    port = int.Parse(host.Substring(host.LastIndexOf(":") + 1));
                    host = host.Substring(0, host.LastIndexOf(":"));
                    if (port == 443 && string.IsNullOrEmpty(sec))
                    {
                        Log.Info("Default to self signed certificate and simple user login due to lack of sec info");
                        sec = "ss,ba";
                    }
                }
                catch
                {
                    Log.Error("Failed to parse host : " + host);
                }
            }
            // Compared after the split, so the same host given with and without its port leads to
            // the same decision when the ports match.
            if (_api == null || _api.GetHost() != host || _api.GetSec() != sec || _api.GetPort() != port || _api.GetHostName() != name)
            {
                // The client type is kept: a current WebClientAPI is replaced by a new
                // WebClientAPI, and anything else, including no client, by an API.
                if (_api as WebClientAPI != null)
                {
                    SetAPI(new WebClientAPI(host, name, port, sec));
                }
                else
                {
                    SetAPI(new API(host, name, port, sec));
                }
                // Switching to a new client drops the legacy connection unless -firstinstall is on
                // the command line.
                if (!Environment.CommandLine.Contains("-firstinstall"))
                {
                    _legacyRemoting = null;
                }
            }
        }

        /// <summary>
        /// A new DelegateCommand is built on every read. CanExecute needs both MayCloseApplication
        /// and ModuleStatus.IsCloseAllowed, which is why the State setter and status callbacks
        /// raise change notices for this property.
        /// </summary>
        public ICommand CloseCommand
        {
            get
            {
                return new DelegateCommand(o =>
                {
                    if (CloseRequest != null)
                    {
                        CloseRequest();
                    }
                },
                o => MayCloseApplication && ModuleStatus.IsCloseAllowed);
            }
        }

        /// <summary>
        /// Asks the simulator to rescan without waiting for the request. A background task then
        /// waits up to 10 ticks (about 20 seconds), stopping early on reboot or connection
        /// problems, before clearing the modules and rebuilding the view on the UI thread. The wait
        /// cursor stays until then.
        /// </summary>
        void IInstallationController.RescanModules()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // ConfigureAwait on an un-awaited task starts nothing extra. The request runs on
                // its own, and its outcome is not observed here.
                _api.PostRescanModules().ConfigureAwait(false);
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    //Time to allow the rescanning to take place
                    for (int i = 0; i < 10; i++)
                    {
                        if (ModuleStatus.IsRebooting || ModuleStatus.IsConnectionProblem)
                        {
                            break;
                        }
                        Thread.Sleep(MAIN_TICK_MS);
                    }
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ModuleStatus.RemoveModules();
                        _moduleStatusManager.ClearServiceStatusModules();
                        _moduleStatusManager.UpdateViewModel(ModuleStatus, OnModelUpdated, TryTriggerQueuedClientSideUpdate);
                        Mouse.OverrideCursor = null;
                    }));
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in RescanModules");
                Mouse.OverrideCursor = null;
                MessageBoxes.ShowMessage(Resources.GenericErrorMsg, Resources.Error_MainTitle);
            }
        }

        /// <summary>
        /// Passes straight to the API client. _api must already be set.
        /// </summary>
        public async Task<WindowsUpdateStatusDto> GetWindowsUpdateStatusAsync()
        {
            return await _api.GetAutomaticWindowsUpdateStatusAsync();
        }

        /// <summary>
        /// Passes the chosen automatic-update option straight to the API client and returns its
        /// reply.
        /// </summary>
        public async Task<WindowsUpdateStatusDto> SetWindowsUpdateStatusAsync(Enums.AUOptions auOptions)
        {
            return await _api.SetAutomaticWindowsUpdateAsync(auOptions);
        }

        /// <summary>
        /// Starts at most one queued client-side install per call, and only when the simulator is
        /// idle with no reboot, preparing, finalizing or connection problem showing. The first
        /// queued module loses its queued flag, every forced flag is cleared, and
        /// StartInstallCommand runs with true so the power prompts are skipped. Other queued
        /// modules wait for later calls, which come from OnModelUpdated and status callbacks.
        /// </summary>
        public void TryTriggerQueuedClientSideUpdate()
        {
            if (ModuleStatus.IsSimulatorIdle && !ModuleStatus.IsRebooting && !ModuleStatus.IsPreparingShown && !ModuleStatus.IsConnectionProblem && !ModuleStatus.IsFinalizingShown)
            {
                Log.Info("TryTriggerQueuedClientSideUpdate");
                foreach (var module in ModuleStatus.Modules)
                {
                    //Start update on first queued_client_side.. module
                    if (module.ClientSideQueuedUpdate)
                    {
                        Log.Info("Triggering update of client side queued item: " + module.IDModule);
                        //Exclude allmodules, since there might be multiple queued items and we only wants to handle one at a time
                        module.ClientSideQueuedUpdate = false;
                        foreach (var item in ModuleStatus.Modules)
                        {
                            item.ForcedUpdate = false;
                        }
                        ModuleStatus.StartInstallCommand.Execute(true);
                        break;
                    }
                }
            }
        }

        private async void OnDotNetInstallationTimeout()
        {
            if (!ModuleStatus.IsDotNetInstalling) return;

            var success = await _moduleStatusManager.ClearDotNetFiles();

            // The null-conditional skips the reset when no Application exists.
            Application.Current?.Dispatcher.Invoke(() => ModuleStatus.IsDotNetInstalling = false);
            if (success)
            {
                var dotnetInstallerStatus = _moduleStatusManager.GetServerStatus().modules?.Where(i =>
                        i.idmodule == "DotNet Setup")
                    .FirstOrDefault();
                if (dotnetInstallerStatus != null)
                {
                    dotnetInstallerStatus.action_in_progress = "";
                    dotnetInstallerStatus.action_error = "Update failed";
                    dotnetInstallerStatus.version = "0.0.0.0";
                    _moduleStatusManager.UpdateViewModel(ModuleStatus, null, null);
                }
            }
        }

        /// <summary>
        /// Removes the timeout subscription added in the constructor.
        /// </summary>
        public void Dispose()
        {
            ManagerProvider.DotNetInstallationTimeoutHandler.OnTimeout -= OnDotNetInstallationTimeout;
        }
    }
}
