// Stand-in for the old simulators' remoting update service (a device): the remote object the client reaches at tcp://<simulator>:<port>/UpdateService.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Lleap.Simulator.Update.Library;
using Lleap.Simulator.Update.Library.Enums;
using SimulatorService;

namespace UpdateService
{
    /// <summary>
    /// The device's side of the old update service, answering from the simulator stand-in's state.
    /// Its full name is the one the client asks for (UpdateService.ServerObject): the client's calls
    /// carry that name with the client's assembly, see SimulatorRemotingService.
    /// </summary>
    public class ServerObject : MarshalByRefObject
    {
        private const int ProgressSteps = 4;
        private const int CallsWhileRebooting = 2;
        private readonly SimulatorState _state;
        private readonly object _lock = new object();
        private string _module = "";
        private byte[] _received = new byte[0];
        private int _installSize;
        private int _progress;
        private bool _installing;
        private string _networkProfile = "";
        private int _callsAway;

        public ServerObject(SimulatorState state)
        {
            _state = state;
        }

        /// <summary>
        /// The script texts received, in order; they are encrypted and stay opaque.
        /// </summary>
        public ArrayList Scripts { get; } = ArrayList.Synchronized(new ArrayList());

        public override object InitializeLifetimeService() => null;

        public bool SetModule(string moduleName)
        {
            Answering();
            lock (_lock)
            {
                _module = moduleName;
            }
            return true;
        }

        /// <summary>
        /// "module;platform;LLEAP version".
        /// </summary>
        public string GetVersion()
        {
            Answering();
            return $"{_module};{GetPlatform()};{GetSimSWInstallationVersion()}";
        }

        public bool TransferData(byte[] data)
        {
            Answering();
            lock (_lock)
            {
                _received = data ?? new byte[0];
            }
            return true;
        }

        /// <summary>
        /// Starts installing what was transferred; the first field is its size, which
        /// GetProgressStatus then counts up to.
        /// </summary>
        public string StartSOMInstall()
        {
            Answering();
            lock (_lock)
            {
                _installSize = _received.Length;
                _progress = 0;
                _installing = true;
                return $"{_installSize};{_module}";
            }
        }

        public string GetProgressStatus()
        {
            Answering();
            lock (_lock)
            {
                var reported = _progress;
                if (_installing && reported >= _installSize)
                {
                    // The installation is complete: the simulator reboots to finish it.
                    _installing = false;
                    _callsAway = CallsWhileRebooting;
                }
                _progress = Math.Min(_installSize, _progress + Math.Max(1, _installSize / ProgressSteps));
                return reported.ToString();
            }
        }

        /// <summary>
        /// The base board is a board inside the simulator: restarting it leaves the update service answering.
        /// </summary>
        public void rebootBaseBoard() => Answering();

        public void rebootSOM() => Reboot();

        public bool RunScript(string script, int timeout, out string result, out string error)
        {
            Answering();
            Scripts.Add(script);
            result = _state.Read(status => DotNetAnswer(status.modules.FirstOrDefault(m => m.idmodule == "DotNet Setup")));
            error = "";
            return true;
        }

        /// <summary>
        /// Every (opaque) script is answered with what the simulator shows of .NET: while DotNet Setup
        /// is queued or installing, its setup folder still holds the post-boot step; otherwise the
        /// registry line of its version.
        /// </summary>
        private static string DotNetAnswer(ModuleStatusModel dotNet)
        {
            if (dotNet == null)
            {
                return "";
            }
            if (dotNet.action_in_progress == InstallationStateEnum.queued.ToString() || dotNet.action_in_progress == InstallationStateEnum.installing.ToString())
            {
                return "postBootSetup.bat\r\n";
            }
            return $"    Version    REG_SZ    {dotNet.version}\r\n";
        }

        public string GetSOMImageVersion() => Read(status => status.software_environment_version);

        public string GetSimulatorSerial() => Read(status => status.simulator_serial);

        public string GetPlatform() => Read(status => (status.software_environment_version ?? "").Contains("Windows10") ? "Win10" : "Legacy");

        public string GetSimSWInstallationVersion() => Read(status => status.modules.FirstOrDefault(m => m.idmodule == "LLEAP")?.version);

        public string GetWin10SOMStatus() => Read(status => status.status);

        public bool CheckPhysicalVerification() => true;

        public bool SetRemoteAccess(string pass) => true;

        public bool PlaySound(string path) => true;

        public string GetNetworkConfiguration() => _networkProfile;

        public void SetNetworkConfiguration(string profile) => _networkProfile = profile ?? "";

        private T Read<T>(Func<ServiceStatusDto, T> read)
        {
            Answering();
            return _state.Read(read);
        }

        private void Reboot()
        {
            Answering();
            lock (_lock)
            {
                _callsAway = CallsWhileRebooting;
            }
        }

        /// <summary>
        /// After a reboot the simulator is away for the next few calls.
        /// </summary>
        private void Answering()
        {
            lock (_lock)
            {
                if (_callsAway > 0)
                {
                    _callsAway--;
                    throw new RemotingException("The simulator is rebooting");
                }
            }
        }
    }
}

namespace SimulatorService
{
    /// <summary>
    /// Publishes a ServerObject as "UpdateService" on a TCP remoting channel.
    /// </summary>
    public sealed class SimulatorRemotingService : IDisposable
    {
        private readonly TcpChannel _channel;

        public SimulatorRemotingService(SimulatorState state, int port)
        {
            // A client's call names the type as the client knows it: UpdateService.ServerObject in
            // the client's assembly. .NET Framework loads that assembly by name to find the method,
            // so its name is resolved to this program, whose own ServerObject has that full name
            // (Mono matches the type by its full name alone).
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                new AssemblyName(e.Name).Name == "LLEAPSimulatorUpdateClient" ? typeof(UpdateService.ServerObject).Assembly : null;

            Server = new UpdateService.ServerObject(state);
            _channel = new TcpChannel(new Hashtable { ["name"] = "SimulatorRemotingService", ["port"] = port, ["bindTo"] = "127.0.0.1" }, null, null);
            ChannelServices.RegisterChannel(_channel, false);
            RemotingServices.Marshal(Server, "UpdateService");
        }

        public UpdateService.ServerObject Server { get; }

        public void Dispose()
        {
            RemotingServices.Disconnect(Server);
            _channel.StopListening(null);
            ChannelServices.UnregisterChannel(_channel);
        }
    }
}
