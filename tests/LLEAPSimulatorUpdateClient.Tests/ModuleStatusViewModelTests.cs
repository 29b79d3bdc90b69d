/*
 * Tests for ModuleStatusViewModel's module lookup and for the selection, button and power
 * properties it derives from its modules. The Module helper builds a module from a server version
 * and a local manifest version, either of which may be null to leave that side unset.
 */
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.UserInterface;
using Xunit;

namespace LLEAPSimulatorUpdateClient.Tests
{
    public class ModuleStatusViewModelTests
    {
        private static ModuleViewModel Module(ModuleStatusViewModel view, string id, string serverVersion, string localVersion)
        {
            // Passing true lets GetOrCreateModule add the module when it is missing.
            var module = view.GetOrCreateModule(id, true);
            if (serverVersion != null)
            {
                module.SetServiceStatus(new ModuleStatusModel { idmodule = id, version = serverVersion });
            }
            if (localVersion != null)
            {
                module.SetLocalFile(new LocalModuleFile { idmodule = id, Manifest = new InstallationPackageManifest { version = localVersion } });
            }
            return module;
        }

        [Fact]
        public void GetOrCreateModule_CreatesOnlyWhenAllowed()
        {
            var view = new ModuleStatusViewModel(null);
            // With false a missing module is not created and null comes back.
            Assert.Null(view.GetOrCreateModule("HeadBoard", false));
            Assert.Empty(view.Modules);

            var created = view.GetOrCreateModule("HeadBoard", true);
            Assert.Equal("HeadBoard", created.IDModule);
            Assert.Same(created, view.GetOrCreateModule("HeadBoard", false));
            Assert.Same(created, view.GetModule("HeadBoard"));
            Assert.Single(view.Modules);
        }

        [Fact]
        public void DotNetAndLleapSelection_FollowTheVersions()
        {
            var view = new ModuleStatusViewModel(null);
            Assert.False(view.IsDotNetAvailableForInstall);
            Assert.False(view.IsLLEAPSelected);

            var dotNet = Module(view, "DotNet Setup", null, "4.8.0.0");
            Assert.True(view.IsDotNetAvailableForInstall);
            dotNet.SetServiceStatus(new ModuleStatusModel { idmodule = "DotNet Setup", version = "4.8.0.0" });
            Assert.False(view.IsDotNetAvailableForInstall);

            var lleap = Module(view, "LLEAP", "8.7.2.0", "8.7.2.0");
            Assert.False(view.IsLLEAPSelected);
            lleap.ForcedUpdate = true;
            Assert.True(view.IsLLEAPSelected);
            lleap.ForcedUpdate = false;
            lleap.SetLocalFile(new LocalModuleFile { Manifest = new InstallationPackageManifest { version = "8.8" } });
            Assert.True(view.IsLLEAPSelected);
        }

        [Fact]
        public void WindowsUpdateButton_NeedsWindows10AndLleap872()
        {
            var view = new ModuleStatusViewModel(null);
            var lleap = Module(view, "LLEAP", "8.7.2", null);
            Assert.False(view.IsCheckForWindowsUpdateButtonEnabled);

            view.IsWin10Simulator = true;
            Assert.True(view.IsCheckForWindowsUpdateButtonEnabled);

            lleap.SetServiceStatus(new ModuleStatusModel { idmodule = "LLEAP", version = "8.7.1.9" });
            Assert.False(view.IsCheckForWindowsUpdateButtonEnabled);
        }

        [Fact]
        public void UnknownPower_KeepsTheLastKnownState()
        {
            var view = new ModuleStatusViewModel(null);
            Assert.Equal("Power status unknown", view.PowerConnectedStatusText);

            view.IsPowerConnected = PowerStatusEnum.Connected;
            // Assigning UnKnown is ignored once a real state is known, so the text keeps the last
            // known state.
            view.IsPowerConnected = PowerStatusEnum.UnKnown;
            Assert.Equal(PowerStatusEnum.Connected, view.IsPowerConnected);
            Assert.Equal("Power connected", view.PowerConnectedStatusText);

            view.IsPowerConnected = PowerStatusEnum.NotConnected;
            Assert.Equal("Power not connected", view.PowerConnectedStatusText);
        }
    }
}
