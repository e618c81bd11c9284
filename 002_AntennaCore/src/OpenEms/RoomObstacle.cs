/*
 * Models each obstacle as an axis-aligned box standing on the floor at z = 0, centred on X, Y,
 * with an x-by-y footprint of SizeX by SizeY and a given Height. The factories place default
 * obstacles relative to the room setup, and AsPerson resizes a copy through a with-expression.
 * Span clips a segment against the box one axis at a time through Slab, and both Chord and
 * DiffractionDb build on it. AmplitudeThrough combines penetration loss and knife-edge diffraction
 * loss into a single field factor for the path.
 */
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>A flat wall panel, a box or a person between the antennas. Panels
/// have a default thickness of 0.1 m.</summary>
public sealed record RoomObstacle
{
    /// <summary>
    /// Also returned for metal and absorber materials, whatever the chord length.
    /// </summary>
    public const double MaxLossDb = 60;

    /// <summary>Flat loss applied when a person or pet lies in the path.</summary>
    public const double PersonLossDb = 6;

    public ObstacleKind Kind { get; init; }
    public RoomMaterial Material { get; init; } = RoomMaterial.Plasterboard;
    public double X { get; init; }
    public double Y { get; init; }
    public double SizeX { get; init; } = 0.1;
    public double SizeY { get; init; } = 1;
    public double Height { get; init; } = 2;
    public PersonType Person { get; init; }

    /// <summary>
    /// Setting Y = Depth/2 and SizeY = Depth makes the wall run from y = 0 to y = Depth. In a 4 m
    /// wide room it sits at x = 3.
    /// </summary>
    public static RoomObstacle NewWall(RoomSetup s) => new()
    {
        Kind = ObstacleKind.Wall,
        Material = RoomMaterial.Plasterboard,
        X = Math.Round(s.Width * 0.75, 2),
        Y = s.Depth / 2,
        SizeX = 0.1,
        SizeY = s.Depth,
        Height = s.Height,
    };

    /// <summary>
    /// A 0.4 m deep box centred 0.3 m from y = Depth leaves its far face 0.1 m short of it.
    /// </summary>
    public static RoomObstacle NewBox(RoomSetup s) => new()
    {
        Kind = ObstacleKind.Box,
        Material = RoomMaterial.Metal,
        X = Math.Round(s.Width * 0.25, 2),
        Y = Math.Round(s.Depth - 0.3, 2),
        SizeX = 0.8,
        SizeY = 0.4,
        Height = Math.Min(1.8, s.Height),
    };

    /// <summary>
    /// The person is placed one metre along x from the setup's X, Y point, or a quarter of the room
    /// width if that is smaller. AsPerson then replaces the default size.
    /// </summary>
    public static RoomObstacle NewPerson(RoomSetup s) => new RoomObstacle
    {
        Kind = ObstacleKind.Person,
        Material = RoomMaterial.Absorber,
        X = Math.Round(s.X + Math.Min(1, s.Width / 4), 2),
        Y = s.Y,
    }.AsPerson(PersonType.Man, s.Height);

    /// <summary>Resizes to average body dimensions (width × thickness × height)
    /// of the given person or pet, capped at the room height.</summary>
    public RoomObstacle AsPerson(PersonType who, double roomHeight)
    {
        // The default arm covers Man and any other value.
        var (w, t, h) = who switch
        {
            PersonType.Woman => (0.28, 0.4, 1.65),
            PersonType.Child => (0.2, 0.3, 1.2),
            PersonType.Dog => (0.9, 0.3, 0.6),
            PersonType.Cat => (0.45, 0.15, 0.3),
            _ => (0.3, 0.45, 1.75),
        };
        // Position, kind and material carry over unchanged from the original.
        return this with { Person = who, SizeX = w, SizeY = t, Height = Math.Min(h, roomHeight) };
    }

    public string Label => Kind switch
    {
        ObstacleKind.Wall => "Wall: " + Material.Name,
        ObstacleKind.Person => Person.ToString(),
        _ => "Box: " + Material.Name,
    };

