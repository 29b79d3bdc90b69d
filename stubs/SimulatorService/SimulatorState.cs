// Stand-in for the simulator's update service (a device): the state it reports and how its requests change it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Library.Enums;
using Newtonsoft.Json;

namespace SimulatorService
{
    /// <summary>
    /// The simulator as the update service reports it. Uploads are staged per package id; an
    /// installation, a Windows update or activation is a list of steps, and each status poll
    /// answers with the state as it is and then takes the next step. A rescan or a prepare lasts
    /// one poll.
    /// </summary>
    public class SimulatorState
    {
        private readonly object _lock = new object();
        private readonly ServiceStatusDto _status;
        private readonly Dictionary<string, InstallationPackageManifest> _manifests = new Dictionary<string, InstallationPackageManifest>();
        private readonly HashSet<string> _staged = new HashSet<string>();
        private readonly Queue<Action> _steps = new Queue<Action>();
        private Action _onNextPoll;
        private InstallationScheduleModel _lastInstall = new InstallationScheduleModel { executed = new List<SimulatorInstallationStep>() };
        private AUOptions _automaticWindowsUpdate = AUOptions.NotifyBeforeDownload;

        public SimulatorState(ServiceStatusDto status)
        {
            _status = status;
            _status.modules = _status.modules ?? new List<ModuleStatusModel>();
            _status.servicing_status = _status.servicing_status ?? new ServicingStatusDto();
            _status.servicing_status.windows_updates_progress = _status.servicing_status.windows_updates_progress ?? new WindowsUpdatesProgressDto();
        }

        public static SimulatorState Load(string path)
        {
            return new SimulatorState(JsonConvert.DeserializeObject<ServiceStatusDto>(File.ReadAllText(path)));
        }

        /// <summary>
        /// A client that sends basic authentication must be user lsuc with the simulator's name or
        /// the one-time password made from it (this step, the one before or the one after).
        /// </summary>
        public bool IsAuthorized(string authorizationHeader)
        {
            if (string.IsNullOrEmpty(authorizationHeader))
            {
                return true;
            }
            if (!authorizationHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorizationHeader.Substring(6).Trim())).Split(new[] { ':' }, 2);
            var name = _status.simulator_name;
            var now = DateTime.UtcNow;
            return credentials.Length == 2 && credentials[0] == "lsuc" &&
                (credentials[1] == name || new[] { -30, 0, 30 }.Any(s => credentials[1] == TotpServiceStatic.GetCode(name, now.AddSeconds(s))));
        }

        /// <summary>
        /// The status as JSON; then the next pending step, if any, is taken.
        /// </summary>
        public string Poll()
        {
            lock (_lock)
            {
                var json = JsonConvert.SerializeObject(_status);
                _onNextPoll?.Invoke();
                _onNextPoll = null;
                if (_steps.Count > 0)
                {
                    _steps.Dequeue()();
                }
                return json;
            }
        }

        public T Read<T>(Func<ServiceStatusDto, T> read)
        {
            lock (_lock)
            {
                return read(_status);
            }
        }

        public string LastInstallJson()
        {
            lock (_lock)
            {
                return JsonConvert.SerializeObject(_lastInstall);
            }
        }

        public string BaseboardVersion()
        {
            lock (_lock)
            {
                return Module("BaseBoard", false)?.version;
            }
        }

        public WindowsUpdateStatusDto AutomaticWindowsUpdate(AUOptions? set = null)
        {
            lock (_lock)
            {
                _automaticWindowsUpdate = set ?? _automaticWindowsUpdate;
                return new WindowsUpdateStatusDto { AUOptions = _automaticWindowsUpdate };
            }
        }

        /// <summary>
        /// Checks a manifest or payload upload; null when accepted, else why it was refused.
        /// </summary>
        public UploadResultDto Upload(string idpackage, bool isManifest, IList<byte[]> files)
        {
            lock (_lock)
            {
                if (files.Count == 0)
                {
                    return FileRefused(FileStatusEnum.NoFilesAttached);
                }
                if (files.Count > 1)
                {
                    return FileRefused(FileStatusEnum.MultipleFilesAttached);
                }
                if (_steps.Count > 0)
                {
                    return FileRefused(FileStatusEnum.OperationInProgress);
                }
                if (isManifest)
                {
                    try
                    {
                        _manifests[idpackage] = JsonConvert.DeserializeObject<InstallationPackageManifest>(Encoding.UTF8.GetString(files[0]));
                    }
                    catch (JsonException ex)
                    {
                        return new UploadResultDto { ResultType = UploadResultType.UnknownError, Message = "Invalid manifest: " + ex.Message };
                    }
                    _staged.Remove(idpackage);
                    return null;
                }
                if (!_manifests.TryGetValue(idpackage, out var manifest) || manifest == null)
                {
                    return FileRefused(FileStatusEnum.MissingManifest);
                }
                if (files[0].LongLength != manifest.size_bytes)
                {
                    return FileRefused(FileStatusEnum.SizeMismatch);
                }
                using (var md5 = MD5.Create())
                {
                    var hash = string.Concat(md5.ComputeHash(files[0]).Select(b => b.ToString("x2")));
                    if (!hash.Equals(manifest.md5, StringComparison.OrdinalIgnoreCase))
                    {
                        return FileRefused(FileStatusEnum.MD5Mismatch);
                    }
                }
                _staged.Add(idpackage);
                return null;
            }
        }

