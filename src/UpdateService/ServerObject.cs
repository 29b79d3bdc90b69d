/*
 * Declares the UpdateService remote type that RemotingClient uses as its proxy type. Because it
 * derives from MarshalByRefObject, calls made through a proxy from Activator.GetObject run on the
 * remote server. The method bodies here return fixed values, such as empty strings, null or true,
 * or throw NotSupportedException for the version, module, transfer, progress, install and reboot
 * operations.
 */
using System;
using System.Collections.Generic;

namespace UpdateService
{

    public class ServerObject : MarshalByRefObject
    {
        /// <summary>
        /// If called on a local instance, the empty string makes RemotingClient.GetPlatform's
        /// Enum.Parse throw, so it would return Legacy.
        /// </summary>
        public string GetPlatform()
        {
            return "";
        }

        public string[] GetDHCPOrStatic()
        {
            return null;
        }

        public bool SetDHCPOrStatic(bool dhcp, string ip, string subnet, string gateway, string dns1, string dns2)
        {
            return true;
        }

        public void SetNetworkConfiguration(string profile)
        {

        }

        public bool SetNetworkEAPUserData(string profile, string xml)
        {
            return true;
        }

        public List<Dictionary<string, string>> GetAvailableWifiNetworks()
        {
            return null;
        }

        public void TriggerNetworkScan()
        {
            
        }

        public string GetNetworkConfiguration()
        {
            return "";
        }

        public string GetWin10SOMStatus()
        {
            return "";
        }

        public string GetSOMImageVersion()
        {

            return "";
        }

        public string GetSimSWInstallationVersion()
        {
            return "";
        }

        public bool CheckPhysicalVerification()
        {
            return true;
        }

        public bool SetRemoteAccess(string pass)
        {
            return true;
        }

        public bool PlaySound(string path)
        {
            return true;
        }

        /// <summary>
        /// Both outputs are set to empty and the method reports success; traced through
        /// IsDotNetInstalling, neither check would match, so it would return null.
        /// </summary>
        public bool RunScript(string script, int timeout, out string result, out string error)
        {
            result = "";
            error = "";
            return true;
        }

        public string GetSimulatorSerial()
        {
            return "";
        }

        /// <summary>
        /// Static methods are never called through a remoting proxy, so this runs only in the
        /// calling process.
        /// </summary>
        public static void Log(string txt){}

        public Dictionary<string, string> GetSimulatorCustomSettings()
        {
            return null;
        }

        public bool SetSimulatorCustomSettings(Dictionary<string, string> map)
        {
            return true;
        }

        public void CommitAndReboot()
        {

        }

        public void Disconnect()
        {
            
        }

        /// <summary>
        /// Callers such as RemotingClient.rebootBaseBoard and GetVer pass this exception on
        /// unchanged to their own callers.
        /// </summary>
        public void rebootBaseBoard()
        {
            throw new NotSupportedException();
        }

        public void rebootSOM()
        {
            throw new NotSupportedException();
        }


        public string GetVersion()
        {
            throw new NotSupportedException();
        }

        public bool SetModule(string moduleName)
        {
            throw new NotSupportedException();
        }

        public string StartSOMInstall()
        {
            throw new NotSupportedException();
        }

        public bool TransferData(byte[] Data)
        {
            throw new NotSupportedException();
        }

        public string GetProgressStatus()
        {
            throw new NotSupportedException();
        }
    }

}
