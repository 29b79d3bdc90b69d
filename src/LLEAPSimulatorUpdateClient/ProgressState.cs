/*
 * A plain set of flags and counters that summarise upload and install progress across modules.
 * Nothing here computes or checks the values, so the code that fills them must keep them
 * consistent.
 */
namespace LLEAPSimulatorUpdateClient;

internal class ProgressState
{
    public bool AnyError { get; set; }
    public bool IsUploading { get; set; }
    public bool SomethingIsInstalling { get; set; }
    public bool AnyQueued { get; set; }
    public int TotalQueued { get; set; }
    //Queued + installing
    public int TotalQueuedOrInstalled { get; set; }
    public int TotalProgress { get; set; }
    public bool CanUpdate { get; set; }
    public int TotalUploadProgress { get; set; }
    public int TotalUploading { get; set; }
    public bool AnySuccess { get; set; }

}
