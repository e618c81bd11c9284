/*
 * Samples terrain heights along a path between two geographic points and estimates the radio loss
 * over it: free-space loss, the worst Fresnel-zone clearance and a Bullington diffraction loss.
 * Profile takes equally spaced samples from a height callback. Analyse first fills missing heights
 * through Fill, then scans every intermediate point with an earth-bulge correction based on
 * EarthKm. J turns a diffraction parameter into a loss in dB.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AntennaCore.Terrain;

/// <summary>Path extraction and Bullington diffraction.</summary>
public static class TerrainPath
{
    /// <summary>
    /// This is 4/3 of a 6371 km earth radius. Its inverse is the curvature in the bulge d1*d2/(2R),
    /// where 500*d1*d2/R gives metres for distances in km.
    /// </summary>
    public const double EarthKm = 8494.666666666666; // k = 4/3

    public static double DistanceM(double lat1, double lon1, double lat2, double lon2)
    {
        double a = lat1 * Math.PI / 180,
               b = lat2 * Math.PI / 180;
        double dLat = b - a;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(a) * Math.Cos(b) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Haversine distance on a 6371 km sphere. Math.Min keeps rounding from pushing the Asin
        // argument above 1.
        return 2 * 6_371_000.0 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>Sample profile between two points (step in metres, bounded points).</summary>
    public static List<ProfilePoint> Profile(
        Func<double, double, double> height, double lat1, double lon1, double lat2, double lon2,
        double stepM = 30, int maxPoints = 3000)
    {
        double dist = DistanceM(lat1, lon1, lat2, lon2);
        // This is the number of intervals. For example, 1000 m at a 30 m step gives ceil(33.3) =
        // 34 intervals and 35 points. The lower clamp of 2 always leaves at least one intermediate
        // point.
        int n = Math.Clamp((int)Math.Ceiling(dist / stepM), 2, maxPoints);
        var list = new List<ProfilePoint>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double f = (double)i / n;
            // Latitude and longitude are interpolated linearly, while the distance of each point
            // is the great-circle total scaled by f.
            double lat = lat1 + (lat2 - lat1) * f, lon = lon1 + (lon2 - lon1) * f;
            list.Add(new ProfilePoint(dist * f, height(lat, lon), lat, lon));
        }
        return list;
    }

    public static PathResult Analyse(IReadOnlyList<ProfilePoint> profile, double hTx, double hRx, double fHz)
    {
        var p = Fill(profile, out int missing);
        double dKm = p[^1].DistanceM / 1000;
        double lambda = 299_792_458.0 / fHz;
        double txA = p[0].GroundM + hTx, rxA = p[^1].GroundM + hRx;

        // Geometry: minimum clearance (negative = obstruction)
        const double geomRefraction = 1.0 / EarthKm;
        // The distance is floored at 1 m so that a zero-length path does not take the log of zero.
        double fsl = 20 * Math.Log10(4 * Math.PI * Math.Max(p[^1].DistanceM, 1) / lambda);

        double minClear = double.PositiveInfinity, minAt = 0;
        bool los = true;
        for (int i = 1; i < p.Count - 1; i++)
        {
            double d1 = p[i].DistanceM / 1000, d2 = dKm - d1;
            double bulge = 500 * geomRefraction * d1 * d2;
            double surf = p[i].GroundM + bulge;
            double line = txA + (rxA - txA) * d1 / dKm;
            // This is the first Fresnel radius in metres, sqrt(lambda*d1*d2/d), written with km
            // inputs. The clearance is therefore measured in Fresnel radii.
            double rad = Math.Sqrt(1000 * lambda * d1 * d2 / dKm);
            double clear = (line - surf) / Math.Max(rad, 1e-6);
            if (line <= surf) los = false;
            if (clear < minClear) { minClear = clear; minAt = p[i].DistanceM; }
        }
        // A profile with no intermediate point leaves the clearance at infinity, so it is reported
        // as 10 radii.
        if (double.IsPositiveInfinity(minClear)) minClear = 10;

        // Bullington: corrected slope from each endpoint
        double StHigh = double.NegativeInfinity;
        for (int i = 1; i < p.Count - 1; i++)
        {
            double d1 = p[i].DistanceM / 1000, d2 = dKm - d1;
            double bulge = 500 * geomRefraction * d1 * d2;
            // The steepest slope from the transmitter antenna to any bulged ground point, in
            // metres per km.
            StHigh = Math.Max(StHigh, (p[i].GroundM + bulge - txA) / d1);
        }
        double direct = (rxA - txA) / dKm;
        double diff;
        if (p.Count < 3)
        {
            diff = 0; // no intermediate point: no obstacle in the profile
        }
        else if (StHigh < direct)
        {
            // single-edge approximation
            double StLow = double.NegativeInfinity;
            for (int i = 1; i < p.Count - 1; i++)
            {
                double d1 = p[i].DistanceM / 1000, d2 = dKm - d1;
                double bulge = 500 * geomRefraction * d1 * d2;
                // No point rises above the direct line, so the highest point relative to that line
                // becomes v = h*sqrt(2d/(lambda*d1*d2)). The factor 0.002 converts the km
                // distances to metres.
                StLow = Math.Max(StLow, (p[i].GroundM + bulge - (txA * d2 + rxA * d1) / dKm)
                                        * Math.Sqrt(0.002 * dKm / (lambda * d1 * d2)));
            }
            diff = J(StLow);
        }
        else
        {
            double StLow = double.NegativeInfinity;
            for (int i = 1; i < p.Count - 1; i++)
            {
                double d1 = p[i].DistanceM / 1000, d2 = dKm - d1;
                double bulge = 500 * geomRefraction * d1 * d2;
                StLow = Math.Max(StLow, (p[i].GroundM + bulge - rxA) / d2);
            }
            // The distance at which the transmitter slope line meets the receiver slope line. It
            // comes from solving txA + StHigh*dd = rxA + StLow*(dKm - dd).
            double dd = (rxA - txA + StLow * dKm) / (StHigh + StLow);
            diff = J((txA + StHigh * dd - (txA * (dKm - dd) + rxA * dd) / dKm)
                     * Math.Sqrt(0.002 * dKm / (lambda * dd * (dKm - dd))));
        }
        // Adds a correction that grows with the diffraction loss and the path length. It is only
        // reported when diff is positive.
        double excess = diff + (1 - Math.Exp(-diff / 6)) * (10 + 0.02 * dKm);

        return new PathResult
        {
            DistanceM = p[^1].DistanceM,
            FreeSpaceDb = fsl,
            DiffractionDb = diff <= 0 ? 0 : excess,
            LineOfSight = los,
            MinClearance = minClear,
            MinClearanceAtM = minAt,
            TxAmsl = txA,
            RxAmsl = rxA,
            MissingPoints = missing,
        };
    }

    /// <summary>
    /// For v = 0 this gives 6.9 + 20*log10(1.005 - 0.1) ≈ 6.0 dB. For v ≤ -0.78 it gives 0.
    /// </summary>
    public static double J(double v) => v <= -0.78 ? 0 : 6.9 + 20 * Math.Log10(Math.Sqrt((v - 0.1) * (v - 0.1) + 1) + v - 0.1);

    private static List<ProfilePoint> Fill(IReadOnlyList<ProfilePoint> profile, out int missing)
    {
        var p = profile.ToList();
        missing = p.Count(x => double.IsNaN(x.GroundM));
        if (missing == p.Count)
            throw new InvalidOperationException("No height on the whole path: the elevation tiles of this area are missing.");
        for (int i = 0; i < p.Count; i++)
            if (double.IsNaN(p[i].GroundM))
            {
                int j = 1;
                // Searches outward for the nearest sample that has a height, reading the original
                // profile so that filled values are not copied onward. On a tie, the earlier side
                // wins.
                while ((i - j < 0 || double.IsNaN(profile[i - j].GroundM))
                       && (i + j >= p.Count || double.IsNaN(profile[i + j].GroundM))) j++;
                var src = i - j >= 0 && !double.IsNaN(profile[i - j].GroundM) ? profile[i - j] : profile[i + j];
                p[i] = p[i] with { GroundM = src.GroundM };
            }
        return p;
    }
}
