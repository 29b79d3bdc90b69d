using System.Collections.Generic;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Text;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.Helpers;
using Newtonsoft.Json;
using UpdateService;
using Xunit;

namespace LLEAPSimulatorUpdateClient.Tests
{
    public class LegacyRemotingTests
    {
        [Fact]
        public void LegacyUploadCalls_ReachTheOldService()
        {
            using (var standIn = new StandIn(remoting: true))
            {
                var legacy = new RemotingClient(IPAddress.Loopback, 15);
                Assert.True(legacy.SelectModule("SOM"));
                // GetVer answers with a semicolon-separated list whose third field is the version.
                Assert.Equal("8.7.2.10", legacy.GetVer().Split(';')[2]);
                Assert.Equal("31230000001", legacy.GetSimulatorSerial());
                Assert.Equal(PlatformEnum.Win10, legacy.GetPlatform());

                // In the order of the client's legacy install: the base board restarts without
                // taking the service away, then the install counts up to its size and the simulator
                // reboots to finish it.
                Assert.True(legacy.TransferData(new byte[4000]));
                legacy.rebootBaseBoard();
                // The first field of the answer is the size of the data transferred before.
                var size = int.Parse(legacy.startSOMInstall().Split(';')[0]);
                Assert.Equal(4000, size);
                var progress = new List<int>();
                for (var i = 0; i < 5; i++)
                {
                    progress.Add(int.Parse(legacy.GetProgressStatus()));
                }
                // Progress climbs by 1000 per read until it reaches the size; the next calls then
                // throw while the simulator reboots, and SelectModule answers again afterwards.
                Assert.Equal(new[] { 0, 1000, 2000, 3000, 4000 }, progress);
                Assert.ThrowsAny<System.Exception>(() => legacy.SelectModule("SOM"));
                Assert.ThrowsAny<System.Exception>(() => legacy.GetProgressStatus());
                Assert.True(legacy.SelectModule("SOM"));

                legacy.unregisterChannel();
                // Unregistering removes the TCP channel, so ChannelServices no longer finds it by
                // name.
                Assert.Null(ChannelServices.GetChannel("tcp"));
            }
        }

        [Fact]
        public void DotNetInstallationChecker_RunsItsScriptsOnTheOldService()
        {
            using (var files = new TestFiles())
            using (var standIn = new StandIn(remoting: true, dotNetVersion: "4.7.0.0"))
            {
                var checker = new DotNetInstallationChecker(new RemotingClient(IPAddress.Loopback, 15));
                // Before any installation has started, the checker gives null.
                Assert.Null(checker.IsDotNetInstalling().Result);

                var payload = files.Write(DotNetFilesInfo.ExeFileName, 5000);
                var manifest = new InstallationPackageManifest { idpackage = "DotNet Setup", version = DotNetFilesInfo.Version, md5 = Utilities.GetMd5String(payload), size_bytes = 5000 };
                var manifestPath = files.Write(DotNetFilesInfo.XmlFileName, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest)));
                var api = standIn.Api();
                Assert.True(api.UploadSingleManifest(manifest.idpackage, manifestPath, null).IsSuccessful);
                Assert.True(api.UploadSinglePayload(manifest.idpackage, payload, null).IsSuccessful);
                api.PostInstallStartAsync().Wait();
                var answers = new List<bool?>();
                // standIn.Status() advances the install by one step after each answer; the checker
                // answers true while the package is queued and installing, and false once it has
                // been executed.
                for (var i = 0; i < 3; i++)
                {
                    answers.Add(checker.IsDotNetInstalling().Result);
                    standIn.Status();
                }
                Assert.Equal(new bool?[] { true, true, false }, answers);

                var scripts = standIn.Remoting.Server.Scripts.Count;
                // Clearing the files runs three more scripts on the old service.
                Assert.True(checker.ClearDotNetFiles().Result);
                Assert.Equal(scripts + 3, standIn.Remoting.Server.Scripts.Count);
            }

            var absent = new DotNetInstallationChecker(new RemotingClient(IPAddress.Loopback, 15));
            Assert.False(absent.ClearDotNetFiles().Result);
        }
    }
}
