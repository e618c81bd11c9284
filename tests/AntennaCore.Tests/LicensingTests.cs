/*
 * Runs the edition check, licence install, error reports and usage uploads against web services
 * hosted in-process over a temporary data folder, then reads that folder to see what arrived. The
 * constructor writes the latest-version file the server serves and points the services environment
 * variable at the server; Dispose stops it.
 */
using AntennaCore.Geometry;
using AntennaCore.Licensing;
using AntennaCore.Model;
using AntennaCore.Stats;

namespace AntennaCore.Tests;

/// <summary>The licence check, update notice and reports against the stand-in stubs/WebServices, hosted here on a free port.</summary>
public sealed class LicensingTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory().FullName;
    private readonly Microsoft.AspNetCore.Builder.WebApplication _server;

    public LicensingTests()
    {
        File.WriteAllText(Path.Combine(_data, "latest.json"), """{"version":"99.1","notes":"Faster meshing"}""");
        _server = Samples.StartServices("--data", _data, "--latest", Path.Combine(_data, "latest.json"));
        Environment.SetEnvironmentVariable("SELROREN_SERVICES", _server.Urls.First());
    }

    public void Dispose() => _server.StopAsync().Wait();

    /// <summary>What the stand-in stored under a file or folder of its data.</summary>
    private string Stored(string name) => File.Exists(Path.Combine(_data, name)) ? File.ReadAllText(Path.Combine(_data, name))
        : string.Concat(Directory.GetFiles(Path.Combine(_data, name)).Select(File.ReadAllText));

    [Fact]
    public void StartCheckIsRefusedWithTheServersReasonAndFindsTheNewerVersion()
    {
        Edition.CheckOnline();
        // The server refuses this machine, so every edition flag stays off and the description
        // names the machine id.
        Assert.False(Edition.IsFull || Edition.IsTrial || Edition.IsLicensed || Edition.GpuAllowed);
        Assert.Contains(MachineId.Current(), Edition.Describe());
        Assert.Equal(("99.1", "Faster meshing"), (Edition.NewerVersion, Edition.NewerVersionNotes));
    }

    [Fact]
    public void WithNoServerTheCheckAllowsNothing()
    {
        // Points the services at loopback port 1, which is expected to refuse the connection, so
        // no server answers the check.
        Environment.SetEnvironmentVariable("SELROREN_SERVICES", "http://127.0.0.1:1");
        Edition.CheckOnline();
        Assert.False(Edition.IsFull || Edition.IsTrial || Edition.IsLicensed || Edition.GpuAllowed);
        Assert.Contains("could not be reached", Edition.Describe());
        Assert.Null(Edition.NewerVersion);
    }

    [Fact]
    public void PastedLicenceIsRefusedWithTheServersReasonAndNotStored()
    {
        var e = Assert.Throws<LicenseException>(() => Edition.Install("-----BEGIN LICENCE-----\nAB12\n-----END LICENCE-----"));
        Assert.Contains(MachineId.Current(), e.Message);
        // A refused licence leaves no licence file behind.
        Assert.False(File.Exists(Edition.LicensePath));
    }

    [Fact]
    public void ErrorReportIsKeptForTheNextStartOnceAndSent()
    {
        ErrorReport report;
        try { throw new InvalidOperationException("boom"); }
        catch (Exception e) { report = ErrorReport.From(e, "window"); }
        Assert.Equal("window: InvalidOperationException in LicensingTests.ErrorReportIsKeptForTheNextStartOnceAndSent: boom", report.Summary);
        report.SaveForNextStart();
        // TakePending hands the saved report back once and then gives null, so it is offered at
        // one start only.
        Assert.Equal(report.Summary, ErrorReport.TakePending()?.Summary);
        Assert.Null(ErrorReport.TakePending());
        report.Send();
        report.SendProject("Patch", "{\"Name\":\"Patch\"}");
        // The server's log line starts with the summary followed by " | ".
        Assert.Contains(report.Summary + " | ", Stored("errors.txt"));
        Assert.Equal("{\"Name\":\"Patch\"}", Stored("projects"));
    }

    [Fact]
    public void RunReportAndUploadReachTheServer()
    {
        Edition.ReportRun("app fast");
        Becky.Upload(new EvaluatedModel(), new SimulationSettings(), "Patch", "fast", 120, 40.5, 12);
        Assert.Contains("app fast | ", Stored("runs.txt"));
        Assert.Contains("\"Project\":\"Patch\"", Stored("uploads"));
    }
}
