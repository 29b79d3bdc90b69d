/*
 * Implements the update-service calls with WebClient for servers below 8.7.2, which API.GetStatus
 * hands over to. It reuses three long-lived clients: one for status reads, one for posts and
 * uploads with progress reporting, and one with a 5-second default timeout instead of 2 seconds. A
 * WebClient runs one request at a time, so before each call a wait loop polls the relevant
 * client's IsBusy for up to ten seconds. The async calls log failures, pass the exception to
 * ThrowUnauthorizedIf401Response and otherwise rethrow. GetStatus can hand the caller a plain API
 * again once the server reports version 9 or later.
 */
using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Common;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;

namespace LLEAPSimulatorUpdateClient
{
    class WebClientAPI : API
    {
        private CustomWebClient _statusClient;
        private CustomWebClient _actionClient;
        private CustomWebClient _extendedTimeoutClient;

        public WebClientAPI(string host, string hostName, int port, string sec)
            : base(host, hostName, port, sec)
        {
            // The sec argument is read as two comma-separated parts: the first is compared with
            // "ss" for certificate handling and the second with "ba" for credentials. Without a
            // comma, both stay empty and neither option applies, and only the first two parts are
            // ever read.
            string scheme = "";
            string auth = "";
            if (_sec != null && _sec.Contains(","))
            {
                string[] parts = _sec.Split(',');
                scheme = parts[0];
                auth = parts[1];
            }

            if (this._actionClient == null)
            {
                this._actionClient = new CustomWebClient();
                this._actionClient.UploadProgressChanged += (s, e) =>
                {
                    if (this._progressCallback != null)
                    {
                        // Upload percentages are doubled before they reach the caller's callback,
                        // so a reported 25 is passed on as 50. UploadSingleFile sets
                        // _progressCallback before each upload starts.
                        this._progressCallback(e.ProgressPercentage * 2);
                    }
                };
            }

            if (this._statusClient == null)
            {
                this._statusClient = new CustomWebClient();
            }

            if (this._extendedTimeoutClient == null)
            {
                this._extendedTimeoutClient = new CustomWebClient
                {
                    DefaultTimeoutSeconds = 5
                };
            }

            if (auth == "ba")
            {
                // All three clients get the same credentials, with the hostName argument as the
                // password.
                _statusClient.Credentials = new NetworkCredential("lsuc", hostName);
                _extendedTimeoutClient.Credentials = new NetworkCredential("lsuc", hostName);
                _actionClient.Credentials = new NetworkCredential("lsuc", hostName);
            }

            if (scheme == "ss")
            {
                // Only this client's requests accept the simulator's self-signed certificate.
                _statusClient.AcceptSelfSigned = _actionClient.AcceptSelfSigned = _extendedTimeoutClient.AcceptSelfSigned = true;
            }
        }

        class CustomWebClient : WebClient
        {
            /// <summary>
            /// Default per-request timeout in seconds. GetWebRequest converts it to milliseconds,
            /// so 2 becomes 2000.
            /// </summary>
            public int DefaultTimeoutSeconds = 2;
            public bool AcceptSelfSigned;

            protected override WebRequest GetWebRequest(Uri uri)
            {
                var w = base.GetWebRequest(uri);
                w.Timeout = this.DefaultTimeoutSeconds * 1000;
                if (AcceptSelfSigned && w is HttpWebRequest http)
                {
                    http.ServerCertificateValidationCallback = delegate (object message, System.Security.Cryptography.X509Certificates.X509Certificate cer, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
                    {
                        return true;
                    };
                }
                return w;
            }

            /// <summary>
            /// Hides the base method of the same signature and routes the call through the timeout
            /// race with the default timeout.
            /// </summary>
            public async Task<string> DownloadStringTaskAsync(Uri address)
            {
                return await this.DownloadStringTaskAsync(address, 0);
            }

            public async Task<string> DownloadStringTaskAsync(Uri address, int overrideTimeoutSeconds)
            {
                // A positive override wins; otherwise the client default applies. Passing 0 waits
                // 2 s on the status client and 5 s on the extended client, and passing 10 waits 10
                // s on either.
                var timeoutSeconds = overrideTimeoutSeconds > 0 ? overrideTimeoutSeconds : this.DefaultTimeoutSeconds;
                var downloadTask = base.DownloadStringTaskAsync(address);
                var timeoutTask = System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
                // The delay race is what bounds the task-based download, since
                // HttpWebRequest.Timeout does not apply to asynchronous requests.
                var firstTaskToComplete = await System.Threading.Tasks.Task.WhenAny(downloadTask, timeoutTask).ConfigureAwait(false);

                if (firstTaskToComplete != downloadTask)
                {
                    // On timeout the request is cancelled but the download task is still awaited.
                    // The caller therefore receives the cancellation or error as an exception
                    // rather than a null string.
                    this.CancelAsync();
                }
                return await downloadTask.ConfigureAwait(false);
            }
        }

