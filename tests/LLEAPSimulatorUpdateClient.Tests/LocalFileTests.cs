/*
 * Tests for LocalModuleFileManager, which turns files on disk into local modules. A custom file's
 * name decides its module, forced flag, version and written manifest. Static helpers pick an
 * installer type from the extension and the content, and find the payload beside a package
 * descriptor. Each test writes into a TestFiles folder that is deleted afterwards, except the
 * last, whose files must sit beside the program's assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using LLEAPSimulatorUpdateClient.Helpers;
using Xunit;

namespace LLEAPSimulatorUpdateClient.Tests
{
    public class LocalFileTests
    {
        [Fact]
        public void CustomSap06Package_BecomesAForcedLleapModule()
        {
            using (var files = new TestFiles())
            {
                // The 5000 random bytes let the size and MD5 in the written manifest be checked
                // against the file itself; the test expects the name alone to give version
                // 8.7.2.10.
                var payload = files.Write("SAP0600080702_10.exe", 5000);
                var local = new LocalModuleFileManager().AddCustomFile(payload);

                Assert.Equal("LLEAP", local.idmodule);
                Assert.True(local.IsForced);
                Assert.Equal(payload, local.PayloadPath);
                // Reading the manifest back from ManifestPath checks what reached the disk, not
                // only the object in memory.
                var written = Lleap.Simulator.Update.Library.InstallationPackageManifest.CreateFromFile(local.ManifestPath);
                Assert.Equal("8.7.2.10", written.version);
                Assert.Equal("nsis", written.payload_format);
                Assert.Equal(5000, written.size_bytes);
                Assert.Equal(Utilities.GetMd5String(payload), written.md5);
            }
        }

        [Fact]
        public void CustomFirmwareFile_BecomesAForcedBoardModule()
        {
            using (var files = new TestFiles())
            {
                var manager = new LocalModuleFileManager();
                var local = manager.AddCustomFile(files.Write("SAP0300020103_1.hex", 100));

                Assert.Equal("HeadBoard", local.idmodule);
                Assert.True(local.IsForced);
                // AddCustomFile also registers the module in LocalModules under its identifier,
                // and that entry is the same instance it returns.
                Assert.Same(local, manager.LocalModules["HeadBoard"]);
                Assert.Equal("firmware", local.Manifest.payload_format);
                var firmware = local.Manifest.firmware[0];
                Assert.Equal("HeadBoard", firmware.identifier);
                Assert.Equal("PIC24HexParser", firmware.updater);
                Assert.Equal("2.1.3.1", firmware.version);

                // The same manager takes further files; the test expects the name and extension to
                // choose the updater, and a .sim file to get the BaseBoard one.
                Assert.Equal("STM32Gen1HexParser", manager.AddCustomFile(files.Write("SAP4000010000.hex", 10)).Manifest.firmware[0].updater);
                Assert.Equal("BaseBoard", manager.AddCustomFile(files.Write("SAP0100030500.sim", 10)).Manifest.firmware[0].updater);
            }
        }

        [Fact]
        public void UnknownFiles_AreRefused()
        {
            using (var files = new TestFiles())
            {
                var manager = new LocalModuleFileManager();
                // Assert.Throws wants the exact type, so an unknown extension must raise a plain
                // Exception, while a .hex name with an unknown board code raises
                // ArgumentException.
                Assert.Equal("Unknown payload", Assert.Throws<Exception>(() => manager.AddCustomFile(files.Write("setup.zip", 10))).Message);
                Assert.Equal("Unknown firmware type", Assert.Throws<ArgumentException>(() => manager.AddCustomFile(files.Write("SAP9900010000.hex", 10))).Message);
            }
        }

        [Fact]
        public void InstallerType_FollowsExtensionAndNsisSignature()
        {
            using (var files = new TestFiles())
            {
                // Only the ASCII marker in the content sets this file apart from plain.exe, which
                // has the same extension but random bytes.
                var nsis = files.Write("nsis.exe", Encoding.ASCII.GetBytes("MZ....NullsoftInst...."));
                Assert.True(LocalModuleFileManager.IsNsisInstaller(nsis));
                Assert.Equal("nsis", LocalModuleFileManager.DetermineInstallerType(nsis));
                Assert.Equal("exe", LocalModuleFileManager.DetermineInstallerType(files.Write("plain.exe", 64)));
                // The upper-case extension checks that the match ignores case.
                Assert.Equal("msi", LocalModuleFileManager.DetermineInstallerType(files.Write("setup.MSI", 64)));
                Assert.Throws<NotSupportedException>(() => LocalModuleFileManager.DetermineInstallerType(files.Write("setup.zip", 64)));
                Assert.Throws<ArgumentNullException>(() => LocalModuleFileManager.DetermineInstallerType(null));

                // An empty or missing file is reported as not NSIS rather than throwing.
                Assert.False(LocalModuleFileManager.IsNsisInstaller(files.Write("empty.exe", new byte[0])));
                Assert.False(LocalModuleFileManager.IsNsisInstaller(Path.Combine(files.Folder, "absent.exe")));
            }
        }

        [Fact]
        public void PayloadOfAPackageDescriptor_IsTheExeElseTheMsi()
        {
            using (var files = new TestFiles())
            {
                // The payload shares the descriptor's base name, spaces included; with both an
                // .exe and an .msi present, the .exe is taken.
                var withExe = files.Write("Tool 1.0.xml", 10);
                var exe = files.Write("Tool 1.0.exe", 10);
                files.Write("Tool 1.0.msi", 10);
                Assert.Equal(exe, LocalModuleFileManager.FindPayloadFile(withExe));

                var withMsi = files.Write("Other 2.0.xml", 10);
                var msi = files.Write("Other 2.0.msi", 10);
                Assert.Equal(msi, LocalModuleFileManager.FindPayloadFile(withMsi));

                // With no matching payload the lookup throws instead of returning null.
                Assert.Throws<FileNotFoundException>(() => LocalModuleFileManager.FindPayloadFile(files.Write("Lonely.xml", 10)));
            }
        }

        [Fact]
        public void LleapManifestBesideTheProgram_IsFoundWithItsSap06Payload()
        {
            // Initialize scans the folder of the manager's assembly, so the files go there and are
            // deleted in finally to keep them out of later runs.
            var folder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(LocalModuleFileManager)).Location);
            var manifestPath = Path.Combine(folder, "LLEAP.manifest.json");
            var payloadPath = Path.Combine(folder, "SAP0600080801_5.exe");
            // A second SAP06 file checks that SAP0600080801_5.exe, not just any SAP06 file,
            // becomes the payload.
            var olderPath = Path.Combine(folder, "SAP0600080700_1.exe");
            try
            {
                File.WriteAllText(manifestPath, "{ \"idpackage\": \"LLEAP\", \"version\": \"8.8.1.5\" }");
                File.WriteAllBytes(olderPath, new byte[10]);
                File.WriteAllBytes(payloadPath, new byte[10]);

                var manager = new LocalModuleFileManager();
                manager.Initialize();

                Assert.Equal(payloadPath, manager.LocalModules["LLEAP"].PayloadPath);
                Assert.Equal("8.8.1.5", manager.LocalModules["LLEAP"].Manifest.version);
                // The DotNet Setup module is expected even though this test wrote no file for it.
                Assert.Equal(DotNetFilesInfo.Version, manager.LocalModules["DotNet Setup"].Manifest.version);
            }
            finally
            {
                File.Delete(manifestPath);
                File.Delete(payloadPath);
                File.Delete(olderPath);
            }
        }
    }
}
