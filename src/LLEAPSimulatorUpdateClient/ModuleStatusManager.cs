/*
 * Polls a simulator's update service for module status and turns the result into state on a
 * ModuleStatusViewModel. UpdateStatusFromServer asks the API without blocking and finishes in a
 * continuation. Once the API has failed, it also reads a legacy remoting client, from which it
 * builds a single LLEAP module. Both paths store the result in _serviceStatus and call
 * UpdateViewModel, which runs UpdateViewModelInvoked on the WPF dispatcher. That method runs a
 * fixed order of static helpers: merge server and local modules, apply forced firmware versions,
 * work out progress and overlay flags, sort, then check the .NET and communication states. A small
 * state machine guarded by StateLock keeps polls from overlapping and lets ExecuteCommand run work
 * in the background while polls only redraw the view.
 */
using Lleap.Common.Logger;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.UserInterface;
using LLEAPSimulatorUpdateClient.Helpers;
using UpdateService;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Runtime.Remoting;
using UpdateServiceCommonLibrary;
using System.Windows;
using LLEAPSimulatorUpdateClient.Properties;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace LLEAPSimulatorUpdateClient
{
    /// <summary>
    /// One instance holds the last service status, the last installation schedule and per-install
    /// flags. These are read and written by the polling caller, by the API continuation on the
    /// thread pool and by dispatcher callbacks.
    /// </summary>
    class ModuleStatusManager
    {
        /// <summary>
        /// Only AssertStateAndSet checks transitions. The API continuation, ExecuteCommand and the
        /// error paths assign State directly.
        /// </summary>
        enum ModuleStatusManagerState
        {
            Idle,
            Initializing,
            UpdatingViewmodel,
            ExecutingCommand
        }
        /// <summary>
        /// Key used for LocalModules lookups, for viewmodel.GetModule and for matching server
        /// module ids.
        /// </summary>
        public static readonly string Module_LLEAP = "LLEAP";

        /// <summary>
        /// The module id of the .NET setup package installed before LLEAP.
        /// </summary>
        public static readonly string Module_DotNet = "DotNet Setup";

        public static readonly Version Q7_MinimumVersion = new Version(8, 7, 1, 0);

        ModuleStatusManagerState State;

        /// <summary>
        /// Raw status strings the service reports while rebooting between partitions. They are
        /// compared against ServiceStatusDto.status as plain strings.
        /// </summary>
        const string RebootIntoProtectedStatus = "reboot_into_protected";
        const string RebootIntoUpdateStatus = "reboot_into_update";
        const string CommitAndRebootStatus = "commit_and_reboot_into_protected";
        /// <summary>
        /// A module error containing this text counts as skipped, not failed. AnyError and the
        /// firmware failure statistics both ignore it.
        /// </summary>
        const string ERROR_SKIPPED = "Skipped:";
        /// <summary>
        /// An executed firmware error containing this text makes
        /// UpdateBaseboardCommunicationErrorStats show its dialog at once.
        /// </summary>
        const string ERROR_COMMUNICATION = "Communication";
        /// <summary>
        /// A LLEAP current version equal to this counts as unknown, the same as an empty one, when
        /// deciding IsRescanningShown.
        /// </summary>
        const string MISSING_VERSION = "0.0.0.0";

        /// <summary>
        /// Latched true once the finalizing or rebooting overlay is shown. It enables the
        /// last-install fetch and the downgrade check, and only PrepareForInstall clears it.
        /// </summary>
        bool _installationHasBeenPerformed = false;   // not serialized
        /// <summary>
        /// Recomputed on every view update from whether the LLEAP module is queued or installing.
        /// </summary>
        bool _installationOfLLEAPHasStarted = false;  // not serialized
        /// <summary>
        /// Keeps the communication-issue dialog to one showing until PrepareForInstall resets it.
        /// </summary>
        bool _communicationIssueShown = false;        // not serialized
        /// <summary>
        /// Set when an API poll fails. No code here clears it, so from then on every poll that is
        /// given a legacy client also runs the legacy path.
        /// </summary>
        bool _haveFailedNormalAPI = false;
        #region LocalVariables to serialize

        /// <summary>
        /// Denominator for legacy progress. A value of zero or below is raised to 1 before
        /// dividing, and that raised value is kept.
        /// </summary>
        public int MaxLegacyProgressValue { get; set; }

        /// <summary>
        /// Latest status. A successful API poll replaces it as a whole; the legacy path fills it in
        /// place.
        /// </summary>
        ServiceStatusDto _serviceStatus = new ServiceStatusDto();
        /// <summary>
        /// May be null after PrepareForInstall, so readers use null-conditional access until the
        /// next fetch.
        /// </summary>
        InstallationScheduleModel _lastInstallStatus = null;

        #endregion

        /// <summary>
        /// Its LegacyRemoting is replaced on every poll that has an API, so the .NET check reaches
        /// that API's host.
        /// </summary>
        DotNetInstallationChecker _dotNetInstallationChecker = new(null);

        /// <summary>
        /// Guards only the check-and-set in AssertStateAndSet. Direct assignments to State
        /// elsewhere do not take it.
        /// </summary>
        object StateLock = new object();

        public ModuleStatusManager()
        {
            _lastInstallStatus = new InstallationScheduleModel();
        }

        /// <summary>
        /// Linear scan of the local module files that returns the first one with the .NET setup id,
        /// or null when none is loaded.
        /// </summary>
        public LocalModuleFile GetDotNetInstaller()
        {
            foreach (LocalModuleFile local in ManagerProvider.LocalModuleFileManager.LocalModules.Values)
            {
                if (local.idmodule == "DotNet Setup")
                {
                    return local;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks and sets as one step under the lock, so two callers cannot both leave the same
        /// state. For example, calling Initialize during a poll throws "Unable to enter state
        /// Initializing when not in Idle (was UpdatingViewmodel)".
        /// </summary>
        void AssertStateAndSet(ModuleStatusManagerState mustBeThisState, ModuleStatusManagerState setThisState)
        {
            lock (StateLock)
            {
                if (State != mustBeThisState)
                {
                    throw new InvalidOperationException("Unable to enter state " + setThisState.ToString() + " when not in " + mustBeThisState.ToString() + " (was " + State.ToString() + ")");
                }
                State = setThisState;
            }
        }

        /// <summary>
        /// Only allowed from Idle. It returns State to Idle after the local module files are
        /// loaded.
        /// </summary>
        public void Initialize()
        {
            AssertStateAndSet(ModuleStatusManagerState.Idle, ModuleStatusManagerState.Initializing);

            ManagerProvider.LocalModuleFileManager.Initialize();

            AssertStateAndSet(ModuleStatusManagerState.Initializing, ModuleStatusManagerState.Idle);
        }

        /// <summary>
        /// Clears per-install flags before a new install. With _lastInstallStatus null, executed
        /// steps are ignored until a later poll fetches the schedule again.
        /// </summary>
        public void PrepareForInstall()
        {
            _lastInstallStatus = null;
            _installationHasBeenPerformed = false;
            _installationOfLLEAPHasStarted = false;
            _communicationIssueShown = false;
        }

        public ServiceStatusDto GetServerStatus()
        {
            return _serviceStatus;
        }

        /// <summary>
        /// Replaces the cached status without polling. The next UpdateViewModel renders from it.
        /// </summary>
        internal void SetServiceStatusManually(ServiceStatusDto serviceStatus)
        {
            _serviceStatus = serviceStatus;
        }

        /// <summary>
        /// When the maintenance currently running was first seen. DateTime.MinValue means none is
        /// running. It is passed by ref so the static helper can keep it across polls.
        /// </summary>
        DateTime _maintenanceStarted = DateTime.MinValue;

        /// <summary>
        /// Returns at once if it has neither client or a poll is already updating. During a command
        /// it only redraws from the cached status. The legacy pass runs on the calling thread and
        /// passes false to whenDone. The API pass only starts the request and returns; its
        /// continuation updates the view, sets Idle and passes true to whenDone.
        /// </summary>
        public void UpdateStatusFromServer(RemotingClient legacyRemoting, API api, ModuleStatusViewModel viewModel, Action<bool> whenDone = null, Action onChangeCallback = null, Action OnError = null, Action onContinueUpdateCallback = null, Action<API> onStatusResultCallback = null)
        {
            if (api != null)
            {
                // This runs before the null and state checks, so even a skipped poll replaces the
                // checker's client. The host must parse as an IP address or IPAddress.Parse throws
                // here.
                _dotNetInstallationChecker.LegacyRemoting = new RemotingClient(IPAddress.Parse(api.GetHost()), 60);
            }
            if (api == null && legacyRemoting == null)
            {
                return;
            }
            // This check is not under the lock. A racing call is still stopped by
            // AssertStateAndSet below, which throws into the outer catch.
            if (State == ModuleStatusManagerState.UpdatingViewmodel)
            {
                return;
            }

            // While a command runs, the simulator is not contacted. The view is redrawn from
            // whatever status is cached.
            if (State == ModuleStatusManagerState.ExecutingCommand)
            {
                UpdateViewModel(viewModel, onChangeCallback, onContinueUpdateCallback);
                return;
            }
            // The legacy pass runs only after an API poll has failed, and only when a legacy
            // client is given.
            if (legacyRemoting != null && _haveFailedNormalAPI)
            {
                try
                {
                    AssertStateAndSet(ModuleStatusManagerState.Idle, ModuleStatusManagerState.UpdatingViewmodel);
                    // The status is built once. ClearServiceStatusModules sets modules to null so
                    // the next legacy poll rebuilds it.
                    if (_serviceStatus.modules == null)
                    {
                        #region create SOM fake
                        _serviceStatus.simulator_serial = legacyRemoting.GetSimulatorSerial();
                        _serviceStatus.software_environment_version = legacyRemoting.GetSOMImageVersion();
                        // The last "-name:" argument wins. For example, "-name:Sim A" sets the
                        // name to "Sim A".
                        foreach (var arg in Environment.GetCommandLineArgs())
                        {
                            if (arg.StartsWith("-name:"))
                            {
                                _serviceStatus.simulator_name = arg.Substring("-name:".Length);
                            }
                        }
                        legacyRemoting.SelectModule("SOM");
                        // Takes the third ';'-separated field, then normalises it. For example,
                        // "7.3 (Build 12)" becomes "7.3 .Build 12)", then "7.3 .Build 12", then
                        // "7.3.Build12", then "7.3.12". Fewer than three fields throws, which the
                        // outer catch handles.
                        string legacyVer = legacyRemoting.GetVer().Split(';')[2];
                        if (legacyVer.Contains("("))
                        {
                            legacyVer = legacyVer.Replace("(", ".");
                        }
                        if (legacyVer.Contains(")"))
                        {
                            legacyVer = legacyVer.Replace(")", "");
                        }
                        if (legacyVer.Contains(" "))
                        {
                            legacyVer = legacyVer.Replace(" ", "");
                        }
                        if (legacyVer.Contains("Build"))
                        {
                            legacyVer = legacyVer.Replace("Build", "");
                        }
                        // The legacy status always holds exactly one module, LLEAP, with a fixed
                        // note.
                        _serviceStatus.modules = new List<ModuleStatusModel>()
                           {

                                new ModuleStatusModel()
                                {
                                    idmodule = "LLEAP",
                                    version = legacyVer,
                                    notes = new Dictionary<string, string>()
                                    {
                                        {
                                            "Baseboard", "2.9"
                                        }
                                    }
                                }
                            };
                        #endregion
                    }
                    // Get module state
                    try
                    {
                        legacyRemoting.SelectModule("SOM");
                        ModuleViewModel mod = viewModel.GetOrCreateModule(Module_LLEAP, true);
                        // Progress is only asked for while the view shows LLEAP installing or
                        // uploading.
                        if (mod.IsInstalling || mod.State == ModuleViewModel.ModuleState.Uploading)
                        {
                            string result = legacyRemoting.GetProgressStatus();
                            if (result != null)
                            {
                                if (MaxLegacyProgressValue <= 0)
                                {

                                    MaxLegacyProgressValue = 1;
                                }
                                {
                                    // Integer arithmetic. For example, a result of "37" with
                                    // MaxLegacyProgressValue 50 gives 3700 / 50 = 74. A
                                    // non-numeric result throws into the catch below, which treats
                                    // it as a reboot.
                                    _serviceStatus.modules.First().action_progress_percent = 100 * (int.Parse(result)) / MaxLegacyProgressValue;
                                }
                            }
                        }
                        viewModel.IsRebooting = false;
                        viewModel.IsConnectionProblem = false;
                    }
                    catch
                    {
                        // Losing the link while LLEAP is installing is taken as the install
                        // finishing: the module is marked executed at 100 percent and the view
                        // shows a reboot.
                        if (_serviceStatus.modules.First().action_in_progress == InstallationStateEnum.installing.ToString())
                        {
                            _serviceStatus.modules.First().action_executed = true;
                            _serviceStatus.modules.First().action_progress_percent = 100;
                        }
                        viewModel.IsRebooting = true;
                        viewModel.IsConnectionProblem = true;
                    }



                    UpdateViewModel(viewModel, onChangeCallback, onContinueUpdateCallback);
                    if (whenDone != null)
                    {
                        whenDone(false);
                    }
                    // Blocks the calling thread for five seconds, which slows polling while the
                    // simulator reboots.
                    if (viewModel.IsRebooting)
                    {
                        Thread.Sleep(5000);
                    }
                }
                catch (Exception exc)
                {
                    viewModel.IsRebooting = true;
                    viewModel.IsConnectionProblem = true;
                    Log.Error(exc, $"Exception in legacy handling");
                }
                // There is no return here. After the legacy pass, the API is also tried in the
                // same call.
                State = ModuleStatusManagerState.Idle;
            }

            // Try using API
            try
            {
                // A failure here, or while starting the request, goes to the outer catch at the
                // end of the method.
                AssertStateAndSet(ModuleStatusManagerState.Idle, ModuleStatusManagerState.UpdatingViewmodel);

                if (api != null)
                {
                    var timeout = 5;
                    // ContinueWith with an async lambda gives back a task that nobody awaits.
                    // State stays UpdatingViewmodel until the continuation sets Idle. t.Result
                    // rethrows a failed request as an AggregateException, which the catch below
                    // handles.
                    api.GetStatus(onStatusResultCallback, timeout).ContinueWith(async t =>
                    {
                        try
                        {


                            // Replaces the whole status, so any modules the legacy path built are
                            // dropped.
                            _serviceStatus = t.Result;

                            viewModel.IsRebooting = false;
                            viewModel.IsConnectionProblem = false;
                            // A reboot-type status marks the view as rebooting and as having a
                            // connection problem. A null status makes Equals throw, which the
                            // catch below handles as an API failure.
                            if (_serviceStatus.status.Equals(RebootIntoProtectedStatus) ||
                                _serviceStatus.status.Equals(RebootIntoUpdateStatus) ||
                                _serviceStatus.status.Equals(CommitAndRebootStatus) ||
                                _serviceStatus.status.Equals(ServiceStatusEnum.rebooting.ToString()) ||
                                _serviceStatus.status.Equals(ServiceStatusEnum.rebooting_to_windows.ToString()) ||
                                _serviceStatus.status.Equals(ServiceStatusEnum.rebooting.ToString()))
                            {
                                viewModel.IsRebooting = true;
                                viewModel.IsConnectionProblem = true;
                            }
                            #region InstallationStatus
                            try
                            {
                                // The last-install schedule is fetched only after an install has
                                // been seen, or when the client runs with -summary.
                                if (_installationHasBeenPerformed || Environment.CommandLine.Contains("-summary"))
                                {
                                    var stat = await api.GetStatusLastInstall();

                                    _lastInstallStatus = stat;
                                }
                            }
                            catch (System.UnauthorizedAccessException)
                            {
                                Log.Info($"Got 401 Unauthorized from server when calling {nameof(API.GetStatusLastInstall)} from client of type {api.GetType()}");
                                // On 401 the callback gets a new API for the same host, port and
                                // sec value.
                                onStatusResultCallback?.Invoke(new API(api.GetHost(), api.GetHostName(), api.GetPort(), api.GetSec()));
                                // Ends this poll without redrawing the view or calling whenDone.
                                // The callback is expected to start over with the new API.
                                State = ModuleStatusManagerState.Idle;
                                return;
                            }
                            catch (Exception exc)
                            {
                                // Any other failure is only logged. The view is still updated
                                // using the previous schedule.
                                Log.Error(exc, $"Error getting last install status");
                            }
                            #endregion


                            UpdateViewModel(viewModel, onChangeCallback, onContinueUpdateCallback);

                            // Idle is set before whenDone so the callback can start the next poll
                            // at once.
                            State = ModuleStatusManagerState.Idle;
                            if (whenDone != null)
                            {
                                whenDone(true);
                            }
                        }
                        catch (Exception exc)
                        {
                            Log.Error(exc, $"Error in ModuleStatusManager.Update.GetStatus");
                            // From now on, polls given a legacy client use the legacy path first.
                            _haveFailedNormalAPI = true;
                            try
                            {
                                if (legacyRemoting != null)
                                {
                                    // With a legacy client, the error is left for the next legacy
                                    // poll. Neither the view nor OnError is touched here.
                                    State = ModuleStatusManagerState.Idle;
                                    CheckForDowngradeShutdown();

                                    return;
                                }

                                // Classifies the last known status. A reboot-type status means the
                                // lost link is expected and is logged as info. Anything else marks
                                // a connection problem and is logged as an error.
                                ServiceStatusEnum status = ServiceStatusEnum.idle;
                                Enum.TryParse(_serviceStatus.status, out status);
                                if (status.ToString().Equals(RebootIntoProtectedStatus) ||
                                    status.ToString().Equals(RebootIntoUpdateStatus) ||
                                    status.ToString().Equals(CommitAndRebootStatus) ||
                                    status == ServiceStatusEnum.rebooting ||
                                    status == ServiceStatusEnum.rebooting_to_windows ||
                                    status == ServiceStatusEnum.rebooted)
                                {
                                    viewModel.IsRebooting = true;
                                    viewModel.IsConnectionProblem = true;
                                    Log.Info("Simulator is rebooting");
                                }
                                else
                                {
                                    viewModel.IsConnectionProblem = true;
                                    Log.Error(exc, $"Error2 in ModuleStatusManager.Update");
                                }
                                if (legacyRemoting == null)
                                {
                                    UpdateViewModel(viewModel, onChangeCallback, onContinueUpdateCallback);
                                }
                                State = ModuleStatusManagerState.Idle;
                                // OnError runs after State is Idle, so it may start a new poll.
                                OnError?.Invoke();
                                CheckForDowngradeShutdown();

                            }
                            catch (Exception exc2)
                            {
                                // Makes sure State returns to Idle even if the error handling
                                // itself throws.
                                State = ModuleStatusManagerState.Idle;
                                Log.Error(exc2, $"Error3 in ModuleStatusManager.Update.OnError");
                                _haveFailedNormalAPI = true;
                            }
                        }
                    });
                }


            }
            catch (Exception exc)
            {
                // A synchronous failure with a legacy client is swallowed after resetting State.
                if (legacyRemoting != null)
                {
                    State = ModuleStatusManagerState.Idle;
                    return;
                }

                // Without a legacy client, the status is classified the same way as in the
                // continuation. The exception then goes back to the caller with State already
                // Idle.
                ServiceStatusEnum status = ServiceStatusEnum.idle;
                Enum.TryParse(_serviceStatus.status, out status);
                if (status.ToString().Equals(RebootIntoProtectedStatus) ||
                    status.ToString().Equals(RebootIntoUpdateStatus) ||
                    status.ToString().Equals(CommitAndRebootStatus) ||
                    status == ServiceStatusEnum.rebooting ||
                    status == ServiceStatusEnum.rebooting_to_windows ||
                    status == ServiceStatusEnum.rebooted)
                {
                    viewModel.IsRebooting = true;
                    Log.Info("Simulator is rebooting");
                }
                else
                {
                    Log.Error(exc, $"Error1 in ModuleStatusManager.Update");
                }
                State = ModuleStatusManagerState.Idle;
                throw exc;
            }

            // A started request's continuation returns State to Idle itself.
            if (api == null)
            {
                State = ModuleStatusManagerState.Idle;
            }
        }


        private void CheckForDowngradeShutdown()
        {
            if (_installationHasBeenPerformed)
            {
                if (_serviceStatus?.modules != null)
                {
                    foreach (var mod in _serviceStatus?.modules)
                    {
                        lock (mod)
                        {
                            if (mod.idmodule == ModuleStatusManager.Module_LLEAP && mod.action_executed)
                            {
                                try
                                {
                                    var updaterSomVersion = Version.Parse(ManagerProvider.LocalModuleFileManager.LocalModules[ModuleStatusManager.Module_LLEAP].Manifest.version);
                                    if (updaterSomVersion.Major < 8)
                                    {
                                        mod.action_executed = false; // this way,we'll know without a doubt that someone didn't cancel.
                                        MessageBoxes.ShowMessage(Properties.Resources.Warning_DowngradeOldUpdaterTextPostInstall, Properties.Resources.Warning_DowngradeOldUpdaterTextPostInstallTitle);
                                        // Message box explains what is happening
                                        Environment.Exit(0);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    Log.Error(exc, "Error checking for old SOM updater version");
                                }
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// All six fields zero counts as Connected, as does either battery reporting ConnStat 1.
        /// Otherwise, either ConnStat of 0 gives NotConnected. For example, Batt1ConnStat 0 with
        /// charge 40 gives NotConnected, and both ConnStat values 2 give UnKnown.
        /// </summary>
        public PowerStatusEnum GetPowerStatus(T_BATTERIES_STAT batteriesStats)
        {
            if (batteriesStats.Batt1ConnStat == 0 && batteriesStats.Batt1RelativeChargeState == 0 && batteriesStats.Batt1TimeToEmpty == 0 &&
                batteriesStats.Batt2ConnStat == 0 && batteriesStats.Batt2RelativeChargeState == 0 && batteriesStats.Batt2TimeToEmpty == 0)
            {
                return PowerStatusEnum.Connected;
            }

            if (batteriesStats.Batt1ConnStat == 1 || batteriesStats.Batt2ConnStat == 1)
            {
                return PowerStatusEnum.Connected;
            }

            if (batteriesStats.Batt1ConnStat == 0 || batteriesStats.Batt2ConnStat == 0)
            {
                return PowerStatusEnum.NotConnected;
            }

            return PowerStatusEnum.UnKnown;
        }


        public LocalModuleFile AddCustomFile(string path)
        {
            return ManagerProvider.LocalModuleFileManager.AddCustomFile(path);
        }

        public Version GetCustomFileVersion(string path)
        {
            return ManagerProvider.LocalModuleFileManager.GetVersionFromPayload(path);
        }

        /// <summary>
        /// Sets State without AssertStateAndSet, so it overrides any state. State is restored when
        /// the command ends, also after an exception.
        /// </summary>
        public void ExecuteCommand(Action command, ModuleStatusViewModel viewmodel)
        {
            // A poll still waiting for its answer ends in Idle, so Idle is restored after it.
            ModuleStatusManagerState curState = State == ModuleStatusManagerState.UpdatingViewmodel ? ModuleStatusManagerState.Idle : State;
            // Set before the task starts, so any poll from here on only redraws the view.
            State = ModuleStatusManagerState.ExecutingCommand;
            // UpdateViewModelInvoked leaves IsSimulatorIdle alone while a command runs. It stays
            // false until a poll after the command sets it again.
            viewmodel.IsSimulatorIdle = false;
            // Runs on the thread pool and returns at once. The caller gets no completion signal,
            // and an exception is only logged.
            new Task(() =>
            {
                try
                {
                    command();
                    State = curState;
                }
                catch (System.Exception exc)
                {
                    Log.Error(exc, "Error executing command");
                    State = curState;
                }

            }).Start();
        }

        /// <summary>
        /// Changes the server model, not the view model, before SetServiceStatus copies it. It is
        /// skipped during uploads. The step is the first executed entry with the same module id.
        /// For the .NET module, progress is held at 99 while the checker still sees it installing;
        /// otherwise it is marked done at 100. A step error replaces the module error only when the
        /// step error is non-empty.
        /// </summary>
        private static void AdjustStatusForExecutedSteps(ModuleStatusViewModel viewmodel, ModuleStatusModel mod, InstallationScheduleModel lastInstallStatus)
        {
            if (!viewmodel.IsUploading && mod != null)
            {
                SimulatorInstallationStep step =
                    lastInstallStatus?.executed?.FirstOrDefault(item => item.idmodule == mod.idmodule);
                if (lastInstallStatus?.servicing != null)
                {
                    viewmodel.ServicingError = lastInstallStatus.servicing.error;
                }
                if (step != null)
                {
                    if (mod.idmodule == "DotNet Setup")
                    {
                        if (viewmodel.IsDotNetInstalling)
                        {
                            mod.action_progress_percent = 99;
                        }
                        else
                        {
                            mod.action_executed = true;
                            mod.action_progress_percent = 100;
                        }
                    }
                    // if there was an error we won't overwrite it
                    if (!string.IsNullOrEmpty(step.error))
                    {
                        mod.action_error = step.error;
                    }
                }
            }
        }
        /// <summary>
        /// During an upload every module's executed flag and error are cleared, so results from an
        /// earlier run are not shown.
        /// </summary>
        private static void AdjustStatusWhenUploading(ModuleStatusViewModel viewmodel, ModuleStatusModel mod)
        {
            if (viewmodel.IsUploading)
            {

                mod.action_executed = false;
                mod.action_error = "";
            }
        }
        /// <summary>
        /// When the link is lost, an unfinished module that was installing past 50 percent is taken
        /// as completed by the reboot. For example, 60 percent becomes executed at 100. At 40
        /// percent it stays unfinished, but its action is cleared to "" unless it is queued. The
        /// .NET module is left alone while it installs.
        /// </summary>
        private static void AdjustStatusWhenRebooting(ModuleStatusViewModel viewmodel, ModuleStatusModel mod)
        {
            if (viewmodel.IsConnectionProblem && !mod.action_executed)
            {
                if (!(mod.idmodule == "DotNet Setup" && viewmodel.IsDotNetInstalling))
                {
                    if (mod.action_progress_percent > 50 && mod.action_in_progress == InstallationStateEnum.installing.ToString())
                    {
                        mod.action_executed = true;
                        mod.action_progress_percent = 100;
                    }
                    if (mod.action_in_progress != InstallationStateEnum.queued.ToString() && mod.action_in_progress != "")
                    {
                        mod.action_in_progress = "";
                    }
                }
            }
        }

        /// <summary>
        /// While the checker sees .NET installing, this overrides whatever the server reported for
        /// that module.
        /// </summary>
        private static void AdjustStatusWhenInstallingDotNet(ModuleStatusViewModel viewmodel, ModuleStatusModel mod)
        {
            if (mod.idmodule == "DotNet Setup" && viewmodel.IsDotNetInstalling)
            {
                mod.action_executed = false;
                mod.action_in_progress = "installing";
            }
        }


        /// <summary>
        /// Returns the ids of server modules that have a version, an action or an error; modules
        /// with none of these are skipped. The adjusters run in this order so the .NET override
        /// comes last and wins over the reboot guess.
        /// </summary>
        private static List<string> UpdateExistingModulesFromServerInfo(ModuleStatusViewModel viewmodel, IEnumerable<ModuleStatusModel> serverModules, InstallationScheduleModel lastInstallStatus)
        {
            var modulesFound = new List<string>();

            if (serverModules != null)
            {
                foreach (ModuleStatusModel mod in serverModules)
                {
                    if (!string.IsNullOrEmpty(mod.version) || !string.IsNullOrEmpty(mod.action_in_progress) || !string.IsNullOrEmpty(mod.action_error))
                    {
                        if (!modulesFound.Contains(mod.idmodule))
                        {
                            modulesFound.Add(mod.idmodule);
                        }

                        var module = viewmodel.GetOrCreateModule(mod.idmodule, true);
                        if (module != null)
                        {
                            AdjustStatusForExecutedSteps(viewmodel, mod, lastInstallStatus);
                            AdjustStatusWhenUploading(viewmodel, mod);
                            AdjustStatusWhenRebooting(viewmodel, mod);
                            AdjustStatusWhenInstallingDotNet(viewmodel, mod);

                            // During an upload, only the module being uploaded takes the server
                            // status. The others keep what they show.
                            if (!viewmodel.IsUploading || module.State == ModuleViewModel.ModuleState.Uploading)
                            {
                                module.SetServiceStatus(mod);
                            }

                            // The models are the same objects held in _serviceStatus.modules, so
                            // clearing action_executed here also hides it from
                            // CheckForDowngradeShutdown and the communication statistics.
                            if (module.IsSuccess && module.IsUpdatePossible)
                            {
                                if (viewmodel.IsUpdatePossible)
                                {
                                    mod.action_executed = false;
                                }
                            }
                        }
                    }
                }
            }
            return modulesFound;
        }


        /// <summary>
        /// Adds local package files for modules the server did not report. In LegacyModeRebootInfo
        /// only LLEAP is added. Ids are appended to modulesFound, which is shared with the caller.
        /// </summary>
        private static void CreateMissingModules(ModuleStatusViewModel viewmodel, IDictionary<string, LocalModuleFile> localModules, List<string> modulesFound)
        {
            if (localModules != null && modulesFound != null && viewmodel != null)
            {
                foreach (var item in localModules)
                {
                    if (!viewmodel.LegacyModeRebootInfo || item.Key == ModuleStatusManager.Module_LLEAP)
                    {
                        if (!modulesFound.Contains(item.Key))
                        {
                            modulesFound.Add(item.Key);
                        }
                        ModuleViewModel module = viewmodel.GetOrCreateModule(item.Key, true);

                        if (module != null)
                        {
                            module.SetLocalFile(item.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the firmware list from the server's best version, falling back to the local
        /// manifest, then to an empty list. If the callback never runs, the result is an empty
        /// list.
        /// </summary>
        private static List<FirmwareManifest> GetForcedVersions(ModuleViewModel module)
        {
            var forcedVersions = new List<FirmwareManifest>();
            module.GetBestAvailableVersion((fw, server, local) =>
            {
                forcedVersions = server?.firmware;
                forcedVersions ??= local?.Manifest.firmware;
                forcedVersions ??= new List<FirmwareManifest>();
            });
            return forcedVersions;
        }

        /// <summary>
        /// Only an updatable LLEAP module outside admin mode supplies forced versions. Otherwise
        /// the list is empty, and ApplyForcedVersions then clears every module's forced version.
        /// </summary>
        private static List<FirmwareManifest> GetForcedVersions(bool isAdminMode, IList<ModuleViewModel> modules)
        {
            var forcedVersions = new List<FirmwareManifest>();
            if (modules != null)
            {
                foreach (ModuleViewModel module in modules)
                {
                    if (module.IDModule == ModuleStatusManager.Module_LLEAP && module.IsUpdatePossible && !isAdminMode)
                    {
                        forcedVersions = GetForcedVersions(module);
                        break;
                    }
                }
            }
            return forcedVersions;
        }
        private static bool IsLLEAPOld(IList<ModuleViewModel> modules)
        {
            if (modules != null)
            {
                foreach (ModuleViewModel module in modules)
                {
                    if (Version.TryParse(module.CurrentVersion, out Version inVersion))
                    {
                        if (module.IDModule == ModuleStatusManager.Module_LLEAP && inVersion.Major < 8 && inVersion.Major > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static bool HasLLEAPInstallationStarted(IList<ModuleViewModel> modules)
        {
            if (modules != null)
            {
                foreach (ModuleViewModel module in modules)
                {
                    if (module.IDModule == ModuleStatusManager.Module_LLEAP)
                    {
                        if (module.IsQueued || module.IsInstalling)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each module gets the version of the first entry whose identifier matches its id, or
        /// null. For example, one entry for module X with version 1.2 sets X to 1.2 and every other
        /// module to null.
        /// </summary>
        private static void ApplyForcedVersions(IList<ModuleViewModel> modules, List<FirmwareManifest> forcedVersions)
        {
            if (modules != null && forcedVersions != null)
            {
                foreach (ModuleViewModel module in modules)
                {
                    var found = false;
                    foreach (FirmwareManifest fw in forcedVersions)
                    {
                        if (fw.identifier == module.IDModule)
                        {
                            module.ForcedVersionFromSOMInstaller = fw.version;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        module.ForcedVersionFromSOMInstaller = null;
                    }
                }
            }
        }


        /// <summary>
        /// Copies the top-level status fields. If the status text does not parse, TryParse leaves
        /// the enum's default value. Every "T" in the timestamps becomes a space. The update count
        /// is 0 when the servicing data is missing.
        /// </summary>
        private static void AdjustMainStatesFromServerInfo(ModuleStatusViewModel viewmodel, ServiceStatusDto serviceStatus)
        {
            ServiceStatusEnum status = ServiceStatusEnum.idle;
            Enum.TryParse(serviceStatus.status, out status);
            viewmodel.ServerState = status;
            viewmodel.OSVersion = serviceStatus.software_environment_version;
            viewmodel.LastWinUpdate = serviceStatus.last_win_update != null ? serviceStatus.last_win_update.Replace("T", " ") : null;
            viewmodel.LastWinUpdateSearch = serviceStatus.last_win_update_search != null ? serviceStatus.last_win_update_search.Replace("T", " ") : null;
            viewmodel.NumUpdatesAvailable = serviceStatus.servicing_status != null && serviceStatus.servicing_status.windows_updates_available != null ? serviceStatus.servicing_status.windows_updates_available.updates_available : 0;
            viewmodel.SimulatorName = serviceStatus.simulator_name;
            viewmodel.SimulatorSerial = serviceStatus.simulator_serial;
            viewmodel.IsPowerConnected = serviceStatus.is_connected_to_power;
        }

        /// <summary>
        /// Expects servicing_status and its progress to be present. Downloading takes precedence
        /// over searching, then repairing, then installing. Only installing sets the second line,
        /// to the name of the update being installed; every other case clears it.
        /// </summary>
        private static void AdjustWindowsUpdateState(ModuleStatusViewModel viewmodel, ServiceStatusDto serviceStatus)
        {
            var install = "";
            if (viewmodel.IsConnectionProblem)
            {
                viewmodel.WinUpdateStatusText = Resources.Servicing_Rebooting;
                viewmodel.WinUpdateInstallingText = "";
            }
            if (serviceStatus.servicing_status.windows_updates_progress.downloading)
            {
                viewmodel.WinUpdateStatusText = string.Format(Resources.Servicing_DownloadingWindowsUpdates_Format, serviceStatus.servicing_status.windows_updates_progress.progress);
            }
            else if (serviceStatus.servicing_status.windows_updates_progress.searching)
            {
                viewmodel.WinUpdateStatusText = Resources.Servicing_SearchingWindowsUpdates;
            }
            else if (serviceStatus.servicing_status.windows_updates_progress.repairing)
            {
                viewmodel.WinUpdateStatusText = Resources.Servicing_RunningRepair;
            }
            else if (serviceStatus.servicing_status.windows_updates_progress.installing)
            {
                if (serviceStatus.servicing_status.windows_updates_progress.progress == 0)
                {
                    viewmodel.WinUpdateStatusText = Resources.Servicing_InstallingWindowsUpdates_NoProgress;
                }
                else
                {
                    viewmodel.WinUpdateStatusText = string.Format(Resources.Servicing_InstallingWindowsUpdates_Format, serviceStatus.servicing_status.windows_updates_progress.progress);
                }
                install = string.IsNullOrEmpty(serviceStatus.servicing_status.windows_updates_progress.current_update_installing) ? "" : Environment.NewLine + serviceStatus.servicing_status.windows_updates_progress.current_update_installing;
            }
            else
            {
                viewmodel.WinUpdateStatusText = string.Empty;
            }
            viewmodel.WinUpdateInstallingText = install;
        }

        /// <summary>
        /// Only acts while the service reports servicing. Maintenance takes precedence over licence
        /// activation, which takes precedence over Windows updates. The maintenance timer starts on
        /// the first poll that sees it running. For example, 150 seconds later the text shows
        /// (int)2.5 = 2 minutes; under 60 seconds the plain text is shown.
        /// </summary>
        private static void AdjustWindowsUpdateAndMaintenanceState(ModuleStatusViewModel viewmodel, ServiceStatusDto serviceStatus, ref DateTime maintenanceStartedRef)
        {
            if (viewmodel.ServerState == ServiceStatusEnum.servicing)
            {
                if (viewmodel.IsConnectionProblem)
                {
                    viewmodel.WinUpdateStatusText = Resources.Servicing_Rebooting;
                    viewmodel.WinUpdateInstallingText = "";
                }
                else if (serviceStatus.servicing_status != null)
                {
                    if (!serviceStatus.servicing_status.maintenance_running)
                    {
                        maintenanceStartedRef = DateTime.MinValue;
                    }
                    if (serviceStatus.servicing_status.maintenance_running)
                    {
                        if (maintenanceStartedRef == DateTime.MinValue)
                        {
                            maintenanceStartedRef = DateTime.Now;
                        }
                        if ((DateTime.Now - maintenanceStartedRef).TotalSeconds > 60)
                        {
                            viewmodel.WinUpdateStatusText = string.Format(Resources.Servicing_RunningMaintenance_Format, (int)(DateTime.Now - maintenanceStartedRef).TotalMinutes);
                        }
                        else
                        {
                            viewmodel.WinUpdateStatusText = Resources.Servicing_RunningMaintenance;
                        }
                        viewmodel.IsCloseAllowed = true;
                    }
                    else if (serviceStatus.servicing_status.windows_license_activation_running)
                    {
                        viewmodel.WinUpdateStatusText = Resources.Servicing_RunningWindowsLicenseActivation;
                        viewmodel.IsCloseAllowed = true;
                    }
                    else if (serviceStatus.servicing_status.windows_update_running)
                    {
                        AdjustWindowsUpdateState(viewmodel, serviceStatus);
                    }
                }
            }
        }

        /// <summary>
        /// IsNewWinUpdatePossible is only ever set to true here, once LLEAP reports a current
        /// version.
        /// </summary>
        private static void UpdateIsNewWinUpdatePossible(ModuleStatusViewModel viewmodel)
        {
            ModuleViewModel vmMod = viewmodel.GetModule(ModuleStatusManager.Module_LLEAP);
            if (vmMod != null)
            {
                viewmodel.LLEAPVersionAvailable = vmMod.AvailableVersion;
                try
                {
                    if (!string.IsNullOrEmpty(vmMod.CurrentVersion))
                    {
                        viewmodel.IsNewWinUpdatePossible = true;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Every counted module adds 100 to its totals, so sums of percentages can be divided by
        /// these totals.
        /// </summary>
        private static ProgressState UpdateProgressStatus(ModuleStatusViewModel viewmodel, Action onChangeCallback)
        {
            var state = new ProgressState();

            foreach (ModuleViewModel item in viewmodel.Modules)
            {
                UpdateModuleProgress(viewmodel, item, state, onChangeCallback);
            }

            UpdateTotalProgress(viewmodel, state);

            return state;
        }

        private static void UpdateModuleProgress(ModuleStatusViewModel viewmodel, ModuleViewModel item, ProgressState state, Action onChangeCallback)
        {
            item.SetModuleChangeCallback(onChangeCallback);
            // For example, one finished module at 100 and one installing at 50 give TotalProgress
            // 150 and TotalQueuedOrInstalled 200. Negative progress counts as 0.
            if (item.IsInstalling || item.IsQueued || item.IsSuccess || !string.IsNullOrEmpty(item.Error))
            {
                state.TotalProgress += item.Progress >= 0 ? item.Progress : 0;
                state.TotalQueuedOrInstalled += 100;
            }

            if (item.IsQueued)
            {
                state.TotalQueued += 100;
            }

            state.IsUploading |= item.State == ModuleViewModel.ModuleState.Uploading;
            if (item.UploadProgress > 0)
            {
                state.TotalUploading += 100;
                state.TotalUploadProgress += item.UploadProgress;
            }

            state.CanUpdate |= item.IsUpdatePossible || item.ForcedUpdate;
            if (item.IsInstalling)
            {
                state.SomethingIsInstalling = true;
                // With several modules installing, the last one in list order decides
                // IsDotNetInstalling.
                viewmodel.IsDotNetInstalling = (item.IDModule == "DotNet Setup");
            }
            state.AnySuccess |= item.IsSuccess;

            state.AnyError |= !string.IsNullOrEmpty(item.Error) && !item.Error.Contains(ERROR_SKIPPED);

            // A module shown as uploading falls back to Idle when the link is lost.
            if (viewmodel.IsConnectionProblem && item.State == ModuleViewModel.ModuleState.Uploading)
            {
                item.State = ModuleViewModel.ModuleState.Idle;
            }

            state.AnyQueued |= item.IsQueued;
        }

        /// <summary>
        /// While uploading, two modules at 30 and 90 give 120 * 100 / 200 = 60, capped at 100. An
        /// upload with no progress yet divides by 1 and shows 0. With no upload, 150 of 200 gives
        /// 75 while something installs. Otherwise the bar shows 100 if any module succeeded, or is
        /// hidden at 0.
        /// </summary>
        private static void UpdateTotalProgress(ModuleStatusViewModel viewmodel, ProgressState state)
        {
            if (state.IsUploading)
            {
                viewmodel.IsProgressShown = true;
                if (state.TotalUploading <= 0)
                {
                    state.TotalUploading = 1;
                }
                if (state.TotalUploadProgress < 0)
                {
                    state.TotalUploadProgress = 0;
                }
                viewmodel.Progress = 100 * state.TotalUploadProgress / state.TotalUploading;
                if (viewmodel.Progress > 100)
                {
                    viewmodel.Progress = 100;
                }
            }
            else
            {
                if (state.TotalQueuedOrInstalled > 0 && state.SomethingIsInstalling)
                {
                    viewmodel.IsProgressShown = true;
                    viewmodel.Progress = 100 * state.TotalProgress / state.TotalQueuedOrInstalled;
                }
                else
                {
                    viewmodel.IsProgressShown = state.AnySuccess;
                    viewmodel.Progress = state.AnySuccess ? 100 : 0;
                }
            }
        }
        /// <summary>
        /// LLEAP comes first. Next come modules with something to show (an update, progress, an
        /// error or success), then the rest, each group in id order. FocusModuleTag goes to the
        /// first module in id order, LLEAP included, that shows progress; it is left as it was if
        /// none does.
        /// </summary>
        private static void SortModules(ModuleStatusViewModel viewmodel)
        {
            if (viewmodel.Modules != null)
            {
                var sorted = viewmodel.Modules.OrderBy(o => o.IDModule);

                var newSortedModules = new ObservableCollection<ModuleViewModel>();


                foreach (ModuleViewModel item in sorted.Where(o => o.IDModule == ModuleStatusManager.Module_LLEAP))
                {
                    newSortedModules.Add(item);
                }

                bool foundFocusModuleTag = false;

                foreach (ModuleViewModel item in sorted)
                {
                    var addHere = item.IsUpdatePossible || item.IsProgressShown || !string.IsNullOrEmpty(item.Error) || item.IsSuccess;
                    if (item.IDModule != ModuleStatusManager.Module_LLEAP && addHere)
                    {
                        newSortedModules.Add(item);
                    }
                    if (!foundFocusModuleTag)
                    {
                        if (item.IsProgressShown)
                        {
                            viewmodel.FocusModuleTag = item.IDModule;
                            foundFocusModuleTag = true;
                        }
                    }
                }
                foreach (ModuleViewModel item in sorted)
                {
                    var addHereAlso = item.IsUpdatePossible || item.IsProgressShown || !string.IsNullOrEmpty(item.Error) || item.IsSuccess;
                    if (item.IDModule != ModuleStatusManager.Module_LLEAP && !addHereAlso)
                    {
                        newSortedModules.Add(item);
                    }
                }

                UpdateSortedListIfChanged(viewmodel, newSortedModules);
            }
        }

        /// <summary>
        /// Replaces the collection only when the count or the id order differs, so an unchanged
        /// order keeps the existing collection instance.
        /// </summary>
        private static void UpdateSortedListIfChanged(ModuleStatusViewModel viewmodel, ObservableCollection<ModuleViewModel> newList)
        {
            var listChanged = viewmodel.Modules.Count != newList.Count;
            if (!listChanged)
            {
                try
                {
                    for (var i = 0; i < viewmodel.Modules.Count; i++)
                    {
                        if (viewmodel.Modules[i].IDModule != newList[i].IDModule)
                        {
                            listChanged = true;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error sorting modules");
                }
            }

            if (listChanged)
            {
                viewmodel.Modules = newList;
            }
        }

        /// <summary>
        /// Acts only when the simulator is idle and no overlay or connection problem is shown.
        /// LLEAP 8.7 or later clears the .NET flag. A missing or unparsable version compares false
        /// and falls through. A null answer from the checker means unknown and changes nothing.
        /// </summary>
        private static async Task UpdateDotNetPopupState(ModuleStatusViewModel viewmodel, Action onContinueUpdateCallback, ServiceStatusDto serviceStatus, DotNetInstallationChecker dotNetInstallationChecker)
        {
            if (viewmodel.IsSimulatorIdle && !viewmodel.IsRebooting && !viewmodel.IsPreparingShown && !viewmodel.IsConnectionProblem && !viewmodel.IsFinalizingShown)
            {
                ModuleViewModel lleap = viewmodel.GetModule(ModuleStatusManager.Module_LLEAP);
                Version.TryParse(lleap?.CurrentVersion, out Version activeVersion);
                if (activeVersion >= new Version(8, 7))
                {
                    viewmodel.IsDotNetInstalling = false;
                    return;
                }
                if (viewmodel.IsDotNetInstalling)
                {
                    bool? stillInstalling = await dotNetInstallationChecker.IsDotNetInstalling();
                    if (stillInstalling != null && stillInstalling != viewmodel.IsDotNetInstalling)
                    {
                        Log.Info($"{nameof(ModuleStatusManager)}: Write filter status: {serviceStatus.write_filter}");
                        // the check says it's stopped installing, but we're not done yet, so we wait for the simulator to prepare for the next part of the update.
                        // we only let it through when the list of modules from the server is up to date. We don't want a stop and go
                        if (serviceStatus.write_filter && viewmodel.IsSimulatorIdle && !viewmodel.IsRebooting && !viewmodel.IsPreparingShown && !viewmodel.IsConnectionProblem && !viewmodel.IsFinalizingShown)
                        {
                            viewmodel.IsDotNetInstalling = (bool)stillInstalling;
                            if (!viewmodel.IsDotNetInstalling)
                            {
                                viewmodel.GetModule("DotNet Setup").ForcedUpdate = false;
                                onContinueUpdateCallback?.Invoke();
                            }
                        }
                        else
                        {
                            Log.Info($"{nameof(ModuleStatusManager)}: .net has been completely installed but the simulator is not yet ready to continue updating");
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Runs only when the main view is idle and LLEAP has a version of major 8 or later.
        /// </summary>
        private static void UpdateBaseboardCommunicationErrorStats(ModuleStatusViewModel viewmodel, ServiceStatusDto serviceStatus, ref bool communicationIssueShown)
        {
            if (MainViewModel.StaticState == MainViewModel.MainViewState.Idle && serviceStatus?.modules != null)
            {
                ModuleViewModel lleapmod = viewmodel.GetModule(ModuleStatusManager.Module_LLEAP);
                if (lleapmod == null)
                {
                    Log.Warning("lleapmod was null");
                    return;
                }
                if (!Version.TryParse(lleapmod.CurrentVersion, out Version lleapVersion) || lleapVersion.Major < 8)
                {
                    return;
                }
                var anyCommError = false;
                var anyExecuted = false;
                var executedFw = 0;
                var executedFwWithFail = 0;
                // Counts executed firmware modules that were not skipped, and how many of them
                // failed. It stops at the first communication error. For example, three executed
                // with two failing shows nothing, while three with three failing shows the dialog.
                foreach (ModuleStatusModel item in serviceStatus.modules)
                {
                    var hasFirmware = item.firmware_manifest != null;
                    var hasError = item.action_error?.Contains(ERROR_COMMUNICATION) ?? false;
                    var hasAnyError = !string.IsNullOrEmpty(item.action_error);
                    anyExecuted |= item.action_executed;

                    if (hasFirmware)
                    {
                        if (item.action_executed)
                        {
                            if (!(item.action_error?.Contains(ERROR_SKIPPED) ?? false))
                            {
                                executedFw++;
                                if (hasAnyError)
                                {
                                    executedFwWithFail++;
                                    if (hasError)
                                    {
                                        anyCommError = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                if (anyCommError || (executedFw > 0 && executedFwWithFail == executedFw))
                {
                    Log.Info($"Found {executedFw} firmwares executed, with {executedFwWithFail} failed");
                    Log.Info("Showing information about communication issue");
                    // Set before the dialog, so later polls do not show it again.
                    communicationIssueShown = true;
                    if (anyExecuted)
                    {
                        MessageBoxes.ShowCustomMessage(Resources.ERROR_ComIssueText, Resources.ERROR_ComIssueTitle, MessageBoxButton.OK);
                    }
                    else
                    {
                        MessageBoxes.ShowCustomMessage(Resources.ERROR_ComIssueNoActionText, Resources.ERROR_ComIssueTitle, MessageBoxButton.OK);
                    }
                }
            }
        }

        internal async Task UpdateViewModelInvoked(ModuleStatusViewModel viewmodel, Action onChangeCallback, Action onContinueUpdateCallback = null)
        {
            if (_serviceStatus == null)
            {
                return;
            }



            // Server modules go first, so local files only fill in ids the server did not report.
            List<string> modulesFound = UpdateExistingModulesFromServerInfo(viewmodel, _serviceStatus.modules, _lastInstallStatus);

            CreateMissingModules(viewmodel, LLEAPSimulatorUpdateClient.ManagerProvider.LocalModuleFileManager.LocalModules, modulesFound);

            // Forced versions are taken after the module list is complete, so LLEAP's local
            // manifest can supply them.
            List<FirmwareManifest> forcedVersions = GetForcedVersions(viewmodel.IsAdminMode, viewmodel.Modules);

            ApplyForcedVersions(viewmodel.Modules, forcedVersions);

            var lleapIsOld = IsLLEAPOld(viewmodel.Modules);
            _installationOfLLEAPHasStarted = HasLLEAPInstallationStarted(viewmodel.Modules);

            AdjustMainStatesFromServerInfo(viewmodel, _serviceStatus);

            AdjustWindowsUpdateAndMaintenanceState(viewmodel, _serviceStatus, ref _maintenanceStarted);

            UpdateIsNewWinUpdatePossible(viewmodel);

            viewmodel.IsWinLicenseActivationNeeded = _serviceStatus.servicing_status != null && _serviceStatus.servicing_status.windows_license_activated == false;

            var state = UpdateProgressStatus(viewmodel, onChangeCallback);
            viewmodel.IsAnyError = state.AnyError;
            // Closing is blocked during an upload, during a legacy reboot with a connection
            // problem, while an old LLEAP is installing or queued, and while .NET installs.
            viewmodel.IsCloseAllowed = !state.IsUploading && (!viewmodel.LegacyModeRebootInfo || !viewmodel.IsConnectionProblem) && !((state.SomethingIsInstalling || _installationOfLLEAPHasStarted) && lleapIsOld) && !viewmodel.IsDotNetInstalling;



            // A reboot is shown for the reboot-into statuses, or when the link is lost after some
            // install progress.
            var rebootInto = _serviceStatus.status != null && (_serviceStatus.status == RebootIntoProtectedStatus ||
                _serviceStatus.status == CommitAndRebootStatus ||
                (state.TotalQueuedOrInstalled > 0 && state.TotalProgress > 0 && viewmodel.IsConnectionProblem));

            // Finalizing needs the service to report rebooted with a working link, nothing queued,
            // and at least one module counted.
            var simulatorIsIdle = !viewmodel.IsConnectionProblem && _serviceStatus.status == ServiceStatusEnum.rebooted.ToString() && !state.SomethingIsInstalling;
            // During a command, IsSimulatorIdle keeps the false value ExecuteCommand set.
            if (State != ModuleStatusManagerState.ExecutingCommand)
            {
                viewmodel.IsSimulatorIdle = _serviceStatus.status == ServiceStatusEnum.idle.ToString() && !state.IsUploading;
            }
            viewmodel.IsRebootingShown = rebootInto;
            viewmodel.IsFinalizingShown = !state.IsUploading && simulatorIsIdle && !rebootInto && state.TotalQueued == 0 && state.TotalQueuedOrInstalled > 0;
            // Preparing means work is queued or a command runs, but no progress, error, upload,
            // finalizing or reboot is shown yet.
            viewmodel.IsPreparingShown =
                !state.AnyError
                && !state.IsUploading
                && !state.SomethingIsInstalling
                && (state.TotalQueuedOrInstalled > 0 || (State == ModuleStatusManagerState.ExecutingCommand))
                && state.TotalProgress == 0
                && !viewmodel.IsFinalizingShown
                && !viewmodel.IsRebootingShown;

            // A reboot detected by the poll shows the reboot overlay when neither preparing nor
            // finalizing is shown.
            if (!viewmodel.IsPreparingShown && !viewmodel.IsFinalizingShown && viewmodel.IsRebooting)
            {
                viewmodel.IsRebootingShown = true;
            }

            // Any overlay, or a lost link, hides the progress bar.
            if (viewmodel.IsPreparingShown || viewmodel.IsFinalizingShown || viewmodel.IsRebootingShown || viewmodel.IsConnectionProblem)
            {
                viewmodel.IsProgressShown = false;
            }
            viewmodel.IsUploading = state.IsUploading;
            viewmodel.SimulationMaster = _serviceStatus.simulation_master;
            // Windows 10 is detected by the OSTypeEnum.Windows10 name appearing anywhere in the
            // environment version.
            viewmodel.IsWin10Simulator = !string.IsNullOrEmpty(_serviceStatus.software_environment_version) && (_serviceStatus.software_environment_version.IndexOf(OSTypeEnum.Windows10.ToString()) >= 0);
            viewmodel.IsUpdatePossible =
                viewmodel.IsWin10Simulator
                && !viewmodel.IsPreparingShown
                && !viewmodel.IsRebootingShown
                && !state.IsUploading
                && !state.SomethingIsInstalling
                && !state.AnyQueued
                && state.CanUpdate
                && !viewmodel.IsConnectionProblem
                && !(_installationOfLLEAPHasStarted && lleapIsOld)
                && !viewmodel.IsDotNetInstalling;
            viewmodel.IsUpdateAvailable = state.CanUpdate;
            viewmodel.IsSimulatorVersionTooOldToInstall = lleapIsOld;

            // Windows servicing overrides every update overlay and blocks starting an update.
            if (_serviceStatus.status == ServiceStatusEnum.servicing.ToString())
            {
                viewmodel.IsUpdatingWindows = true;
                viewmodel.IsFinalizingShown = false;
                viewmodel.IsPreparingShown = false;
                viewmodel.IsRebootingShown = false;
                viewmodel.IsUpdatePossible = false;
                viewmodel.IsProgressShown = false;
            }
            else
            {
                viewmodel.IsUpdatingWindows = false;
            }

            viewmodel.IsUpdating = !viewmodel.IsUploading && (state.SomethingIsInstalling || viewmodel.IsPreparingShown || viewmodel.IsFinalizingShown || viewmodel.IsUpdatingWindows);

            // Latches the flag that enables the last-install fetch and the downgrade check.
            if (viewmodel.IsFinalizingShown || viewmodel.IsRebootingShown)
            {
                _installationHasBeenPerformed = true;
            }

            if (viewmodel.IsFinalizingShown)
            {
                viewmodel.LegacyModeRebootInfo = false;
            }

            SortModules(viewmodel);

            // Awaited on the dispatcher, so the UI thread stays free while the .NET check runs.
            await UpdateDotNetPopupState(viewmodel, onContinueUpdateCallback, _serviceStatus, _dotNetInstallationChecker);

            if (!_communicationIssueShown)
            {
                UpdateBaseboardCommunicationErrorStats(viewmodel, _serviceStatus, ref _communicationIssueShown);
            }

            ModuleViewModel lleapVM = viewmodel.GetModule(ModuleStatusManager.Module_LLEAP);
            // Shows rescanning when the link is lost and the LLEAP version is unknown, except
            // during Windows servicing.
            viewmodel.IsRescanningShown = (viewmodel.IsRebooting || viewmodel.IsConnectionProblem) && (string.IsNullOrEmpty(lleapVM?.CurrentVersion) || lleapVM?.CurrentVersion == MISSING_VERSION) && !viewmodel.IsUpdatingWindows;

        }


        public void UpdateViewModel(ModuleStatusViewModel viewmodel, Action onChangeCallback, Action onContinueUpdateCallback = null)
        {
            try
            {
                // Does nothing when there is no WPF application. Invoke returns once the async
                // lambda reaches its first unfinished await, and exceptions after that point are
                // logged inside the lambda.
                System.Windows.Application.Current?.Dispatcher.Invoke(async () =>
                {
                    try
                    {
                        await UpdateViewModelInvoked(viewmodel, onChangeCallback, onContinueUpdateCallback);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error during UpdateViewModel (inside)");
                    }
                });

            }
            catch (Exception exc)
            {
                Log.Error(exc, "Error during UpdateViewModel");
            }
        }

        /// <summary>
        /// Makes the next legacy poll rebuild its single-module status from the simulator.
        /// </summary>
        internal void ClearServiceStatusModules()
        {
            _serviceStatus.modules = null;
        }

        public async Task<bool> ClearDotNetFiles()
        {
            return await _dotNetInstallationChecker.ClearDotNetFiles();
        }

    }
}
