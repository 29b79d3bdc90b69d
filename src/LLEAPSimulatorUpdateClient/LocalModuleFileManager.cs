/*
 * Builds and keeps the set of locally available update modules, keyed by module id. The modules
 * come from three sources: an LLEAP manifest in an image folder, third-party XML product
 * descriptions in an application-data folder, and files the user picks. Initialize rebuilds the
 * dictionary under a lock and pairs each manifest with a payload. CreateManifest derives a
 * manifest from a payload's MD5, size and product info, and caches it as a JSON file. The static
 * helpers read versions and installer kinds from payload files. Loading errors are logged rather
 * than thrown, except in AddCustomFile and the helpers.
 */
using LLEAPSimulatorUpdateService.Firmware;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Helpers_CS;
using LLEAPSimulatorUpdateClient.Helpers;
using Lleap.Simulator.Update.Library;

namespace LLEAPSimulatorUpdateClient;

internal class LocalModuleFileManager
{
    /// <summary>
    /// Keyed by module id; Initialize and AddCustomFile overwrite an entry with the same key rather
    /// than adding a duplicate.
    /// </summary>
    public Dictionary<string, LocalModuleFile> LocalModules { get; set; }

    public LocalModuleFileManager()
    {
        LocalModules = new Dictionary<string, LocalModuleFile>();
    }

    /// <summary>
    /// Clears and refills LocalModules. Any exception is logged and can leave the dictionary partly
    /// filled.
    /// </summary>
    public void Initialize()
    {
        try
        {
            Log.Info("Initialize LocalModuleFileManager");
            // Initialize locks the dictionary itself; UpdateManifestData and AddCustomFile do not
            // take this lock.
            lock (LocalModules)
            {
                LocalModules.Clear();

                var path = Path.GetDirectoryName(Assembly.GetAssembly(typeof(LocalModuleFileManager)).Location);

                // Looks first in a sibling image folder relative to the assembly directory, and
                // falls back to the assembly directory itself.
                var imageFiles = Path.Combine(path, "..\\SimMan3GFamily\\imagefiles");

                if (!Directory.Exists(imageFiles))
                    imageFiles = path;

                if (Directory.Exists(imageFiles))
                {
                    // Locate payload
                    var som_manifest_file = Path.Combine(imageFiles, "LLEAP.manifest.json");
                    if (File.Exists(som_manifest_file))
                    {
                        var som_manifest = InstallationPackageManifest.CreateFromFile(som_manifest_file);
                        string som_payoad = null;
                        foreach (var pf in Directory.GetFiles(imageFiles, "SAP06*"))
                        {
                            if (GetVersionFromPayload(pf).ToString().Equals(som_manifest.version))
                            {
                                som_payoad = pf;
                                break;
                            }
                        }
                        Log.Info("Adding LLEAP SOM manifest");
                        LocalModules["LLEAP"] = new LocalModuleFile
                        {
                            idmodule = "LLEAP",
                            ManifestPath = som_manifest_file,
                            PayloadPath = som_payoad,
                            Manifest = som_manifest
                        };
                    }
                    else
                    {
                        Log.Info("Unable to find LLEAP SOM Manifest");
                    }
                }
                else
                {
                    Log.Info("Unable to find 3g SOM imagefolder");
                }

                var applicationDataFolder = FolderManager.GetThirdApplicationDataFolder();

                if (Directory.Exists(applicationDataFolder))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UnifiedTools_CS.PatchProductInfo));
                    // Each XML file is handled on its own. A parse error, missing payload or
                    // unsupported extension is logged, and only that file is skipped.
                    foreach (var file in Directory.GetFiles(applicationDataFolder, "*.xml"))
                    {
                        try
                        {
                            StringReader r = new StringReader(File.ReadAllText(file));
                            var prodInfo = (UnifiedTools_CS.PatchProductInfo)serializer.Deserialize(r);
                            Log.Info($"Adding third party application manifest: {prodInfo.PatchName}");
                            // Generate manifest 
                            var manifestFileName = Path.Combine(applicationDataFolder, $"{prodInfo.PatchName}.manifest.json");
                            var auxilary_payload = FindPayloadFile(file);

                            // Determine installer type from extension
                            var installerType = DetermineInstallerType(auxilary_payload);

                            var auxilary_manifest = CreateManifest(prodInfo, auxilary_payload, manifestFileName, installerType);

                            if (auxilary_manifest != null)
                            {
                                // Keyed by the manifest's idpackage, which a new manifest takes
                                // from PatchName. If two XML files give the same id, only the last
                                // one is kept.
                                LocalModules[auxilary_manifest.idpackage] = new LocalModuleFile
                                {
                                    idmodule = auxilary_manifest.idpackage,
                                    ManifestPath = manifestFileName,
                                    PayloadPath = auxilary_payload,
                                    Manifest = auxilary_manifest
                                };
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Error loading third party application xml");
                        }
                    }
                }

                // A "DotNet Setup" entry is added whenever the loading above finished without one,
                // even with no local files, so callers can look it up. Its ManifestPath is left
                // unset.
                if (!LocalModules.Any(mod => mod.Value.idmodule == "DotNet Setup"))
                {
                    Log.Info("No local .Net files, but create module anyway");
                    LocalModules["DotNet Setup"] = new LocalModuleFile
                    {
                        idmodule = "DotNet Setup",
                        IsForced = false,
                        PayloadPath = Path.Combine(applicationDataFolder, DotNetFilesInfo.ExeFileName),
                        Manifest = new InstallationPackageManifest
                        {
                            idpackage = "DotNet Setup",
                            version = DotNetFilesInfo.Version
                        }
                    };
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Error during initialization of LocalModuleFileManager");
        }
    }


