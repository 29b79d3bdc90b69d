/*
 * Declares what an installation controller offers the update client's UI: model refresh, Windows
 * activation and update settings, custom file browsing, module rescans, starting or preparing an
 * installation, and closing.
 */
using System.Threading.Tasks;
using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Library.Enums;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    public interface IInstallationController
    {
        void OnModelUpdated();

        void StartWindowsActivation();

        void BrowseCustomFile();

        void Close();

        void StartInstallation(bool isQueuedInstall = false);

        void StartWindowsUpdate();

        void RescanModules();

        void PrepareForInstallation(int seconds);

        Task<WindowsUpdateStatusDto> GetWindowsUpdateStatusAsync();

        Task<WindowsUpdateStatusDto> SetWindowsUpdateStatusAsync(AUOptions auOptions);
    }
}
