/*
 * Holds the bindable state of a simulator update screen: simulator and Windows update details,
 * power state, progress flags and one ModuleViewModel row per module, plus commands that forward
 * to an IInstallationController. Each setter stores its value and raises NotifyPropertyChanged for
 * itself and for each computed property that reads it, so derived values such as
 * IsNumUpdatesAvailable or IsSimulatorIdleAndNothingUpdating refresh together. GetOrCreateModule,
 * RemoveModule and RemoveModules edit the Modules collection under a lock on that collection.
 * StartInstall runs the install flow: it prepares through the controller with retries, blocks a
 * downgrade below ModuleStatusManager.Q7_MinimumVersion, asks the user about the .NET setup,
 * forces that module and fetches its files when needed, then calls StartInstallation. InitAsync
 * reads the automatic Windows update setting and needs the constructor that takes a controller.
 */
using Laerdal.Events.Models;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.Helpers;
using Lleap.Ui.Base.Tools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Lleap.Simulator.Update.Library.Enums;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    /// <summary>
    /// The parameterless constructor fills this view model with sample data and sets no controller.
    /// The other constructor stores the installation controller that the commands, InitAsync and
    /// StartInstall call.
    /// </summary>
    public class ModuleStatusViewModel : NotifyPropertyChangedBase
    {
        //////////////////
        //geter/setter, for binding

        private ObservableCollection<ModuleViewModel> _modules = new ObservableCollection<ModuleViewModel>();
        public ObservableCollection<ModuleViewModel> Modules
        {
            get { return _modules; }
            set
            {
                // Replacing the whole collection raises a change so that bindings move to the new
                // instance.
                _modules = value;
                NotifyPropertyChanged(() => Modules);
            }
        }

        /// <summary>
        /// Holds a minute range such as "10-15" or "25-35", set by StartInstall from the
        /// UPDATE_TIME_MINUTES constants.
        /// </summary>
        private string _InstallationEstimateMinutesText;
        public string InstallationEstimateMinutesText
        {
            get { return _InstallationEstimateMinutesText; }
            set
            {
                _InstallationEstimateMinutesText = value;
                NotifyPropertyChanged(() => InstallationEstimateMinutesText);
            }
        }

        public string WinUpdateInstallingText
        {
            get { return _WinUpdateInstallingText; }
            set
            {
                _WinUpdateInstallingText = value;
                NotifyPropertyChanged(() => WinUpdateInstallingText);
            }
        }
        private string _WinUpdateInstallingText = "";

        public string WinUpdateStatusText
        {
            get { return _WinUpdateStatusText; }
            set
            {
                _WinUpdateStatusText = value;
                NotifyPropertyChanged(() => WinUpdateStatusText);
                // IsUpdateWindowsTextVisible is computed from this text, so it is re-announced
                // whenever the text changes.
                NotifyPropertyChanged(() => IsUpdateWindowsTextVisible);
            }
        }

        /// <summary>
        /// Visible while WinUpdateStatusText is null or empty and collapsed as soon as it holds any
        /// text: "" gives Visible and "x" gives Collapsed.
        /// </summary>
        public Visibility IsUpdateWindowsTextVisible
        {
            get
            {
                if (string.IsNullOrEmpty(WinUpdateStatusText))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        private string _WinUpdateStatusText = "";

        public bool IsConfirmingOperation
        {
            get { return _IsConfirmingOperation; }
            set
            {
                _IsConfirmingOperation = value;
                NotifyPropertyChanged(() => IsConfirmingOperation);
            }
        }
        private bool _IsConfirmingOperation = false;

        public string FocusModuleTag
        {
            get { return _FocusModuleTag; }
            set
            {
                _FocusModuleTag = value;
                NotifyPropertyChanged(() => FocusModuleTag);
            }
        }
        private string _FocusModuleTag = "";

        public ServiceStatusEnum ServerState
        {
            get { return _serverState; }

            set
            {
                _serverState = value;
                NotifyPropertyChanged(() => ServerState);
            }
        }
        private ServiceStatusEnum _serverState;

        public string OSVersion
        {
            get { return _osVersion; }

            set
            {
                _osVersion = value;
                NotifyPropertyChanged(() => OSVersion);
            }
        }
        private string _osVersion = "";

        public string LastWinUpdate
        {
            get { return _LastWinUpdate; }
            set
            {
                _LastWinUpdate = value;
                NotifyPropertyChanged(() => LastWinUpdate);
            }
        }
        private string _LastWinUpdate = "";

        public string LastWinUpdateSearch
        {
            get { return _LastWinUpdateSearch; }
            set
            {
                _LastWinUpdateSearch = value;
                NotifyPropertyChanged(() => LastWinUpdateSearch);
            }
        }
        private string _LastWinUpdateSearch = "";

        public bool LongTimeSinceWinUpdate
        {
            get { return _longTimeSinceWinUpdate; }
            set
            {
                _longTimeSinceWinUpdate = value;
                NotifyPropertyChanged(() => LongTimeSinceWinUpdate);
            }
        }
        private bool _longTimeSinceWinUpdate = false;

        public string SimulatorName
        {
            get { return _simulatorName; }

            set
            {
                _simulatorName = value;
                NotifyPropertyChanged(() => SimulatorName);
            }
        }
        private string _simulatorName = "";

        public string SimulatorSerial
        {
            get { return _simulatorSerial; }

            set
            {
                _simulatorSerial = value;
                NotifyPropertyChanged(() => SimulatorSerial);
            }
        }
        private string _simulatorSerial = "";



        /// <summary>
        /// True only when at least one update is counted and automatic Windows install is off. With
        /// 3 updates and automatic install on, it is false.
        /// </summary>
        public bool IsNumUpdatesAvailable
        {
            get { return NumUpdatesAvailable > 0 && !IsAutomaticWindowsInstallEnabled; }
        }

        public int NumUpdatesAvailable
        {
            get { return _numUpdatesAvailable; }

            set
            {
                // NumUpdatesAvailableText and IsNumUpdatesAvailable are both derived from this
                // count, hence the three notifications.
                _numUpdatesAvailable = value;
                NotifyPropertyChanged(() => NumUpdatesAvailable);
                NotifyPropertyChanged(() => NumUpdatesAvailableText);
                NotifyPropertyChanged(() => IsNumUpdatesAvailable);
            }
        }
        private int _numUpdatesAvailable = 0;

        public string NumUpdatesAvailableText
        {
            get
            {
                // 0 gives an empty string and 1 uses the singular resource format. Any other
                // value, negative counts included, uses the plural format, so 3 gives the plural
                // text with 3 filled in.
                switch (_numUpdatesAvailable)
                {
                    case 0:
                        return string.Empty;
                    case 1:
                        return string.Format(Properties.Resources.NumberOfUpdatesAvailableSingle_Format, _numUpdatesAvailable);
                    default:
                        return string.Format(Properties.Resources.NumberOfUpdatesAvailable_Format, _numUpdatesAvailable);
                }
            }
        }

        public string LLEAPVersionAvailable
        {
            get { return _lleapVersionAvailable; }

            set
            {
                _lleapVersionAvailable = value;
                NotifyPropertyChanged(() => LLEAPVersionAvailable);
            }
        }
        private string _lleapVersionAvailable = "";

        public bool IsAdminMode
        {
            get { return _isAdminMode; }
            set
            {
                _isAdminMode = value;
                NotifyPropertyChanged(() => IsAdminMode);

                // Each module currently in Modules is told after the flag is stored, so it reads
                // the new value. Modules added later are not called here.
                foreach (ModuleViewModel module in Modules)
                {
                    module.AdminModeChanged();
                }
            }
        }

        private bool _isAdminMode = false;

        public bool IsRebooting
        {
            get { return _isRebooting; }
            set
            {
                _isRebooting = value;
                NotifyPropertyChanged(() => IsRebooting);
            }
        }
        private bool _isRebooting = false;

        public bool LegacyModeRebootInfo
        {
            get { return _legacyModeRebootInfo; }
            set
            {
                _legacyModeRebootInfo = value;
                NotifyPropertyChanged(() => LegacyModeRebootInfo);
            }
        }
        private bool _legacyModeRebootInfo = false;

        public bool IsConnectionProblem
        {
            get { return _isConnectionProblem; }
            set
            {
                _isConnectionProblem = value;
                NotifyPropertyChanged(() => IsConnectionProblem);
            }
        }
        private bool _isConnectionProblem = false;

        public bool IsProgressShown
        {
            get { return _isProgressShown; }

            set
            {
                _isProgressShown = value;
                NotifyPropertyChanged(() => IsProgressShown);
            }
        }
        private bool _isProgressShown = false;

        public int Progress
        {
            get { return _progress; }

            set
            {
                _progress = value;
                NotifyPropertyChanged(() => Progress);
            }
        }
        private int _progress = 0;

        public bool IsWin10Simulator
        {
            get { return _isWin10Simulator; }

            set
            {
                _isWin10Simulator = value;
                NotifyPropertyChanged(() => IsWin10Simulator);
                // The Windows update button's enabled state reads this flag, so that state is
                // re-announced too.
                NotifyPropertyChanged(() => IsCheckForWindowsUpdateButtonEnabled);
            }
        }
        private bool _isWin10Simulator = false;

        public bool IsCheckForWindowsUpdateButtonEnabled
        {
            get
            {
                return Version.TryParse(GetModule(ModuleStatusManager.Module_LLEAP)?.CurrentVersion, out Version lleapVersion) &&  //Something's wrong if we don't even know what LLEAP were running
                        IsWin10Simulator &&                 //Windows update only applies to windows 10
                        lleapVersion >= new Version(8,7,2); //Windows update isn't reliable on earlier versions of the LLEAP update agent service.
            }
        }

        public PowerStatusEnum IsPowerConnected
        {
            get { return _isPowerConnected; }
            set
            {
                // UnKnown never overwrites a stored state, so setting UnKnown after Connected
                // keeps Connected. The status text is re-announced in either case.
                if (value != PowerStatusEnum.UnKnown)
                {
                    _isPowerConnected = value;
                    NotifyPropertyChanged(() => IsPowerConnected);
                }

                NotifyPropertyChanged(() => PowerConnectedStatusText);
            }
        }
        private PowerStatusEnum _isPowerConnected = PowerStatusEnum.UnKnown;

        public string PowerConnectedStatusText
        {
            get
            {
                // Starts from the unknown text and switches only on the two known states. The
                // initial UnKnown value, or any other enum member, therefore shows the unknown
                // text.
                string resultText = Properties.Resources.PowerStatus_Unknown;
                if (IsPowerConnected == PowerStatusEnum.Connected)
                {
                    resultText = Properties.Resources.PowerStatus_Connected;
                }
                else if (IsPowerConnected == PowerStatusEnum.NotConnected)
                {
                    resultText = Properties.Resources.PowerStatus_NotConnected;
                }
                return resultText;
            }
        }

        public bool IsCloseAllowed
        {
            get { return _isCloseAllowed; }
            set
            {
                _isCloseAllowed = value;
                NotifyPropertyChanged(() => IsCloseAllowed);
            }
        }
        private bool _isCloseAllowed = true;

        public bool IsUpdatePossible
        {
            get { return _isUpdatePossible; }
            set
            {
                _isUpdatePossible = value;
                NotifyPropertyChanged(() => IsUpdatePossible);
            }
        }
        private bool _isUpdatePossible = false;

        public bool IsUpdateAvailable
        {
            get { return _isUpdateAvailable; }
            set
            {
                _isUpdateAvailable = value;
                NotifyPropertyChanged(() => IsUpdateAvailable);
            }
        }
        private bool _isUpdateAvailable = false;

        public bool IsSimulatorVersionTooOldToInstall
        {
            get { return _isSimulatorVersonTooOldToInstall; }
            set
            {
                _isSimulatorVersonTooOldToInstall = value;
                NotifyPropertyChanged(() => IsSimulatorVersionTooOldToInstall);
            }
        }

        private bool _isSimulatorVersonTooOldToInstall = false;


        public bool IsAutomaticWindowsInstallEnabled
        {
            get { return _isAutomaticWindowsInstallEnabled; }
            set
            {
                _isAutomaticWindowsInstallEnabled = value;
                // IsNewWinUpdatePossible, IsNumUpdatesAvailable and the check box visibility all
                // read this flag, so each is re-announced.
                NotifyPropertyChanged(() => IsAutomaticWindowsInstallEnabled);
                NotifyPropertyChanged(() => IsNewWinUpdatePossible);
                NotifyPropertyChanged(() => IsNumUpdatesAvailable);
                NotifyPropertyChanged(() => IsNumUpdatesAvailable);
                NotifyPropertyChanged(() => AutomaticWindowsUpdateCheckBoxVisibility);
            }
        }
        private bool _isAutomaticWindowsInstallEnabled = false;

        public bool IsNewWinUpdatePossible
        {
            // The stored flag is masked while automatic install is on: a stored true reads as
            // false whenever IsAutomaticWindowsInstallEnabled is true.
            get { return _isNewWinUpdatePossible && !IsAutomaticWindowsInstallEnabled; }
            set
            {
                _isNewWinUpdatePossible = value;
                NotifyPropertyChanged(() => IsNewWinUpdatePossible);
            }
        }
        private bool _isNewWinUpdatePossible = false;

        public bool IsWinLicenseActivationNeeded
        {
            get { return _isWinLicenseActivationNeeded; }
            set
            {
                _isWinLicenseActivationNeeded = value;
                NotifyPropertyChanged(() => IsWinLicenseActivationNeeded);
                NotifyPropertyChanged(() => AutomaticWindowsUpdateCheckBoxVisibility);
            }
        }
        private bool _isWinLicenseActivationNeeded = false;

        public bool IsSimulatorIdle
        {
            get { return _isSimulatorIdle; }
            set
            {
                _isSimulatorIdle = value;
                NotifyPropertyChanged(() => IsSimulatorIdle);
                // Modules is re-announced so that bindings reached through the collection re-read
                // the idle state. IsSimulatorIdleAndNothingUpdating also depends on this flag.
                NotifyPropertyChanged(() => Modules);
                NotifyPropertyChanged(() => IsSimulatorIdleAndNothingUpdating);
            }
        }
        private bool _isSimulatorIdle = false;

        public bool IsPreparingShown
        {
            get { return _isPreparingShown; }
            set
            {
                _isPreparingShown = value;
                NotifyPropertyChanged(() => IsPreparingShown);
            }
        }
        private bool _isPreparingShown = true;


        public bool IsFinalizingShown
        {
            get { return _isFinalizingShown; }
            set
            {
                _isFinalizingShown = value;
                NotifyPropertyChanged(() => IsFinalizingShown);
            }
        }
        private bool _isFinalizingShown = true;

        public bool IsRebootingShown
        {
            get { return _IsRebootingShown; }
            set
            {
                _IsRebootingShown = value;
                NotifyPropertyChanged(() => IsRebootingShown);
            }
        }
        private bool _IsRebootingShown = false;

        public bool IsRescanningShown
        {
            get { return _isRescanningShown; }
            set
            {
                _isRescanningShown = value;
                NotifyPropertyChanged(nameof(IsRescanningShown));
            }
        }
        private bool _isRescanningShown;

        public bool IsRebootTakingTooLong
        {
            get { return _IsRebootTakingTooLong; }
            set
            {
                _IsRebootTakingTooLong = value;
                NotifyPropertyChanged(() => IsRebootTakingTooLong);
            }
        }
        private bool _IsRebootTakingTooLong = false;



        public bool IsUploading
        {
            get { return _isUploading; }
            set
            {
                _isUploading = value;
                NotifyPropertyChanged(() => IsUploading);
            }
        }
        private bool _isUploading = false;

        public bool IncludeMaintenance
        {
            get { return _includeMaintenance; }
            set
            {
                _includeMaintenance = value;
                NotifyPropertyChanged(() => IncludeMaintenance);
            }
        }
        private bool _includeMaintenance = false;

        public bool UseWindowsUpdate
        {
            get { return _useWindowsUpdate; }
            set
            {
                _useWindowsUpdate = value;
                NotifyPropertyChanged(() => UseWindowsUpdate);
            }
        }
        private bool _useWindowsUpdate = false;

        public string SimulationMaster
        {
            get { return _simulationMaster; }
            set
            {
                _simulationMaster = value;
                NotifyPropertyChanged(() => SimulationMaster);
            }
        }
        private string _simulationMaster = "";

        public bool IsUpdatingWindows
        {
            get { return _isUpdatingWindows; }
            set
            {
                _isUpdatingWindows = value;
                NotifyPropertyChanged(() => IsUpdatingWindows);
            }
        }
        private bool _isUpdatingWindows = false;

        public bool IsUpdating
        {
            get { return _isUpdating; }
            set
            {
                _isUpdating = value;
                NotifyPropertyChanged(() => IsUpdating);
            }
        }
        private bool _isUpdating = false;

        public bool IsAnyError
        {
            get { return _IsAnyError; }
            set
            {
                _IsAnyError = value;
                NotifyPropertyChanged(() => IsAnyError);
            }
        }
        private bool _IsAnyError = false;

        public string ServicingError
        {
            get { return _servicingError; }

            set
            {
                _servicingError = value;
                NotifyPropertyChanged(() => ServicingError);
            }
        }
        private string _servicingError = "";

        public bool IsDotNetInstalling
        {
            get { return _isDotNetInstalling; }
            set
            {
                // The timeout reacts only to transitions. False to true starts a timeout of
                // INSTALLATION_TIMEOUT_MINUTES_DOTNET (60) minutes, true to false stops it, and
                // setting the same value again leaves any running timeout alone. The test reads
                // the old field value, so it must stay ahead of the assignment below.
                if (value&&!_isDotNetInstalling)
                {
                    ManagerProvider.DotNetInstallationTimeoutHandler.StartTimeout(INSTALLATION_TIMEOUT_MINUTES_DOTNET);
                }
                else if (!value&&_isDotNetInstalling)
                {
                    ManagerProvider.DotNetInstallationTimeoutHandler.StopTimeout();
                }

                _isDotNetInstalling = value;
                NotifyPropertyChanged(() => IsDotNetInstalling);
                NotifyPropertyChanged(() => IsSimulatorIdleAndNothingUpdating);

            }
        }
        private bool _isDotNetInstalling = false;

        /// <summary>
        /// True only while the simulator is idle and no .NET setup is running. Both setters that
        /// feed it re-announce this property.
        /// </summary>
        public bool IsSimulatorIdleAndNothingUpdating => IsSimulatorIdle && !IsDotNetInstalling;

        public bool IsPreparingUpgrade
        {
            get
            {
                return _isPreparingUpgrade;
            }

            set
            {
                _isPreparingUpgrade = value;
                NotifyPropertyChanged(nameof(IsPreparingUpgrade));
            }
        }
        private bool _isPreparingUpgrade = false;

        public bool IsDotNetAvailableForInstall 
        { 
            get
            {
                // Only the first module with the .NET id is checked. It counts as available when
                // an available version is known and the current one is empty or differs by exact
                // string comparison. Current "4.7" with available "4.8" is true, but so is any
                // differing text, a lower version included. No .NET module gives false.
                foreach (var module in _modules)
                {
                    if (module.IDModule == ModuleStatusManager.Module_DotNet)
                    {
                        return !string.IsNullOrEmpty(module.AvailableVersion) && (string.IsNullOrEmpty(module.CurrentVersion) || module.CurrentVersion != module.AvailableVersion);
                    }
                }
                return false;
            }
        }

        public bool IsLLEAPSelected
        {
            get
            {
                // Uses the same version rule as IsDotNetAvailableForInstall, applied to the module
                // with id ModuleStatusManager.Module_LLEAP. A module with ForcedUpdate set also
                // counts as selected, even when its versions match.
                foreach (var module in _modules)
                {
                    if (module.IDModule == ModuleStatusManager.Module_LLEAP)
                    {
                        return module.ForcedUpdate || (!string.IsNullOrEmpty(module.AvailableVersion) && (string.IsNullOrEmpty(module.CurrentVersion) || module.CurrentVersion != module.AvailableVersion));
                    }
                }
                return false;
            }
        }

        public Visibility AutomaticWindowsUpdateCheckBoxVisibility
        {
            get
            {
                // Collapsed when no Module_LLEAP module exists, when its current version does not
                // parse, or when that version is below ModuleStatusManager.Q7_MinimumVersion.
                // Visible only when the version parses and reaches that minimum.
                ModuleViewModel lleapModule = GetModule(ModuleStatusManager.Module_LLEAP);
                if (lleapModule == null)
                {
                    return Visibility.Collapsed;
                }

                bool enabledForSimulator = Version.TryParse(lleapModule.CurrentVersion, out Version currentVersion) && currentVersion >= ModuleStatusManager.Q7_MinimumVersion;

                if (!enabledForSimulator)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public ICommand ActiveWindowsLicenseCommand
        {
            get
            {
                // Each command getter builds a new DelegateCommand on every read, and its
                // CanExecute always returns true. When no controller is set, as after the
                // parameterless constructor, executing it does nothing.
                return new DelegateCommand(
                    o =>
                    {
                        _installationController?.StartWindowsActivation();
                    },
                    o =>
                    {
                        return true;
                    });
            }
        }

        public ICommand SelectCustomFileCommand
        {
            get
            {
                return new DelegateCommand(
                    o =>
                    {
                        _installationController?.BrowseCustomFile();
                    },
                    o =>
                    {
                        return true;
                    });
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return new DelegateCommand(
                    o =>
                    {
                        _installationController?.Close();
                    },
                    o =>
                    {
                        return true;
                    });
            }
        }

        public ICommand StartInstallCommand
        {
            get
            {
                return new DelegateCommand(
                    o =>
                    {
                        // The command parameter is passed straight through. StartInstall treats it
                        // as the queued flag only when it is a boxed bool.
                        StartInstall(o);
                    },
                    o =>
                    {
                        return true;
                    });
            }
        }

        public ICommand CheckForWindowsUpdateCommand
        {
            get
            {
                return new DelegateCommand(o =>
                {
                    _installationController?.StartWindowsUpdate();
                },
                o =>
                {
                    return true;
                }
                );
            }
        }

        public ICommand RescanModulesCommand
        {
            get
            {
                return new DelegateCommand(
                    o =>
                    {
                        _installationController?.RescanModules();
                    },
                    o =>
                    {
                        return true;
                    });
            }
        }

        public ICommand ChangeAutomaticWindowsUpdateStateCommand
        {
            get
            {
                // The current IsAutomaticWindowsInstallEnabled value is taken as the state to
                // apply. True requests AutoDownloadAndScheduleInstallation and false requests
                // NotifyBeforeDownload.
                return new RelayCommand(async _ =>
                {
                    Log.Info($"{nameof(ChangeAutomaticWindowsUpdateStateCommand)} invoked, new value: {IsAutomaticWindowsInstallEnabled}");
                    AUOptions newAUOptions = IsAutomaticWindowsInstallEnabled ? AUOptions.AutoDownloadAndScheduleInstallation : AUOptions.NotifyBeforeDownload;
                    var resultInfo = await _installationController.SetWindowsUpdateStatusAsync(newAUOptions);

                    // On a null result the flag is inverted from the requested value. Otherwise it
                    // mirrors the options the controller returned, so an enable request answered
                    // with NotifyBeforeDownload ends with the flag false.
                    IsAutomaticWindowsInstallEnabled = resultInfo is null ? !IsAutomaticWindowsInstallEnabled : resultInfo.AUOptions == AUOptions.AutoDownloadAndScheduleInstallation;
                    Log.Info($"{nameof(ChangeAutomaticWindowsUpdateStateCommand)}, resulting value: {IsAutomaticWindowsInstallEnabled}");
                });
            }
        }

        /// <summary>
        /// Set only by the constructor that takes a controller; the parameterless constructor
        /// leaves it null.
        /// </summary>
        private IInstallationController _installationController;

        /// <summary>
        /// Two .NET setup files, an XML file and an executable. Each item carries its source
        /// location, the hash that GotDotNetFiles compares and the local file name under
        /// FolderManager.GetThirdApplicationDataFolder(). SetDotNetForcedUpdate passes this same
        /// array to DownloadWindow when the files are missing.
        /// </summary>
        private static readonly DownloadItem[] DOTNET_DOWNLOAD_FILES = new DownloadItem[2]
        {
            new DownloadItem("https://cdn.example/software/release/Dependencies/DotNet/Simulator/DotNet%20Setup%204.8.0.xml", "460c4adf2d8dbf3810368dab3cd3dcd4", DotNetFilesInfo.XmlFileName),
            new DownloadItem("https://cdn.example/software/release/Dependencies/DotNet/Simulator/DotNet%20Setup%204.8.0.exe", "1fe47b4869783b556f42e78a5f9402cb", DotNetFilesInfo.ExeFileName)
        };

        /// <summary>
        /// Fills the shown properties with fixed sample values and builds five sample modules in
        /// different states: installing at 57 percent, queued, failed, executed, and uploading at
        /// 45 percent. No controller is set, so the commands do nothing.
        /// </summary>
        public ModuleStatusViewModel()
        {
            //init irl data

            OSVersion = "Win7";
            SimulatorName = "My simulator";
            SimulatorSerial = "123456789";
            LLEAPVersionAvailable = "7.1.0.0";
            IsProgressShown = true;
            this.ServerState = ServiceStatusEnum.idle;
            ModuleViewModel LLEAP = new ModuleViewModel()
            {
                IDModule = "LLEAP",
            };
            LLEAP.SetServiceStatus(new ModuleStatusModel()
            {
                action_in_progress = "installing",
                action_progress_percent = 57,
                version = "7.1.2.2",
                idmodule = "LLEAP",
            });

            // sets the expectected AvailableVersion since no manifest is returned in the ModuleStatusModel object
            // "7.1.2.2" < "7.1.4"
            LLEAP.SetLocalFile(new LocalModuleFile() { Manifest = new InstallationPackageManifest() { version = "7.1.4" } });

            ModuleViewModel baseboard = new ModuleViewModel()
            {
                IDModule = "Baseboard",
            };
            baseboard.SetServiceStatus(new ModuleStatusModel()
            {
                action_in_progress = "queued",
                version = "7.1.2.2",
                idmodule = "Baseboard",
            });

            ModuleViewModel headboard = new ModuleViewModel()
            {
                IDModule = "HeadBoard",
            };
            // This sample status carries only an error text, with no id or version.
            headboard.SetServiceStatus(new ModuleStatusModel()
            {
                action_error = "Update failed",
            });

            ModuleViewModel legboard = new ModuleViewModel()
            {
                IDModule = "LegBoard",
            };
            legboard.SetServiceStatus(new ModuleStatusModel()
            {
                action_executed = true,
            });


            ModuleViewModel convulsionBoard = new ModuleViewModel()
            {
                IDModule = "ConvulsionBoard",
            };
            convulsionBoard.UploadProgress = 45;
            // This module gets no service status; its state and upload percentage are set
            // directly.
            convulsionBoard.State = ModuleViewModel.ModuleState.Uploading;
            // Assigning through the Modules setter raises the change notification for the whole
            // list.
            Modules = new ObservableCollection<ModuleViewModel>() { LLEAP, convulsionBoard, baseboard, headboard, legboard, };
        }

        /// <summary>
        /// Stores the controller and starts with an empty module list. Modules are added later
        /// through GetOrCreateModule, and InitAsync loads the Windows update setting.
        /// </summary>
        public ModuleStatusViewModel(IInstallationController installationController)
        {
            _installationController = installationController;
            Modules = new ObservableCollection<ModuleViewModel>();
        }

        protected void OnChildChanged()
        {
            // Forwards a child change to the controller, and does nothing when no controller is
            // set.
            _installationController?.OnModelUpdated();
        }

        /// <summary>
        /// A linear search that returns the first module whose id equals idmodule exactly
        /// (case-sensitive), or null. Unlike GetOrCreateModule, it takes no lock.
        /// </summary>
        public ModuleViewModel GetModule(string idmodule)
        {
            foreach (ModuleViewModel module in Modules)
            {
                if (module.IDModule.Equals(idmodule))
                {
                    return module;
                }
            }
            return null;
        }

        public ModuleViewModel GetOrCreateModule(string idmodule, bool allowCreate = true)
        {
            ModuleViewModel resModule = null;

            // The search and the add run under one lock, so two callers asking for the same new id
            // cannot both add it, as long as all writers lock the same collection instance.
            // Modules with a null id are skipped.
            lock (Modules)
            {
                foreach (ModuleViewModel module in Modules)
                {
                    if (module.IDModule != null && module.IDModule.Equals(idmodule))
                    {
                        resModule = module;
                        break;
                    }
                }
                // With allowCreate false, a missing id returns null and nothing is added; the
                // object built above is discarded.
                if (resModule == null)
                {
                    resModule = new ModuleViewModel()
                    {
                        IDModule = idmodule
                    };
                    if (allowCreate)
                    {
                        Modules.Add(resModule);
                    }
                    else
                    {
                        resModule = null;
                    }
                }
            }
            return resModule;
        }

        public void RemoveModule(string idmodule)
        {
            lock (Modules)
            {
                // Removes only the first module with a matching id. The break also stops the loop
                // once RemoveAt has shifted the later indexes. An unknown id leaves the list
                // unchanged.
                for (int i = 0; i < Modules.Count; i++)
                {
                    var module = Modules[i];
                    if (module.IDModule.Equals(idmodule))
                    {
                        Modules.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        public void RemoveModules()
        {
            // Clears under the same lock that GetOrCreateModule and RemoveModule take.
            lock (Modules)
            {
                Modules.Clear();
            }
        }


        /// <summary>
        /// Loads the current Windows update option from the controller. A null status leaves
        /// IsAutomaticWindowsInstallEnabled as it was. Only AutoDownloadAndScheduleInstallation
        /// counts as enabled, so any other option turns the flag off.
        /// </summary>
        internal async Task InitAsync()
        {
            var windowsUpdateStatus = await this._installationController.GetWindowsUpdateStatusAsync();

            if (windowsUpdateStatus == null)
            {
                return;
            }

            IsAutomaticWindowsInstallEnabled = windowsUpdateStatus.AUOptions == AUOptions.AutoDownloadAndScheduleInstallation;
        }

        /// <summary>
        /// Minute ranges shown in InstallationEstimateMinutesText: the normal one when no .NET
        /// setup is involved, and the longer one once StartInstall has forced the .NET setup.
        /// </summary>
        private const string UPDATE_TIME_MINUTES_NORMAL = "10-15";
        private const string UPDATE_TIME_MINUTES_DOTNET = "25-35";
        /// <summary>
        /// Length in minutes of the timeout that the IsDotNetInstalling setter starts.
        /// </summary>
        private const int INSTALLATION_TIMEOUT_MINUTES_DOTNET = 60;

        /// <summary>
        /// Makes the .NET module the only forced update, and queues the Module_LLEAP module
        /// client-side only when it was selected. It then makes sure the .NET setup files are
        /// present. Returns true when the files were already valid. Otherwise it shows a modal
        /// DownloadWindow and returns its dialog result, where null counts as false and makes
        /// StartInstall stop.
        /// </summary>
        private bool SetDotNetForcedUpdate()
        {
            Log.Info("SetDotNetForcedUpdate");
            //The DotNet Setup must be enforced..
            // LLEAP is queued when it was selected, read before the forced flags are cleared below.
            var lleapSelected = IsLLEAPSelected;

            foreach (var mod in Modules)
            {
                // Every module is rewritten here, so a ForcedUpdate set earlier on any other
                // module is cleared.
                mod.ForcedUpdate = mod.IDModule == ModuleStatusManager.Module_DotNet;
                
                mod.ClientSideQueuedUpdate = mod.IDModule == ModuleStatusManager.Module_LLEAP && lleapSelected;
                Log.Info($"{mod} = forces: {mod.ForcedUpdate}, queued: {mod.ClientSideQueuedUpdate}, update possible: {mod.IsUpdatePossible}");
            }

            if (!GotDotNetFiles())
            {
                //We can't use a resource. Engage the work around of downloading.
                Log.Info($"Lacking DotNet installation files");
                // The download goes into the same folder that GotDotNetFiles checks, so a later
                // call finds the files there.
                var downloadWindow = new DownloadWindow(DOTNET_DOWNLOAD_FILES, FolderManager.GetThirdApplicationDataFolder());
                var result = downloadWindow.ShowDialog();
                return result.GetValueOrDefault();
            }
            return true;
        }

        /// <summary>
        /// Returns true only when a .NET module with a non-empty current version exists and each of
        /// the two files is present in FolderManager.GetThirdApplicationDataFolder() with an MD5
        /// that matches its item's hash, ignoring case. One missing file or one mismatched hash
        /// returns false.
        /// </summary>
        private bool GotDotNetFiles()
        {
            ModuleViewModel dotNetModule = Modules?.Where(mod => mod.IDModule == ModuleStatusManager.Module_DotNet)?.FirstOrDefault();
            if (dotNetModule == null || string.IsNullOrEmpty(dotNetModule.CurrentVersion))
            {
                //We don't even have the .NET Setup module here, we can't be sure we have installed or "pre-prepared"
                return false;
            }

            foreach (DownloadItem item in DOTNET_DOWNLOAD_FILES)
            {
                string filepath = Path.Combine(FolderManager.GetThirdApplicationDataFolder(), item.LocalName);
                // File.Exists is tested first, so GetMd5String only runs on files that exist.
                if (!File.Exists(filepath) || !Utilities.GetMd5String(filepath).Equals(item.FileHash, StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the install in order: preparation with retries, the downgrade block, the .NET
        /// prompts, forcing the .NET setup when it was chosen, and finally StartInstallation. Any
        /// early return leaves the installation unstarted.
        /// </summary>
        private void StartInstall(object isQueued)
        {
            try
            {
                // Makes up to three PrepareForInstallation calls (i = 0, 1, 2). Each failure is
                // followed by a 3-second sleep on the calling thread, so three failures take at
                // least 9 seconds. Even after the last failure, the flow goes on to the checks
                // below.
                int retries = 2;
                for (int i = 0; i <= retries; i++)
                {
                    try
                    {
                        _installationController.PrepareForInstallation(30);
                        break;
                    }
                    catch
                    {
                        // Only the log text differs between the last failure and earlier ones;
                        // both paths sleep.
                        if (i == retries)
                        {
                            Log.Info($"Preparation call failed after {retries} retries");
                        }
                        else
                        {
                            Log.Info($"Preparation call failed, retrying... ({i + 1}/{retries})");
                        }
                        System.Threading.Thread.Sleep(3000);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Preparation call failed");
            }

            // Set by whichever of the three prompt branches ends in OK; the default path leaves it
            // false.
            bool forceDotNetSetup = false;

            Version lleapCurrentVersion, lleapAvailableVersion;

            // A missing module or unparsable text leaves the Version null, which switches off the
            // downgrade check below.
            Version.TryParse(GetModule(ModuleStatusManager.Module_LLEAP)?.CurrentVersion, out lleapCurrentVersion);
            Version.TryParse(GetModule(ModuleStatusManager.Module_LLEAP)?.AvailableVersion, out lleapAvailableVersion);

            //Abort if we're downgrading BEFORE Q7_MinimumVersion
            if (lleapCurrentVersion != null && lleapCurrentVersion >= ModuleStatusManager.Q7_MinimumVersion && lleapAvailableVersion != null && lleapAvailableVersion < ModuleStatusManager.Q7_MinimumVersion)
            {
                // Reached only when the current version is at or above Q7_MinimumVersion and the
                // available one is below it. Both below the minimum, or either one unknown, passes
                // through.
                Log.Info($"Trying to downgrade {ModuleStatusManager.Q7_MinimumVersion}+ simulator to pre-Q7");
                MessageBox.Show(Properties.Resources.Info_DowngradeQ7Text, Properties.Resources.Info_DowngradeQ7Title);
                return;
            }

            // A list with exactly one module is handled before the .NET checks. The user must
            // confirm the legacy dialog: OK forces the .NET setup whatever that module is, and
            // Cancel stops the install.
            if (Modules.Count == 1)
            {
                //Legacy update
                if (MessageBox.Show(Properties.Resources.Info_UpdateLegacyText, Properties.Resources.Info_UpdateLegacyTitle, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    Log.Info("User cancelled legacy update due to DotNet info");
                    return;
                }
                forceDotNetSetup = true;
            }
            else if (IsLLEAPSelected && IsDotNetAvailableForInstall)
            {
                //Special case: A) If LLEAP update is in the list and .NET update is in the list 
                Dictionary<MessageBoxResult, string> buttons = new Dictionary<MessageBoxResult, string>()
                    {
                        {MessageBoxResult.OK, Properties.Resources.Info_DotNetInstallation_Button_Install },
                        {MessageBoxResult.Cancel, Properties.Resources.Info_DotNetInstallation_Button_NotNow },
                    };
                // Both the Module_LLEAP module and .NET need updating. OK, labelled with the
                // install button text, forces the .NET setup; any other result ends the flow
                // without starting the install.
                if (MessageBoxes.ShowCustomMessage(Properties.Resources.Info_DotNetInstallationBeforeLLEAPText, Properties.Resources.Info_DotNetInstallationBeforeLLEAPTitle, MessageBoxButton.OKCancel, buttons, Properties.Resources.Info_DotNetInstallationBeforeLLEAP_AdditionalText) == MessageBoxResult.OK)
                {
                    forceDotNetSetup = true;
                }
                else
                {
                    Log.Info("User cancelled update due to DotNet");
                    return;
                }
            }
            else if (IsDotNetAvailableForInstall)
            {
                //Special case: B) if .NET is the only selected in the list
                Dictionary<MessageBoxResult, string> buttons = new Dictionary<MessageBoxResult, string>()
                    {
                        {MessageBoxResult.OK, Properties.Resources.Info_DotNetInstallation_Button_Install },
                        {MessageBoxResult.Cancel, Properties.Resources.Info_DotNetInstallation_Button_NotNow },
                    };
                // Only .NET is available while the Module_LLEAP module is not selected. The result
                // is handled as in the case above, and no additional text is shown.
                if (MessageBoxes.ShowCustomMessage(Properties.Resources.Info_DotNetInstallationOnlyText, Properties.Resources.Info_DotNetInstallationOnlyTitle, MessageBoxButton.OKCancel, buttons, null) == MessageBoxResult.OK)
                {
                    forceDotNetSetup = true;
                }
                else
                {
                    Log.Info("User cancelled update due to DotNet");
                    return;
                }
            }
            else
            {
                // Only this path sets the normal estimate. The .NET paths set theirs after
                // SetDotNetForcedUpdate succeeds, so a cancelled run leaves the previous estimate
                // in place.
                InstallationEstimateMinutesText = UPDATE_TIME_MINUTES_NORMAL;
                //No special case
            }

            if (forceDotNetSetup)
            {
                Log.Info("Forced dot net installation detected");
                // The .NET files are checked or downloaded first. Only after that succeeds is the
                // .NET manifest data updated using DotNetFilesInfo.XmlFileName and the longer
                // estimate shown.
                if (!SetDotNetForcedUpdate())
                {
                    Log.Info("Update cancelled due to missing DotNet file");
                    return;
                }
                ManagerProvider.LocalModuleFileManager.UpdateManifestData(ModuleStatusManager.Module_DotNet, DotNetFilesInfo.XmlFileName);
                InstallationEstimateMinutesText = UPDATE_TIME_MINUTES_DOTNET;

            }
            // The command parameter only counts when it is a boxed bool. Null or any other type
            // gives false, so the install is not taken as a queued one.
            bool isQueuedInstall = (isQueued as bool?).GetValueOrDefault();
            // With no controller nothing starts, even though the prompts above have already run.
            _installationController?.StartInstallation(isQueuedInstall);
        }
    }
}