    /// <summary>
    /// Rebuilds the manifest of an existing module from a named XML file in the application-data
    /// folder. Does nothing if the module or the file is missing, and logs any other error. Only
    /// ManifestPath and Manifest change; the payload path is kept.
    /// </summary>
    public void UpdateManifestData(string moduleId, string xmlFileName)
    {
        try
        {
            var applicationDataFolder = FolderManager.GetThirdApplicationDataFolder();
            var prodInfoFilePath = Path.Combine(applicationDataFolder, xmlFileName);

            if (!LocalModules.ContainsKey(moduleId) || !File.Exists(prodInfoFilePath))
                return;

            //Load prodInfo
            XmlSerializer serializer = new XmlSerializer(typeof(UnifiedTools_CS.PatchProductInfo));
            StringReader r = new StringReader(File.ReadAllText(prodInfoFilePath));
            var prodInfo = (UnifiedTools_CS.PatchProductInfo)serializer.Deserialize(r);

            var manifestFilePath = Path.Combine(applicationDataFolder, $"{prodInfo.PatchName}.manifest.json");
            var selectedModule = LocalModules[moduleId];

            var installerType = DetermineInstallerType(selectedModule.PayloadPath);

            var auxilary_manifest = CreateManifest(prodInfo, selectedModule.PayloadPath, manifestFilePath, installerType);

            LocalModules[moduleId].ManifestPath = manifestFilePath;
            LocalModules[moduleId].Manifest = auxilary_manifest;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error during updating manifest");
        }
    }

    /// <summary>
    /// Hashes the payload with MD5 into a 32-character lowercase hex string. If the manifest at
    /// manifestPath has an equal md5, it is reused. Otherwise a new manifest is built and written
    /// there as indented JSON. Throws if the payload cannot be opened.
    /// </summary>
    private InstallationPackageManifest CreateManifest(UnifiedTools_CS.PatchProductInfo prodInfo, string payloadPath, string manifestPath, string installerType)
    {
        string md5 = "";

        using (var md5Instance = MD5.Create())
        {
            using (var stream = File.OpenRead(payloadPath))
            {
                var hash = md5Instance.ComputeHash(stream);
                var hexStringBuilder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // Two lowercase hex digits per byte, so byte 0x0A becomes "0a".
                    hexStringBuilder.AppendFormat("{0:x2}", b);
                }
                md5 = hexStringBuilder.ToString();
            }
        }

