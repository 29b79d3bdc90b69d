using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lleap.Simulator.Update.Library;
using Newtonsoft.Json;
using SimulatorService;

namespace LLEAPSimulatorUpdateClient.Tests
{
    /// <summary>
    /// The simulator stand-in on a free 127.0.0.1 port, with the state shipped beside it.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public const string Name = "SimMan3G-Standin";
        private readonly SimulatorHttpService _http;

        public StandIn(string lleapVersion = null)
        {
            var status = JsonConvert.DeserializeObject<ServiceStatusDto>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json")));
            if (lleapVersion != null)
            {
                status.modules.First(m => m.idmodule == "LLEAP").version = lleapVersion;
            }
            Port = FreePort();
            _http = new SimulatorHttpService(new SimulatorState(status), Port);
            _http.Start();
        }

        public int Port { get; }

        public API Api(string sec = "", string name = Name) => new API("127.0.0.1", name, Port, sec);

        public ServiceStatusDto Status() => Api().GetStatus().Result;

        public ModuleStatusModel Module(string idmodule) => Status().modules.First(m => m.idmodule == idmodule);

        public void Dispose() => _http.Dispose();

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
