namespace AntennaDesigner.Render3D;

/// <summary>
/// A perspective camera. View space: +X to the right of the screen, +Y up, +Z along the look
/// direction (so geometry in view has positive Z). <paramref name="FieldOfView"/> is the full
/// horizontal FOV in degrees.
/// </summary>
public readonly record struct Camera(Point3D Position,
    Vector3D LookDirection,
    Vector3D UpDirection,
    double FieldOfView,
    double NearPlaneDistance = 0.05)
{
    /// <summary>Orthonormal basis: (right, up, forward), in world coordinates.</summary>
    internal (Vector3D R, Vector3D U, Vector3D F) Basis()
    {
        // UpDirection need not be unit or perpendicular to LookDirection. The cross products
        // orthogonalise it, and u comes out unit length because r and f are.
        var f = LookDirection.Normalized();
        var r = Vector3D.CrossProduct(f, UpDirection).Normalized();
        var u = Vector3D.CrossProduct(r, f);
        return (r, u, f);
    }

    /// <summary>Focal length in pixels for a viewport of the given width.</summary>
    internal double Focal(double width)
        => (width / 2) / Math.Tan(FieldOfView * Math.PI / 360);
}
