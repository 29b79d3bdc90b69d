/*
 * Plain classes that Newtonsoft.Json fills from the update service's answers, with one that reads
 * a manifest file from disk. ServiceStatusDto nests the servicing state, its progress and update
 * summary, and a list of modules, each of which can carry firmware and package manifests. Json.NET
 * ignores JSON members these classes lack by default. Members missing from the JSON keep their
 * defaults: null for objects and strings, 0 or false for numbers and booleans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Helpers_CS;
using Lleap.Simulator.Update.Library.Enums;
using Newtonsoft.Json;

namespace Lleap.Simulator.Update.Library
{
    // The messages of the simulator's update service. Member names are the JSON names on the wire.

    /// <summary>
    /// The answer to api/status: the simulator, its servicing state and its modules.
    /// </summary>
    public class ServiceStatusDto
    {
        /// <summary>
        /// Kept as text, so a status word outside ServiceStatusEnum still deserializes instead of
        /// making the whole status fail.
        /// </summary>
        public string status { get; set; }
        public string simulator_name { get; set; }
        public string simulator_serial { get; set; }
        public string software_environment_version { get; set; }
        public string simulation_master { get; set; }
        public string last_win_update { get; set; }
        public string last_win_update_search { get; set; }
        /// <summary>
        /// Json.NET accepts either the number or the member name here. A missing field leaves
        /// UnKnown, the value 0.
        /// </summary>
        public PowerStatusEnum is_connected_to_power { get; set; }
        public bool write_filter { get; set; }
        public ServicingStatusDto servicing_status { get; set; }
        public List<ModuleStatusModel> modules { get; set; }
    }

    public class ServicingStatusDto
    {
        public AvailableWindowsUpdatesSummary windows_updates_available { get; set; }
        public WindowsUpdatesProgressDto windows_updates_progress { get; set; }
        public bool maintenance_running { get; set; }
        public bool windows_update_running { get; set; }
        public bool windows_license_activation_running { get; set; }
        /// <summary>
        /// Nullable, so "not reported" (absent or null) stays distinct from false.
        /// </summary>
        public bool? windows_license_activated { get; set; }
    }

    public class WindowsUpdatesProgressDto
    {
        public bool searching { get; set; }
        public bool downloading { get; set; }
        public bool installing { get; set; }
        public bool repairing { get; set; }
        public int progress { get; set; }
        public string current_update_installing { get; set; }
    }

    public class AvailableWindowsUpdatesSummary
    {
        public int updates_available { get; set; }
        /// <summary>
        /// A long holds sizes beyond int range.
        /// </summary>
        public long download_size { get; set; }
        /// <summary>
        /// A missing date leaves DateTime.MinValue.
        /// </summary>
        public DateTime date_checked { get; set; }
        public string error { get; set; }
    }

    public class WindowsUpdateStatusDto
    {
        /// <summary>
        /// Sent by the service as 2 or 4, or as a name. Json.NET also accepts a number that has no
        /// name here, such as 3.
        /// </summary>
        public AUOptions AUOptions { get; set; }
    }

    public class ModuleStatusModel
    {
        public string idmodule { get; set; }
        public string version { get; set; }
        public string action_in_progress { get; set; }
        public int action_progress_percent { get; set; }
        public bool action_executed { get; set; }
        public string action_error { get; set; }
        public Dictionary<string, string> notes { get; set; }
        /// <summary>
        /// Null when the module's JSON has no firmware manifest.
        /// </summary>
        public FirmwareManifest firmware_manifest { get; set; }
        public InstallationPackageManifest package_manifest { get; set; }
    }

    public class FirmwareManifest
    {
        public string identifier { get; set; }
        public string name { get; set; }
        public string filename { get; set; }
        public string version { get; set; }
        public string md5Hash { get; set; }
        public string updater { get; set; }
    }

    /// <summary>
    /// The manifest uploaded before a payload: what the payload is and how to check it.
    /// </summary>
    public class InstallationPackageManifest
    {
        public string idpackage { get; set; }
        public string version { get; set; }
        public string md5 { get; set; }
        public long size_bytes { get; set; }
        public string payload_format { get; set; }
        public string payload_installer_title { get; set; }
        public UnifiedTools_CS.PatchProductInfo patchinfo { get; set; }
        /// <summary>
        /// Null, not empty, when the manifest has no firmware list.
        /// </summary>
        public List<FirmwareManifest> firmware { get; set; }

        public static InstallationPackageManifest CreateFromFile(string path)
        {
            // Reads the whole file as text. A missing file throws an IO exception, malformed JSON
            // throws JsonException, and an empty file gives null.
            return JsonConvert.DeserializeObject<InstallationPackageManifest>(File.ReadAllText(path));
        }
    }

    /// <summary>
    /// The answer to api/status/lastinstall: the steps of the last installation and its servicing step.
    /// </summary>
    public class InstallationScheduleModel
    {
        /// <summary>
        /// Null when the last installation reported no steps.
        /// </summary>
        public List<SimulatorInstallationStep> executed { get; set; }
        public SimulatorInstallationStep servicing { get; set; }
    }

    public class SimulatorInstallationStep
    {
        public string idmodule { get; set; }
        public string error { get; set; }
    }

    /// <summary>
    /// The body of a refused upload.
    /// </summary>
    public class UploadResultDto
    {
        /// <summary>
        /// UploadSingleFile also builds this type itself with UnknownError when the refusal body
        /// cannot be parsed or the upload throws.
        /// </summary>
        public UploadResultType ResultType { get; set; }
        public FileStatusEnum FileStatus { get; set; }
        public VerificationStatusEnum VerificationStatus { get; set; }
        public string Message { get; set; }
    }
}
