/*
 * Holds the manifest path, payload path and parsed manifest for one module. IsForced defaults to
 * false, and AddCustomFile sets it to true for files the user picked.
 */
using Lleap.Simulator.Update.Library;

namespace LLEAPSimulatorUpdateClient;

public class LocalModuleFile
{
    public string idmodule { get; set; }
    public string ManifestPath { get; set; }
    public string PayloadPath { get; set; }
    public InstallationPackageManifest Manifest { get; set; }
    public bool IsForced { get; set; }

    public LocalModuleFile()
    {
        IsForced = false;
    }
}
