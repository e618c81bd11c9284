namespace AntennaCore.Model;

/// <summary>
/// One layer of the stack-up.  The two outermost layers are metal faces;
/// anything between them is a dielectric with its own thickness.
/// </summary>
public class StackLayer
{
    public string    Name        { get; set; } = "";
    /// <summary>
    /// Normalize's feed upgrade takes the first and last Metal layer, in list order, as top and
    /// bottom.
    /// </summary>
    public StackKind Kind        { get; set; }
    public string    Thickness   { get; set; } = "";   // dielectric only; empty on metal
    public string    EpsilonR    { get; set; } = "";   // dielectric only; empty on metal
    public string    LossTangent { get; set; } = "";   // dielectric only; empty on metal
}
