namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// The service's status words; the names are the lower-case texts it sends.
    /// </summary>
    public enum ServiceStatusEnum
    {
        idle,
        busy,
        error,
        servicing,
        rebooting,
        rebooting_to_windows,
        rebooted,
        reboot_into_update
    }

    public enum PowerStatusEnum
    {
        UnKnown,
        Connected,
        NotConnected,
        Disabled
    }

    public enum OSTypeEnum
    {
        Windows10,
        Microsoft_Windows_NT_10_0
    }

    public enum InstallationStateEnum
    {
        queued,
        installing
    }

    public enum SimulatorToModuleUpdateState
    {
        queued,
        installing
    }

    public enum UploadResultType
    {
        Success,
        FileStatusFailed,
        VerifactionStatusFailed,
        UnknownError
    }

    /// <summary>
    /// Why an uploaded file was refused; each failure has a resource text named Error_&lt;value&gt; in the client.
    /// </summary>
    public enum FileStatusEnum
    {
        Ok,
        NoFilesAttached,
        MultipleFilesAttached,
        MissingManifest,
        SizeMismatch,
        MD5Mismatch,
        InsufficientSpace,
        OperationInProgress,
        VersionNotSupported
    }

    public enum VerificationStatusEnum
    {
        Ok,
        SignatureVerificationFailure
    }
}

namespace Lleap.Simulator.Update.Library.Enums
{
    /// <summary>
    /// The Windows Update policy values of the AUOptions setting.
    /// </summary>
    public enum AUOptions
    {
        NotifyBeforeDownload = 2,
        AutoDownloadAndScheduleInstallation = 4
    }
}

namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// The battery report of the simulator's baseboard.
    /// </summary>
    public struct T_BATTERIES_STAT
    {
        public byte Batt1ConnStat;
        public byte Batt1RelativeChargeState;
        public ushort Batt1TimeToEmpty;
        public byte Batt2ConnStat;
        public byte Batt2RelativeChargeState;
        public ushort Batt2TimeToEmpty;
    }
}
