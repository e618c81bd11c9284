using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AntennaCore.Licensing;

/// <summary>This PC's ID, which a licence is issued for: the same on every start.</summary>
public static class MachineId
{
    /// <summary>
    /// A hash of the operating system's own machine ID (on Windows its MachineGuid, elsewhere
    /// /etc/machine-id), shown as four groups of four hex digits. Without one, the machine name
    /// is hashed instead.
    /// </summary>
    public static string Current()
    {
        string source = Environment.MachineName;
        if (OperatingSystem.IsWindows())
            source = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? source;
        else
            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } id) { source = id; break; }
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SelroRen " + source)));
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }
}
