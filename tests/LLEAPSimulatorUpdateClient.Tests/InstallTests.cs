using System.Collections.Generic;
using System.IO;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.UserInterface;
using Xunit;

namespace LLEAPSimulatorUpdateClient.Tests
{
    public class InstallTests
    {
        [Fact]
        public void UploadedPackage_IsInstalledThroughQueuedAndInstallingToExecuted()
        {
            using (var files = new TestFiles())
            using (var standIn = new StandIn())
            {
                var payload = files.Write("SAP0600080801_5.exe", 70000);
                var local = new LocalModuleFileManager().AddCustomFile(payload);
                var api = standIn.Api();
                var progress = new List<int>();

                // As the command-line upload does: the package id comes from the manifest file.
                var manifest = InstallationPackageManifest.CreateFromFile(local.ManifestPath);
                // The manifest is stored under its idpackage and the payload is checked against
                // the manifest stored under the module id, so both uploads succeed only when the
                // two ids are the same.
                Assert.True(api.UploadSingleManifest(manifest.idpackage, local.ManifestPath, progress.Add).IsSuccessful);
                Assert.True(api.UploadSinglePayload(local.idmodule, local.PayloadPath, progress.Add).IsSuccessful);
                // The progress callbacks end at 100 once the payload upload completes.
                Assert.Equal(100, progress[progress.Count - 1]);

                // With no modules named, every staged package is installed, which here is only the
                // uploaded one.
                api.PostInstallStartAsync().Wait();
                var states = new List<string>();
                // Each status read shows the state before the next step is taken: queued right
                // after the start, installing after the first step, and executed at the manifest's
                // version after the second.
                for (var i = 0; i < 3; i++)
                {
                    var lleap = standIn.Module("LLEAP");
                    states.Add($"{lleap.action_in_progress}:{lleap.action_executed}:{lleap.version}");
                }
                Assert.Equal(new[] { "queued:False:8.7.2.10", "installing:False:8.7.2.10", ":True:8.8.1.5" }, states);
                Assert.Equal("LLEAP", api.GetStatusLastInstall().Result.executed[0].idmodule);
            }
        }

        [Fact]
        public void OldSimulator_InstallsThroughTheWebClientApiThatGetStatusHandsOver()
        {
            using (var files = new TestFiles())
            using (var standIn = new StandIn("8.6.0.20"))
            {
                var local = new LocalModuleFileManager().AddCustomFile(files.Write("SAP0600080801_5.exe", 70000));
                API api = null;
                // GetStatus hands the API to use for this simulator to its callback; for this
                // older version that is a WebClientAPI, and the rest of the test goes through it.
                standIn.Api().GetStatus(handedOver => api = handedOver).Wait();
                Assert.IsType<WebClientAPI>(api);

                // On this path the manifest is uploaded under the module id.
                Assert.True(api.UploadSingleManifest(local.idmodule, local.ManifestPath, null).IsSuccessful);
                Assert.True(api.UploadSinglePayload(local.idmodule, local.PayloadPath, null).IsSuccessful);
                api.PostInstallStartAsync().Wait();
                var states = new List<string>();
                for (var i = 0; i < 3; i++)
                {
                    var lleap = api.GetStatus().Result.modules.Find(m => m.idmodule == "LLEAP");
                    states.Add($"{lleap.action_in_progress}:{lleap.action_executed}:{lleap.version}");
                }
                Assert.Equal(new[] { "queued:False:8.6.0.20", "installing:False:8.6.0.20", ":True:8.8.1.5" }, states);
            }
        }

        [Fact]
        public void RefusedUploads_BecomeTheResourceTexts()
        {
            using (var files = new TestFiles())
            using (var standIn = new StandIn())
            {
                var local = new LocalModuleFileManager().AddCustomFile(files.Write("SAP0300020103_1.hex", 3000));
                var api = standIn.Api();
                var module = new ModuleViewModel { IDModule = local.idmodule };

                // A payload sent before any manifest is refused as a missing manifest.
                var payloadFirst = api.UploadSinglePayload(local.idmodule, local.PayloadPath, null);
                module.HandleUploadFailure(((ObjectResult<UploadResultDto>)payloadFirst).Data);
                Assert.Equal("The package description was not transferred before the file.", module.Error);

                Assert.True(api.UploadSingleManifest(local.idmodule, local.ManifestPath, null).IsSuccessful);
                var other = files.Write("other.hex", 3000);
                // The same size as the manifest states but other bytes: the size check passes and
                // the MD5 check refuses the file.
                var mismatch = api.UploadSinglePayload(local.idmodule, other, null);
                Assert.False(mismatch.IsSuccessful);
                module.HandleUploadFailure(((ObjectResult<UploadResultDto>)mismatch).Data);
                Assert.Equal("The transferred file is damaged (checksum mismatch).", module.Error);
                Assert.Equal(100, module.UploadProgress);

                // Ten bytes against a 3000-byte manifest fail on size, which is checked before the
                // hash.
                var shorter = api.UploadSinglePayload(local.idmodule, files.Write("short.hex", 10), null);
                module.HandleUploadFailure(((ObjectResult<UploadResultDto>)shorter).Data);
                Assert.Equal("The transferred file has the wrong size.", module.Error);

                // The last two results are built by hand to reach the texts for an empty result
                // and for a failed signature check.
                module.HandleUploadFailure(null);
                Assert.Equal("The upload failed without a reason from the simulator.", module.Error);
                module.HandleUploadFailure(new UploadResultDto { ResultType = UploadResultType.VerifactionStatusFailed, VerificationStatus = VerificationStatusEnum.SignatureVerificationFailure });
                Assert.Equal("The file's signature could not be verified.", module.Error);
            }
        }

        [Fact]
        public void StartingNamedModules_InstallsThem_AndNothingToInstallIsAConflict()
        {
            using (var standIn = new StandIn())
            {
                var api = standIn.Api();
                // Nothing is staged and no modules are named, so the start is refused and the
                // error carries the 409 status.
                var conflict = Assert.ThrowsAny<System.Exception>(() => api.PostInstallStartAsync().Wait());
                Assert.Contains("(409)", conflict.ToString());

                // Named modules need not have been uploaded or be listed; missing ones are added
                // and queued, and BaseBoard stays queued because no status has been polled since.
                api.PostInstallStartModuleAsync("HeadBoard;BaseBoard").Wait();
                Assert.Equal("queued", standIn.Module("BaseBoard").action_in_progress);
            }
        }

        [Fact]
        public void UploadToAnAbsentSimulator_FailsWithAReason()
        {
            using (var files = new TestFiles())
            {
                // Nothing listens on a fresh free port, so the upload comes back as a failed
                // result of type UnknownError rather than throwing.
                var api = new API("127.0.0.1", StandIn.Name, StandIn.FreePort(), "");
                var result = api.UploadSingleManifest("LLEAP", files.Write("LLEAP.manifest.json", 10), null);
                Assert.False(result.IsSuccessful);
                Assert.Equal(UploadResultType.UnknownError, ((ObjectResult<UploadResultDto>)result).Data.ResultType);
            }
        }
    }
}
