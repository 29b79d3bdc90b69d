using System;
using System.Collections;
using System.Configuration;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace UpdateService
{
    class RemotingClient
    {

        #region members

        private ServerObject remObj;
        private TcpChannel channel;
        #endregion

        #region ctor
        /// <summary>
        /// The timeout is given in seconds and stored on the proxy's sink in milliseconds, e.g. the
        /// default 30 becomes 30000.
        /// </summary>
        public RemotingClient(IPAddress serverIP, int timeoutSeconds = 30)
        {
            // Channel registration is process-wide and a second channel named "tcp" cannot be
            // registered, so an existing one is reused by every instance.
            if (ChannelServices.GetChannel("tcp") == null)
            {
                ChannelServices.RegisterChannel(new TcpChannel(), false);
            }
            channel = (TcpChannel)ChannelServices.GetChannel("tcp");
            // Activator.GetObject only builds the proxy; nothing is contacted until the first
            // method call.
            remObj = (ServerObject)Activator.GetObject(typeof(UpdateService.ServerObject), "tcp://" + serverIP.ToString() + ":"
                                                                                 + ConfigurationManager.AppSettings.Get("RemotingTCPChannelPort") + "/UpdateService");

            IDictionary props = ChannelServices.GetChannelSinkProperties(remObj);
            try
            {
                props["timeout"] = TimeSpan.FromSeconds(timeoutSeconds).TotalMilliseconds;
            }
            catch (NotSupportedException)
            {
                // Mono's channel sink properties cannot be set; the channel keeps its own timeout there.
            }
        }

        public bool SelectModule(string ModuleName)
        {
            return remObj.SetModule(ModuleName);
        }

        public String GetVer()
        {
            return remObj.GetVersion();
        }


        public bool TransferData(byte[] Data)
        {

            return remObj.TransferData(Data);
        }

        public string GetProgressStatus()
        {
            return remObj.GetProgressStatus();

        }


        public bool CheckPhysicalVerification()
        {
            return remObj.CheckPhysicalVerification();
        }

        public bool SetRemoteAccess(String pass)
        {
            return remObj.SetRemoteAccess(pass);
        }

        public string startSOMInstall()
        {
            return remObj.StartSOMInstall();
        }

        public void rebootBaseBoard()
        {
            remObj.rebootBaseBoard();
        }

        public void rebootSOM()
        {
            remObj.rebootSOM();
        }

        /// <summary>
        /// The channel is shared, so this removes it for every RemotingClient in the process, not
        /// only this one.
        /// </summary>
        public void unregisterChannel()
        {
            ChannelServices.UnregisterChannel(channel);
        }

        public string GetNetworkConfiguration()
        {
            return remObj.GetNetworkConfiguration();
        }

        public void SetNetworkConfiguration(String profile)
        {
            remObj.SetNetworkConfiguration(profile);
        }

        public String GetWin10SOMStatus()
        {
            return remObj.GetWin10SOMStatus();
        }

        public String GetSOMImageVersion()
        {
            try
            {
                return remObj.GetSOMImageVersion();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public string GetSimulatorSerial()
        {
            try
            {
                return remObj.GetSimulatorSerial();
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Enum.Parse is case-sensitive and throws on an empty or unknown name; that, or a failed
        /// remote call, yields Legacy.
        /// </summary>
        public PlatformEnum GetPlatform()
        {
            try
            {
                return (PlatformEnum)Enum.Parse(typeof(PlatformEnum), remObj.GetPlatform());
            }
            catch
            {
                return PlatformEnum.Legacy;
            }
        }

        public string GetSimSWInstallationVersion()
        {
            return remObj.GetSimSWInstallationVersion();
        }

        public bool PlaySound(string path)
        {
            return remObj.PlaySound(path);
        }

        /// <summary>
        /// Passes the call through unchanged; the meaning of the timeout and of both outputs
        /// depends on the remote implementation.
        /// </summary>
        public bool RunScript(string script, int timeout, out string res, out string err)
        {
            return remObj.RunScript(script, timeout, out res, out err);
        }
        #endregion

    }
}
