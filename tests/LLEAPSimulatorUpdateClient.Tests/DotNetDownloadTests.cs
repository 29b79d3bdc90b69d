/*
 * Tests the download of the .NET setup files and the installation timeout. A helper serves a fixed
 * XML and EXE from a local HttpListener. It then runs DownloadWindowViewModel's download command
 * against them and reports how the window ended, so each test can check the outcome and the files
 * left in a temporary folder. The helper's wait ends on either the close callback or the try-again
 * button, so a failed download ends the wait as surely as a successful one. The last test checks
 * that two timeout starts raise the timeout event once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using LLEAPSimulatorUpdateClient.Helpers;
using Xunit;

namespace LLEAPSimulatorUpdateClient.Tests
{
    public class DotNetDownloadTests
    {
        /// <summary>
        /// The served XML; its own MD5 is passed as the expected hash, so this file always passes
        /// its check.
        /// </summary>
        private static readonly byte[] Xml = System.Text.Encoding.UTF8.GetBytes("<PatchProductInfo><PatchName>DotNet Setup</PatchName><Version>4.8.0.0</Version></PatchProductInfo>");
        /// <summary>
        /// 50000 bytes counting 0 to 255 over and over; each test passes either this array's MD5 or
        /// another hash to decide whether the EXE check succeeds.
        /// </summary>
        private static readonly byte[] Exe = Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray();

        private static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Serves the two setup files on a free loopback port, then downloads them as the download
        /// window does; the window's title at the end, null when it closed with success. With
        /// holdXml, the downloaded XML is held open without sharing, as a scanner might, once the
        /// EXE's download has started.
        /// </summary>
        private static string Download(string exeHash, string targetFolder, bool holdXml = false)
        {
            var port = StandIn.FreePort();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // Answers each request on a pool thread: paths ending in .xml get the XML, any
                // other path gets the EXE. When the listener stops at the end of the using block,
                // GetContext throws and the loop returns.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    while (server.IsListening)
                    {
                        try
                        {
                            var context = server.GetContext();
                            var body = context.Request.Url.AbsolutePath.EndsWith(".xml") ? Xml : Exe;
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }
                });

                var files = new[]
                {
                    new DownloadItem($"http://127.0.0.1:{port}/setup.xml", Md5(Xml), DotNetFilesInfo.XmlFileName),
                    new DownloadItem($"http://127.0.0.1:{port}/setup.exe", exeHash, DotNetFilesInfo.ExeFileName)
                };
                bool? closedWith = null;
                FileStream held = null;
                var ended = new ManualResetEventSlim();
                // The close callback records whether it was a success and ends the wait; a failure
                // that only shows the try-again button ends the wait through the PropertyChanged
                // handler below.
                var viewModel = new DownloadWindowViewModel(files, targetFolder, false, success => { closedWith = success; ended.Set(); });
                viewModel.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(DownloadWindowViewModel.ShowTryAgainButton) && viewModel.ShowTryAgainButton)
                    {
                        ended.Set();
                    }
                    // Takes the lock once, at the first progress change after the EXE file exists;
                    // FileShare.None keeps the client from opening the XML until the lock is
                    // disposed after the wait.
                    if (holdXml && held == null && e.PropertyName == nameof(DownloadWindowViewModel.ProgressValue) && File.Exists(Path.Combine(targetFolder, DotNetFilesInfo.ExeFileName)))
                    {
                        held = new FileStream(Path.Combine(targetFolder, DotNetFilesInfo.XmlFileName), FileMode.Open, FileAccess.Read, FileShare.None);
                    }
                };
                Assert.True(viewModel.ShowDownloadButton);

                viewModel.DownloadCommand.Execute(null);
                // Sixty seconds bounds the wait, so a download that never ends fails the test
                // rather than hanging it.
                Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
                held?.Dispose();
                // Null on success; otherwise the title the window ended with, which the failure
                // tests compare with the resource text.
                return closedWith == true ? null : viewModel.Title;
            }
        }

        [Fact]
        public void SetupFiles_AreDownloadedAndChecked()
        {
            using (var folder = new TestFiles())
            {
                Assert.Null(Download(Md5(Exe), folder.Folder));
                Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(folder.Folder, DotNetFilesInfo.ExeFileName)));
                Assert.Equal(Xml, File.ReadAllBytes(Path.Combine(folder.Folder, DotNetFilesInfo.XmlFileName)));
            }
        }

        [Fact]
        public void SetupFileWithAnotherHash_EndsFailedAndIsRemoved()
        {
            using (var folder = new TestFiles())
            {
                // A hash the EXE cannot match: the download ends with the general error title, and
                // the rejected EXE does not stay in the folder.
                Assert.Equal(Properties.Resources.DotNetDownloadTitle_Error_General, Download("0123456789abcdef0123456789abcdef", folder.Folder));
                Assert.False(File.Exists(Path.Combine(folder.Folder, DotNetFilesInfo.ExeFileName)));
            }
        }

        [Fact]
        public void SetupFileThatCannotBeRead_EndsFailed()
        {
            using (var folder = new TestFiles())
            {
                Assert.Equal(Properties.Resources.DotNetDownloadTitle_Error_General, Download(Md5(Exe), folder.Folder, holdXml: true));
            }
        }

        [Fact]
        public void InstallationTimeout_FiresOnce()
        {
            var handler = new DotNetInstallationTimeoutHandler();
            var fired = 0;
            var firedOnce = new ManualResetEventSlim();
            handler.OnTimeout += () =>
            {
                Interlocked.Increment(ref fired);
                firedOnce.Set();
            };

            // Two starts in a row must still give a single event; after the first event the test
            // sleeps half a second so that a second one would have time to arrive before the count
            // is checked.
            handler.StartTimeout(0.001);
            handler.StartTimeout(0.001);
            Assert.True(firedOnce.Wait(TimeSpan.FromSeconds(30)));
            Thread.Sleep(500);
            Assert.Equal(1, fired);
        }
    }
}
