/*
 * Presents one updatable module to the UI by merging three inputs: the server's status report, an
 * optional local module file, and user choices such as a forced version or update flags. Most
 * public properties hold no state of their own and are recomputed on every read from _serverModel,
 * _localFile and _error. For that reason each setter and each Set method raises change
 * notifications for every derived property that depends on what it changed.
 * GetBestAvailableVersion is the core routine, and AvailableVersion, IsUpdatePossible and
 * Description all build on its result. Upload and server errors flow into Error, and text with a
 * "Skipped:" prefix is rerouted to Skipped instead.
 */
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.Helpers;
using LLEAPSimulatorUpdateClient.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    public class ModuleViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Base name of the embedded resources that HandleUploadFailure searches with keys it
        /// builds at run time, so it must match the generated Resources class.
        /// </summary>
        private const string ResourceManagerInitializationString = "LLEAPSimulatorUpdateClient.Properties.Resources";

        /// <summary>
        /// Set through SetModuleChangeCallback and fired by ForceWasChecked; while it is unset,
        /// ForceWasChecked does nothing.
        /// </summary>
        private Action _changeCallback;
        private ModuleStatusModel _serverModel;
        private LocalModuleFile _localFile;
        private string _forcedVersionFromSOMInstaller;
        private string _idmodule;
        private bool _clientSideQueuedUpdate;
        private bool _forcedUpdate;
        private string _error;
        private ModuleState _state;
        /// <summary>
        /// A value below zero means the local upload has reported nothing yet, and Progress then
        /// falls back to the server's percentage.
        /// </summary>
        private int _uploadProgress = -1;

        /// <summary>
        /// force update
        /// </summary>
		public string ForcedVersionFromSOMInstaller
        {
            get { return _forcedVersionFromSOMInstaller; }
            set
            {
                _forcedVersionFromSOMInstaller = value;
                this.NotifyPropertyChanged(() => ForcedVersionFromSOMInstaller);
                // AvailableVersion is notified too, because GetBestAvailableVersion returns this
                // value whenever it is non-null.
                this.NotifyPropertyChanged(() => AvailableVersion);
            }
        }


        public string IDModule
        {
            get { return _idmodule; }
            set
            {
                _idmodule = value;
                this.NotifyPropertyChanged(() => IDModule);
            }
        }

        public bool ShowComponent
        {
            get
            {
                // Has no setter, so the Error setter and SetServiceStatus raise its notification.
                return !string.IsNullOrEmpty(CurrentVersion) || !string.IsNullOrEmpty(Error);
            }
        }

        public string CurrentVersion
        {
            get
            {
                if (_serverModel == null)
                {
                    if (_localFile != null && _localFile.Manifest != null)
                    {
                        return "0.0.0.0";
                    }
                    return "";
                }

                if (string.IsNullOrEmpty(_serverModel.version) && _localFile != null && _localFile.Manifest != null)
                {
                    return "0.0.0.0";
                }
                string version = _serverModel.version;
                if (!string.IsNullOrEmpty(version))
                {
                    while (version.Split('.').Length <= 3)
                    {
                        version += ".0";
                    }
                }
                return version;
            }
        }

        public string AvailableVersion
        {
            get
            {
                // A null callback means only the version string is needed, not which source
                // supplied it.
                string ret = GetBestAvailableVersion(null);
                if (!string.IsNullOrEmpty(ret))
                {
                    while (ret.Split('.').Length <= 3)
                    {
                        ret += ".0";
                    }
                }
                return ret;
            }
        }

        public bool IsFirmware
        {
            get
            {
                return _serverModel != null && _serverModel.firmware_manifest != null;
            }
        }

        public bool IsUpdatePossible
        {
            get
            {
                // Both guards must run before the Version constructor, which throws on an empty
                // string.
                if (string.IsNullOrEmpty(AvailableVersion))
                    return false;

                if (string.IsNullOrEmpty(CurrentVersion))
                    return false;

                Version availableVersion = new Version(AvailableVersion);
                Version currentVersion = new Version(CurrentVersion);
                bool update = (availableVersion > currentVersion);
                bool versionSame = IsVersionSame(AvailableVersion, CurrentVersion);
                // A LegBoard whose current version is 2.0.3 never reports an update as possible,
                // whatever version is available.
                return
                    update &&
                    versionSame == false &&
                    !(IDModule == "LegBoard" && (CurrentVersion == "2.0.3" || CurrentVersion == "2.0.3.0"));
            }
        }

        /// <summary>
        /// Client side queued update
        /// </summary>
        public bool ClientSideQueuedUpdate
        {
            get
            {
                return _clientSideQueuedUpdate;
            }
            set
            {
                _clientSideQueuedUpdate = value;
                this.NotifyPropertyChanged(() => ClientSideQueuedUpdate);
            }
        }

        public bool ForcedUpdate
        {
            get
            {
                return _forcedUpdate;
            }
            set
            {
                _forcedUpdate = value;
                this.NotifyPropertyChanged(() => ForcedUpdate);
            }
        }

        public void ForceWasChecked()
        {
            // Tells the owner that a force choice changed; the owner decides what to recompute.
            _changeCallback?.Invoke();
        }

        public string Error
        {
            get
            {
                // While the server reports an action in progress, the stored error is hidden but
                // not cleared, so it shows again once the action ends.
                if (_serverModel != null && !string.IsNullOrEmpty(_serverModel.action_in_progress))
                {
                    return null;
                }
                // skipped special case
                if (_error != null && _error.StartsWith("Skipped:"))
                {
                    return null;
                }
                return _error;
            }
            set
            {
                // The raw text is stored unchanged, and the getters split it into Error or
                // Skipped, so every property derived from it is notified.
                _error = value;
                this.NotifyPropertyChanged(() => Error);
                this.NotifyPropertyChanged(() => Skipped);
                this.NotifyPropertyChanged(() => IsSuccess);
                this.NotifyPropertyChanged(() => ShowComponent);
            }
        }

        public string Skipped
        {
            get
            {
                if (_serverModel != null && !string.IsNullOrEmpty(_serverModel.action_in_progress))
                {
                    return null;
                }
                // skipped special case
                if (_error != null && _error.StartsWith("Skipped:"))
                {
                    // Returns only the text after the prefix, so "Skipped:no device" yields "no
                    // device".
                    return _error.Substring("Skipped:".Length);
                }
                return null;
            }
        }

        public ModuleState State
        {
            get
            {
                return _state;
            }
            set
            {
                // Progress, Action, IsProgressShown and IsSuccess all read State, so each is
                // notified here.
                _state = value;

                this.NotifyPropertyChanged(() => State);
                this.NotifyPropertyChanged(() => Progress);
                this.NotifyPropertyChanged(() => Action);
                this.NotifyPropertyChanged(() => IsProgressShown);
                this.NotifyPropertyChanged(() => IsSuccess);
            }
        }



        public string Description
        {
            get
            {
                string ret;
                string notes = "";
                if (_serverModel != null && _serverModel.notes != null)
                {
                    foreach (KeyValuePair<string,string> n in _serverModel.notes)
                    {
                        if (n.Key != "boot_version" && n.Value == "0.0.0.0")
                            continue;
                        if (n.Key != "hardware_version" && n.Value == "0")
                            continue;
                        notes = notes + Environment.NewLine + n.Key + "\t: " + n.Value;
                    }
                }
                if (IsUpdatePossible)
                {
                    ret = "";
                    // The callback runs synchronously inside GetBestAvailableVersion, so ret is
                    // filled in before it is returned below. pi is non-null whenever the package
                    // manifest beat the firmware manifest, even if the local file then won.
                    GetBestAvailableVersion((FirmwareManifest fw, InstallationPackageManifest pi, LocalModuleFile o) =>
                    {
                        ret = Properties.Resources.Format_Description_UpdateAvailable.Replace("{IDModule}", IDModule).Replace("{AvailableVersion}", AvailableVersion);
                        if (pi != null && pi.firmware != null && pi.firmware.Count > 0)
                        {
                            List<string> firmwareLines = new List<string>();
                            foreach (FirmwareManifest f in pi.firmware)
                            {
                                firmwareLines.Add(f.identifier + ", v" + f.version);
                            }
                            ret += Environment.NewLine + Properties.Resources.Format_Description_FirmwareIncluded.Replace("{Firmware}", string.Join(Environment.NewLine, firmwareLines));
                        }
                    });
                    return ret + notes;
                }
                return
                    Properties.Resources.Format_Description_NoUpdateAvailable.Replace("{IDModule}", IDModule) +
                    notes;
            }
        }

        public string Action
        {
            get
            {
                // The local upload state takes priority over whatever the server reports.
                if (State == ModuleState.Uploading)
                {
                    return Properties.Resources.Action_Transferring;
                }
                if (_serverModel == null)
                {
                    return "";
                }
                if (string.IsNullOrEmpty(_serverModel.action_in_progress))
                {
                    return Properties.Resources.Action_Ready;
                }
                if (_serverModel.action_in_progress == "")
                {
                    return Properties.Resources.Action_Ready;
                }
                if (_serverModel.action_in_progress == "transferring")
                {
                    return Properties.Resources.Action_Transferring;
                }
                if (_serverModel.action_in_progress == "installing")
                {
                    return Properties.Resources.Action_Installing;
                }
                // The queued label is shown only when an update is possible or forced; otherwise
                // the entry stays blank.
                if (_serverModel.action_in_progress == "queued")
                {
                    // do not show about queued since update is not needed
                    if (!IsUpdatePossible && !ForcedUpdate)  // not included clientqueue in this checking...
                        return "";
                    return Properties.Resources.Action_Queued;
                }
                if (_serverModel != null)
                {

                    // Any other action string from the server is shown verbatim.
                    return _serverModel.action_in_progress;
                }
                return "";
            }
        }

        public int Progress
        {
            get
            {
                // Upload progress is used only while uploading and only once it has a real value
                // (zero or more).
                if (UploadProgress >= 0 && State == ModuleState.Uploading)
                {
                    return UploadProgress;
                }
                if (_serverModel != null)
                {
                    return _serverModel.action_progress_percent;
                }
                return 0;
            }
        }

        public int UploadProgress
        {
            get
            {
                return _uploadProgress;
            }
            set
            {
                _uploadProgress = value;
                this.NotifyPropertyChanged(() => UploadProgress);
                this.NotifyPropertyChanged(() => Progress);
            }
        }

        public bool IsProgressShown
        {
            get
            {
                // The progress bar shows during a local upload or during server-side transferring
                // or installing, and not while queued.
                if (State == ModuleState.Uploading || (_serverModel != null && _serverModel.action_in_progress == "transferring") ||
                    (_serverModel != null && _serverModel.action_in_progress == "installing"))
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsSuccess
        {
            get
            {
                // Success requires that the server finished an action without error, that no
                // further update remains, and that no local upload is running.
                return _serverModel != null && _serverModel.action_executed &&
                    string.IsNullOrEmpty(_serverModel.action_error) && (IsUpdatePossible == false) && State != ModuleState.Uploading;
            }
        }

        /// <summary>
        /// Device queued but not updated
        /// </summary>
        public bool IsQueued
        {
            get
            {
                return _serverModel != null && _serverModel.action_in_progress == "queued";
            }
        }

        /// <summary>
        /// Updating device
        /// </summary>
        public bool IsInstalling
        {
            get
            {
                return _serverModel != null && _serverModel.action_in_progress == "installing";
            }
        }

        public void AdminModeChanged()
        {
            // Forces bindings to re-read AvailableVersion, which is recomputed on every read.
            this.NotifyPropertyChanged(() => AvailableVersion);
        }

        /// <summary>
        /// Checks the sources in a fixed order: server firmware manifest, then server package
        /// manifest, then local file. Each later source wins only when its version is strictly
        /// higher, except that a forced local file always wins. For example, firmware 8.5, package
        /// 8.7 and an unforced local 8.6 give 8.7 from the package. Version.Parse throws on a
        /// malformed version, and a non-null _localFile must have a Manifest.
        /// </summary>
        public string GetBestAvailableVersion(Action<FirmwareManifest, InstallationPackageManifest, LocalModuleFile> callback)
        {
            FirmwareManifest firmware = null;
            InstallationPackageManifest installationPackage = null;
            LocalModuleFile localSource = null;
            string best = null;
            if (_serverModel != null)
            {
                if (_serverModel.firmware_manifest != null)
                {
                    if (best == null || Version.Parse(_serverModel.firmware_manifest.version) > Version.Parse(best))
                    {
                        best = _serverModel.firmware_manifest.version;
                        firmware = _serverModel.firmware_manifest;
                    }
                }
                if (_serverModel.package_manifest != null)
                {
                    if (best == null || Version.Parse(_serverModel.package_manifest.version) > Version.Parse(best))
                    {
                        best = _serverModel.package_manifest.version;
                        installationPackage = _serverModel.package_manifest;
                    }
                }
            }
            if (_localFile != null)
            {
                // IsForced lets a local file replace a higher server version, which permits
                // installing an older release.
                if ((best == null || (Version.Parse(_localFile.Manifest.version) > Version.Parse(best))) || _localFile.IsForced)
                {
                    best = _localFile.Manifest.version;
                    localSource = _localFile;
                }
            }
            // WORKAROUND: Apply baseboard firmware version in the BaseBoard name so that 3.5 will be able to apply this fw version
            if (_idmodule == "BaseBoard"
                && firmware != null
                && Version.TryParse(CurrentVersion, out Version current)
                && Version.TryParse(best, out Version recommended)
                && recommended >= new Version(8, 6)
                && current.Major == 3)
            {
                best = firmware.version;
            }
            // The callback sees the sources chosen before the forced override, so Description
            // still describes the real package even when a forced version is returned.
            callback?.Invoke(firmware, installationPackage, localSource);

            // Any non-null forced version, even an empty one, overrides every source.
            if (_forcedVersionFromSOMInstaller != null) // this is set by user in UI
            {
                return _forcedVersionFromSOMInstaller;
            }

            return best;
        }

        public void HandleUploadFailure(UploadResultDto result)
        {
            // Looks up error text by a name built at run time. GetString returns null for a
            // missing key, which leaves Error null.
            ResourceManager resourceManager = new ResourceManager(ResourceManagerInitializationString, Assembly.GetExecutingAssembly());

            if (result == null)
            {
                Error = Properties.Resources.Error_FileUploadNullResult;

                return;
            }

            // Fills the bar to 100 for any non-null result, so it does not stay part-way before
            // the error is shown.
            UploadProgress = 100;
            switch (result.ResultType)
            {
                case UploadResultType.FileStatusFailed:
                    // The key is "Error_" followed by the enum value's name, so every status that
                    // can fail needs a matching resource entry.
                    Error = resourceManager.GetString(string.Format("Error_{0}", result.FileStatus));
                    break;
                case UploadResultType.VerifactionStatusFailed:
                    Error = resourceManager.GetString(string.Format("Error_{0}", result.VerificationStatus));
                    break;
                case UploadResultType.UnknownError:
                    Error = result.Message;
                    // Any other result type leaves Error unchanged.
                    break;
            }
        }

        public static bool IsVersionSame(string v1str, string v2str)
        {
            bool e1 = string.IsNullOrEmpty(v1str);
            bool e2 = string.IsNullOrEmpty(v2str);
            if (e1 && e2)
                return true;
            if (e1 || e2)
                return false;

            int len = v1str.Split('.').Length;
            for (int i = 0; i < 4 - len; i++)
            {
                v1str = v1str + ".0";
            }
            len = v2str.Split('.').Length;
            for (int i = 0; i < 4 - len; i++)
            {
                v2str = v2str + ".0";
            }
            return new Version(v1str) == new Version(v2str);
        }

        public void SetModuleChangeCallback(Action callbackWhenChanging)
        {
            _changeCallback = callbackWhenChanging;
        }

        /// <summary>
        /// status must be non-null because it is dereferenced without a check. It is stored first,
        /// so the Error check below already uses the new report: while an action is in progress,
        /// Error reads null and the server's error can overwrite a stored one.
        /// </summary>
        public void SetServiceStatus(ModuleStatusModel status)
        {
            _serverModel = status;
            if (string.IsNullOrEmpty(Error) && !string.IsNullOrEmpty(status.action_error) && State != ModuleState.Uploading)
            {
                // System.SystemException: [Error_CommunicationException] com ---> System.Net.Sockets.SocketException:
                // No connection could be made because the target machine actively refused it 127.0.0.1:5000
                string reason = status.action_error;

                // Server messages that start with "Skipped" are not copied into Error.
                if (!reason.StartsWith("Skipped"))
                {
                    if (reason.Contains("Exception:"))
                    {
                        // Keeps the text after the first "Exception:", up to the first newline,
                        // and the result is then trimmed. For example, "System.SystemException:
                        // boom\nat ..." becomes "boom".
                        reason = reason.Substring(reason.IndexOf("Exception:") + "Exception:".Length);

                        if (reason.Contains("\n"))
                        {
                            reason = reason.Substring(0, reason.IndexOf("\n"));
                        }
                    }

                    // trim
                    reason = reason.Trim();

                    Error = reason;
                }
            }

            // When communication is lost, clear the action so the system is shown as busy
            if (status.action_error != null && status.action_error.Contains("Communication"))
            {
                // Changes the caller's status object. With a null action, Action reports Ready and
                // Error is no longer hidden. This runs after the error extraction, which therefore
                // saw the original action.
                status.action_in_progress = null;
            }

            // Each of these is computed from _serverModel, so all of them must be re-read after a
            // new report.
            this.NotifyPropertyChanged(() => AvailableVersion);
            this.NotifyPropertyChanged(() => CurrentVersion);
            this.NotifyPropertyChanged(() => ShowComponent);
            this.NotifyPropertyChanged(() => IsUpdatePossible);
            this.NotifyPropertyChanged(() => Progress);
            this.NotifyPropertyChanged(() => Action);
            this.NotifyPropertyChanged(() => State);
            this.NotifyPropertyChanged(() => IsProgressShown);
            this.NotifyPropertyChanged(() => Description);
            this.NotifyPropertyChanged(() => IsSuccess);
            this.NotifyPropertyChanged(() => Skipped);
        }

        public LocalModuleFile GetLocalFile()
        {
            return _localFile;
        }

        public void SetLocalFile(LocalModuleFile file)
        {
            // Passing null removes the local source, and GetBestAvailableVersion then considers
            // only the server manifests.
            _localFile = file;
            this.NotifyPropertyChanged(() => AvailableVersion);
            this.NotifyPropertyChanged(() => IsUpdatePossible);
            this.NotifyPropertyChanged(() => Description);
        }

        /// <summary>
        /// Tracks only the local upload; the server-side phases come from action_in_progress
        /// instead.
        /// </summary>
        public enum ModuleState
        {
            Idle,
            Uploading,
        }
    }
}