        public void DeleteUpload(string idpackage)
        {
            lock (_lock)
            {
                _manifests.Remove(idpackage);
                _staged.Remove(idpackage);
            }
        }

        /// <summary>
        /// Queues the named modules, or every staged one; each later poll moves the next module to
        /// installing and then to executed at its uploaded version. False when there is nothing to
        /// install.
        /// </summary>
        public bool StartInstall(string modules)
        {
            lock (_lock)
            {
                var ids = string.IsNullOrEmpty(modules) ? _staged.ToList() : modules.Split(';').Where(id => id != "").ToList();
                if (ids.Count == 0 || _steps.Count > 0)
                {
                    return false;
                }
                _status.status = ServiceStatusEnum.busy.ToString();
                _lastInstall = new InstallationScheduleModel { executed = new List<SimulatorInstallationStep>() };
                foreach (var id in ids)
                {
                    var module = Module(id, true);
                    module.action_in_progress = InstallationStateEnum.queued.ToString();
                    module.action_executed = false;
                    module.action_progress_percent = 0;
                    module.action_error = null;
                    _steps.Enqueue(() =>
                    {
                        module.action_in_progress = InstallationStateEnum.installing.ToString();
                        module.action_progress_percent = 50;
                    });
                    _steps.Enqueue(() =>
                    {
                        if (_staged.Remove(id))
                        {
                            module.version = _manifests[id].version;
                        }
                        module.action_in_progress = "";
                        module.action_progress_percent = 100;
                        module.action_executed = true;
                        _lastInstall.executed.Add(new SimulatorInstallationStep { idmodule = id });
                        if (_steps.Count == 0)
                        {
                            _status.status = ServiceStatusEnum.idle.ToString();
                        }
                    });
                }
                return true;
            }
        }

        /// <summary>
        /// Windows update or activation: the simulator is servicing for a few polls.
        /// </summary>
        public void StartServicing(bool windowsUpdate, bool activation)
        {
            lock (_lock)
            {
                var servicing = _status.servicing_status;
                var progress = servicing.windows_updates_progress;
                _status.status = ServiceStatusEnum.servicing.ToString();
                servicing.windows_update_running = windowsUpdate;
                servicing.windows_license_activation_running = activation;
                if (windowsUpdate)
                {
                    progress.searching = true;
                    _steps.Enqueue(() => { progress.searching = false; progress.downloading = true; progress.progress = 50; });
                    _steps.Enqueue(() => { progress.downloading = false; progress.installing = true; progress.current_update_installing = "Cumulative update for Windows 10"; });
                }
                _steps.Enqueue(() =>
                {
                    if (windowsUpdate)
                    {
                        _status.servicing_status.windows_updates_progress = new WindowsUpdatesProgressDto();
                        servicing.windows_updates_available = new AvailableWindowsUpdatesSummary { date_checked = DateTime.Now };
                        _status.last_win_update = DateTime.Now.ToString("s");
                    }
                    if (activation)
                    {
                        servicing.windows_license_activated = true;
                    }
                    servicing.windows_update_running = false;
                    servicing.windows_license_activation_running = false;
                    _status.status = ServiceStatusEnum.idle.ToString();
                });
            }
        }

        /// <summary>
        /// A new search for Windows updates: the available updates are dated now.
        /// </summary>
        public void CheckWindowsUpdates()
        {
            lock (_lock)
            {
                var available = _status.servicing_status.windows_updates_available ?? new AvailableWindowsUpdatesSummary();
                available.date_checked = DateTime.Now;
                available.error = null;
                _status.servicing_status.windows_updates_available = available;
                _status.last_win_update_search = DateTime.Now.ToString("s");
            }
        }

        /// <summary>
        /// The next status is busy with no modules while they are scanned; the one after lists them again.
        /// </summary>
        public void Rescan()
        {
            lock (_lock)
            {
                var modules = _status.modules;
                _status.modules = new List<ModuleStatusModel>();
                SetBusyForOnePoll(() => _status.modules = modules);
            }
        }

        /// <summary>
        /// The next status is busy while the simulator gets ready for an installation.
        /// </summary>
        public void Prepare(int seconds)
        {
            lock (_lock)
            {
                if (seconds > 0)
                {
                    SetBusyForOnePoll(null);
                }
            }
        }

        private void SetBusyForOnePoll(Action then)
        {
            if (_steps.Count == 0)
            {
                _status.status = ServiceStatusEnum.busy.ToString();
            }
            _onNextPoll = () =>
            {
                then?.Invoke();
                if (_steps.Count == 0)
                {
                    _status.status = ServiceStatusEnum.idle.ToString();
                }
            };
        }

        private ModuleStatusModel Module(string idmodule, bool create)
        {
            var module = _status.modules.FirstOrDefault(m => m.idmodule == idmodule);
            if (module == null && create)
            {
                module = new ModuleStatusModel { idmodule = idmodule };
                _status.modules.Add(module);
            }
            return module;
        }

        private static UploadResultDto FileRefused(FileStatusEnum reason)
        {
            return new UploadResultDto { ResultType = UploadResultType.FileStatusFailed, FileStatus = reason, Message = reason.ToString() };
        }
    }
}
