namespace AntennaDesigner;

/// <summary>
/// The antenna's orientation in the room as a 3x3 rotation matrix that takes the board's own axes
/// to the room's, the same turn as RoomCoverage.FromAntenna: roll about y, then tilt about x, then
/// yaw about z (M = Rz(yaw)·Rx(tilt)·Ry(roll)). Angles are in degrees.
/// </summary>
public static class RoomOrientation
{
    const double Deg = Math.PI / 180;

    public static double[,] Matrix(double tilt, double roll, double yaw) =>
        Mul(About(2, yaw), Mul(About(0, tilt), About(1, roll)));

    /// <summary>Tilt, roll and yaw of <paramref name="m"/>; of the two answers the one whose yaw lies
    /// nearer <paramref name="yawHint"/>, and with the board upright or flat (tilt ±90) the yaw is the hint.</summary>
    public static (double Tilt, double Roll, double Yaw) Angles(double[,] m, double yawHint)
    {
        double st = Math.Clamp(m[2, 1], -1, 1), ct = Math.Sqrt(1 - st * st);
        double tilt = Math.Asin(st) / Deg;
        if (ct < 1e-9)
        {
            double w = yawHint * Deg, cw = Math.Cos(w), sw = Math.Sin(w);
            double cr = cw * m[0, 0] + sw * st * m[0, 2], sr = -sw * st * m[0, 0] + cw * m[0, 2];
            return (tilt, Math.Atan2(sr, cr) / Deg, yawHint);
        }
        double roll = Math.Atan2(-m[2, 0], m[2, 2]) / Deg, yaw = Math.Atan2(-m[0, 1], m[1, 1]) / Deg;
        // The other answer: tilt mirrored about 90, roll and yaw half a turn on.
        (double Tilt, double Roll, double Yaw) other = (Math.Sign(tilt) * 180 - tilt, Wrap(roll + 180), Wrap(yaw + 180));
        var first = (tilt, roll, Near(yaw, yawHint));
        other.Yaw = Near(other.Yaw, yawHint);
        return Math.Abs(other.Yaw - yawHint) < Math.Abs(first.Item3 - yawHint) - 1e-9 ? other : first;
    }

    /// <summary>The turns about the room's X, then Y, then Z that give <paramref name="m"/> (M = Rz·Ry·Rx).</summary>
    public static (double X, double Y, double Z) AnglesXyz(double[,] m)
    {
        double y = Math.Asin(Math.Clamp(-m[2, 0], -1, 1));
        if (Math.Cos(y) < 1e-9) return (Math.Atan2(-m[1, 2], m[1, 1]) / Deg, y / Deg, 0);
        return (Math.Atan2(m[2, 1], m[2, 2]) / Deg, y / Deg, Math.Atan2(m[1, 0], m[0, 0]) / Deg);
    }

    /// <summary>A board point or direction in room axes.</summary>
    public static double[] Apply(double[,] m, double[] v) =>
        [m[0, 0] * v[0] + m[0, 1] * v[1] + m[0, 2] * v[2],
         m[1, 0] * v[0] + m[1, 1] * v[1] + m[1, 2] * v[2],
         m[2, 0] * v[0] + m[2, 1] * v[1] + m[2, 2] * v[2]];

    /// <summary>The turn <paramref name="t"/> (0 to 1) of the way from one orientation to another, along the shortest way.</summary>
    public static double[,] Blend(double[,] from, double[,] to, double t)
    {
        // The relative turn to·fromᵀ as an axis and angle; a part t of it is applied to from.
        var r = Mul(to, Transpose(from));
        double angle = Math.Acos(Math.Clamp((r[0, 0] + r[1, 1] + r[2, 2] - 1) / 2, -1, 1));
        if (angle < 1e-9) return t < 1 ? (double[,])from.Clone() : (double[,])to.Clone();
        double[] axis = [r[2, 1] - r[1, 2], r[0, 2] - r[2, 0], r[1, 0] - r[0, 1]];
        if (Math.Sin(angle) < 1e-6)
        {
            // Half a turn: the axis is the column of R + I with the largest length.
            int k = Enumerable.Range(0, 3).MaxBy(i => r[i, i]);
            axis = [r[0, k] + (k == 0 ? 1 : 0), r[1, k] + (k == 1 ? 1 : 0), r[2, k] + (k == 2 ? 1 : 0)];
        }
        return Mul(Rotation(axis, angle * t / Deg), from);
    }

    /// <summary>
    /// The orientation after a mouse drag of (dx, dy) pixels on the cube, which is seen from the
    /// azimuth: across turns it about the room's vertical, down turns it about the screen's
    /// horizontal, <paramref name="gain"/> degrees a pixel.
    /// </summary>
    public static double[,] Drag(double[,] atDown, double azimuth, double dx, double dy, double gain)
    {
        double th = azimuth * Deg;
        // The screen's right in room axes: (1, -1) in the cube's spun frame, spun back.
        double[] right = [Math.Cos(th) - Math.Sin(th), -Math.Sin(th) - Math.Cos(th), 0];
        return Mul(Rotation(right, dy * gain), Mul(About(2, dx * gain), atDown));
    }

    /// <summary>The orientation turned <paramref name="deg"/> about the board's own axis (0 x, 1 y, 2 z).</summary>
    public static double[,] TurnAboutBoardAxis(double[,] m, int axis, double deg) => Mul(m, About(axis, deg));

    static double[,] About(int axis, double deg) =>
        Rotation([axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0], deg);

    /// <summary>Rodrigues' rotation about an axis of any length.</summary>
    static double[,] Rotation(double[] axis, double deg)
    {
        double n = Math.Sqrt(axis[0] * axis[0] + axis[1] * axis[1] + axis[2] * axis[2]);
        double x = axis[0] / n, y = axis[1] / n, z = axis[2] / n, c = Math.Cos(deg * Deg), s = Math.Sin(deg * Deg), k = 1 - c;
        return new[,]
        {
            { c + x * x * k, x * y * k - z * s, x * z * k + y * s },
            { y * x * k + z * s, c + y * y * k, y * z * k - x * s },
            { z * x * k - y * s, z * y * k + x * s, c + z * z * k },
        };
    }

    static double[,] Mul(double[,] a, double[,] b)
    {
        var r = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j];
        return r;
    }

    static double[,] Transpose(double[,] a) => new[,]
        { { a[0, 0], a[1, 0], a[2, 0] }, { a[0, 1], a[1, 1], a[2, 1] }, { a[0, 2], a[1, 2], a[2, 2] } };

    static double Wrap(double deg) => deg - 360 * Math.Round(deg / 360);

    /// <summary>The yaw that names the same heading as <paramref name="yaw"/> and lies nearest the hint.</summary>
    static double Near(double yaw, double hint) => yaw + 360 * Math.Round((hint - yaw) / 360);
}
