namespace AntennaCore.Terrain;

/// <summary>One point of a terrain profile: distance from the start, ground height above sea level, and where it lies.</summary>
public sealed record ProfilePoint(double DistanceM, double GroundM, double Lat, double Lon);

/// <summary>The loss along a terrain path: free space plus diffraction over the profile.</summary>
public sealed record PathResult
{
    public double DistanceM { get; init; }
    public double FreeSpaceDb { get; init; }
    public double DiffractionDb { get; init; }
    public bool LineOfSight { get; init; }
    /// <summary>The smallest clearance of the line of sight, in first-Fresnel-zone radii.</summary>
    public double MinClearance { get; init; }
    public double MinClearanceAtM { get; init; }
    public double TxAmsl { get; init; }
    public double RxAmsl { get; init; }
    /// <summary>Profile points that had no elevation data.</summary>
    public int MissingPoints { get; init; }
    public double TotalDb => FreeSpaceDb + DiffractionDb;
}
