using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace AntennaDesigner;

/// <summary>
/// "Share this PC's GPU": starts or stops this PC's agent (RenlaTix, installed beside the designer)
/// and registers it to start at logon under the same Run value the agent itself writes. The agent has
/// no exit channel, so stopping ends its process.
/// </summary>
public static class GpuAgentLauncher
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LW RF Studio Agent";
    private const string AgentName = "RenlaTix";
    private const string Arguments = "--hidden --builtin";

    private static string Exe => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? AgentName + ".exe" : AgentName);

    public static bool IsRunning
    {
        get
        {
            var agents = Process.GetProcessesByName(AgentName);
            foreach (var p in agents) p.Dispose();
            return agents.Length > 0;
        }
    }

    /// <summary>Whether the agent is registered to start at logon (the registry exists on Windows only).</summary>
    public static bool StartsAtLogon
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    /// <summary>Starts and registers the agent, or stops and unregisters it: null when done, else the reason.</summary>
    public static string? Apply(bool share)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (share) key.SetValue(ValueName, $"\"{Exe}\" {Arguments}");
                else key.DeleteValue(ValueName, false);
            }
            if (share && !IsRunning) Process.Start(new ProcessStartInfo(Exe, Arguments) { UseShellExecute = false })?.Dispose();
            if (!share)
                foreach (var p in Process.GetProcessesByName(AgentName))
                    using (p) p.Kill();
            return null;
        }
        catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            return e.Message;
        }
    }
}
