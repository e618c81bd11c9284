namespace AntennaDesigner;

/// <summary>What the range window opens on: the link range along a path, or the coverage on the map.</summary>
public enum RangeTool
{
    Range,
    Coverage,
}
