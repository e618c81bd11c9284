namespace AntennaCore.Model;

// Project files store these by name (AntennaProject.JsonOptions), so the names are file format.

/// <summary>The kind of a 2-D copper or outline row.</summary>
public enum ShapeKind { Rectangle, Circle, Polygon, Meander, Milling, ImportedBoard, HostBoard, RoundedMeander, Arc, Ring }

/// <summary>What a stack-up layer is.</summary>
public enum StackKind { Metal, Dielectric }

/// <summary>How a feed drives the structure: in the plane of a layer, or from the signal layer down to the ground layer.</summary>
public enum FeedMode { InPlane, Vertical, InPlaneTop, InPlaneBottom }

/// <summary>The solid of a volume. Box is the zero value that a volume without a shape takes.</summary>
public enum VolumeShape { Box, Cylinder, Mesh }

/// <summary>What a volume is made of; Negative cuts it out of what it overlaps.</summary>
public enum VolumeMaterial { Metal, Dielectric, Negative }

/// <summary>The unit lengths are entered and shown in.</summary>
public enum LengthUnit { Millimeters, Inch, Mil }

/// <summary>The simulation presets, in the order of the designer's preset list.</summary>
public enum SimulationPreset { Fast, Standard, Accurate, Custom }

/// <summary>The openEMS boundary condition around the model.</summary>
public enum BoundaryType { PML_8, MUR_1 }

/// <summary>Which fixed dimensions of a shape "parameters from shapes" turns into parameters.</summary>
public enum ShapeDimension { Position, Size, Rotation }
