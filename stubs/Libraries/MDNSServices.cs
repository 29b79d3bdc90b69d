// Replacement of the outside library MDNSServices: DNS-SD browsing over multicast DNS, with the DNS package building the queries and reading the answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;

namespace MDNSServices
{
    /// <summary>
    /// The DNS-SD service types the programs look for, written "_name_tcp" (the dot before _tcp is added by the caller).
    /// </summary>
    public static class mLaerdalDNSTypes
    {
        public const string LLEAPSimulatorUpdate = "_lleapsimulatorupdate_tcp";
    }

    public class MDNSAddress
    {
        public IPAddress IPAddress { get; set; }
    }

    /// <summary>
    /// One announced service instance: its host, port, TXT keys and addresses.
    /// </summary>
    public class MDNSServiceItem
    {
        public string HostNameWithoutDomain { get; set; }
        public int Port { get; set; }
        public Dictionary<string, string> TxtDictionary { get; set; } = new Dictionary<string, string>();
        public List<MDNSAddress> Addresses { get; set; } = new List<MDNSAddress>();
    }

    /// <summary>
    /// Asks for the given service types on the mDNS group every few seconds while connected, and
    /// keeps what the answers announce (PTR, SRV, TXT and A records), by instance name.
    /// </summary>
    public class BonjourResolver
    {
        private static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
        private const int QueryIntervalMs = 5000;
        private readonly List<string> _serviceTypes;
        private readonly Dictionary<string, MDNSServiceItem> _services = new Dictionary<string, MDNSServiceItem>();
        private readonly Dictionary<string, IPAddress> _hostAddresses = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _serviceHosts = new Dictionary<string, string>();
        private UdpClient _socket;
        private Timer _queryTimer;

        public BonjourResolver(List<string> serviceTypes)
        {
            _serviceTypes = serviceTypes.Select(type => type.EndsWith(".local") ? type : type + ".local").ToList();
        }

        public void Connect()
        {
            Disconnect();
            var socket = new UdpClient(AddressFamily.InterNetwork);
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
            socket.JoinMulticastGroup(Group.Address);
            _socket = socket;
            new Thread(() => Receive(socket)) { IsBackground = true, Name = "BonjourResolver" }.Start();
            _queryTimer = new Timer(_ => Query(socket), null, 0, QueryIntervalMs);
        }

        public void Disconnect()
        {
            _queryTimer?.Dispose();
            _queryTimer = null;
            _socket?.Close();
            _socket = null;
        }

        public Dictionary<string, MDNSServiceItem> GetServiceList()
        {
            lock (_services)
            {
                return _services.Where(s => s.Value.HostNameWithoutDomain != null).ToDictionary(s => s.Key, s => s.Value);
            }
        }

        private void Query(UdpClient socket)
        {
            try
            {
                var request = new Request { RecursionDesired = false };
                foreach (var type in _serviceTypes)
                {
                    request.Questions.Add(new Question(Domain.FromString(type), RecordType.PTR, RecordClass.IN));
                }
                var bytes = request.ToArray();
                socket.Send(bytes, bytes.Length, Group);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        private void Receive(UdpClient socket)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] packet;
                try
                {
                    packet = socket.Receive(ref from);
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    var response = Response.FromArray(packet);
                    Read(response.AnswerRecords.Concat(response.AdditionalRecords).ToList());
                }
                catch (Exception)
                {
                    // Not a DNS answer this resolver can read.
                }
            }
        }

        private void Read(IList<IResourceRecord> records)
        {
            lock (_services)
            {
                foreach (var a in records.OfType<IPAddressResourceRecord>().Where(r => r.IPAddress.AddressFamily == AddressFamily.InterNetwork))
                {
                    _hostAddresses[a.Name.ToString()] = a.IPAddress;
                }
                foreach (var ptr in records.OfType<PointerResourceRecord>())
                {
                    if (_serviceTypes.Contains(ptr.Name.ToString(), StringComparer.OrdinalIgnoreCase))
                    {
                        Service(ptr.PointerDomainName.ToString());
                    }
                }
                foreach (var srv in records.OfType<ServiceResourceRecord>())
                {
                    var service = Service(srv.Name.ToString());
                    var host = srv.Target.ToString();
                    service.HostNameWithoutDomain = host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ? host.Substring(0, host.Length - ".local".Length) : host;
                    service.Port = srv.Port;
                    _serviceHosts[srv.Name.ToString()] = host;
                }
                foreach (var txt in records.OfType<TextResourceRecord>())
                {
                    var service = Service(txt.Name.ToString());
                    foreach (var entry in txt.TextData.Select(text => text.ToString().Split(new[] { '=' }, 2)))
                    {
                        service.TxtDictionary[entry[0]] = entry.Length > 1 ? entry[1] : "";
                    }
                }
                // A host's address may come in another answer than its service's SRV record.
                foreach (var serviceHost in _serviceHosts)
                {
                    if (_hostAddresses.TryGetValue(serviceHost.Value, out var address))
                    {
                        _services[serviceHost.Key].Addresses = new List<MDNSAddress> { new MDNSAddress { IPAddress = address } };
                    }
                }
            }
        }

        private MDNSServiceItem Service(string instanceName)
        {
            if (!_services.TryGetValue(instanceName, out var service))
            {
                service = new MDNSServiceItem();
                _services[instanceName] = service;
            }
            return service;
        }
    }
}
