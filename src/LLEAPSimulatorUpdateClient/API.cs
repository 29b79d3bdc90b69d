/*
 * Wraps the base update-service client so its info and error callbacks go to the app's Log, syncs
 * the TOTP time correction with the server clock, and exposes status and single-file upload calls.
 * GetStatus can hand the caller a WebClientAPI replacement when the server reports a version below
 * 8.7.2. This instance stays as it is, so the caller must swap its own reference.
 */
using Lleap.Simulator.Update.Library;
using System;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateClient
{
    public class API : Base3GAPIClient
    {
        public API(string host, string hostName, int port, string sec)
            : base(host, hostName, port, sec, txt => { Log.Info(txt); }, txt => { Log.Error(txt); })
        { }

        public async Task<bool> TrySyncServerTime()
        {
            try
            {
                var serverTimeUtc = await this.GetServerTime();
                UpdateServerTimeOffset(serverTimeUtc);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, whether from the request or from setting the correction, is logged
                // and reported as false rather than thrown.
                Log.Error(ex, "Error getting server time");
            }
            return false;
        }

        internal static void UpdateServerTimeOffset(DateTime serverTimeUtc)
        {
            TotpServiceStatic.SetTimeCorrection(serverTimeUtc);
        }

        public virtual async Task<ServiceStatusDto> GetStatus(Action<API> updateAPICallback = null, int overrideTimeoutSeconds = 0)
        {
            var status = await base.GetStatus(overrideTimeoutSeconds);
            // The check reads serverLleapVersion after the base call. A server at 8.6.0 triggers
            // the callback; 8.7.2 or a null version does not.
            if (updateAPICallback != null &&
                serverLleapVersion != null &&
                serverLleapVersion < new Version(8, 7, 2))
            {
                updateAPICallback(new WebClientAPI(_host, _name, _port, _sec));
            }
            return status;
        }
        internal virtual Result UploadSinglePayload(string idModule, string localFilePath, Action<int> progressCallback)
        {
            // The first argument picks manifest (true) or payload (false), so both wrappers share
            // one upload path.
            return base.UploadSingleFile(false, idModule, localFilePath, progressCallback);
        }
        internal virtual Result UploadSingleManifest(string idModule, string localFilePath, Action<int> progressCallback)
        {
            return base.UploadSingleFile(true, idModule, localFilePath, progressCallback);
        }
    }
}
