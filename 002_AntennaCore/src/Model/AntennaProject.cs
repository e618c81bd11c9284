namespace AntennaCore.Model;

using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Holds the whole design. FromJson always runs Normalize, so loaded and cloned projects never keep
/// LegacyHost, Board or Boards set.
/// </summary>
public class AntennaProject
{
    public const int CurrentFormat = 3;

    public int  Format { get; set; } = CurrentFormat;
    public string Name { get; set; } = "New antenna";
    public string Description { get; set; } = "";

    /// <summary>
    /// Serialised under the name "Host", so a top-level host from an older file lands here.
    /// Normalize then moves it into a shape row.
    /// </summary>
    [JsonPropertyName("Host")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public HostBoard? LegacyHost { get; set; }

    [JsonIgnore]
    public ShapeDef? HostRow => Shapes.FirstOrDefault(s => s.Kind==ShapeKind.HostBoard && s.Host!=null);

    /// <summary>
    /// The host lives as a HostBoard shape row. Reading copies the row's X, Y, Rotation and Enabled
    /// onto the returned object, and a blank rotation reads as "0".
    /// </summary>
    [JsonIgnore]
    public HostBoard? Host
    {
        get
        {
            var hostRow = HostRow;
            var h = hostRow?.Host;
            if (h==null) return null;
            h.X        = hostRow!.X;
            h.Y        = hostRow.Y;
            h.Rotation = string.IsNullOrWhiteSpace(hostRow.Rotation) ? "0" : hostRow.Rotation;
            h.Enabled  = hostRow.Enabled;
            return h;
        }
        // Null removes the row. Otherwise a missing row is created under the first free name of
        // "Host", "Host2", "Host3" and so on.
        set
        {
            var hostRow = HostRow;
            if (value==null)
            {
                if (hostRow!=null) Shapes.Remove(hostRow);
                return;
            }
            if (hostRow==null)
            {
                var name = "Host";
                for (var k=2; Shapes.Any(s => s.Name==name); k++) name = $"Host{k}";
                hostRow = new ShapeDef { Name=name, Kind=ShapeKind.HostBoard, Layer=ShapeDef.HostBoardLayer,
                                     Locked=true, Length="", Width="", Radius="" };   // present, just not used
                Shapes.Add(hostRow);
            }
            hostRow.X        = value.X;
            hostRow.Y        = value.Y;
            hostRow.Rotation = value.Rotation;
            hostRow.Enabled  = value.Enabled;
            hostRow.Host     = value;
        }
    }

    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public List<ImportedBoard>? Boards { get; set; }

    public IEnumerable<ShapeDef> BoardRows => Shapes.Where(s => s.Kind==ShapeKind.ImportedBoard && s.Parts!=null);

    /// <summary>
    /// Host rows add no geometry, and imported board rows expand into the shapes they build.
    /// </summary>
    public IEnumerable<ShapeDef> AllShapes => Shapes.SelectMany(s =>
        s.Kind == ShapeKind.ImportedBoard ? ImportedBoard.BuiltShapes(s)
      : s.Kind == ShapeKind.HostBoard     ? [] : [s]);

    public IEnumerable<ViaDef> AllVias => Vias.Concat(BoardRows.SelectMany(ImportedBoard.BuiltVias));

    public IEnumerable<HoleDef> AllHoles => Holes.Concat(BoardRows.SelectMany(ImportedBoard.BuiltHoles));

    public LengthUnit            Units { get; set; }

    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public BoardDef?             Board { get; set; }

    public ObservableCollection<Parameter>  Parameters { get; set; } = [];
    public ObservableCollection<StackLayer> Stackup    { get; set; } =
        TwoLayerStackup("0.8", "4.5", "0.02");

    /// <summary>
    /// Enums are written by name rather than by number.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public RoomViewSettings?        RoomView { get; set; }

    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public StoredResults?           Results  { get; set; }

    /// <summary>
    /// Only the members below feed the hash, so name, description, units or stored results
    /// can change without altering it. Volumes and holes are left out when empty, so such a design
    /// hashes as if the member did not exist.
    /// </summary>
    public string DesignHash()
    {
        object payload = Volumes.Count != 0
            ? new { Parameters, Stackup, Shapes, Feeds, Vias, Simulation, Volumes }
            : new { Parameters, Stackup, Shapes, Feeds, Vias, Simulation };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // Holes are drilled through the simulated board, so they count too.
        if (Holes.Count != 0) bytes = [.. bytes, .. JsonSerializer.SerializeToUtf8Bytes(Holes, JsonOptions)];
        // Keeps the first 16 hex digits of the SHA-256, which is 64 bits.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16];
    }

    /// <summary>
    /// The design a new window starts with: a printed quarter-wave monopole for the default 2–3 GHz
    /// sweep on a 30 × 50 mm two-layer board, its arm 1 mm above the top ground and fed across that gap.
    /// </summary>
    public static AntennaProject CreateDefault() => new()
    {
        Shapes =
        [
            new() { Name = "Board", Kind = ShapeKind.Rectangle, Layer = ShapeDef.BoardLayer, Length = "30", Width = "50" },
            new() { Name = "Ground", Kind = ShapeKind.Rectangle, Y = "-10", Length = "30", Width = "30" },
            new() { Name = "Arm", Kind = ShapeKind.Rectangle, Y = "15", Length = "18", Width = "1.5", Rotation = "90" },
        ],
        Feeds = [new() { Name = "Feed", Mode = FeedMode.InPlane, Layer = "Top", Y = "5", Y2 = "6" }],
    };

    public static ObservableCollection<StackLayer> TwoLayerStackup(string thickness, string epsilonR, string lossTangent) =>
    [
        new StackLayer { Name = "Top",       Kind = StackKind.Metal },
        new StackLayer { Name = "Substrate", Kind = StackKind.Dielectric, Thickness = thickness, EpsilonR = epsilonR, LossTangent = lossTangent },
        new StackLayer { Name = "Bottom",    Kind = StackKind.Metal }
    ];

    public IEnumerable<string> MetalLayerNames => Stackup.Where(l => l.Kind == StackKind.Metal).Select(l => l.Name);

    /// <summary>
    /// Gives a name to every part whose name is empty: shapes, feeds, vias,
    /// holes and volumes alike.  Generated names skip every existing name, so
    /// no part that already has one is touched.  Returns the
    /// number named.
    /// </summary>
    public int NameUnnamed()
    {
        // Names are compared trimmed and case-sensitively, so " Via1 " blocks "Via1" but "via1"
        // does not.
        var taken = Shapes.Select(s => s.Name)
            .Concat(Feeds.Select(f => f.Name))
            .Concat(Vias.Select(v => v.Name))
            .Concat(Holes.Select(h => h.Name))
            .Concat(Volumes.Select(v => v.Name))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim()).ToHashSet(StringComparer.Ordinal);
        var named = 0;
        // Takes the lowest free number from 1 and reserves it at once. Two unnamed vias become
        // "Via1" and "Via2", or "Via2" and "Via3" if "Via1" exists.
        string Next(string stem)
        {
            var k = 1; while (taken.Contains($"{stem}{k}")) k++;
            taken.Add($"{stem}{k}"); named++;
            return $"{stem}{k}";
        }
        foreach (var s in Shapes.Where(s => string.IsNullOrWhiteSpace(s.Name)))
            s.Name = Next(s.Kind == ShapeKind.ImportedBoard ? ShapeDef.BoardLayer : s.Kind.ToString());
        foreach (var f in Feeds.Where(f => string.IsNullOrWhiteSpace(f.Name))) f.Name = Next("Feed");
        foreach (var v in Vias .Where(v => string.IsNullOrWhiteSpace(v.Name))) v.Name = Next("Via");
        foreach (var h in Holes.Where(h => string.IsNullOrWhiteSpace(h.Name))) h.Name = Next("Hole");
        foreach (var v in Volumes.Where(v => string.IsNullOrWhiteSpace(v.Name))) v.Name = Next("Volume");
        return named;
    }

