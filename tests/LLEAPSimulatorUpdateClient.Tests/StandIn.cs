/*
 * Runs an HTTP simulator service on its own loopback port, loaded from the state.json beside the
 * tests, with the LLEAP or DotNet version optionally replaced. It hands out API clients aimed at
 * that port. Dispose stops the service and, if one was started, the remoting side.
 */
using System;
using System.Configuration;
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
    /// The simulator stand-in on a free 127.0.0.1 port, with the state shipped beside it; its old
    /// remoting side, when asked for, is on the port the client's RemotingTCPChannelPort names.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public const string Name = "SimMan3G-Standin";
        private readonly SimulatorHttpService _http;

        public StandIn(string lleapVersion = null, bool remoting = false, string dotNetVersion = null)
        {
            // Each StandIn reads the file afresh, so state changed by one test's requests does not
            // carry into the next.
            var status = JsonConvert.DeserializeObject<ServiceStatusDto>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json")));
            if (lleapVersion != null)
            {
                // First throws if the shipped state lacks the module, so the file must keep it.
                status.modules.First(m => m.idmodule == "LLEAP").version = lleapVersion;
            }
            if (dotNetVersion != null)
            {
                status.modules.First(m => m.idmodule == "DotNet Setup").version = dotNetVersion;
            }
            Port = FreePort();
            var state = new SimulatorState(status);
            // The HTTP and remoting services are given the same SimulatorState.
            _http = new SimulatorHttpService(state, Port);
            _http.Start();
            if (remoting)
            {
                Remoting = new SimulatorRemotingService(state, int.Parse(ConfigurationManager.AppSettings["RemotingTCPChannelPort"]));
            }
        }

        public int Port { get; }

        public SimulatorRemotingService Remoting { get; }

        /// <summary>
        /// A new API is built for every call, by default with an empty security string and Name.
        /// </summary>
        public API Api(string sec = "", string name = Name) => new API("127.0.0.1", name, Port, sec);

        public ServiceStatusDto Status() => Api().GetStatus().Result;

        public ModuleStatusModel Module(string idmodule) => Status().modules.First(m => m.idmodule == idmodule);

        public void Dispose()
        {
            _http.Dispose();
            Remoting?.Dispose();
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back before the listener
            // releases it for the service.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
