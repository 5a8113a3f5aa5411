/*
 * Produces two cached identifiers for telemetry. The machine id is computed from the hardware
 * addresses of interfaces that are up, are not loopback or tunnel, and have no "Virtual" or "VPN"
 * in their description. It falls back to the machine name when none qualify or enumeration throws.
 * The install id is a GUID kept in a text file under a caller-supplied directory. Each getter
 * computes its value once and returns the cached static afterwards, and both computations catch
 * every exception and fall back instead of failing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace CybeBex
{
    /// <summary>
    /// Stable hashed identifiers for Otel telemetry (no PII). Machine id is derived from up, non-virtual
    /// interfaces; falls back to the machine name if none found. Install id persists in the user data directory.
    /// </summary>
    public static class MachineIdService
    {
        private const string Salt = "cybebex-telemetry-v1";
        private const string InstallIdFileName = "install-id.txt";

        private static string _machineId;
        private static string _installId;

        public static string GetMachineId()
        {
            // Lazy cache with no locking, so concurrent first calls can each run Compute before
            // one result is stored.
            if (_machineId != null) return _machineId;
            _machineId = Compute();
            return _machineId;
        }

        public static string GetInstallId(string dataDir)
        {
            // Once cached, the id is returned without looking at dataDir, so only the directory
            // given on the first call is used.
            if (_installId != null) return _installId;
            _installId = ResolveInstallId(dataDir);
            return _installId;
        }

        private static string Compute()
        {
            try
            {
                // The ordinal sort makes the joined string independent of enumeration order. For
                // example, addresses B2 and A1 always join as "A1,B2", so the same set of adapters
                // hashes to the same id.
                var macs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(c => c.OperationalStatus == OperationalStatus.Up)
                    .Where(c => c.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && c.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Where(c => c.Description.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0
                                && c.Description.IndexOf("VPN", StringComparison.OrdinalIgnoreCase) < 0)
                    .Select(c => c.GetPhysicalAddress()?.ToString())
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .OrderBy(c => c, StringComparer.Ordinal)
                    .ToArray();

                // With no qualifying adapters the machine name is hashed instead, so the id then
                // changes if the machine is renamed.
                var input = (macs.Length > 0 ? string.Join(",", macs) : Environment.MachineName);
                return Sha256Hex(Salt + ":" + input);
            }
            catch
            {
                // Any exception from interface enumeration or filtering lands here, giving the
                // same value as the no-adapter case.
                return Sha256Hex(Salt + ":" + Environment.MachineName);
            }
        }

        private static string ResolveInstallId(string dataDir)
        {
            try
            {
                // CreateDirectory does nothing when the directory already exists, so this is safe
                // on every call.
                Directory.CreateDirectory(dataDir);
                var path = Path.Combine(dataDir, InstallIdFileName);
                if (File.Exists(path))
                {
                    // Trim tolerates a trailing newline or spaces added by hand. A file whose
                    // content is not a valid GUID is overwritten with a new one below.
                    var existing = File.ReadAllText(path).Trim();
                    if (Guid.TryParse(existing, out _)) return existing;
                }

                var guid = Guid.NewGuid().ToString();
                File.WriteAllText(path, guid);
                return guid;
            }
            catch
            {
                // If the directory or file cannot be created, read or written, a fresh GUID is
                // used for this session only, so the next launch may report a different install
                // id.
                return Guid.NewGuid().ToString();
            }
        }

        private static string Sha256Hex(string input)
        {
            return FrameworkCompatibility.digest_prefix(input, 32);
        }
    }
}