    /// <summary>Penetration loss in dB over a path of length <paramref name="chord"/>
    /// inside the obstacle: two interface transmissions at normal incidence
    /// plus absorption, capped at <see cref="MaxLossDb"/>.</summary>
    public double LossDb(double hz, double chord)
    {
        if (chord <= 0) return 0;
        // A person takes a flat loss whatever the path length inside.
        if (Kind == ObstacleKind.Person) return PersonLossDb;
        if (Material.Kind != MaterialKind.Dielectric) return MaxLossDb;
        Complex eps = Material.Permittivity(hz);
        // |r|² is the power reflected at one face, and each face passes 1−|r|². Two faces give
        // −20·log10(1−|r|²); for ε = 4 that is 1.02 dB. The 1e-6 floor keeps this term at 120 dB
        // or less.
        Complex r = Material.Reflection(eps, 1).TE;
        double interfaces = -20 * Math.Log10(Math.Max(1 - r.Magnitude * r.Magnitude, 1e-6));
        // The imaginary part of the refractive index sets the field decay. Power falls by
        // 2·k0·kappa per metre, and 10·log10(e) converts that to dB.
        double kappa = Math.Abs(Complex.Sqrt(eps).Imaginary);
        double absorption = 10 * Math.Log10(Math.E) * 2 * (2 * Math.PI * hz / 2.99792458e8) * kappa * chord;
        return Math.Min(interfaces + absorption, MaxLossDb);
    }

    /// <summary>Length of the segment a→b that lies inside the obstacle.</summary>
    public double Chord(double ax, double ay, double az, double bx, double by, double bz)
    {
        var (t0, t1) = Span(ax, ay, az, bx, by, bz);
        double dx = bx - ax;
        double dy = by - ay;
        double dz = bz - az;
        // t0 and t1 are fractions of the segment, so their difference scaled by the segment length
        // gives metres. A miss gives (0, 0), which yields 0.
        return (t1 - t0) * Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public bool Contains(double x, double y, double z) =>
        Math.Abs(x - X) <= SizeX / 2 + 1e-9 &&
        Math.Abs(y - Y) <= SizeY / 2 + 1e-9 &&
        z >= -1e-9 && z <= Height + 1e-9;

    private (double T0, double T1) Span(double ax, double ay, double az, double bx, double by, double bz)
    {
        double t0 = 0, t1 = 1;
        // The interval starts at [0, 1] so that only the part between a and b counts. Each axis
        // narrows it, and an empty result on any axis means the segment misses the box.
        if (!Slab(ax, bx, X - SizeX / 2, X + SizeX / 2, ref t0, ref t1)) return (0, 0);
        if (!Slab(ay, by, Y - SizeY / 2, Y + SizeY / 2, ref t0, ref t1)) return (0, 0);
        if (!Slab(az, bz, 0, Height, ref t0, ref t1)) return (0, 0);
        return (t0, t1);
    }

    /// <summary>Single knife-edge diffraction loss in dB for Fresnel parameter ν.</summary>
    public static double KnifeEdgeDb(double nu)
    {
        // Below ν = −0.78 the formula drops to about 0 dB, so clearance beyond that costs nothing.
        // At ν = 0 it gives about 6.0 dB.
        if (nu <= -0.78) return 0;
        return 6.9 + 20 * Math.Log10(Math.Sqrt((nu - 0.1) * (nu - 0.1) + 1) + nu - 0.1);
    }

    /// <summary>Knife-edge diffraction loss in dB over the top edge and the two
    /// outermost vertical edges of the obstacle. A blocked path takes the
    /// easiest edge, a clear path the worst one.</summary>
    public double DiffractionDb(double hz, RoomSetup room, double ax, double ay, double az, double bx, double by, double bz)
    {
        var (t0, t1) = Span(ax, ay, az, bx, by, bz);
        // Being blocked decides both the starting value of best and which edges Edge accepts.
        bool blocked = t1 > t0;
        double dx = bx - ax;
        double dy = by - ay;
        double dz = bz - az;
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len < 1e-9) return 0;
        double lambda = 2.99792458e8 / hz;
        // A blocked path keeps the minimum over edges and a clear path the maximum. If a blocked
        // path has no edge that qualifies, the result stays +∞.
        double best = blocked ? double.PositiveInfinity : 0;

        double x0 = X - SizeX / 2;
        double x1 = X + SizeX / 2;
        double y0 = Y - SizeY / 2;
        double y1 = Y + SizeY / 2;

        // The top edge exists only when the obstacle is lower than the ceiling.
        if (Height < room.Height - 1e-6)
        {
            double s0 = 0, s1 = 1;
            if (Slab(ax, bx, x0, x1, ref s0, ref s1) && Slab(ay, by, y0, y1, ref s0, ref s1))
            {
                // Of the two points where the path enters and leaves the footprint, this takes the
                // lower one, which gives the largest h. For a blocked path the point is kept
                // inside the span that passes through the box.
                double t = az + s0 * dz <= az + s1 * dz ? s0 : s1;
                if (blocked) t = Math.Clamp(t, t0, t1);
                Edge(Height - (az + t * dz), t);
            }
        }

        double hl = Math.Sqrt(dx * dx + dy * dy);
        if (hl > 1e-9)
        {
            // (nx, ny) is the horizontal unit normal to the left of travel, and (ex, ey) the unit
            // direction. Offset is the signed sideways distance of a corner from the path.
            double nx = -dy / hl;
            double ny = dx / hl;
            double ex = dx / hl;
            double ey = dy / hl;
            (double, double)[] corners = [(x0, y0), (x1, y0), (x1, y1), (x0, y1)];
            int hi = 0;
            int lo = 0;
            for (int q = 1; q < 4; q++)
            {
                if (Offset(corners[q]) > Offset(corners[hi])) hi = q;
                if (Offset(corners[q]) < Offset(corners[lo])) lo = q;
            }
            // Only the two outermost corners are used. For lo the sign is negated, so an edge on
            // the far side of the path gets a positive h too.
            Corner(corners[hi], Offset(corners[hi]));
            Corner(corners[lo], -Offset(corners[lo]));

            double Offset((double x, double y) c) => (c.x - ax) * nx + (c.y - ay) * ny;

            void Corner((double x, double y) c, double h)
            {
                // A corner lying against a room wall offers no way around.
                if (!InRoom(c)) return;
                // Projecting onto the horizontal direction and dividing by hl gives the fraction t
                // along the full segment.
                double t = ((c.x - ax) * ex + (c.y - ay) * ey) / hl;
                double z = az + t * dz;
                // The vertical edge counts only if the path passes it between the floor and the
                // obstacle top.
                if (z < 0 || z > Height) return;
                Edge(h, t);
            }
        }
        return best;

        bool InRoom((double x, double y) c) =>
            c.x > 1e-6 && c.y > 1e-6 && c.x < room.Width - 1e-6 && c.y < room.Depth - 1e-6;

        void Edge(double h, double t)
        {
            // A blocked path only considers edges that stick into it (h > 0), and a clear path
            // only edges it clears (h ≤ 0).
            if (t <= 0 || t >= 1 || (h > 0) != blocked) return;
            double d1 = t * len;
            double d2 = (1 - t) * len;
            // For a 4 m path at 2.4 GHz with t = 0.5 and h = 0.1 m, the root is about 4, so ν ≈
            // 0.4, giving about 9.5 dB.
            double db = KnifeEdgeDb(h * Math.Sqrt(2 * (d1 + d2) / (lambda * d1 * d2)));
            best = blocked ? Math.Min(best, db) : Math.Max(best, db);
        }
    }

