/*
 * Sends REST calls to a simulator's update service and turns the answers into objects, exceptions
 * or Result values. Every request goes through SendAsync. SendAsync builds the address with
 * GetUri, adds a basic authorization header whose password TotpServiceStatic computes from the
 * simulator name on its shared corrected clock, limits the call with its own timeout and turns a
 * 401 into UnauthorizedAccessException. Ordinary calls pass through CallAsync, which throws on any
 * status other than success. Uploads block on SendAsync and give a Result instead of throwing.
 * GetStatus is the only call that updates serverLleapVersion.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Library.Enums;
using Newtonsoft.Json;

namespace Lleap.Simulator.Update.Common
{
    /// <summary>
    /// HTTP client of the update service on a simulator. The security mode is "&lt;scheme&gt;,&lt;auth&gt;":
    /// scheme "ss" is https that accepts the simulator's self-signed certificate, auth "ba" is basic
    /// authentication as user lsuc with a one-time password made from the simulator's name; an empty
    /// part leaves that out, so an empty mode is plain http without authentication.
    /// </summary>
    public class Base3GAPIClient
    {
        private const string BasicAuthUser = "lsuc";
        /// <summary>
        /// CallAsync uses this whenever the caller passes 0 or less, so GetStatus(0) waits at most
        /// 10 seconds.
        /// </summary>
        private const int DefaultTimeoutSeconds = 10;
        /// <summary>
        /// 30 * 60 = 1800 seconds, used only by UploadSingleFile.
        /// </summary>
        private const int UploadTimeoutSeconds = 30 * 60;

        protected string _host;
        /// <summary>
        /// Besides naming the simulator, this is the secret handed to TotpServiceStatic.GetCode for
        /// every request when basic authentication is on.
        /// </summary>
        protected string _name;
        protected int _port;
        protected string _sec;
        /// <summary>
        /// Each UploadSingleFile call overwrites this, so it holds the callback of the latest
        /// upload.
        /// </summary>
        protected Action<int> _progressCallback;
        /// <summary>
        /// The LLEAP version the last status reported, null until one did.
        /// </summary>
        protected Version serverLleapVersion;

        private readonly Action<string> _logInfo;
        private readonly Action<string> _logError;
        private readonly bool _https;
        private readonly bool _basicAuth;
        /// <summary>
        /// The client's own timeout is infinite because each call gets its limit from the
        /// CancellationTokenSource in SendAsync. That is how an upload can run for 30 minutes while
        /// other calls stop after 10 seconds.
        /// </summary>
        private readonly HttpClient _client;

        public Base3GAPIClient(string host, string hostName, int port, string sec, Action<string> logInfo, Action<string> logError)
        {
            _host = host;
            _name = hostName;
            _port = port;
            _sec = sec;
            _logInfo = logInfo;
            _logError = logError;

            // Examples: "ss,ba" gives https with basic auth, "ss" gives https without auth, ",ba"
            // gives http with basic auth, and null or "" gives plain http. Spaces around each part
            // are trimmed.
            var parts = (sec ?? "").Split(',');
            var scheme = parts[0].Trim();
            var auth = parts.Length > 1 ? parts[1].Trim() : "";
            // A third part or an unknown word, such as "ss,ba,x" or "tls", fails here in the
            // constructor rather than at the first call.
            if (parts.Length > 2 || (scheme != "" && scheme != "ss") || (auth != "" && auth != "ba"))
            {
                throw new InvalidOperationException("Unknown security mode: " + sec);
            }
            _https = scheme == "ss";
            _basicAuth = auth == "ba";

            var handler = new HttpClientHandler();
            if (_https)
            {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
            }
            _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public string GetHost() => _host;
        public string GetHostName() => _name;
        public int GetPort() => _port;
        public string GetSec() => _sec;

        /// <summary>
        /// Turns "http://{host}/path" into the simulator's address: the port is added unless the host
        /// already names one, and the scheme becomes https when the security mode asks for it.
        /// </summary>
        protected Uri GetUri(string template)
        {
            var host = _port > 0 && !_host.Contains(":") ? _host + ":" + _port : _host;
            var address = template.Replace("{host}", host);
            if (_https)
            {
                address = address.Replace("http://", "https://");
            }
            return new Uri(address);
        }

        public async Task<DateTime> GetServerTime()
        {
            return await GetAsync<DateTime>("api/status/servertime").ConfigureAwait(false);
        }

        public async Task<ServiceStatusDto> GetStatus(int overrideTimeoutSeconds)
        {
            // An override of 0 or less falls back to DefaultTimeoutSeconds.
            var status = await GetAsync<ServiceStatusDto>("api/status", overrideTimeoutSeconds).ConfigureAwait(false);
            // When the status has no LLEAP module or its version does not parse, the previously
            // stored version is kept, not cleared.
            if (TryParseLleapVersion(status, out Version lleapVersion))
            {
                serverLleapVersion = lleapVersion;
            }
            return status;
        }

        public virtual Task<InstallationScheduleModel> GetStatusLastInstall() => GetAsync<InstallationScheduleModel>("api/status/lastinstall");

        public virtual Task PostCheckWinUpdates() => PostAsync("api/status/checkwinupdates");

        public virtual Task<bool> GetInternetConnectivity() => GetAsync<bool>("api/status/internet");

        public virtual Task PostRescanModules() => PostAsync("api/status/rescan");

        /// <summary>
        /// The id is escaped so a '/' or '?' inside it stays within one path segment.
        /// </summary>
        public virtual Task DeleteUploadDelete(string idpackage) => CallAsync(HttpMethod.Delete, "api/upload/" + Uri.EscapeDataString(idpackage) + "/delete");

        public virtual Task PostInstallStartAsync() => PostAsync("api/install/start/");

        /// <summary>
        /// Starts the installation of the named modules only; idmodules are joined with ';'.
        /// </summary>
        public Task PostInstallStartModuleAsync(string idmodules) => PostAsync("api/install/start/?modules=" + Uri.EscapeDataString(idmodules));

        /// <summary>
        /// The value is lower-cased to "true" or "false".
        /// </summary>
        public virtual Task PostEnableServiceModeUpdatesAsync(bool enable) => PostAsync("api/install/enableservicemodeupdates?enable=" + enable.ToString().ToLowerInvariant());

        /// <summary>
        /// bool.ToString is not lower-cased here, so the query carries "True" or "False".
        /// </summary>
        public virtual Task PostInstallWindowsUpdatesAsync(bool includeMaintenance) => PostAsync("api/install/windowsupdate?includeMaintenance=" + includeMaintenance);

        public virtual Task PostInstallWindowsActivationAsync() => PostAsync("api/install/windowsupdate?includeWindowsActivation=true&includeWindowsUpdate=false&includeMaintenance=false");

        public virtual Task PostPrepareAsync(int seconds) => PostAsync("api/install/prepare?seconds=" + seconds);

        public virtual Task<string> GetBaseboardVersion() => GetAsync<string>("api/baseboard/getversion");

        /// <summary>
        /// Null when the simulator cannot tell.
        /// </summary>
        public async Task<WindowsUpdateStatusDto> GetAutomaticWindowsUpdateStatusAsync()
        {
            try
            {
                // CallAsync has already logged the failure before the catch below swallows it.
                // Timeouts and UnauthorizedAccessException also end as null.
                return await GetAsync<WindowsUpdateStatusDto>("api/status/automaticwindowsupdate").ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The setting the simulator has afterwards, or null when it could not be changed.
        /// </summary>
        public async Task<WindowsUpdateStatusDto> SetAutomaticWindowsUpdateAsync(AUOptions auOptions)
        {
            try
            {
                // The enum is written by name, e.g. "NotifyBeforeDownload", not as its number 2.
                var body = await CallAsync(HttpMethod.Post, "api/install/automaticwindowsupdate?auOptions=" + auOptions).ConfigureAwait(false);
                // A body that is not JSON throws and is caught below. An empty body deserializes
                // to null.
                return JsonConvert.DeserializeObject<WindowsUpdateStatusDto>(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// PUTs one file as multipart form data. A refused upload comes back as an
        /// ObjectResult&lt;UploadResultDto&gt; with the service's reason.
        /// </summary>
        protected Result UploadSingleFile(bool isManifest, string idModule, string localFilePath, Action<int> progressCallback)
        {
            _progressCallback = progressCallback;
            // The query shape is api/upload/{escaped id}/manifest or /payload.
            var path = "api/upload/" + Uri.EscapeDataString(idModule) + (isManifest ? "/manifest" : "/payload");
            _logInfo?.Invoke($"Uploading {Path.GetFileName(localFilePath)} to {path}");
            try
            {
                // A missing or locked file throws here, and the outer catch turns it into an
                // "Upload failed" result.
                using (var file = File.OpenRead(localFilePath))
                using (var content = new MultipartFormDataContent())
                {
                    var fileContent = new ProgressStreamContent(file, _progressCallback);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    content.Add(fileContent, "file", Path.GetFileName(localFilePath));
                    // Task.Run runs SendAsync on the thread pool, so the blocking .Result does not
                    // wait on the caller's synchronization context. .Result wraps failures in
                    // AggregateException, and a 401 arrives as UnauthorizedAccessException, both
                    // handled by the outer catch.
                    using (var response = Task.Run(() => SendAsync(HttpMethod.Put, path, content, UploadTimeoutSeconds)).Result)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return Result.Success();
                        }
                        var body = response.Content.ReadAsStringAsync().Result;
                        _logError?.Invoke($"Upload to {path} refused: ({(int)response.StatusCode}) {body}");
                        UploadResultDto refusal = null;
                        try
                        {
                            // A refused upload whose body is plain text, e.g. "disk full", throws
                            // JsonReaderException, a JsonException, and leaves refusal null.
                            refusal = JsonConvert.DeserializeObject<UploadResultDto>(body);
                        }
                        catch (JsonException)
                        {
                        }
                        // With no parsable refusal, a 507 answer gives Message "(507) Insufficient
                        // Storage". FileStatus and VerificationStatus then stay at their default
                        // Ok.
                        return ObjectResult<UploadResultDto>.Failure("Upload refused", refusal ?? new UploadResultDto { ResultType = UploadResultType.UnknownError, Message = $"({(int)response.StatusCode}) {response.ReasonPhrase}" });
                    }
                }
            }
            catch (Exception ex)
            {
                // The base exception is reported, so a timeout shows as the cancellation rather
                // than the AggregateException around it.
                var reason = ex is AggregateException aggregate ? aggregate.GetBaseException() : ex;
                _logError?.Invoke($"Upload to {path} failed: {reason}");
                return ObjectResult<UploadResultDto>.Failure("Upload failed", new UploadResultDto { ResultType = UploadResultType.UnknownError, Message = reason.Message });
            }
        }

        /// <summary>
        /// The version of the module "LLEAP" in the status.
        /// </summary>
        public static bool TryParseLleapVersion(ServiceStatusDto status, out Version version)
        {
            version = null;
            // The match on "LLEAP" is case-sensitive. A null status or a null module list gives
            // false.
            var lleap = status?.modules?.FirstOrDefault(module => module.idmodule == "LLEAP");
            return lleap != null && Version.TryParse(lleap.version, out version);
        }

        /// <summary>
        /// Turns a web request's HTTP 401 answer, also inside an AggregateException, into an
        /// UnauthorizedAccessException; any other exception is left for the caller.
        /// </summary>
        public static void ThrowUnauthorizedIf401Response(Exception exception)
        {
            // Flatten looks through nested AggregateExceptions. The first 401 found is rethrown
            // with the whole original exception as inner. When none is found, the method simply
            // returns.
            var inner = exception is AggregateException aggregate ? aggregate.Flatten().InnerExceptions.ToArray() : new[] { exception };
            foreach (var ex in inner)
            {
                // Only WebException responses are examined. The HttpClient calls of this class
                // report a 401 themselves through SendAsync.
                if (ex is WebException webException && webException.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedAccessException("(401) Unauthorized", exception);
                }
            }
        }

        private async Task<T> GetAsync<T>(string path, int timeoutSeconds = 0)
        {
            return JsonConvert.DeserializeObject<T>(await CallAsync(HttpMethod.Get, path, timeoutSeconds).ConfigureAwait(false));
        }

        /// <summary>
        /// The body is discarded, but a failing status still throws through CallAsync.
        /// </summary>
        private Task PostAsync(string path) => CallAsync(HttpMethod.Post, path);

        /// <summary>
        /// The answer's body; a status other than success throws with the code in the text, as
        /// "(409)", the way web requests report it.
        /// </summary>
        private async Task<string> CallAsync(HttpMethod method, string path, int timeoutSeconds = 0)
        {
            try
            {
                using (var response = await SendAsync(method, path, null, timeoutSeconds > 0 ? timeoutSeconds : DefaultTimeoutSeconds).ConfigureAwait(false))
                {
                    // The body is read before the status check so the error text can carry the
                    // service's explanation.
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // An example message is "The remote server returned an error: (409)
                        // Conflict. {body}".
                        throw new HttpRequestException($"The remote server returned an error: ({(int)response.StatusCode}) {response.ReasonPhrase}. {body}");
                    }
                    return body;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including timeouts and UnauthorizedAccessException, is logged
                // once here, and throw; rethrows it with its stack intact.
                _logError?.Invoke($"{method} {path} failed: {ex.Message}");
                throw;
            }
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content, int timeoutSeconds)
        {
            // The request and the timeout source are disposed when this returns. The response is
            // not; the caller owns it, and CallAsync and UploadSingleFile both wrap it in using.
            using (var request = new HttpRequestMessage(method, GetUri("http://{host}/" + path)) { Content = content })
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                if (_basicAuth)
                {
                    // The password is recomputed for every request because a one-time password
                    // changes each 30-second step.
                    var credentials = BasicAuthUser + ":" + TotpServiceStatic.GetCode(_name);
                    // The header carries the Base64 of the UTF-8 text "lsuc:<code>", e.g.
                    // "lsuc:123456".
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
                }
                var response = await _client.SendAsync(request, timeout.Token).ConfigureAwait(false);
                // A 401 is disposed and thrown here, so neither CallAsync nor an upload ever sees
                // it as an ordinary failed status.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    response.Dispose();
                    throw new UnauthorizedAccessException($"{method} {request.RequestUri}: (401) Unauthorized");
                }
                return response;
            }
        }

        /// <summary>
        /// A file's content that reports how much of it has been sent, in percent.
        /// </summary>
        private class ProgressStreamContent : HttpContent
        {
            private readonly Stream _stream;
            private readonly Action<int> _progress;

            public ProgressStreamContent(Stream stream, Action<int> progress)
            {
                _stream = stream;
                _progress = progress;
            }

            protected override async Task SerializeToStreamAsync(Stream target, TransportContext context)
            {
                // 81920 bytes (80 KiB) are copied per read.
                var buffer = new byte[81920];
                long sent = 0;
                int read, lastPercent = -1;
                while ((read = await _stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    sent += read;
                    // Example for a 200,000-byte file: the first read gives 100 * 81,920 / 200,000
                    // = 40, the second 81, and the last 100. The product is computed in long, so
                    // large files do not overflow. An empty file never enters the loop, so there
                    // is no callback and no division by zero.
                    var percent = (int)(100 * sent / _stream.Length);
                    // The callback fires only when the whole percent changes, not on every buffer.
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        _progress?.Invoke(percent);
                    }
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // Reporting the stream's length lets the multipart content compute a total
                // Content-Length instead of sending the body in chunks.
                length = _stream.Length;
                return true;
            }
        }
    }
}
