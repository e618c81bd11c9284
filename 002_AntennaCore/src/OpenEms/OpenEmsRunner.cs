using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using AntennaCore.Geometry;
using AntennaCore.Model;
using PureHDF;

namespace AntennaCore.OpenEms;

/// <summary>
/// Runs openEMS on this machine: writes the model into the simulation folder, starts the solver
/// there, follows its output, pauses and stops it, and reads the port probes, the far field, the
/// currents and the wave field back.
/// </summary>
public sealed partial class OpenEmsRunner(string exe)
{
    public string Exe { get; } = exe;
    public bool UseGpu { get; init; }

    /// <summary>The solver is stopped by <see cref="SetPaused"/>.</summary>
    public bool IsPaused { get; private set; }

    /// <summary>The GPU memory a GPU engine set aside for the last run; null on the CPU.</summary>
    public string? LastMemoryBudget { get; private set; }

    private Process? _process;
    private bool _stepping;

    /// <summary>A program's file name on this system: openEMS.exe on Windows, openEMS elsewhere.</summary>
    public static string ExeName(string stem) => OperatingSystem.IsWindows() ? stem + ".exe" : stem;

    /// <summary>openEMS in the places its installers use, then on the PATH; null when there is none.</summary>
    public static string? FindOpenEms()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] places = OperatingSystem.IsWindows()
            ? [@"C:\openEMS", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "openEMS")]
            : [Path.Combine(home, "opt", "openEMS", "bin"), "/opt/homebrew/bin", "/usr/local/bin"];
        var path = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return places.Concat(path).Select(d => Path.Combine(d, ExeName("openEMS"))).FirstOrDefault(File.Exists);
    }

    /// <summary>Meshes the model and writes it as <c>antenna.xml</c> into the folder.</summary>
    public static Mesh Prepare(EvaluatedModel model, SimulationSettings sim, string folder)
    {
        Directory.CreateDirectory(folder);
        var mesh = MeshGenerator.Generate(model, sim);
        OpenEmsModelWriter.Build(model, mesh, sim).Save(Path.Combine(folder, OpenEmsModelWriter.ModelFileName));
        return mesh;
    }

    /// <summary>
    /// Pauses or resumes the solver. Only while it is time stepping: false otherwise, and
    /// nothing changes.
    /// </summary>
    public bool SetPaused(bool pause)
    {
        var p = _process;
        if (p == null || !_stepping || p.HasExited)
            return false;
        if (pause != IsPaused)
        {
            if (OperatingSystem.IsWindows())
                _ = pause ? NtSuspendProcess(p.Handle) : NtResumeProcess(p.Handle);
            else
                foreach (var id in ProcessTree(p.Id))
                    kill(id, pause ? (OperatingSystem.IsMacOS() ? 17 : 19) : (OperatingSystem.IsMacOS() ? 19 : 18)); // SIGSTOP, SIGCONT
            IsPaused = pause;
        }
        return true;
    }

    [DllImport("ntdll.dll")] private static extern int NtSuspendProcess(IntPtr process);
    [DllImport("ntdll.dll")] private static extern int NtResumeProcess(IntPtr process);
    [DllImport("libc")] private static extern int kill(int pid, int signal);

    /// <summary>The process and its descendants (the solver may run under a wrapper); on Linux, from /proc.</summary>
    private static List<int> ProcessTree(int root)
    {
        var ids = new List<int> { root };
        if (!OperatingSystem.IsLinux())
            return ids;
        var parent = new Dictionary<int, int>();
        foreach (var dir in Directory.GetDirectories("/proc"))
            if (int.TryParse(Path.GetFileName(dir), out var pid))
                try
                {
                    // "pid (name) state ppid ...": the name may hold spaces, so count from its ')'.
                    var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    parent[pid] = int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1], CultureInfo.InvariantCulture);
                }
                catch (IOException) { }
        for (var i = 0; i < ids.Count; i++)
            ids.AddRange(parent.Where(kv => kv.Value == ids[i]).Select(kv => kv.Key));
        return ids;
    }

    /// <summary>
    /// Simulates the model in <paramref name="dir"/>: the results of the excited port, and the far
    /// field, the currents and the wave field as the settings ask. A cancel kills the solver.
    /// </summary>
    public async Task<SimulationOutput> RunAsync(EvaluatedModel model, SimulationSettings sim, string dir,
        IProgress<SimulationProgress>? progress, CancellationToken ct)
    {
        var estimator = new ProgressEstimator(sim.EndCriteriaDb, sim.MaxTimesteps);
        var clock = Stopwatch.StartNew();
        var load = new SystemLoad();
        void Report(string? line, bool status = false)
        {
            var sample = status ? load.Sample() : null;
            progress?.Report(new SimulationProgress
            {
                LogLine = line, State = estimator.Snapshot(clock.Elapsed.TotalSeconds),
                EnergyDb = status ? -estimator.DecayDb : null, Timestep = status ? estimator.Timestep : null,
                Load = sample is { } s ? string.Format(CultureInfo.InvariantCulture, "CPU {0:0} %, memory {1:0.0} of {2:0.0} GB", s.CpuPercent, s.MemoryGb, s.MemoryTotalGb) : null,
            });
        }

        Report(null);
        Directory.CreateDirectory(dir);
        DeleteFieldFiles(dir);
        var mesh = Prepare(model, sim, dir);
        var engine = GpuEngine.Choose(Exe, UseGpu, false);
        Report("Engine: " + (engine.Gpu ? "GPU " + engine.Detail : "CPU (" + engine.Detail + ")"));

        string? last = null;
        int code;
        try
        {
            code = await RunProgramAsync(Exe, EngineArgs(engine, sim), dir, line =>
            {
                lock (estimator)
                {
                    if (line.StartsWith("Running FDTD engine", StringComparison.Ordinal))
                        _stepping = true;
                    last = line.Trim().Length > 0 ? line : last;
                    var status = estimator.Line(line, clock.Elapsed.TotalSeconds) && line.Contains("Timestep:", StringComparison.Ordinal);
                    Report(line, status);
                }
            }, p => _process = p, ct);
        }
        finally
        {
            _process = null;
            _stepping = false;
            IsPaused = false;
        }
        if (code != 0)
            throw new InvalidOperationException($"openEMS stopped with exit code {code}" + (last != null ? ": " + last.Trim() : ""));

        // A normal end prints no phase line, so the reading moves on here.
        estimator.Enter(SimulationPhase.PostProcessing);
        Report(null);
        var results = LoadResults(model, sim, dir, 1);

        FarFieldResult? farField = null;
        string? farFieldError = null;
        if (!sim.FarField)
            farFieldError = FarFieldOff;
        else if (!Nf2ff.HasDumps(dir))
            farFieldError = "The mesh has too few lines for the far-field box.";
        else
        {
            estimator.Enter(SimulationPhase.FarField);
            Report(null);
            try
            {
                farField = await ComputeFarFieldAsync(Exe, sim, dir, progress, ct);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                farFieldError = e.Message;
            }
        }

        var (currents, currentsError) = sim.CurrentDistribution ? ReadCurrents(dir, model) : default;

        WaveFieldResult? wave = null;
        if (sim.WaveField && WaveField.HasDump(dir))
        {
            try
            {
                wave = WaveField.Read(dir);
            }
            catch (Exception e) when (e is IOException or InvalidDataException)
            {
                Report("Wave field not available: " + e.Message);
            }
        }

        estimator.Enter(SimulationPhase.Finished);
        Report(null);
        return new SimulationOutput
        {
            Directory = dir, Mesh = mesh, Results = results, FarField = farField, FarFieldError = farFieldError,
            Currents = currents, CurrentsError = currentsError, Wave = wave,
        };
    }

    /// <summary>Field files of an earlier run in this folder must not pass for this run's.</summary>
    internal static void DeleteFieldFiles(string dir)
    {
        foreach (var old in Directory.GetFiles(dir, "*.h5"))
            File.Delete(old);
    }

    internal const string FarFieldOff = "The far field is turned off in the simulation settings.";

    /// <summary>The currents of a run in the folder, or why they could not be read.</summary>
    internal static (SurfaceCurrentResult? Currents, string? Error) ReadCurrents(string dir, EvaluatedModel model)
    {
        try
        {
            return (SurfaceCurrents.Read(dir, model, OpenEmsModelWriter.VoltageProbeName(1)), null);
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            return (null, e.Message);
        }
    }

    /// <summary>The solver's arguments: the model, and the engine chosen for the run (the CPU's
    /// threads as the settings ask).</summary>
    private static List<string> EngineArgs((bool Gpu, string Detail) engine, SimulationSettings sim)
    {
        List<string> args = [OpenEmsModelWriter.ModelFileName];
        if (engine.Gpu)
            args.Add("--engine=" + engine.Detail);
        else if (sim.Threads > 0)
            args.AddRange(["--engine=multithreaded", $"--numThreads={sim.Threads}"]);
        return args;
    }

    /// <summary>
    /// The port results in a simulation folder: Zin and S11 of <paramref name="excitedPort"/>
    /// (1-based, in <see cref="OpenEmsModelWriter.PortOrder"/>), and the coupling to each further
    /// port whose probes are there.
    /// </summary>
    public static PortResults LoadResults(EvaluatedModel model, SimulationSettings sim, string folder, int excitedPort)
    {
        var order = OpenEmsModelWriter.PortOrder(model, sim);
        string In(string probe) => Path.Combine(folder, probe);
        var z0 = model.Feeds[order[excitedPort - 1]].Impedance;
        var u1 = In(OpenEmsModelWriter.VoltageProbeName(excitedPort));
        var i1 = In(OpenEmsModelWriter.CurrentProbeName(excitedPort));
        var results = PortResults.FromProbeFiles(u1, i1, z0, sim.FStartGHz * 1e9, sim.FStopGHz * 1e9, sim.FrequencyPoints);
        for (var port = 1; port <= order.Count; port++)
        {
            var (uk, ik) = (In(OpenEmsModelWriter.VoltageProbeName(port)), In(OpenEmsModelWriter.CurrentProbeName(port)));
            if (port == excitedPort || !File.Exists(uk) || !File.Exists(ik))
                continue;
            var feed = model.Feeds[order[port - 1]];
            results.Coupling.Add(new PortCoupling(feed.Name,
                PortResults.Transmission(u1, i1, z0, uk, ik, feed.Impedance, results.FrequencyHz)));
        }
        return results;
    }

    /// <summary>
    /// Runs nf2ff (beside <paramref name="exe"/>, else on the PATH) on the far-field dumps in the
    /// folder, at the frequency they were taken at, over the settings' angle step, and reads its
    /// <c>nf2ff.h5</c>.
    /// </summary>
    public static async Task<FarFieldResult> ComputeFarFieldAsync(string exe, SimulationSettings sim, string folder,
        IProgress<SimulationProgress>? progress, CancellationToken ct)
    {
        var faces = Nf2ff.DumpedFaces(folder);
        if (faces.Count == 0)
            throw new FileNotFoundException($"No far-field dumps (nf2ff_*.h5) in {folder}.");
        double hz;
        try
        {
            using var dump = H5File.OpenRead(Path.Combine(folder, Nf2ff.DumpFile("E", faces[0])));
            hz = dump.Group("/FieldData/FD").Attribute("frequency").Read<double[]>()[0];
        }
        catch (Exception e) when (e is not IOException)
        {
            throw new InvalidDataException($"{Nf2ff.DumpFile("E", faces[0])} is incomplete ({e.Message}); run the simulation again.", e);
        }

        var step = sim.FarFieldStepDeg > 0 ? sim.FarFieldStepDeg : 2;
        string Angles(double to) => string.Join(",", Enumerable.Range(0, (int)Math.Round(to / step) + 1)
            .Select(i => (Math.Min(i * step, to) * Math.PI / 180).ToString("R", CultureInfo.InvariantCulture)));
        // nf2ff takes the planes from the first child elements, so they come before the angles.
        new XElement("nf2ff", new XAttribute("Outfile", Nf2ff.ResultFile), new XAttribute("freq", hz.ToString("R", CultureInfo.InvariantCulture)),
            faces.Select(f => new XElement("Planes", new XAttribute("E_Field", Nf2ff.DumpFile("E", f)), new XAttribute("H_Field", Nf2ff.DumpFile("H", f)))),
            new XElement("theta", Angles(180)), new XElement("phi", Angles(360))).Save(Path.Combine(folder, "nf2ff.xml"));

        var result = Path.Combine(folder, Nf2ff.ResultFile);
        File.Delete(result);
        var beside = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exe))!, ExeName("nf2ff"));
        var code = await RunProgramAsync(File.Exists(beside) ? beside : ExeName("nf2ff"), ["nf2ff.xml"], folder,
            line => progress?.Report(new SimulationProgress { LogLine = line }), null, ct);
        if (code != 0 || !File.Exists(result))
            throw new InvalidOperationException($"nf2ff stopped with exit code {code} and wrote no {Nf2ff.ResultFile}.");
        return Nf2ff.Read(folder, OpenEmsModelWriter.VoltageProbeName(1), OpenEmsModelWriter.CurrentProbeName(1));
    }

    /// <summary>Runs a program in a folder, each output line (stdout and stderr) to <paramref name="line"/>;
    /// a cancel kills it with its child processes.</summary>
    private static async Task<int> RunProgramAsync(string exe, IEnumerable<string> args, string dir, Action<string> line,
        Action<Process>? started, CancellationToken ct)
    {
        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in args)
            info.ArgumentList.Add(a);
        using var p = new Process { StartInfo = info };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) line(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) line(e.Data); };
        p.Start();
        started?.Invoke(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            p.Kill(entireProcessTree: true);
            p.WaitForExit();
            throw;
        }
        return p.ExitCode;
    }
}
