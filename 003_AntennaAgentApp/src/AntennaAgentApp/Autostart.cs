using System;
using AntennaCore.Remote;
using Microsoft.Win32;

namespace AntennaAgentApp;

/// <summary>
/// Start the agent when Windows starts — per user, via the per-user Run registry key (no
/// admin needed). The entry stores the current executable path, so after an update
/// we refresh it to keep pointing at the real file.
/// </summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LW RF Studio Agent";
    public const string HiddenArgument = "--hidden";
    public const string BuiltInArgument = "--builtin";

    /// <summary>
    /// The path is quoted so a folder with spaces stays one argument; settings are read on every
    /// use.
    /// </summary>
    private static string Command =>
        $"\"{Environment.ProcessPath}\" {HiddenArgument}" + (AgentSettings.Load().BuiltIn ? " " + BuiltInArgument : "");

    /// <summary>Whether start-with-Windows is currently registered.</summary>
    public static bool IsOn
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false; // the Run key is Windows' own
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    public static void Set(bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (on) key.SetValue(ValueName, Command);
        else if (key.GetValue(ValueName) is not null) key.DeleteValue(ValueName);
    }

    /// <summary>Re-register with the current executable path (after a self-update).</summary>
    public static void Refresh()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
        string? value = key?.GetValue(ValueName) as string;
        // Only an existing entry is rewritten, so Refresh never turns autostart on. Case is
        // ignored as in Windows paths; a changed BuiltIn setting also makes it differ.
        if (value is not null && !string.Equals(value, Command, StringComparison.OrdinalIgnoreCase)) Set(true);
    }
}