    /// <summary>
    /// Upgrades legacy members into the current layout. Each step clears or rewrites what it
    /// consumed, so running it again changes nothing further.
    /// </summary>
    public void Normalize()
    {
        var legacy = LegacyHost;
        if (legacy!=null && HostRow==null) Host = legacy;
        LegacyHost = null;
        NameUnnamed();

        if (Board != null)
        {
            Stackup = TwoLayerStackup(Board.Thickness, Board.EpsilonR, Board.LossTangent);
            Board = null;
        }
        foreach (var s in Shapes.Where(s => s.Kind == ShapeKind.RoundedMeander))
            s.Kind = ShapeKind.Meander;

        // One-level prefix: the part's own name under its board.
        string Plain(string k) => k.Contains('/') ? k[(k.IndexOf('/') + 1)..] : k;
        // Each board becomes a locked row at the front of Shapes, and inserting at 0 leaves the
        // last board first. Part names lose everything up to the first '/', e.g. "Board/Patch1"
        // becomes "Patch1" and "a/b/c" becomes "b/c".
        foreach (var b in Boards ?? [])
        {
            foreach (var s in b.Shapes) s.Name = Plain(s.Name);
            foreach (var v in b.Vias)   v.Name = Plain(v.Name);
            foreach (var h in b.Holes)  h.Name = Plain(h.Name);
            Shapes.Insert(0, new ShapeDef
            {
                Name = b.Name ?? ShapeDef.BoardLayer, Kind = ShapeKind.ImportedBoard,
                Layer = ShapeDef.BoardLayer, Enabled = b.Enabled ?? true, Locked = true,
                X = b.X ?? "0", Y = b.Y ?? "0", Rotation = b.Rotation ?? "0",
                Length = "", Width = "", Radius = "",   // unused
                Parts = new ImportedBoard { Source=b.Source, Shapes=b.Shapes, Vias=b.Vias, Holes=b.Holes }
            });
        }
        Boards = null;

        // Before layers, a feed's layer lived in Mode; Layer now holds it,
        // so move the choice and drop the mode.
        var metal = MetalLayerNames.ToList();
        // This runs after the stack-up is rebuilt from Board, so top and bottom mean the first and
        // last metal layers of the new stack-up. With no metal layer the feed's layer is empty.
        foreach (var f in Feeds)
            if (f.Mode == FeedMode.InPlaneTop)    { f.Mode = FeedMode.InPlane; f.Layer = metal.FirstOrDefault() ?? ""; }
            else if (f.Mode == FeedMode.InPlaneBottom) { f.Mode = FeedMode.InPlane; f.Layer = metal.LastOrDefault()  ?? ""; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static AntennaProject FromJson(string json)
    {
        var p = JsonSerializer.Deserialize<AntennaProject>(json, JsonOptions)
                ?? throw new InvalidDataException("Empty project file");
        // Normalize runs before Migrate, so the migration steps and the hash taken before them see
        // the upgraded layout, board and host rows included.
        p.Normalize();
        // Read from the raw JSON, because a missing Format would otherwise deserialise as
        // CurrentFormat. Files without it count as version 1.
        var version = 1;
        using (var doc = JsonDocument.Parse(json))
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("Format", out var f) && f.TryGetInt32(out var v))
                version = v;
        if (version < 3) p.Migrate(version);
        return p;
    }

    /// <summary>
    /// Carries a document forward one version at a time.  Stored results must survive
    /// (to show the previous run), so the cached hash is brought with it unless the
    /// simulated design changes — which is exactly when the results are misleading anyway.
    /// </summary>
    void Migrate(int from)
    {
        // E.g. if results stored against hash A still match, the hash is recomputed after the
        // changes and the results stay current. A hash already out of date is left as it is.
        var before = DesignHash();
        if (from < 2)   // a meander's origin is now at its own corner, not the centre of its run
            foreach (var s in Shapes.Concat(BoardRows.SelectMany(b => b.Parts!.Shapes)).Where(s => s.Kind == ShapeKind.Meander))
                s.MoveOriginBackHalfAWidth();
        if (from < 3)   // the radius now applies to circles only
            foreach (var s in Shapes.Concat(BoardRows.SelectMany(b => b.Parts!.Shapes)).Where(s => s.Kind != ShapeKind.Circle))
                s.Radius = "0";
        Format = CurrentFormat;
        if (Results is { } r && r.DesignHash == before) r.DesignHash = DesignHash();
    }

    public void Save(string path) => File.WriteAllText(path, ToJson());
    public static AntennaProject Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>
    /// Round-trips through JSON, so each parameter's Value, which is not serialised, comes back
    /// empty, and Normalize runs on the copy.
    /// </summary>
    public AntennaProject Clone() => FromJson(ToJson());

    public ObservableCollection<ShapeDef>  Shapes   { get; set; } = [];
    public ObservableCollection<FeedDef>   Feeds    { get; set; } = [];
    public ObservableCollection<ViaDef>    Vias     { get; set; } = [];
    public ObservableCollection<VolumeDef> Volumes  { get; set; } = [];
    public ObservableCollection<HoleDef>   Holes    { get; set; } = [];
    public SimulationSettings              Simulation { get; set; } = new();
    public double EdgeClearance { get; set; } = 0.25;
    public double GridSize      { get; set; } = 1.0;   // editor snap grid spacing
}

/// <summary>
/// Expression and Value raise PropertyChanged only when the value actually changes. Value is never
/// saved.
/// </summary>
public class Parameter : System.ComponentModel.INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    string _expression = "0";
    public string  Expression  { get => _expression; set { if (_expression == value) return; _expression = value; PropertyChanged?.Invoke(this, new("Expression")); } }
    public string  Description { get; set; } = "";
    public string? Min         { get; set; } = "";
    public string? Max         { get; set; } = "";

    string _value = "";

    [JsonIgnore]
    public string Value { get => _value; set { if (_value == value) return; _value = value; PropertyChanged?.Invoke(this, new("Value")); } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Old single-substrate description. Normalize replaces the stack-up with a two-layer one built
/// from these values, then drops it.
/// </summary>
public class BoardDef
{
    public string Thickness   { get; set; } = "0.8";
    public string EpsilonR    { get; set; } = "4.5";
    public string LossTangent { get; set; } = "0.02";
}