        var payloadInfo = new FileInfo(payloadPath);

        InstallationPackageManifest result = null;

        //not sure this is very usefull, but try read it in case a manifest already exists
        if (File.Exists(manifestPath))
        {
            var tempManifest = InstallationPackageManifest.CreateFromFile(manifestPath);
            // String Equals is ordinal and case-sensitive, so a stored hash in upper case does not
            // match and a new manifest is written.
            if (tempManifest.md5.Equals(md5))
            {
                result = tempManifest;
                Log.Info("Found existing manifest");
            }
        }

        if (result == null)
        {
            Log.Info("Creating manifest");
            result = new InstallationPackageManifest
            {
                idpackage = prodInfo.PatchName,
                patchinfo = prodInfo,
                payload_format = installerType,
                md5 = md5,
                size_bytes = payloadInfo.Length,
                payload_installer_title = Path.GetFileNameWithoutExtension(payloadPath),
                version = prodInfo.Version
            };
            File.WriteAllText(manifestPath, JsonConvert.SerializeObject(result, Formatting.Indented));
        }

        return result;
    }

    /// <summary>
    /// Registers a user-chosen payload and writes its manifest to the temp folder. A name starting
    /// with SAP06 replaces the "LLEAP" module as an NSIS package. Other SAP names become firmware
    /// modules keyed by firmware name. Anything else throws. New entries are marked IsForced.
    /// </summary>
    public LocalModuleFile AddCustomFile(string path)
    {
        LocalModuleFile newFile = null;
        Log.Info("Adding custom file: " + path);
        var payloadFileName = Path.GetFileName(path);
        var writablePath = Path.GetTempPath();

        var md5 = Utilities.GetMd5String(path);

        var payloadInfo = new FileInfo(path);
        // SAP06 must be tested before the wider SAP prefix, since every SAP06 name also starts
        // with SAP.
        if (payloadFileName.StartsWith("SAP06", StringComparison.InvariantCultureIgnoreCase))
        {
            var manifestFileName = Path.Combine(writablePath, "LLEAP.manifest.json");
            var installationPackageManifest = new InstallationPackageManifest
            {
                idpackage = "LLEAP",
                md5 = md5,
                payload_format = "nsis",
                size_bytes = payloadInfo.Length,
                version = GetVersionFromPayload(path).ToString()
            };
            File.WriteAllText(manifestFileName, JsonConvert.SerializeObject(installationPackageManifest, Formatting.Indented));
            Log.Info("Adding LLEAP SOM manifest");
            LocalModules["LLEAP"] = new LocalModuleFile
            {
                idmodule = "LLEAP",
                ManifestPath = manifestFileName,
                PayloadPath = path,
                Manifest = installationPackageManifest,
                IsForced = true
            };
            newFile = LocalModules["LLEAP"];
        }
        else if (payloadFileName.StartsWith("SAP", StringComparison.InvariantCultureIgnoreCase))
        {
            // The dictionary key, the manifest file name and the firmware identifier all come from
            // the firmware type derived from the file name.
            var firmware = FirmwareDefines.GetFirmwareFromFilename(payloadFileName).ToString();
            var manifestFileName = Path.Combine(writablePath, $"{firmware}.firmware.manifest.json");
            var firmwareManifest = new FirmwareManifest
            {
                filename = payloadFileName,
                identifier = firmware,
                md5Hash = md5,
                name = firmware,
                updater = FirmwareDefines.GetUpdaterFromFilename(payloadFileName),
                version = GetVersionFromPayload(path).ToString()
            };
            // The outer package still uses idpackage "LLEAP" and the file's MD5, with the firmware
            // entry nested in its firmware list.
            var installationPackageManifest = new InstallationPackageManifest
            {
                idpackage = "LLEAP",
                md5 = md5,
                payload_format = "firmware",
                size_bytes = payloadInfo.Length,
                version = GetVersionFromPayload(path).ToString(),
                firmware = new List<FirmwareManifest> { firmwareManifest }
            };
            File.WriteAllText(manifestFileName, JsonConvert.SerializeObject(installationPackageManifest, Formatting.Indented));
            Log.Info("Adding firmware manifest");
            LocalModules[firmware] = new LocalModuleFile
            {
                idmodule = firmware,
                ManifestPath = manifestFileName,
                PayloadPath = path,
                Manifest = installationPackageManifest,
                IsForced = true
            };
            newFile = LocalModules[firmware];
        }
        else
        {
            throw new Exception("Unknown payload");
        }

        return newFile;
    }

    /// <summary>
    /// Prefers the product version stored in the file, accepted only for SAP names with a nonzero
    /// major part. Otherwise parses the version out of the file name. Errors reading the version
    /// info are logged and it falls back to the name.
    /// </summary>
    public Version GetVersionFromPayload(string path)
    {
        var payloadFileName = Path.GetFileNameWithoutExtension(path);

        try
        {
            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(path);
            if (payloadFileName.StartsWith("SAP", StringComparison.InvariantCultureIgnoreCase) && fileInfo.ProductMajorPart != 0)
            {
                return new Version(fileInfo.ProductMajorPart, fileInfo.ProductMinorPart, fileInfo.ProductBuildPart, fileInfo.ProductPrivatePart);
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Error readin file version info");
        }

        // Reads fixed positions after the first seven characters. For example, "SAPabcd080601_277"
        // gives 08, 06, 01 and the digits after the first underscore, which is 8.6.1.277. Without
        // an underscore the revision is 0. Short or non-numeric names throw from Substring or
        // int.Parse.
        if (payloadFileName.StartsWith("SAP", StringComparison.InvariantCultureIgnoreCase))
        {
            var major = int.Parse(payloadFileName.Substring(7, 2));
            var minor = int.Parse(payloadFileName.Substring(9, 2));
            var build = int.Parse(payloadFileName.Substring(11, 2));
            var revision = 0;
            if (payloadFileName.Contains("_"))
                revision = int.Parse(payloadFileName.Substring(payloadFileName.IndexOf('_') + 1));
            return new Version(major, minor, build, revision);
        }

        return new Version(string.Empty);
    }

    /// <summary>
    /// Determines the installer type based on the file extension of the payload.
    /// </summary>
    /// <param name="payloadPath">Full path to the payload file (.exe or .msi).</param>
    /// <returns>Installer type string ("msi", "nsis" or "exe").</returns>
    /// <exception cref="ArgumentNullException">Thrown when payloadPath is null or empty.</exception>
    /// <exception cref="NotSupportedException">Thrown when the file extension is not .exe or .msi.</exception>
    internal static string DetermineInstallerType(string payloadPath)
    {
        if (string.IsNullOrEmpty(payloadPath))
        {
            throw new ArgumentNullException(nameof(payloadPath));
        }

        var extension = Path.GetExtension(payloadPath);

        // The extension comparison ignores case, so "SETUP.MSI" gives "msi".
        if (string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase))
        {
            return "msi";
        }
        else if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
        {
            // A .exe is reported as "nsis" only if its scanned bytes contain an NSIS marker;
            // otherwise it is "exe".
            if (IsNsisInstaller(payloadPath))
            {
                return "nsis";
            }

            return "exe";
        }
        else
        {
            var fileName = Path.GetFileName(payloadPath);
            Log.Info("Unknown file extension '" + extension + "' for payload '" + fileName + "'");

            throw new NotSupportedException($"Unsupported installer file extension '{extension}' for '{fileName}'. Only .exe and .msi files are supported.");
        }
    }

    /// <summary>
    /// Finds the payload file corresponding to an XML metadata file.
    /// Tries .exe extension first, then .msi extension.
    /// </summary>
    /// <param name="xmlFilePath">Path to the XML file.</param>
    /// <returns>Path to the payload file (.exe or .msi).</returns>
    /// <exception cref="ArgumentNullException">Thrown when xmlFilePath is null or empty.</exception>
    /// <exception cref="FileNotFoundException">Thrown when no corresponding payload file is found.</exception>
    internal static string FindPayloadFile(string xmlFilePath)
    {
        if (string.IsNullOrEmpty(xmlFilePath))
        {
            throw new ArgumentNullException(nameof(xmlFilePath));
        }

        // Try .exe first (existing behavior for backwards compatibility)
        var exePath = Path.ChangeExtension(xmlFilePath, "exe");
        // When both a .exe and a .msi exist, the .exe is returned.
        if (File.Exists(exePath))
        {
            return exePath;
        }

        // Try .msi as fallback
        var msiPath = Path.ChangeExtension(xmlFilePath, "msi");
        if (File.Exists(msiPath))
        {
            return msiPath;
        }

        var xmlFileName = Path.GetFileName(xmlFilePath);
        throw new FileNotFoundException($"Unable to find payload file for {xmlFileName} (tried .exe and .msi)");
    }

    /// <summary>
    /// Detects if an executable file is an NSIS installer by scanning the first 64KB for NSIS signatures.
    /// </summary>
    /// <param name="filePath">Path to the executable file to check.</param>
    /// <returns>True if the file contains NSIS signatures, false otherwise.</returns>
    internal static bool IsNsisInstaller(string filePath)
    {
        // NSIS installers contain version resources that identify them as NSIS-generated
        var nsisSignatures = new[] { "NSIS_Error", "NullsoftInst" };

        // Null, empty, missing, zero-length and unreadable files all give false instead of an
        // exception.
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        try
        {
            if (!File.Exists(filePath))
            {
                Log.Info("IsNsisInstaller: File does not exist: " + filePath);
                return false;
            }

            // Check file is not empty
            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Length == 0)
            {
                Log.Info("IsNsisInstaller: File is empty: " + filePath);
                return false;
            }

            // NSIS signatures are located in the resource section, not just the first bytes
            // We scan up to 64KB or the entire file, whichever is smaller
            var bytesToRead = (int)Math.Min(fileInfo.Length, 65536L);
            // Reads at most 64 KB: a 10,000-byte file is read whole, and a 2 MB file only up to
            // 65,536 bytes.
            var buffer = new byte[bytesToRead];

            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var bytesRead = stream.Read(buffer, 0, bytesToRead);
                // A short read trims the buffer, so unread zero bytes are not scanned.
                if (bytesRead < bytesToRead)
                {
                    Array.Resize(ref buffer, bytesRead);
                }
            }

            // Convert bytes to ASCII string for pattern matching
            var content = Encoding.ASCII.GetString(buffer);

            // Check if any NSIS signature is present
            foreach (var signature in nsisSignatures)
            {
                // Bytes above 127 decode to '?', which does not occur in the ASCII signatures. The
                // match is ordinal and case-sensitive.
                if (content.IndexOf(signature, StringComparison.Ordinal) >= 0)
                {
                    Log.Info("IsNsisInstaller: Detected NSIS signature '" + signature + "' in " + filePath);
                    return true;
                }
            }

            return false;
        }
        catch (UnauthorizedAccessException accessEx)
        {
            Log.Error(accessEx, "IsNsisInstaller: Access denied reading file: " + filePath);
            return false;
        }
        catch (IOException ioEx)
        {
            Log.Error(ioEx, "IsNsisInstaller: IO error reading file: " + filePath);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "IsNsisInstaller: Unexpected error checking file: " + filePath);
            return false;
        }
    }

}