    private static bool Slab(double a, double b, double lo, double hi, ref double t0, ref double t1)
    {
        double d = b - a;
        // When the segment runs parallel to this axis, it is inside only if a lies within [lo,
        // hi], and t0 and t1 are left unchanged.
        if (Math.Abs(d) < 1e-12) return a >= lo && a <= hi;
        double u0 = (lo - a) / d;
        double u1 = (hi - a) / d;
        // For a segment running toward negative values, the entry and exit parameters come out
        // reversed and are swapped.
        if (u0 > u1) (u0, u1) = (u1, u0);
        t0 = Math.Max(t0, u0);
        t1 = Math.Min(t1, u1);
        // A segment that only grazes a face (t1 == t0) counts as a miss.
        return t1 > t0;
    }

    /// <summary>Field amplitude factor for the path a→b past this obstacle:
    /// penetration and diffraction combined in power.</summary>
    public double AmplitudeThrough(double hz, RoomSetup room, double ax, double ay, double az, double bx, double by, double bz)
    {
        double chord = Chord(ax, ay, az, bx, by, bz);
        if (chord <= 0)
            return Math.Pow(10, -DiffractionDb(hz, room, ax, ay, az, bx, by, bz) / 20);
        if (Kind == ObstacleKind.Person)
            return Math.Pow(10, -Math.Max(PersonLossDb, DiffractionDb(hz, room, ax, ay, az, bx, by, bz)) / 20);
        double through = Math.Pow(10, -LossDb(hz, chord) / 10);
        double around = Math.Pow(10, -DiffractionDb(hz, room, ax, ay, az, bx, by, bz) / 10);
        // Both contributions are power fractions; 10 dB each sums to 0.2, giving an amplitude of
        // 0.447, about 7 dB. The cap at 1 keeps the result from exceeding an unobstructed path.
        return Math.Sqrt(Math.Min(through + around, 1));
    }
}
