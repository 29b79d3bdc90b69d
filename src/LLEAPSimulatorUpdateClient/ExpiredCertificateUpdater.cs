/*
 * Updates LLEAP or its .NET setup on a simulator whose installed LLEAP is older than 8.6.2. It
 * uploads the files through the update API and then runs remote scripts over a RemotingClient,
 * instead of going through the normal install path. IsUpdatingLLEAPWithExpiredCertificate decides
 * whether a module takes this path. Upload checks the local payload's signing certificate, uploads
 * the manifests and payload, then runs two remote move scripts with retries. RestartService runs a
 * restart script and polls the API until the service answers again. Both Upload and RestartService
 * drop any port from the host and report progress by changing the view models passed in.
 */
using System;
using System.Linq;
using System.Net;
using UpdateService;
using LLEAPSimulatorUpdateClient.UserInterface;
using Lleap.Common.CertificateManager;
using Lleap.Common.CertificateManager.Models;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.Helpers;
using LLEAPSimulatorUpdateService.Firmware;
using Newtonsoft.Json;
using result = Lleap.Simulator.Update.Library.Result;

namespace LLEAPSimulatorUpdateClient;

internal class ExpiredCertificateUpdater
{
    /// <summary>
    /// Each remote move script in Upload gets this many attempts, with a three-second pause after
    /// every failed attempt.
    /// </summary>
    private const int NUM_MOVE_COMMAND_RETRIES = 5;

