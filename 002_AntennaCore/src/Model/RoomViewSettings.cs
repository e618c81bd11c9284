/*
 * Holds the room setup in a form built only from scalars, strings and lists. From flattens a
 * RoomSetup by turning material objects into their names, and ToSetup rebuilds a RoomSetup by
 * looking those names up again. Scene and SliceZ travel only in this form, and ToSetup does not
 * pass them on. Same compares two instances by their serialized JSON text.
 */
using AntennaCore.OpenEms;

namespace AntennaCore.Model;

public class RoomViewSettings
{
    /// <summary>
    /// The defaults place the transmitter at X = 2.5, Y = 2.0, the centre of the default 5.0 by 4.0
    /// footprint.
    /// </summary>
    public double Width { get; set; } = 5.0;
    public double Depth { get; set; } = 4.0;
    public double Height { get; set; } = 2.7;
    public double X { get; set; } = 2.5;
    public double Y { get; set; } = 2.0;
    /// <summary>
    /// This default matches the SliceZ default of 0.75.
    /// </summary>
    public double Z { get; set; } = 0.75;
    public double TiltDeg { get; set; }
    public double YawDeg { get; set; }
    public double RollDeg { get; set; }
    public double TxPowerDbm { get; set; }
    public double RxGainDbi { get; set; }
    public double SensitivityDbm { get; set; } = -90;
    public RxPolarisation RxPolarisation { get; set; }
    /// <summary>
    /// These hold names rather than objects. ToSetup finds the first RoomMaterial.All entry whose
    /// Name matches exactly, case included, and uses Absorber when nothing matches, so a misspelt
    /// name loads as Absorber.
    /// </summary>
    public string Floor { get; set; } = "";
    public string Walls { get; set; } = "";
    public string Ceiling { get; set; } = "";
    /// <summary>
    /// ToSetup clamps this value to 0..2, so a stored 5 yields 2 and a stored -1 yields 0.
    /// </summary>
    public int Bounces { get; set; } = 1;
    public bool Interference { get; set; }
    /// <summary>
    /// From fills Scene and SliceZ from its arguments, and ToSetup leaves both unused.
    /// </summary>
    public int Scene { get; set; }
    public double SliceZ { get; set; } = 0.75;
    /// <summary>
    /// When this list is empty, ToSetup hands out Array.Empty instead of building a new array.
    /// </summary>
    public List<ObstacleSettings> Obstacles { get; set; } = new();

    /// <summary>
    /// Each obstacle is copied into an ObstacleSettings with its material reduced to a name, so
    /// going through From and then ToSetup yields new RoomObstacle objects.
    /// </summary>
    public static RoomViewSettings From(RoomSetup s, double sliceZ, int scene) => new()
    {
        Width = s.Width, Depth = s.Depth, Height = s.Height,
        X = s.X, Y = s.Y, Z = s.Z,
        TiltDeg = s.TiltDeg, YawDeg = s.YawDeg, RollDeg = s.RollDeg,
        TxPowerDbm = s.TxPowerDbm, RxGainDbi = s.RxGainDbi,
        SensitivityDbm = s.SensitivityDbm, RxPolarisation = s.RxPolarisation,
        Scene = scene,
        Floor = s.Floor.Name, Walls = s.Walls.Name, Ceiling = s.Ceiling.Name,
        Bounces = s.Bounces, Interference = s.Interference, SliceZ = sliceZ,
        Obstacles = s.Obstacles.Select(o => new ObstacleSettings
        {
            Kind = o.Kind, Material = o.Material.Name,
            X = o.X, Y = o.Y, SizeX = o.SizeX, SizeY = o.SizeY, Height = o.Height,
            Person = o.Person,
        }).ToList(),
    };

    /// <summary>Materials resolve by name; an unknown name (hand-edited JSON)
    /// falls back to Absorber rather than failing the whole load.</summary>
    internal static RoomMaterial Mat(string name) =>
        RoomMaterial.All.FirstOrDefault(m => m.Name == name) ?? RoomMaterial.Absorber;

    /// <summary>Build a RoomSetup from the persisted UI state.</summary>
    public RoomSetup ToSetup() => new()
    {
        Width = Width, Depth = Depth, Height = Height,
        X = X, Y = Y, Z = Z,
        TiltDeg = TiltDeg, YawDeg = YawDeg, RollDeg = RollDeg,
        TxPowerDbm = TxPowerDbm, RxGainDbi = RxGainDbi,
        SensitivityDbm = SensitivityDbm, RxPolarisation = RxPolarisation,
        Floor = Mat(Floor), Walls = Mat(Walls), Ceiling = Mat(Ceiling),
        Bounces = Math.Clamp(Bounces, 0, 2), Interference = Interference,
        Obstacles = Obstacles.Count == 0 ? Array.Empty<RoomObstacle>()
            : Obstacles.Select(o => new RoomObstacle
            {
                Kind = o.Kind, Material = Mat(o.Material),
                X = o.X, Y = o.Y, SizeX = o.SizeX, SizeY = o.SizeY, Height = o.Height,
                Person = o.Person,
            }).ToArray(),
    };

    /// <summary>Value equality via the JSON form — everything on these types is
    /// a plain scalar or string.</summary>
    public bool Same(RoomViewSettings o) =>
        System.Text.Json.JsonSerializer.Serialize(this) == System.Text.Json.JsonSerializer.Serialize(o);

    /// <summary>
    /// This is the flat form of one obstacle, and its Material name resolves the same way as the
    /// room surfaces.
    /// </summary>
    public class ObstacleSettings
    {
        public ObstacleKind Kind { get; set; }
        public string Material { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double SizeX { get; set; }
        public double SizeY { get; set; }
        public double Height { get; set; }
        public PersonType Person { get; set; }
    }
}
