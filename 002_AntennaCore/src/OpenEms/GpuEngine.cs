using System.Diagnostics;
using System.Text.RegularExpressions;

namespace AntennaCore.OpenEms;

/// <summary>
/// Whether a run uses a GPU engine of the openEMS build, and why. openEMS lists its engines
/// (<c>--engine=...</c>) in the usage it prints when started without a model; a GPU engine is one
/// whose name says gpu or cuda.
/// </summary>
public static partial class GpuEngine
{
    /// <summary>
    /// The engine to use: GPU with the engine's name as the detail, or CPU with the reason. The
    /// GPU is used only when <paramref name="useGpu"/> asks for it and the build has one.
    /// </summary>
    public static (bool Gpu, string Detail) Choose(string exe, bool useGpu, bool forAuto)
    {
        if (!useGpu)
            return (false, "GPU turned off in the settings");
        string usage;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            })!;
            var error = p.StandardError.ReadToEndAsync();
            usage = p.StandardOutput.ReadToEnd() + error.Result;
            p.WaitForExit();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (false, "openEMS did not start: " + e.Message);
        }
        var version = VersionRegex().Match(usage) is { Success: true } v ? "openEMS " + v.Groups[1].Value : "this openEMS";
        var gpu = EngineRegex().Matches(usage).Select(m => m.Groups[1].Value)
            .FirstOrDefault(e => e.Contains("gpu", StringComparison.OrdinalIgnoreCase) || e.Contains("cuda", StringComparison.OrdinalIgnoreCase));
        return gpu != null ? (true, gpu) : (false, version + " has no GPU engine");
    }

    [GeneratedRegex(@"--engine=([\w-]+)")]
    private static partial Regex EngineRegex();

    [GeneratedRegex(@"version\s+(v?[\d.]+)")]
    private static partial Regex VersionRegex();
}
