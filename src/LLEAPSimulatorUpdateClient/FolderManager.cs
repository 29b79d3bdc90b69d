/*
 * Builds the shared updates folder path under the machine-wide application data folder, in a
 * vendor subfolder then ApplicationUpdates, without creating anything on disk.
 */
using System;
using System.IO;

namespace LLEAPSimulatorUpdateClient
{
    public static class FolderManager
    {
        public static string GetThirdApplicationDataFolder()
        {
            //C:\ProgramData\Northwind Devices\ApplicationUpdates
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Devices", "ApplicationUpdates");
        }
    }
}
