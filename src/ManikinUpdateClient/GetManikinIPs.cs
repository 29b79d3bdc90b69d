/*
 * Discovers simulators on the local network and keeps a list of them keyed by name, which callers
 * read through GetList. Background threads fill the list from three sources: replies to UDP
 * broadcast queries, optional multicast announcements, and mDNS services found by the resolver.
 * Each change raises PropertyChanged with "ManikinListUpdated". A name ending in ":REMOVE" from
 * either UDP source deletes the matching entry. After construction, every read and write of
 * ComputerList happens under listLock, because the listener threads, ClearList and GetList run at
 * the same time. EndListener sets the stop flag and closes the response socket and the resolver so
 * the loops can finish.
 */
using MDNSServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ManikinUpdateClient
{
    class GetManikinIPs : INotifyPropertyChanged
    {
        /// <summary>
        /// Record for one discovered host. The mDNS merge fills Port and Records and sets the flag,
        /// while entries added from UDP leave Port at 0 and Records at null until a merge supplies
        /// them.
        /// </summary>
        public class SimulatorDiscoveryInfo
        {
            public string Name { get; set; }
            public IPAddress IPAddress { get; set; }
            public int Port { get; set; }
            public Dictionary<string,string> Records { get; set; }
            public bool GotLLEAPSimulatorUpdateService { get; set; }
        }

        #region members

        /// <summary>
        /// Keys are the names received over UDP, or the host name without domain for mDNS items, so
        /// a UDP name and an mDNS host name that are equal merge into one entry.
        /// </summary>
        Dictionary<string, SimulatorDiscoveryInfo> ComputerList;

        /// <summary>
        /// Marked volatile so the loop threads see the write made by EndListener without taking a
        /// lock.
        /// </summary>
        private volatile bool _ShouldStop;

        private Thread m_BroadCastListenerThread;
        private Thread m_BroadcastThread;
        private Thread m_MulticastReceiveThread;

        private object listLock;

        private UdpClient udpClient;

        private BonjourResolver bonjourResolver;

        /// <summary>
        /// Delay, in milliseconds, that the broadcast thread sleeps before sending its first query.
        /// </summary>
        private int m_StartDelay;

        /// <summary>
        /// The response listener ignores its socket until 3 seconds after this time.
        /// </summary>
        private DateTime listenStart;

        private bool _allowLLEAPSimulatorUpdateService;
        #endregion

        #region ctor
        /// <summary>
        /// This constructor enables the mDNS merge and starts broadcasting at once; the other
        /// disables the merge and delays the first broadcast.
        /// </summary>
        public GetManikinIPs(bool allowLLEAPSimulatorUpdateService)
        {
            _allowLLEAPSimulatorUpdateService = allowLLEAPSimulatorUpdateService;
            m_StartDelay = 0;
            Initialize();
        }

        public GetManikinIPs(int startDelay)
        {
            _allowLLEAPSimulatorUpdateService = false;
            m_StartDelay = startDelay;
            Initialize();
        }

        /// <summary>
        /// Creates the list and lock before any thread starts, because every thread uses them. It
        /// then restarts the resolver for the single service type, and starts the multicast thread
        /// only when the setting enables it.
        /// </summary>
        private void Initialize()
        {
            ComputerList = new Dictionary<string, SimulatorDiscoveryInfo>();
            listLock = new object();
            if (m_BroadCastListenerThread == null || !(m_BroadCastListenerThread.IsAlive))
            {
                m_BroadCastListenerThread = new Thread(BroadCastResponseListener);
                m_BroadCastListenerThread.Start();
            }
            if (m_BroadcastThread == null || !(m_BroadcastThread.IsAlive))
            {
                m_BroadcastThread = new Thread(BroadCastSender);
                m_BroadcastThread.Start();
            }

            if (bonjourResolver != null)
            {
                bonjourResolver.Disconnect();
            }
            List<string> l = new List<string>();
            // Inserts a dot before "_tcp" in the enum name to form the mDNS service type, e.g.
            // "X_tcp" becomes "X._tcp".
            l.Add(mLaerdalDNSTypes.LLEAPSimulatorUpdate.ToString().Replace("_tcp", "._tcp"));
            bonjourResolver = new BonjourResolver(l);
            listenStart = DateTime.Now;
            bonjourResolver.Connect();

            // The multicast listener starts only when MulticastCompatibilityMode is exactly
            // "true"; "True" or a missing setting leave it off.
            if (System.Configuration.ConfigurationManager.AppSettings.Get("MulticastCompatibilityMode") != null
                && ConfigurationManager.AppSettings.Get("MulticastCompatibilityMode").Equals("true"))
            {
                if (m_MulticastReceiveThread == null || !(m_MulticastReceiveThread.IsAlive))
                {
                    m_MulticastReceiveThread = new Thread(MulticastListener);
                    m_MulticastReceiveThread.Start();
                }
            }
        }
        #endregion

        #region event
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// Sends the ASCII query on every known interface about every two seconds. After each round
        /// it rescans the host addresses so interfaces that appear later get a broadcaster. An
        /// error in one round is logged and the loop continues; on stop, all broadcasters are
        /// closed.
        /// </summary>
        private void BroadCastSender()
        {
            try
            {
                Thread.Sleep(m_StartDelay);
                // The local host name is resolved once; each rescan reuses it to list the current
                // addresses.
                string HostName = System.Net.Dns.GetHostEntry("localhost").HostName;
                LinkedList<BroadCaster> list = new LinkedList<BroadCaster>();
                checkforNewNetworks(ref HostName, ref list);
                while (!_ShouldStop)
                {
                    try
                    {
                        foreach (BroadCaster b in list)
                        {
                            b.Send(Encoding.ASCII.GetBytes("ANY_SAPS_UPDATESERVICE?"));
                        }
                        checkforNewNetworks(ref HostName, ref list);
                        
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex,"Error broadcasting");
                    }
                    // Wait two seconds to be nice with our LAN
                    Thread.Sleep(2000);
                }
                try
                {
                    foreach (BroadCaster b in list)
                    {
                        b.Close();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error closing broadcasting");
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex,"Error in broadcast creation");
            }
        }

        /// <summary>
        /// Adds a BroadCaster for each IPv4 host address that has none yet. The candidate port
        /// starts at 16000, is raised by one for each existing broadcaster with a higher port, and
        /// is raised once more for the new one. With an empty list the first address gets 16001;
        /// with one at 16001, 16000 becomes 16001 and then 16002. An exception stops the scan for
        /// the remaining addresses and is logged.
        /// </summary>
        private void checkforNewNetworks(ref string HostName, ref LinkedList<BroadCaster> list)
        {
            try
            {
                int port = 16000;
                foreach (IPAddress address in System.Net.Dns.GetHostAddresses(HostName))
                {
                    if (AddressFamily.InterNetwork == address.AddressFamily)
                    {
                        bool found = false;
                        foreach (BroadCaster b in list)
                        {
                            if (b.getPort > port)
                                port = port + 1;
                            if (b.getIP.Equals(address))
                            {
                                found = true;
                            }
                        }
                        if (!found)
                        {
                            // The assignment inside the argument keeps the raised port, so a
                            // second new address found in the same scan starts counting from it.
                            BroadCaster b = new BroadCaster(address,port=port+1);
                            list.AddFirst(b);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error looking for new networks");
            }
        }

        /// <summary>
        /// Joins the multicast group on each IPv4 interface, then receives announcements until
        /// stopped, using the same add and remove rules as the broadcast listener. The address
        /// comes from the sender of the datagram just received. If joining fails, the thread logs
        /// the error and exits without receiving.
        /// </summary>
        private void MulticastListener()
        {
            MulticastReceiver MulRecv;
            try
            {
                IPAddress[] addressList = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostEntry("localhost").HostName);
                MulRecv = new MulticastReceiver();

                foreach (IPAddress address in addressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        MulRecv.JoinMulticastGroup(address);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error joining the multicast group");
                return;
            }

            while (!_ShouldStop)
            {

                try
                {
                    byte[] Data = MulRecv.Receive();
                    string name = Encoding.ASCII.GetString(Data);

                    lock (listLock)
                    {
                        if (!name.Contains(":REMOVE"))
                        {
                            if (!ComputerList.ContainsKey(name))
                            {
                                ComputerList.Add(name, new SimulatorDiscoveryInfo()
                                {
                                    Name = name,
                                    GotLLEAPSimulatorUpdateService = false,
                                    IPAddress = MulRecv.SendersIP,
                                });
                                // Raised while listLock is held, so handlers run on this thread
                                // inside the lock.
                                NotifyPropertyChanged("ManikinListUpdated");
                            }
                        }
                        else
                        {
                            // The key is the text before the first ":REMOVE", e.g. "SIM1:REMOVE"
                            // removes "SIM1".
                            int StrIndex = name.IndexOf(":REMOVE", 0);
                            if (ComputerList.ContainsKey(name.Substring(0, StrIndex)))
                            {
                                ComputerList.Remove(name.Substring(0, StrIndex));
                                NotifyPropertyChanged("ManikinListUpdated");
                            }

                        }
                    }
                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Exception listening for broadcasts");
                }
            }
            MulRecv.DropMulticastGroup();
        }

        /// <summary>
        /// Receives replies on the BroadCastResponsePort setting and, when enabled, merges mDNS
        /// services into the list after each receive attempt. It runs until stopped and closes the
        /// socket on exit.
        /// </summary>
        private void BroadCastResponseListener()
        {
            try
            {
                udpClient = new UdpClient(Convert.ToInt32(ConfigurationManager.AppSettings.Get("BroadCastResponsePort")));
                // Should release thread from blocking mode after 3000ms
                udpClient.Client.ReceiveTimeout = 3000;
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);

                String name = null;
                while (!_ShouldStop)
                {


                    IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    // Socket reads are skipped for the first 3 seconds after the resolver
                    // connected.
                    if ((DateTime.Now - listenStart).TotalSeconds < 3)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    try
                    {
                        try
                        {
                            byte[] returnData = udpClient.Receive(ref ipEndPoint);
                            name = Encoding.ASCII.GetString(returnData);
                            lock (listLock)
                            {
                                if (!name.Contains(":REMOVE"))
                                {
                                    if (!ComputerList.ContainsKey(name))
                                    {
                                        ComputerList.Add(name, new SimulatorDiscoveryInfo()
                                        {
                                            Name = name,
                                            GotLLEAPSimulatorUpdateService = false,
                                            IPAddress = ipEndPoint.Address,

                                        });
                                        NotifyPropertyChanged("ManikinListUpdated");
                                    }
                                }
                                else
                                {
                                    int StrIndex = name.IndexOf(":REMOVE", 0);
                                    if (ComputerList.ContainsKey(name.Substring(0, StrIndex)))
                                    {
                                        ComputerList.Remove(name.Substring(0, StrIndex));
                                        NotifyPropertyChanged("ManikinListUpdated");
                                    }
                                }
                            }

                        }
                        catch (SocketException)
                        {
                            // exception will be thrown when client gets a timeout.
                        }

                        // Runs after every receive attempt, including timeouts, so an idle
                        // listener merges the resolver's services about every 3 seconds.
                        if (_allowLLEAPSimulatorUpdateService)
                        {
                            lock (listLock)
                            {
                                foreach (MDNSServiceItem item in bonjourResolver.GetServiceList().Values)
                                {
                                    // A port of 0 from the resolver is treated as 80; this writes
                                    // into the resolver's own item, not a copy.
                                    if (item.Port == 0)
                                        item.Port = 80;

                                    bool foundLoop = false;
                                    // An existing entry with the same host name that has no
                                    // service data yet gets it once, and the search stops at the
                                    // first match; entries already flagged are left unchanged.
                                    foreach (KeyValuePair<string, SimulatorDiscoveryInfo> entry in ComputerList)
                                    {
                                        if (entry.Key == item.HostNameWithoutDomain && !entry.Value.GotLLEAPSimulatorUpdateService)
                                        {
                                            entry.Value.GotLLEAPSimulatorUpdateService = true;
                                            entry.Value.Port = item.Port;
                                            entry.Value.Records = item.TxtDictionary;
                                            NotifyPropertyChanged("ManikinListUpdated");
                                            foundLoop = true;
                                            break;
                                        }
                                    }
                                    // A new entry is added only when the resolver knows at least
                                    // one address, and it takes the first address.
                                    if (!foundLoop && !ComputerList.ContainsKey(item.HostNameWithoutDomain) && item.Addresses.Count > 0)
                                    {
                                        ComputerList.Add(item.HostNameWithoutDomain, new SimulatorDiscoveryInfo()
                                        {
                                            Name = item.HostNameWithoutDomain,
                                            GotLLEAPSimulatorUpdateService = true,
                                            IPAddress = item.Addresses[0].IPAddress,
                                            Port = item.Port,
                                            Records = item.TxtDictionary,
                                        });
                                        NotifyPropertyChanged("ManikinListUpdated");

                                    }
                                }
                            } 
                        }

                    }
                    catch (Exception ex)
                    {
                        // Exceptions after a stop are expected from the closed socket and are not
                        // printed.
                        if (!_ShouldStop)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                    Thread.Sleep(50);
                    
                    

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error in BroadCastResponseListener.");
            }
            finally
            {
                udpClient?.Close();
            }
                
        }

        /// <summary>
        /// Entries come back as soon as the next reply, announcement or mDNS merge sees them again.
        /// </summary>
        public void ClearList()
        {
            lock (listLock)
            {
                ComputerList.Clear();
            }
        }
        #endregion

        #region properties

        /// <summary>
        /// Returns a new list sorted by name, so callers can iterate without holding the lock; the
        /// SimulatorDiscoveryInfo objects inside are the same instances the threads keep updating.
        /// </summary>
        public SortedList<string, SimulatorDiscoveryInfo> GetList
        {
            get
            {
                SortedList<string, SimulatorDiscoveryInfo> outList = null;
                lock (listLock)
                {
                    outList = new SortedList<string, SimulatorDiscoveryInfo>(ComputerList);
                }
                return outList;
            }
        }

        /// <summary>
        /// Closing the socket makes a blocked Receive in the response listener throw, and that
        /// thread then exits; the broadcast thread stops after its current two-second sleep.
        /// </summary>
        public void EndListener()
        {
            _ShouldStop = true;
            udpClient?.Close();
            bonjourResolver?.Disconnect();
        }
        #endregion
    }
}
