using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AntennaCore.Licensing;

namespace AntennaCore.Remote;

/// <summary>
/// Zero setup for the commercial version: the license copied to another PC pairs itself. The spare copy reports
/// the serial and machine of that PC and gets an automatic user key. The other copy (or Simulate, Remote PC  Import user key) is how the same
/// GPU serves several PCs.
/// </summary>
public static class AgentPairing
{
    /// <summary>Our license text, when this copy has one.</summary>
    public static string? LicenceText()
    {
        try { return Edition.IsLicensed && File.Exists(Edition.LicensePath) ? File.ReadAllText(Edition.LicensePath) : null; }
        catch (IOException) { return null; } // the licence disappeared between the two reads
    }

    /// <summary>Nothing configured and a licence present: pair before entering service.</summary>
    /// <remarks>
    /// A built-in user key the server can no longer honour (the account hit its limit of keys, or the trial machine changed) is repaired next start the same way: the key is cleared and this PC pairs again as itself.
    /// Only a trial's key has that problem (a purchase has no limit) and a built-in one is always tracked by its server, so otherwise this returns.
    /// </remarks>
    public static bool NeedsPairing(AgentSettings settings) =>
        settings.Key == "" || (settings.BuiltIn && settings.Owner.StartsWith("trial:", StringComparison.Ordinal) && LicenceText() is not null);

    /// <summary>Pair this PC with the server on its own when it needs it: true when it paired.</summary>
    public static async Task<bool> EnsurePairedAsync(AgentSettings settings, CancellationToken ct)
    {
        // A built-in trial key with a readable licence always needs pairing, so it pairs again on
        // every call.
        if (!NeedsPairing(settings)) return false;
        // The display name falls back to the machine name when none is set.
        string name = settings.Name != "" ? settings.Name : Environment.MachineName;
        // If this throws, settings stay untouched and nothing is saved.
        var (key, owner) = await RemoteGpuApi.PairAsync(settings.Server, MachineId.Current(), LicenceText(), name, ct);
        settings.Key = key;
        settings.Owner = owner;
        settings.BuiltIn = true; // tracked in the account: the next start checks for a replacement
        // The key is saved before returning, so a later Load sees the paired key.
        settings.Save();
        return true;
    }

    /// <summary>
    /// The gift for someone who buys another licence: a user key for that PC's Simulate, which the GPU of THIS PC
    /// runs (the agent does not need to be the one on). Pairs this PC first when it has no key yet.
    /// </summary>
    public static async Task<string> ExportUserKeyAsync(CancellationToken ct)
    {
        var settings = AgentSettings.Load();
        // An existing key is reused unless NeedsPairing asks for a new one.
        await EnsurePairedAsync(settings, ct);
        using var api = new RemoteGpuApi(settings.Server, settings.Key);
        // The local date in yyyy-MM-dd form is sent with the request.
        string key = await api.UserKeyAsync(DateTime.Now.ToString("yyyy-MM-dd"), ct);
        string who = settings.Name != "" ? settings.Name : Environment.MachineName;
        return "SelroRen user key: runs the simulations of another PC on the GPU of " + who + "." + Environment.NewLine
             + "On the other PC: Simulate > Remote PC > Import... (or paste the key there)." + Environment.NewLine
             + "Keep it private: whoever has it can use this GPU. It can be revoked at midarex.org." + Environment.NewLine
             + Environment.NewLine + "Server: " + settings.Server + Environment.NewLine + "Key: " + key + Environment.NewLine;
    }
}
