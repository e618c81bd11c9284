using System.Text.Json.Serialization;

namespace AntennaCore.Model;

/// <summary>A solid volume — a dielectric or a conductor, as a box or an
/// imported mesh. The central object of the project model: antennas, matching
/// networks, enclosures and the substrate are all volumes. Units: project Units.
/// All of <c>X Y Length Width Z Height</c> and rotation are equations.
///
/// Mesh volumes carry the tessellation inline (<see cref="MeshData"/>) — the
/// project file stays self-contained, with no side files to lose or leave
/// behind. <see cref="MeshFile"/> survives only so projects saved by earlier
/// builds still load; it is written nowhere anymore.</summary>
public class VolumeDef
{
    public string Name { get; set; } = "Volume";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// With no default, Shape and Material read from JSON without these keys take their enums' zero
    /// value.
    /// </summary>
    public VolumeShape Shape { get; set; }
    public VolumeMaterial Material { get; set; }
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";

    /// <summary>Box: extent along X. Cylinders: the diameter.</summary>
    public string Length { get; set; } = "5";

    /// <summary>Box: extent along Y.</summary>
    public string Width { get; set; } = "5";
    public string Z { get; set; } = "0";
    public string Height { get; set; } = "2";

    /// <summary>Cylinders: the long axis — X, Y or Z. Empty/unset = Z. Boxes ignore it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Axis { get; set; }

    /// <summary>The long-axis character for cylinder directions.</summary>
    [JsonIgnore]
    public char CylinderAxis => Axis?.Trim().ToUpperInvariant() switch
    {
        "X" => 'X',
        "Y" => 'Y',
        _ => 'Z'
    };

    /// <summary>Box: wall thickness. 0 (or empty) = solid. Cylinders ignore it.</summary>
    public string Wall { get; set; } = "";
    /// <summary>
    /// Left out of the saved file when null, so volumes that never set a rotation write no entry
    /// for it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Rotation { get; set; }
    /// <summary>
    /// Omitted on save while null, so volumes built with MeshData carry no MeshFile entry.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string MeshFile { get; set; }

    /// <summary>The tessellation, compressed (<see cref="TriangleMesh.Encode"/>)
    /// — embedded, so save/load need no side-car files. Absent for legacy
    /// projects, which fall back to <see cref="MeshFile"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string MeshData { get; set; }
    /// <summary>
    /// Held as text like the geometry fields; FromProject writes evaluated numbers here.
    /// </summary>
    public string EpsilonR { get; set; } = "3";
    public string LossTangent { get; set; } = "0.01";
}
