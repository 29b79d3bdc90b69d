/*
 * Gives the application one shared LocalModuleFileManager and one shared
 * DotNetInstallationTimeoutHandler. Each is created on the first read of its property and the same
 * instance is returned afterwards. The manager starts empty, because Initialize is not called
 * here.
 */
using Helpers_CS;
using LLEAPSimulatorUpdateClient.Helpers;

namespace LLEAPSimulatorUpdateClient;

internal static class ManagerProvider
{
    private static LocalModuleFileManager localModuleFileManager;
    public static LocalModuleFileManager LocalModuleFileManager
    {
        get
        {
            if (localModuleFileManager == null)
            {
                localModuleFileManager = new LocalModuleFileManager();
            }

            return localModuleFileManager;
        }
    }

    private static DotNetInstallationTimeoutHandler dotNetInstallationTimeoutHandler;
    public static DotNetInstallationTimeoutHandler DotNetInstallationTimeoutHandler
    {
        get
        {
            if (dotNetInstallationTimeoutHandler == null)
            {
                dotNetInstallationTimeoutHandler = new DotNetInstallationTimeoutHandler();
            }

            return dotNetInstallationTimeoutHandler;
        }
    }
}