    internal static bool IsUpdatingLLEAPWithExpiredCertificate(ModuleViewModel item)
    {
        if (item.IDModule == "LLEAP" || item.IDModule == "DotNet Setup")
        {
            var currentVersion = Version.Parse(item.CurrentVersion);

            //  LABSW-2087; the old update-client needs this; 8.0.0.277 → 8.6.1
            if (currentVersion < new Version(8, 6, 2))
            {
                Log.Info("Detected LLEAP/DotNet upgrade of 8.0 <-> 8.6.1 with certificate issue");

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns Success once both remote move scripts succeed, and Failure if any API upload fails.
    /// Throws when the payload's signature matches none of the accepted profiles or a move script
    /// never succeeds. After the move phase the item is always left Idle with progress 100,
    /// whatever the outcome.
    /// </summary>
    internal static result Upload(string host, API api, ModuleViewModel item, ModuleStatusViewModel statusViewModel)
    {
        var intialpath = item.GetLocalFile()?.PayloadPath;

        // The signature check runs only when the local payload exists; a null, empty or missing
        // path skips it and the upload goes on.
        if (!string.IsNullOrEmpty(intialpath) && System.IO.File.Exists(intialpath))
        {
            ICertificateData certificateData = CertificateManager.GetCertificateData(intialpath);
            string issuer = certificateData.Issuer;
            string subject = certificateData.Subject;
            bool isTrusted = CertificateManager.IsTrusted(intialpath);
            string expectedSubject = "CN=Zalrevel Medical AS";

            // There are three accepted signer profiles, and all of them require the file to be
            // trusted. The first two match both issuer and expected subject; the third checks only
            // issuer fields.
            bool hasG4Signature = isTrusted
                                  && issuer.Contains("CN=DigiCert Trusted G4 Code Signing RSA4096 SHA384 2021 CA1")
                                  && subject.Contains(expectedSubject);

            bool hasSecureSoftwareManagerSignature = isTrusted
                                                     && issuer.Contains("CN=DigiCert Private Shared Code Signing RSA Issuing CA")
                                                     && issuer.Contains("OU=Secure Software Manager")
                                                     && subject.Contains(expectedSubject);

            bool hasLegacySignature = isTrusted
                                      && issuer.Contains("CN=DigiCert SHA2 Assured ID Code Signing CA")
                                      && issuer.Contains("OU=www.digicert.com");

            // Throws before any connection or state change, so a rejected file leaves the item
            // untouched.
            if (!hasLegacySignature && !hasG4Signature && !hasSecureSoftwareManagerSignature)
            {
                Log.Info("Corrupt file detected");

                throw new Exception("Corrupt file detected");
            }
        }

        if (host.Contains(":"))
            host = host.Split(':')[0];
        RemotingClient rc = new RemotingClient(IPAddress.Parse(host), 15);
        item.State = ModuleViewModel.ModuleState.Uploading;
        item.UploadProgress = 0;
        LocalModuleFile localFile = item.GetLocalFile();
        var baseboard = FirmwareDefines.FirmwareBoardType.BaseBoard.ToString();
        // With a null api the three uploads are skipped and only the remote scripts run.
        if (api != null)
        {
            // All three uploads share this handler, so the item's progress starts again for each
            // file as the API reports it.
            Action<int> progressHandler = (pct) =>
            {
                item.UploadProgress = pct;
                item.State = ModuleViewModel.ModuleState.Uploading;
            };

            // The same manifest file is uploaded twice, first under the base board identifier and
            // then under the module id. The payload follows under the base board identifier. The
            // first failure stops the sequence.
            var uploadResult = api.UploadSingleManifest(baseboard, localFile.ManifestPath, progressHandler);

            if (!uploadResult.IsSuccessful)
            {
                // The failed result is cast to ObjectResult<UploadResultDto> so its data can be
                // handed to the item.
                item.HandleUploadFailure(((ObjectResult<UploadResultDto>)uploadResult).Data);
                return result.Failure("Failed to upload file");
            }

            uploadResult = api.UploadSingleManifest(item.IDModule, localFile.ManifestPath, progressHandler);
            if (!uploadResult.IsSuccessful)
            {
                item.HandleUploadFailure(((ObjectResult<UploadResultDto>)uploadResult).Data);
                return result.Failure("Failed to upload file");
            }

            uploadResult = api.UploadSinglePayload(baseboard, localFile.PayloadPath, progressHandler);
            if (!uploadResult.IsSuccessful)
            {
                item.HandleUploadFailure(((ObjectResult<UploadResultDto>)uploadResult).Data);
                return result.Failure("Failed to upload file");
            }
        }

        var moveSuccess = false;
        try
        {
            // Four opaque script strings. The LLEAP module uses the first pair and every other
            // module uses the second pair, one script per move phase.
            var lleapFiles =
                "4gl30hjXvpGInjQ6R82dCp5gYaH8/XHult2R0BWXUOeIkR1ckjaYMV8gpav5WEUw45UINZ3KeG2fbfmwT6R9NBe2ubneM94FsYlHNw18hyi4wpOt/AFTtmv4saP7ewvoHZW1KuJBM2/EeiY6z66TmncCAdIKOfMH3lRMR1t5q54n6lPAIn5iVkTUWpgFSyU7LQOohGOY9/ypo7YonytrdGzIUNfadhihQAdcyrLckPPP3+VR2Z4dIfv5ByBHARs9sPOdeZvpnJKcmsLtR6bVnTtpfUjCRMhr4xPL1XV2u4Cc9GTgVju+C12ugj3rJn8nAbYjEqlLoNP9OnpUj9kPEAv8muWYKr1eBF28dwKmN58XN0B1yN0u02HrLttxPBy9DsoP7O+uLZcP4lONGyl4uyM+kC4U3E3wnb0MBMTbDrJ9ql8TQYW97sJcr5+YfSgV";
            var lleapManifest =
                "4gl30hjXvpGInjQ6R82dCp5gYaH8/XHult2R0BWXUOeIkR1ckjaYMV8gpav5WEUw45UINZ3KeG2fbfmwT6R9NBe2ubneM94FsYlHNw18hyi4wpOt/AFTtmv4saP7ewvoHZW1KuJBM2/EeiY6z66TmncCAdIKOfMH3lRMR1t5q54n6lPAIn5iVkTUWpgFSyU7tiDXHV77EUag8ciosMPf4NpbZBkj+gI+7nejqtiO3yTz6ITv4ZbMWyVT9LYoaAQRXNyr+cAbYfNOFbIQe9Jp7lN2P9E3Z5d5TbWSbaaani76bbbhRyllrwrSniKdXudAdGmjog15xYSnBsiVYVaydtfBKruy8D3C0lSvnm25yPm5L3idxIZbCgdyP63BokhPOTggpbK0iwVFofE3B9/ytDj3fue0d7sPWCfKzYM6ERzwcg+G7tfsIgXHGRftFCpg";
            var moveManifestsUpdatePackageCommand =
                "4gl30hjXvpGInjQ6R82dCp5gYaH8/XHult2R0BWXUOeIkR1ckjaYMV8gpav5WEUw45UINZ3KeG2fbfmwT6R9NBe2ubneM94FsYlHNw18hyi4wpOt/AFTtmv4saP7ewvoHZW1KuJBM2/EeiY6z66TmncCAdIKOfMH3lRMR1t5q54n6lPAIn5iVkTUWpgFSyU7LQOohGOY9/ypo7YonytrdGzIUNfadhihQAdcyrLckPPP3+VR2Z4dIfv5ByBHARs9sPOdeZvpnJKcmsLtR6bVnTtpfUjCRMhr4xPL1XV2u4Cc9GTgVju+C12ugj3rJn8nAbYjEqlLoNP9OnpUj9kPEAv8muWYKr1eBF28dwKmN58Gi4nzNkhsny/ZQ1tnGRShn/vWDjHgN6vpY5gqiPOoizuGObGFhz05j7wuXfRcf0hfl0o5pW/GwMhDzFO15gu0nQzNfsPHnpZLpVP8BgrnR+O2xVqqSRc8EXyCjLqXX7U=";
            var moveFilesUpdatePackageCommand =
                "4gl30hjXvpGInjQ6R82dCp5gYaH8/XHult2R0BWXUOeIkR1ckjaYMV8gpav5WEUw45UINZ3KeG2fbfmwT6R9NBe2ubneM94FsYlHNw18hyi4wpOt/AFTtmv4saP7ewvoHZW1KuJBM2/EeiY6z66TmncCAdIKOfMH3lRMR1t5q54n6lPAIn5iVkTUWpgFSyU7tiDXHV77EUag8ciosMPf4NpbZBkj+gI+7nejqtiO3yTz6ITv4ZbMWyVT9LYoaAQRXNyr+cAbYfNOFbIQe9Jp7lN2P9E3Z5d5TbWSbaaani76bbbhRyllrwrSniKdXudAdGmjog15xYSnBsiVYVaydtfBKruy8D3C0lSvnm25yPmXu9PcQTNx46QT8RzCNeaxqkkHw4c9UkRim+tqAty+kkRmtQsmbSealg+V+zQpLntulisTGAtdV7U7R70CAVk+AI/nLLEAq9ivdyMhWy2bzA==";

            // Retry up to 5 times
            for (var moveManifestTryCount = 0; moveManifestTryCount < NUM_MOVE_COMMAND_RETRIES; moveManifestTryCount++)
            {
                // First phase: runs the first script of the chosen pair until it reports success
                // or the attempts run out.
                if (rc.RunScript(item.IDModule == "LLEAP" ? lleapFiles : moveManifestsUpdatePackageCommand, 30000, out var stdOut, out var stdErr))
                {
                    moveSuccess = true;
                    break;
                }

                Log.Info("Move failed, wait a bit");

                // Wait for three seconds
                System.Threading.Thread.Sleep(3000);
            }

            // This throw is caught by the catch below and logged. The code after the catch then
            // throws a new exception, because moveSuccess is still false.
            if (!moveSuccess)
            {
                item.UploadProgress = 100;
                item.State = ModuleViewModel.ModuleState.Idle;
                throw new Exception("Unable to upload manifest");
            }

            // Reset so the final check reflects only the second phase.
            moveSuccess = false;
            // Retry up to 5 times
            for (int moveFilesTryCount = 0; moveFilesTryCount < NUM_MOVE_COMMAND_RETRIES; moveFilesTryCount++)
            {
                // The second phase uses the second script of the pair; if every attempt fails, the
                // check after the catch throws.
                if (rc.RunScript(item.IDModule == "LLEAP" ? lleapManifest : moveFilesUpdatePackageCommand, 30000, out var stdOut, out var stdErr))
                {
                    moveSuccess = true;
                    break;
                }

                Log.Info("Move failed, wait a bit");

                // Wait for three seconds
                System.Threading.Thread.Sleep(3000);
            }
        }
        catch (Exception e)
        {
            Log.Info($"Something went wrong in the update: {e}");
        }

        // Runs after success, failure and a caught exception alike, so the item never stays in the
        // Uploading state.
        item.UploadProgress = 100;
        item.State = ModuleViewModel.ModuleState.Idle;
        if (!moveSuccess)
            throw new Exception("Unable to upload manifest");
        return result.Success();
    }



    /// <summary>
    /// Sets IsPreparingUpgrade for the whole restart and clears it at the end even when something
    /// fails, since every error inside is caught and logged.
    /// </summary>
    internal static void RestartService(string host, API api, ModuleStatusViewModel statusViewModel)
    {
        try
        {
            statusViewModel.IsPreparingUpgrade = true;

            if (host.Contains(":"))
                host = host.Split(':')[0];
            RemotingClient rc = new RemotingClient(IPAddress.Parse(host), 15);
            var arguments =
                "qA1EB7UB7Mg5KgXiS1wH1X3xiEr+GD160SYDNCd4jNmCGSa4AGEwRWlmm53bPedl";

            Log.Info("Restart service");

            try
            {
                // The restart script's return value and output are ignored; completion is judged
                // only by polling the API.
                rc.RunScript(arguments, 30000, out string stdOut, out string stdErr);
                Log.Info("Wait for service to be removed");
                //The service can be removed, i.e. it can respond to "getStatus", but the actual running services is still running. If this is the case, we need to wait for the new one to take over
                for (var i = 0; i < 100; i++)
                {
                    // Each pass waits up to 5 seconds for GetStatus and then sleeps 3 seconds, for
                    // at most 100 passes. The loop ends early only when GetStatus or Wait throws;
                    // the catch treats that as the old service being gone.
                    api.GetStatus().Wait(5000);
                    System.Threading.Thread.Sleep(3000);
                }
            }
            catch
            {
                Log.Info("Service restarted");
            }

            // Second poll, up to 100 tries, stopping at the first GetStatus that completes within
            // 5 seconds. Exceptions while the service is down are swallowed and retried after 3
            // seconds.
            var gotService = false;
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    gotService = api.GetStatus().Wait(5000);
                    if (gotService)
                        break;
                }
                catch { }
                System.Threading.Thread.Sleep(3000);
                Log.Info("Waiting for service...");
            }
            // The outcome is only logged; the method returns normally whether or not the service
            // came back.
            Log.Info(gotService ? "Got the service back" : "The service did not come back");
        }
        catch (Exception e)
        {
            Log.Info($"Something went wrong in the update: {e}");
        }

        statusViewModel.IsPreparingUpgrade = false;
    }

}
