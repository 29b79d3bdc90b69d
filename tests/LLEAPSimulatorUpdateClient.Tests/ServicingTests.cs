/*
 * Tests the servicing calls of API against StandIn: Windows update search and install, Windows
 * activation, the automatic update setting, module rescan and prepare. The tests expect each
 * status poll to move a running job one step further. The number and order of Status calls in each
 * test is therefore part of what is checked.
 */
using System;
using System.Collections.Generic;
using Lleap.Simulator.Update.Library.Enums;
using Xunit;

namespace LLEAPSimulatorUpdateClient.Tests
{
    public class ServicingTests
    {
        [Fact]
        public void WindowsUpdate_SearchesThenServicesUntilNoUpdatesAreLeft()
        {
            using (var standIn = new StandIn())
            {
                var api = standIn.Api();
                Assert.True(api.GetInternetConnectivity().Result);

                // One minute of slack keeps a small clock difference from failing the date_checked
                // comparison.
                var before = DateTime.Now.AddMinutes(-1);
                api.PostCheckWinUpdates().Wait();
                var available = standIn.Status().servicing_status.windows_updates_available;
                Assert.True(available.date_checked > before);
                Assert.Equal(3, available.updates_available);

                // Each of the four polls below should see the next step: searching, downloading,
                // installing, then idle with nothing running.
                api.PostInstallWindowsUpdatesAsync(false).Wait();
                var seen = new List<string>();
                for (var i = 0; i < 4; i++)
                {
                    var status = standIn.Status();
                    var progress = status.servicing_status.windows_updates_progress;
                    seen.Add($"{status.status}:{status.servicing_status.windows_update_running}:{progress.searching}{progress.downloading}{progress.installing}");
                }
                Assert.Equal(new[] { "servicing:True:TrueFalseFalse", "servicing:True:FalseTrueFalse", "servicing:True:FalseFalseTrue", "idle:False:FalseFalseFalse" }, seen);
                // This fifth poll checks that all three updates are gone once installed.
                Assert.Equal(0, standIn.Status().servicing_status.windows_updates_available.updates_available);
            }
        }

        [Fact]
        public void WindowsActivation_ServicesThenReportsActivated()
        {
            using (var standIn = new StandIn())
            {
                // Activation starts out false in the shipped state.
                Assert.False(standIn.Status().servicing_status.windows_license_activated);

                standIn.Api().PostInstallWindowsActivationAsync().Wait();
                var activating = standIn.Status();
                Assert.Equal("servicing", activating.status);
                Assert.True(activating.servicing_status.windows_license_activation_running);
                Assert.False(activating.servicing_status.windows_update_running);

                // The second poll after the request finds the job finished.
                var done = standIn.Status();
                Assert.Equal("idle", done.status);
                Assert.True(done.servicing_status.windows_license_activated);
            }
        }

        [Fact]
        public void AutomaticWindowsUpdate_IsReadAndSet()
        {
            using (var standIn = new StandIn())
            {
                var api = standIn.Api();
                Assert.Equal(AUOptions.NotifyBeforeDownload, api.GetAutomaticWindowsUpdateStatusAsync().Result.AUOptions);
                Assert.Equal(AUOptions.AutoDownloadAndScheduleInstallation, api.SetAutomaticWindowsUpdateAsync(AUOptions.AutoDownloadAndScheduleInstallation).Result.AUOptions);
                Assert.Equal(AUOptions.AutoDownloadAndScheduleInstallation, api.GetAutomaticWindowsUpdateStatusAsync().Result.AUOptions);
            }
            // No server is started on this port, and the method is expected to return null rather
            // than throw.
            var absent = new API("127.0.0.1", StandIn.Name, StandIn.FreePort(), "");
            Assert.Null(absent.SetAutomaticWindowsUpdateAsync(AUOptions.NotifyBeforeDownload).Result);
        }

        [Fact]
        public void RescanAndPrepare_MakeTheSimulatorBusyForAPoll()
        {
            using (var standIn = new StandIn())
            {
                var api = standIn.Api();
                api.PostRescanModules().Wait();
                var scanning = standIn.Status();
                Assert.Equal("busy", scanning.status);
                Assert.Empty(scanning.modules);
                // The scanning poll shows no modules; the next poll has all four back.
                Assert.Equal(4, standIn.Status().modules.Count);

                api.PostPrepareAsync(30).Wait();
                // Prepare keeps the simulator busy for exactly one poll.
                Assert.Equal("busy", standIn.Status().status);
                Assert.Equal("idle", standIn.Status().status);
                Assert.Equal("3.5.0.0", api.GetBaseboardVersion().Result);
            }
        }
    }
}
