/*
 * Asks a remote update service, through RemotingClient.RunScript, whether a .NET 4.8 setup is
 * still pending on the simulator, and can clear the setup files and restart the service.
 * IsDotNetInstalling runs a file-listing script first and a registry script second. It maps their
 * output to true when the post-boot file is still present, false when the version key is found,
 * and null when the state is unknown, a check is already running or a call throws.
 * ClearDotNetFiles runs three scripts in a fixed order, and the success of the manifest removal
 * gates the other two. The script texts are opaque strings passed unchanged to the remote side.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UpdateService;

namespace LLEAPSimulatorUpdateClient
{
    /// <summary>
    /// Setup file names and version kept as mutable public static fields, so any code can read or
    /// reassign them.
    /// </summary>
    public static class DotNetFilesInfo
    {
        public static string XmlFileName = "DotNet Setup 4.8.0.xml";
        public static string ExeFileName = "DotNet Setup 4.8.0.exe";
        public static string Version = "4.8.0.0";
    }

    class DotNetInstallationChecker
    {
        /// <summary>
        /// Both timeouts are passed straight to RunScript, so the two read-only checks get a
        /// shorter budget than the removal and restart scripts.
        /// </summary>
        private const int SCRIPT_CHECK_TIMEOUT = 5000;
        private const int SCRIPT_REMOVAL_TIMEOUT = 10000;
        private const string POST_BOOT_FILE_NAME = "postBootSetup.bat";
        /// <summary>
        /// Compared against the registry output after whitespace runs are collapsed to one space
        /// and the text is lowercased, so "Version&lt;tab&gt;&lt;tab&gt;REG_SZ&lt;tab&gt;4.8.x"
        /// still matches.
        /// </summary>
        private const string DOT_NET_VERSION_PATTERN = "version reg_sz 4.8";


        /// <summary>
        /// Opaque script text handed unchanged to RunScript; each of these five fields is used by
        /// exactly one call below.
        /// </summary>
        private string _scriptRunnerCheckDotNetFiles = @"zZ5tzJbcUrVWwSEbBWa6BezZnkH49YQvcSu8f+PEKPzPEJ3KgDqacOp7TLBxVMvukIgeDYaaKUu" +
                                                      @"J59SiahTMk0tU/pRThf3XzAtv+q215DD5Gn+/nwuMYdz9KSCE4VzwrRsZjtBe8R58yxhfqo6c8r24B6HzhYGs8PU7QHU2HpM=";

        private string _scriptRunnerCheckDotNetRegistry = @"g6EtOirR321ev4Wwns429wV+vsL7aQfRA+lCt5F1ECQPTlAmSOip2PvpQovxGawTC1cXRqVTbiqgaEjXYlXraBxhbw5KncGOicv0LHFAScxKE1ncxqgs7Zww5YfM" +
                                                         @"IHP97pQMCrgJLE1S9lBixNA8ppWB6Ps6qWptAuS2t9LyGM/oweSzIbVfe/BCKftFSbZyGxW3Fzip5saD1XDeJeueOw==";

        private string _scriptRunnerDeleteManifest = @"Mtz4YgMr/vZs0R0tICBo2S/l1oN2dPYRI6sltNnS9trgTD0OE4FNUgTkWGeTS+cYGLNbjGlxT2Y6iczpah85YozxxIK+uxku06Gs+C2q/4QGIzOYyXVrWybAUNH0aUbX" +
                                                      @"ccaz0C34wFZRha1VdAiaQ/4cix/6scDAEGDklZ5zvdbrUS7Ww4SSWpgQeKxFX2FwnNUutJaEergGcpIgBIIXNAQpLkswfXMXOzZ5MA94RRmZ4/Nuhp/" +
                                                      @"Hqohqll1+RrK00LW649yZcNlOgvuQyNfdPQ==";

        private string _scriptRunnerDeleteDotNetFiles = @"ybbDQaNQtmhQYTvD3fvYnzU6lf90CTKTAm2hhd66zQRZ5A2iPkWkZQyysVb3G7DVrQiw4XoiFVWdIHx19iVdh1EYDlJTEFtg7kkZ89l+/UxaDuDsg3ko1QSok" +
                                                        @"4M7mXexZV6he7g43kvGlv3Y38vSmDB9tDQaRo1s3lGZ6jOZxhfp+musyIqZPfLKYn69GbHT";

        private string _scriptRunnerRestartService = @"j6E3Nz1Ne+TZAK8zjfhK13O+d85eiNyh6EgD5sNduXcgGLI4wht3atmwazP4jRD3XwicWSw5Nt3rkXAFWnmTPFcnpuJmWGZLgp/DjzbdNEjzbjKEm17BA4qAdNHKc" +
                                                    @"pCCB7R516IBJBpipfZf3hYuaFzaBGi7BAKy8AGtz/JqMLhCnf0Jt8K1KHEGSgyivWGeTigohq16wRMFgTboMrjlCQ==";

        /// <summary>
        /// Checked before waiting on the semaphore, so a caller that arrives during a check gets
        /// null at once instead of queuing behind it.
        /// </summary>
        private bool _isRunning;
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public RemotingClient LegacyRemoting { get; set; }

        public DotNetInstallationChecker(RemotingClient legacyRemoting)
        {
            LegacyRemoting = legacyRemoting;
        }

        /// <summary>
        /// The file check runs first, so a post-boot file that is still present wins even if the
        /// registry already shows the version; a failed or non-matching file check falls through to
        /// the registry check.
        /// </summary>
        public async Task<bool?> IsDotNetInstalling()
        {
            if (_isRunning)
            {
                return null;
            }

            _isRunning = true;

            await _semaphore.WaitAsync();

            try
            {
                // RunScript blocks on the remote call, so both scripts run on a thread-pool task
                // and the caller's thread stays free.
                return await Task.Run(() =>
                {
                    // The error output is discarded; only the success flag and the standard output
                    // decide the result.
                    if (LegacyRemoting.RunScript(_scriptRunnerCheckDotNetFiles, SCRIPT_CHECK_TIMEOUT, out string res, out string _))
                    {
                        if (res.Contains(POST_BOOT_FILE_NAME))
                        {
                            Log.Info("DotNetInstallationChecker: DotNetSetup folder contains postBootSetup.bat");

                            return true;
                        }

                        Log.Info("DotNetInstallationChecker: postBootSetup.bat has already been removed");
                    }

                    if (LegacyRemoting.RunScript(_scriptRunnerCheckDotNetRegistry, SCRIPT_CHECK_TIMEOUT, out string reg, out string _))
                    {
                        // Collapsing whitespace lets tabular registry output, with columns
                        // separated by several spaces or tabs, match the single-space pattern.
                        string regResult = Regex.Replace(reg, @"\s+", " ")?.ToLower();

                        if (!string.IsNullOrEmpty(regResult) && regResult.Contains(DOT_NET_VERSION_PATTERN))
                        {
                            Log.Info("DotNetInstallationChecker: .net 4.8 completely installed");

                            return false;
                        }
                    }

                    // Both scripts failed, or neither matched, so the installation state is
                    // reported as unknown.
                    return (bool?)null;
                });
            }
            catch (System.Exception)
            {
                return null;
            }
            finally
            {
                // Reset in finally so a thrown script call cannot leave the flag set, which would
                // make every later call return null.
                _isRunning = false;
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Returns true only if the manifest removal, the file deletion and the restart all report
        /// success; if the manifest removal fails, nothing else runs and the result is false.
        /// </summary>
        public async Task<bool> ClearDotNetFiles()
        {
            try
            {
                return await Task.Run(() =>
                {
                    Log.Info("DotNetInstallationChecker: Removing DotNet Setup.xml file");

                    if (LegacyRemoting.RunScript(_scriptRunnerDeleteManifest, SCRIPT_REMOVAL_TIMEOUT, out string _, out string _))
                    {
                        Log.Info("DotNetInstallationChecker: Removing all files from the DotNetSetup folder");

                        // The deletion result is held so the restart still runs when deletion
                        // fails; both must succeed for the method to return true.
                        var deleted = LegacyRemoting.RunScript(_scriptRunnerDeleteDotNetFiles, SCRIPT_REMOVAL_TIMEOUT, out string _, out string _);

                        Log.Info("DotNetInstallationChecker: Restarting LLEAPSUS");

                        return LegacyRemoting.RunScript(_scriptRunnerRestartService, SCRIPT_REMOVAL_TIMEOUT, out string _, out string _) && deleted;
                    }
                    return false;
                });
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "DotNetInstallationChecker: Failed to run scripts to remove .net files");

                return false;
            }
        }
    }
}
