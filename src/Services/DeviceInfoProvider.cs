/*
 * Produces a lowercase hexadecimal SHA-1 device identifier and a DeviceInformation record built
 * around it. On Windows it hashes the joined WMI serial numbers of baseboard, BIOS and operating
 * system. If those are empty, it hashes the registry MachineGuid instead. On other systems, or
 * when both Windows sources yield nothing, it hashes machine name, OS description and user name.
 * Each fallback step is logged, and the id is recomputed on every call, WMI queries included.
 */
using RenneNo.Models;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RenneNo.Services
{
    public static class DeviceInfoProvider
    {
        /// <summary>
        /// Every branch passes through HashSha1, so the result is always 40 lowercase hex
        /// characters. The generic fallback changes whenever the machine name, OS description or
        /// user name changes.
        /// </summary>
        public static string GetDeviceId()
        {
            string platformId = TryGetUnityCompatibleDeviceId() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(platformId))
            {
                return platformId;
            }

            PathHelper.Log($"[DeviceInfoProvider] Falling back to generic device id generation.");

            var raw = $"{Environment.MachineName}|{RuntimeInformation.OSDescription}|{Environment.UserName}";
            return HashSha1(raw);
        }

        public static DeviceInformation GetDeviceInfo()
        {
            // Only DeviceId is hashed. The other fields come straight from Environment or are
            // constants.
            string deviceId = GetDeviceId();

            return new DeviceInformation
            {
                DeviceId = deviceId,
                Os = Environment.OSVersion.ToString(),
                UserAgent = "RenneNo/1.0",
                DeviceModel = Environment.MachineName,
                IpAddress = "0.0.0.0"
            };
        }

        private static string? TryGetUnityCompatibleDeviceId()
        {
            // Non-Windows systems return null here, which sends GetDeviceId to its generic
            // fallback.
            if (OperatingSystem.IsWindows())
            {
                string windowsFingerprint = TryGetWindowsWmiFingerprint() ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(windowsFingerprint))
                {
                    return windowsFingerprint;
                }

                PathHelper.Log($"[DeviceInfoProvider] Falling back to alternate Windows device id generation.");

                try
                {
                    // A failed registry read is logged and treated like a missing value, so null
                    // is returned.
                    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    var machineGuid = key?.GetValue("MachineGuid") as string;

                    if (!string.IsNullOrWhiteSpace(machineGuid))
                    {
                        // The GUID is hashed as well, keeping the id format the same across all
                        // paths.
                        return HashSha1(machineGuid);
                    }
                }
                catch
                {
                    PathHelper.Log($"[DeviceInfoProvider] Encountered an exception while attempting to generate the alternate Windows device id.");
                }

                return null;
            }

            return null;
        }

        private static string? TryGetWindowsWmiFingerprint()
        {
            try
            {
                string baseBoard = ReadWmiSerial("Win32_BaseBoard");
                string bios = ReadWmiSerial("Win32_BIOS");
                string operatingSystem = ReadWmiSerial("Win32_OperatingSystem");

                // Serials are joined without a separator, so "AB"+"C" and "A"+"BC" hash alike. A
                // blank result means none of the three classes had a usable serial.
                string raw = (baseBoard + bios + operatingSystem).Trim();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    PathHelper.Log($"[DeviceInfoProvider] Failed to read the WMI serials while attempting to generate the Windows device id.");
                    return null;
                }

                return HashSha1(raw);
            }
            catch
            {
                PathHelper.Log($"[DeviceInfoProvider] Encountered an exception while attempting to generate the Windows device id.");
                return null;
            }

        }

        /// <summary>
        /// Returns the first non-blank serial among the class's instances, or an empty string, so a
        /// class without one adds nothing. Query exceptions propagate to the caller's catch.
        /// </summary>
        private static string ReadWmiSerial(string className)
        {
            using var searcher = new ManagementObjectSearcher($"SELECT SerialNumber FROM {className}");
            using var results = searcher.Get();
            foreach (ManagementBaseObject obj in results)
            {
                // Disposes each result object after its serial is read.
                using var current = obj;
                string? raw = obj?["SerialNumber"]?.ToString();

                raw = raw?.Trim();

                if (!string.IsNullOrWhiteSpace(raw))
                {
                    return raw;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null for a missing file, blank content or any read error; otherwise returns the
        /// trimmed text.
        /// </summary>
        private static string? TryReadMachineId(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var value = File.ReadAllText(path).Trim();
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch { return null; }
        }

        /// <summary>
        /// The input is trimmed before UTF-8 encoding, so outer whitespace never changes the
        /// resulting id.
        /// </summary>
        private static string HashSha1(string value)
        {
            using var sha1 = SHA1.Create();
            var bytes = Encoding.UTF8.GetBytes(value.Trim());
            var hash = sha1.ComputeHash(bytes);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
