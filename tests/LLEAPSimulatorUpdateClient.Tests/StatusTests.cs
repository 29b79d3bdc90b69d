/*
 * Tests of status polling and its view. They cover the reply from StandIn, and the switch between
 * API and WebClientAPI by the reported LLEAP version. They check how ModuleStatusManager holds
 * back polls while a request is open. They also cover how ModuleViewModel turns server and local
 * data into versions, actions and error texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.UserInterface;
using Xunit;

namespace LLEAPSimulatorUpdateClient.Tests
{
    public class StatusTests
    {
        [Fact]
        public void GetStatus_ReturnsTheSimulatorsModules()
        {
            using (var standIn = new StandIn())
            {
                var status = standIn.Api().GetStatus().Result;

                Assert.Equal("idle", status.status);
                Assert.Equal(StandIn.Name, status.simulator_name);
                // Modules come back in the shipped state's order, so index 0 is LLEAP.
                Assert.Equal(new[] { "LLEAP", "DotNet Setup", "BaseBoard", "HeadBoard" }, status.modules.Select(m => m.idmodule));
                Assert.Equal("8.7.2.10", status.modules[0].version);
            }
        }

        [Fact]
        public void OldLleap_SwitchesToWebClientApi_AndVersion9SwitchesBack()
        {
            API switchedTo = null;
            using (var old = new StandIn("8.7.1.0"))
            {
                old.Api().GetStatus(api => switchedTo = api).Wait();
            }
            Assert.IsType<WebClientAPI>(switchedTo);

            using (var current = new StandIn("8.7.2.0"))
            {
                switchedTo = null;
                current.Api().GetStatus(api => switchedTo = api).Wait();
                Assert.Null(switchedTo);
            }

            using (var nine = new StandIn("9.0.0.0"))
            {
                var legacy = new WebClientAPI("127.0.0.1", StandIn.Name, nine.Port, "");
                var status = legacy.GetStatus(api => switchedTo = api).Result;
                Assert.Equal(4, status.modules.Count);
                // Exact type comparison, because a WebClientAPI is itself an API and would pass an
                // assignability check.
                Assert.Equal(typeof(API), switchedTo.GetType());
            }
        }

        /// <summary>
        /// A status request that stays open until the test answers it.
        /// </summary>
        private class PendingApi : API
        {
            /// <summary>
            /// Only completed when the test calls SetResult, so every request stays open until
            /// then.
            /// </summary>
            public readonly TaskCompletionSource<ServiceStatusDto> Answer = new TaskCompletionSource<ServiceStatusDto>();
            /// <summary>
            /// Counted with Interlocked since the manager may call GetStatus off the test thread.
            /// </summary>
            public int Requests;

            public PendingApi() : base("127.0.0.1", StandIn.Name, StandIn.FreePort(), "")
            {
            }

            public override Task<ServiceStatusDto> GetStatus(Action<API> updateAPICallback = null, int overrideTimeoutSeconds = 0)
            {
                Interlocked.Increment(ref Requests);
                return Answer.Task;
            }
        }

        [Fact]
        public void Polling_WaitsForTheOpenRequest_AndGoesOnAfterACommandThatThrows()
        {
            var manager = new ModuleStatusManager();
            var view = new ModuleStatusViewModel(null);
            var api = new PendingApi();
            manager.UpdateStatusFromServer(null, api, view);
            manager.UpdateStatusFromServer(null, api, view);
            // The second call finds the first request still open and sends none.
            Assert.Equal(1, api.Requests);

            api.Answer.SetResult(new ServiceStatusDto { status = "idle" });
            // The answer is handled asynchronously, so the test keeps polling until a second
            // request goes out, for up to 30 seconds.
            Assert.True(SpinWait.SpinUntil(() => { manager.UpdateStatusFromServer(null, api, view); return api.Requests == 2; }, TimeSpan.FromSeconds(30)));

            // A command that starts while a poll waits for its answer, and throws.
            var commanded = new ModuleStatusManager();
            var polled = new PendingApi();
            // This request is never answered, so that poll stays open while the command runs.
            commanded.UpdateStatusFromServer(null, new PendingApi(), view);
            commanded.ExecuteCommand(() => throw new InvalidOperationException("command failed"), view);
            // A later poll is expected to reach the new client after the failing command, though
            // the first poll never got an answer.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    commanded.UpdateStatusFromServer(null, polled, view);
                }
                catch (FileNotFoundException)
                {
                    // While the command runs, a poll only refreshes the view, which needs WPF.
                }
                return polled.Requests == 1;
            }, TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ModuleViewModel_ComparesServerAndLocalVersions()
        {
            var module = new ModuleViewModel { IDModule = "LLEAP" };
            Assert.Equal("", module.CurrentVersion);
            Assert.False(module.IsUpdatePossible);

            module.SetServiceStatus(new ModuleStatusModel { idmodule = "LLEAP", version = "8.7" });
            Assert.Equal("8.7.0.0", module.CurrentVersion);
            Assert.Equal("Ready", module.Action);
            Assert.False(module.IsUpdatePossible);

            module.SetLocalFile(new LocalModuleFile { idmodule = "LLEAP", Manifest = new InstallationPackageManifest { version = "8.7.2" } });
            Assert.Equal("8.7.2.0", module.AvailableVersion);
            // An update is possible when the local package is newer than the installed version.
            Assert.True(module.IsUpdatePossible);
            Assert.Equal("LLEAP can be updated to version 8.7.2.0.", module.Description);

            // Once the server reports the new version with action_executed, the module counts as
            // done and stops offering the update.
            module.SetServiceStatus(new ModuleStatusModel { idmodule = "LLEAP", version = "8.7.2", action_executed = true });
            Assert.False(module.IsUpdatePossible);
            Assert.True(module.IsSuccess);
        }

        [Fact]
        public void ModuleViewModel_ServerPackageNewerThanLocal_IsTheBestVersion()
        {
            var module = new ModuleViewModel { IDModule = "LLEAP" };
            module.SetLocalFile(new LocalModuleFile { Manifest = new InstallationPackageManifest { version = "8.7.2" } });
            // The server package 8.8 is newer than the local 8.7.2 and is offered instead.
            module.SetServiceStatus(new ModuleStatusModel { version = "8.7.1", package_manifest = new InstallationPackageManifest { version = "8.8" } });
            Assert.Equal("8.8.0.0", module.AvailableVersion);

            // A forced local file wins over the newer server package.
            module.SetLocalFile(new LocalModuleFile { Manifest = new InstallationPackageManifest { version = "8.7.2" }, IsForced = true });
            Assert.Equal("8.7.2.0", module.AvailableVersion);

            // The SOM installer's forced version outranks both.
            module.ForcedVersionFromSOMInstaller = "8.9";
            Assert.Equal("8.9.0.0", module.AvailableVersion);
        }

        [Fact]
        public void ModuleViewModel_ActionFollowsTheServersState()
        {
            var module = new ModuleViewModel { IDModule = "HeadBoard" };
            Assert.Equal("", module.Action);

            module.SetServiceStatus(new ModuleStatusModel { version = "2.1", action_in_progress = "installing", action_progress_percent = 40 });
            Assert.Equal("Installing", module.Action);
            Assert.Equal(40, module.Progress);
            Assert.True(module.IsProgressShown);

            module.SetServiceStatus(new ModuleStatusModel { version = "2.1", action_in_progress = "queued" });
            // A queued action is only shown for a module marked for a forced update.
            Assert.Equal("", module.Action);
            module.ForcedUpdate = true;
            Assert.Equal("Queued", module.Action);

            // While uploading, Transferring and the upload progress replace the server's action
            // and percent.
            module.State = ModuleViewModel.ModuleState.Uploading;
            module.UploadProgress = 30;
            Assert.Equal("Transferring", module.Action);
            Assert.Equal(30, module.Progress);
        }

        [Fact]
        public void ModuleViewModel_ErrorsAndSkippedTexts()
        {
            var module = new ModuleViewModel { IDModule = "HeadBoard" };
            module.SetServiceStatus(new ModuleStatusModel { version = "2.1", action_in_progress = "installing", action_error = "System.Exception: Board did not answer\n   at Update()" });
            // Errors are held back while an action is in progress.
            Assert.Null(module.Error);

            module.SetServiceStatus(new ModuleStatusModel { version = "2.1", action_error = "System.Exception: Board did not answer\n   at Update()" });
            // Only the message is shown, with the exception type and the stack lines cut off.
            Assert.Equal("Board did not answer", module.Error);

            var lost = new ModuleViewModel { IDModule = "BaseBoard" };
            lost.SetServiceStatus(new ModuleStatusModel { version = "3.5", action_in_progress = "installing", action_error = "Communication lost" });
            // This message is expected to show, and the action to read Ready, despite the action
            // in progress.
            Assert.Equal("Communication lost", lost.Error);
            Assert.Equal("Ready", lost.Action);

            var skipped = new ModuleViewModel { IDModule = "LegBoard" };
            skipped.SetServiceStatus(new ModuleStatusModel { version = "2.0", action_error = "Skipped: not connected" });
            // A server error starting with Skipped: sets neither Error nor Skipped.
            Assert.Null(skipped.Error);
            Assert.Null(skipped.Skipped);

            skipped.Error = "Skipped: board not found";
            Assert.Null(skipped.Error);
            // Assigning such text to Error moves the rest, leading space included, to Skipped and
            // leaves Error null.
            Assert.Equal(" board not found", skipped.Skipped);
        }
    }
}