        private void AwaitStatusClient()
        {
            // Polls IsBusy once a second, up to ten times. After about ten seconds it returns
            // anyway and the call goes ahead even if the client is still busy.
            for (int i = 0; i < 10; i++)
            {
                if (!_statusClient.IsBusy)
                {
                    return;
                }
                System.Threading.Thread.Sleep(1000);
            }
        }
        private void AwaitActionClient()
        {
            // Same bounded ten-second wait, for the client used by posts, deletes and uploads.
            for (int i = 0; i < 10; i++)
            {
                if (!_actionClient.IsBusy)
                {
                    return;
                }
                System.Threading.Thread.Sleep(1000);
            }
        }
        public override async Task<ServiceStatusDto> GetStatus(Action<API> updateAPICallback = null, int overrideTimeoutSeconds = 0)
        {
            try
            {
                AwaitStatusClient();
                var uriStatus = GetUri("http://{host}/api/status");
                // The override timeout applies only to this request; other status reads use the
                // client's 2-second default.
                var statusJson = await _statusClient.DownloadStringTaskAsync(uriStatus, overrideTimeoutSeconds);
                var serviceStatus = JsonConvert.DeserializeObject<ServiceStatusDto>(statusJson);
                // The version is stored and the callback considered only when the parsed version
                // differs from the stored one, so repeated polls of an unchanged server do not
                // recreate the client. For example, a first poll reading 9.1.0 hands back a new
                // API, and a second poll reading 9.1.0 does not.
                if (Base3GAPIClient.TryParseLleapVersion(serviceStatus, out Version sv))
                {
                    if (!sv.Equals(serverLleapVersion))
                    {
                        serverLleapVersion = sv;
                        if (updateAPICallback != null &&
                            sv != null &&
                            sv >= new Version(9, 0, 0)) //recreate api in v9
                        {
                            updateAPICallback(new API(_host, _name, _port, _sec));
                        }
                    }
                }

                return serviceStatus;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.GetStatus");
                // If ThrowUnauthorizedIf401Response returns, the caught exception is rethrown with
                // its stack trace kept by throw.
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task<InstallationScheduleModel> GetStatusLastInstall()
        {
            try
            {
                AwaitStatusClient();
                var json = await _statusClient.DownloadStringTaskAsync(GetUri("http://{host}/api/status/lastinstall"));
                var res = JsonConvert.DeserializeObject<InstallationScheduleModel>(json);
                return res;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.GetStatusLastInstall");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task PostCheckWinUpdates()
        {
            try
            {
                AwaitActionClient();
                var uriStatus = GetUri("http://{host}/api/status/checkwinupdates");
                await _actionClient.UploadStringTaskAsync(uriStatus, "POST", "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.PostCheckWinUpdates");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task<bool> GetInternetConnectivity()
        {
            try
            {
                Log.Info("Checking internet connectivity");
                AwaitStatusClient();
                // The request goes through the 5-second client, so this check allows 5 s where
                // other status reads allow 2.
                var enabledJson = await _extendedTimeoutClient.DownloadStringTaskAsync(GetUri("http://{host}/api/status/internet"));
                // The body is parsed as a JSON boolean, for example true.
                var enabled = JsonConvert.DeserializeObject<bool>(enabledJson);
                Log.Info("Internet connectivity: " + enabled);
                return enabled;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.GetInternetConnectivity");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task PostRescanModules()
        {
            try
            {
                AwaitActionClient();
                var uriStatus = GetUri("http://{host}/api/status/rescan");
                await _actionClient.UploadStringTaskAsync(uriStatus, "POST", "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.PostRescanModules");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        internal override Result UploadSinglePayload(string idModule, string localFilePath, Action<int> progressCallback)
        {
            return UploadSingleFile(false, idModule, localFilePath, progressCallback);
        }
        internal override Result UploadSingleManifest(string idModule, string localFilePath, Action<int> progressCallback)
        {
            return UploadSingleFile(true, idModule, localFilePath, progressCallback);
        }
        private Result UploadSingleFile(bool isManifest, string idModule, string localFilePath, Action<int> progressCallback)
        {
            Log.Info($"{nameof(UploadSingleFile)} - {idModule}, {nameof(isManifest)}=={isManifest} - {Path.GetFileName(localFilePath)}");

            var endpoint = isManifest ? "http://{host}/api/upload/{idpackage}/manifest" : "http://{host}/api/upload/{idpackage}/payload";
            var uri = GetUri(endpoint.Replace("{idpackage}", idModule));
            // Allows up to three tries of 120 s each, with a 15 s pause after every failed try. If
            // every try times out, about 405 s pass before Failure is returned.
            int timeoutms = 120000;
            int attempts = 3;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                AwaitActionClient();

                // Set before each start so the shared progress handler reports to this upload's
                // callback.
                _progressCallback = progressCallback;
                var t = _actionClient.UploadFileTaskAsync(uri, "PUT", localFilePath);
                try
                {
                    // Wait returns false on timeout and throws if the upload faulted or was
                    // cancelled, which lands in the catch. Only true means the file was sent.
                    bool r = t.Wait(timeoutms);
                    if (r && !t.IsFaulted)
                    {
                        return Result.Success();
                    }
                    else
                    {
                        Log.Info($"Upload failed or timeout reached {timeoutms}ms");
                        if (!r)
                        {
                            // A timed-out upload is cancelled before the next try, whose
                            // AwaitActionClient waits for the client to become free.
                            _actionClient.CancelAsync();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error uploading file");
                }
                Thread.Sleep(15000);
            }
            return Result.Failure("Failed to upload file");
        }
        public override async Task DeleteUploadDelete(string idpackage)
        {
            try
            {
                AwaitActionClient();
                // The package id is inserted into the path, and the request is a DELETE with an
                // empty body.
                var uriStatus = GetUri("http://{host}/api/upload/{idpackage}/delete".Replace("{idpackage}", idpackage));
                await _actionClient.UploadStringTaskAsync(uriStatus, "DELETE", "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.DeleteUploadDelete");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task PostInstallStartAsync()
        {
            try
            {
                AwaitActionClient();
                var uriStatus = GetUri("http://{host}/api/install/start/");
                await _actionClient.UploadStringTaskAsync(uriStatus, "POST", "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.PostInstallStartAsync");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task PostEnableServiceModeUpdatesAsync(bool enable)
        {
            try
            {
                AwaitActionClient();
                // Lower-cased, so the query reads enable=true or enable=false.
                var enableStr = enable.ToString().ToLowerInvariant();
                var uriStatus = GetUri("http://{host}/api/install/enableservicemodeupdates?enable=" + enableStr);
                await _actionClient.UploadStringTaskAsync(uriStatus, "POST", "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.PostEnableServiceModeUpdatesAsync");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task PostInstallWindowsUpdatesAsync(bool includeMaintenance)
        {
            try
            {
                AwaitActionClient();
                var uriStatus = GetUri("http://{host}/api/install/windowsupdate");
                // Unlike the lower-cased flag above, bool.ToString gives True or False here, as in
                // includeMaintenance=True. Adding a string to the Uri concatenates its address
                // text.
                await _actionClient.UploadStringTaskAsync(uriStatus + "?includeMaintenance=" + includeMaintenance.ToString(), "POST", "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.PostInstallWindowsUpdatesAsync");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task PostInstallWindowsActivationAsync()
        {
            try
            {
                AwaitActionClient();
                var uriStatus = GetUri("http://{host}/api/install/windowsupdate");
                // Reuses the windowsupdate endpoint with fixed flags: activation true, update
                // false and maintenance false.
                await _actionClient.UploadStringTaskAsync(uriStatus + "?includeWindowsActivation=true&includeWindowsUpdate=false&includeMaintenance=false", "POST", "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.PostInstallWindowsActivationAsync");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task PostPrepareAsync(int seconds)
        {
            try
            {
                AwaitActionClient();
                // The wait in seconds goes in the query, so 30 gives prepare?seconds=30.
                var uri = GetUri("http://{host}/api/install/prepare?seconds=" + seconds);
                await _actionClient.UploadStringTaskAsync(uri, "POST", "");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.PostPrepareAsync");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
        public override async Task<string> GetBaseboardVersion()
        {
            try
            {
                AwaitStatusClient();
                var json = await _statusClient.DownloadStringTaskAsync(GetUri("http://{host}/api/baseboard/getversion"));
                // The response is a JSON string, so deserializing strips the quotes that the raw
                // body would keep.
                var version = JsonConvert.DeserializeObject<string>(json);
                return version;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WebClientAPI.GetBaseboardVersion");
                Base3GAPIClient.ThrowUnauthorizedIf401Response(ex);
                throw;
            }
        }
    }
}
