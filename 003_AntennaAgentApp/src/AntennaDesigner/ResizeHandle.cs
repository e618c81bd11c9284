using Avalonia.Input;
using AntennaCore.Geometry;

namespace AntennaDesigner
{
    // A draggable handle on a motif item—the active motif, or a selected decorator/pad/
    // connector/lane/strip/trace. `At` is where the handle is drawn; the item's point
    // it writes is named by `Id` and interpreted by the host. `Cursor` is how the host
    // shows the arrow pointer while the mouse is over the handle.
    public sealed record ResizeHandle(int Id, Point2 At, Cursor? Cursor = null);
}
