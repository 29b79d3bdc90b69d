using System.Collections.Generic;
using System.Net;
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
                Assert.Equal("8.7.2.10", legacy.GetVer().Split(';')[2]);
                Assert.Equal("31230000001", legacy.GetSimulatorSerial());
                Assert.Equal(PlatformEnum.Win10, legacy.GetPlatform());

                Assert.True(legacy.TransferData(new byte[4000]));
                var size = int.Parse(legacy.startSOMInstall().Split(';')[0]);
                Assert.Equal(4000, size);
                var progress = new List<int>();
                for (var i = 0; i < 6; i++)
                {
                    progress.Add(int.Parse(legacy.GetProgressStatus()));
                }
                Assert.Equal(new[] { 0, 1000, 2000, 3000, 4000, 4000 }, progress);

                legacy.rebootBaseBoard();
                Assert.ThrowsAny<System.Exception>(() => legacy.SelectModule("SOM"));
                Assert.ThrowsAny<System.Exception>(() => legacy.SelectModule("SOM"));
                Assert.True(legacy.SelectModule("SOM"));
            }
        }

        [Fact]
        public void DotNetInstallationChecker_RunsItsScriptsOnTheOldService()
        {
            using (var standIn = new StandIn(remoting: true))
            {
                var checker = new DotNetInstallationChecker(new RemotingClient(IPAddress.Loopback, 15));
                Assert.Null(checker.IsDotNetInstalling().Result);
                Assert.True(checker.ClearDotNetFiles().Result);
                Assert.Equal(5, standIn.Remoting.Server.Scripts.Count);
            }

            var absent = new DotNetInstallationChecker(new RemotingClient(IPAddress.Loopback, 15));
            Assert.False(absent.ClearDotNetFiles().Result);
        }
    }
}
