namespace AntennaCore.OpenEms;

/// <summary>The phases of a run, in the order they come.</summary>
public enum SimulationPhase { Preparing, Setup, Excitation, Decay, PostProcessing, FarField, Finished }

/// <summary>How a room material acts on a ray.</summary>
public enum MaterialKind { Metal, Dielectric, Absorber }

/// <summary>What an obstacle in the room is.</summary>
public enum ObstacleKind { Wall, Box, Person }

/// <summary>The body an obstacle of kind Person stands for; the name is its label.</summary>
public enum PersonType { Man, Woman, Child, Dog, Cat }

/// <summary>The far-field cuts.</summary>
public enum PatternPlane { ZeroPhi, NinetyPhi, Theta90 }
