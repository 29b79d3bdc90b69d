// Stand-in for the simulator's update service (a device): its HTTP API on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Lleap.Simulator.Update.Library.Enums;
using Newtonsoft.Json;

namespace SimulatorService
{
    /// <summary>
    /// Answers the update service's endpoints (api/status..., api/upload..., api/install...,
    /// api/baseboard...) from a SimulatorState.
    /// </summary>
    public sealed class SimulatorHttpService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly SimulatorState _state;
        private Thread _thread;

        public SimulatorHttpService(SimulatorState state, int port)
        {
            _state = state;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "SimulatorHttpService" };
            _thread.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
            var query = request.QueryString;
            int code = 200;
            string body;
            try
            {
                // The server time is open to all: a client needs it to make its one-time password.
                if (path != "api/status/servertime" && !_state.IsAuthorized(request.Headers["Authorization"]))
                {
                    code = 401;
                    body = "";
                }
                else
                {
                    body = Route(request.HttpMethod, path, query, request, ref code);
                }
            }
            catch (Exception ex)
            {
                code = 500;
                body = JsonConvert.SerializeObject(ex.Message);
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {code}");
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = code;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // The listener may have answered already (Mono answers 411 to a POST without a length) or the client left.
                Console.WriteLine("Answer not sent: " + ex.Message);
            }
        }

        private string Route(string method, string path, System.Collections.Specialized.NameValueCollection query, HttpListenerRequest request, ref int code)
        {
            var segments = path.Split('/');
            switch (method + " " + path)
            {
                case "GET api/status":
                    return _state.Poll();
                case "GET api/status/servertime":
                    return JsonConvert.SerializeObject(DateTime.UtcNow);
                case "GET api/status/lastinstall":
                    return _state.LastInstallJson();
                case "GET api/status/internet":
                    return "true";
                case "GET api/status/automaticwindowsupdate":
                    return JsonConvert.SerializeObject(_state.AutomaticWindowsUpdate());
                case "GET api/baseboard/getversion":
                    return JsonConvert.SerializeObject(_state.BaseboardVersion());
                case "POST api/status/checkwinupdates":
                    _state.CheckWindowsUpdates();
                    return "";
                case "POST api/status/rescan":
                    _state.Rescan();
                    return "";
                case "POST api/install/prepare":
                    _state.Prepare(int.Parse(query["seconds"] ?? "0"));
                    return "";
                case "POST api/install/enableservicemodeupdates":
                    // Accepted; nothing the stand-in reports depends on it.
                    bool.Parse(query["enable"]);
                    return "";
                case "POST api/install/automaticwindowsupdate":
                    return JsonConvert.SerializeObject(_state.AutomaticWindowsUpdate((AUOptions)Enum.Parse(typeof(AUOptions), query["auOptions"])));
                case "POST api/install/windowsupdate":
                    _state.StartServicing(IsTrue(query["includeWindowsUpdate"], true), IsTrue(query["includeWindowsActivation"], false));
                    return "";
                case "POST api/install/start":
                    if (!_state.StartInstall(query["modules"]))
                    {
                        code = 409;
                    }
                    return "";
            }
            if (segments.Length == 4 && segments[0] == "api" && segments[1] == "upload")
            {
                var idpackage = Uri.UnescapeDataString(request.Url.AbsolutePath.Trim('/').Split('/')[2]);
                if (method == "DELETE" && segments[3] == "delete")
                {
                    _state.DeleteUpload(idpackage);
                    return "";
                }
                if (method == "PUT" && (segments[3] == "manifest" || segments[3] == "payload"))
                {
                    var refusal = _state.Upload(idpackage, segments[3] == "manifest", ReadFiles(request));
                    if (refusal != null)
                    {
                        code = 400;
                        return JsonConvert.SerializeObject(refusal);
                    }
                    return "";
                }
            }
            code = 404;
            return "";
        }

        private static bool IsTrue(string value, bool absent)
        {
            return value == null ? absent : bool.Parse(value);
        }

        /// <summary>
        /// The files of a PUT body: the parts of a multipart/form-data body that name a filename;
        /// any other body that is not empty is the one attached file (Mono's WebClient sends a PUT file raw).
        /// An empty body attaches no file.
        /// </summary>
        private static IList<byte[]> ReadFiles(HttpListenerRequest request)
        {
            var files = new List<byte[]>();
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            var contentType = (request.ContentType ?? "").Split(';').Select(p => p.Trim()).ToList();
            if (!contentType[0].Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                if (body.Length > 0)
                {
                    files.Add(body);
                }
                return files;
            }
            var boundaryParameter = contentType.FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase));
            if (boundaryParameter == null)
            {
                return files;
            }
            var delimiter = Encoding.ASCII.GetBytes("--" + boundaryParameter.Substring("boundary=".Length).Trim('"'));
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            var start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                var partStart = start + delimiter.Length;
                var next = IndexOf(body, delimiter, partStart);
                if (next < 0)
                {
                    break;
                }
                var contentStart = IndexOf(body, headerEnd, partStart);
                if (contentStart > 0 && contentStart < next)
                {
                    var headers = Encoding.UTF8.GetString(body, partStart, contentStart - partStart);
                    contentStart += headerEnd.Length;
                    if (headers.IndexOf("filename", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The part's content ends with the line break before the next delimiter.
                        var file = new byte[next - 2 - contentStart];
                        Buffer.BlockCopy(body, contentStart, file, 0, file.Length);
                        files.Add(file);
                    }
                }
                start = next;
            }
            return files;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
