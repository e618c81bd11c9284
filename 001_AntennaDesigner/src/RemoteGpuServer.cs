using System;
using AntennaCore.Remote;

namespace AntennaDesigner;

/// <summary>The remote-GPU server the designer sends its runs to (Simulate > Remote PC).</summary>
public static class RemoteGpuServer
{
    /// <summary>The server in the settings, else the one a run falls back to.</summary>
    public static Uri Current => RemoteGpuApi.Address(AppSettings.Load().RemoteGpuServer is { Length: > 0 } server ? server : "https://remote-gpu.example");
}
