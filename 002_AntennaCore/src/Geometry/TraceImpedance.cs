namespace AntennaCore.Geometry;

/// <summary>
/// The characteristic impedance of whatever copper is under the cursor, by formulas that do not
/// need a field solver: microstrip (Hammerstad-Jensen), coplanar with no ground below (Wadell 3.6.1),
/// grounded coplanar (Wadell 3.6.2), and the radiating arm as a monopole (Schelkunoff). The width
/// and the spacing are measured off the polygon under the point, perpendicular to the line;
/// everything comes out in mm, Ω, 1/mm.
/// </summary>
public static class TraceImpedance
{
    /// <summary>
    /// The impedance of the copper under <paramref name="p"/> on the first visible metal layer, in
    /// stackup order, that has a shape there. Returns null and a reason when there is no copper at
    /// the point, the width cannot be found, or the copper is no line. If <paramref name="across"/>
    /// is given (two points, usually the two ends of a drag), the width is measured between them
    /// instead of being searched for.
    /// </summary>
    public static (TraceImpedanceResult? Result, string? Error) At(
        EvaluatedModel model, Point2 p, IReadOnlyCollection<string>? hiddenLayers = null,
        (Point2 A, Point2 B)? across = null, double frequencyHz = 0)
    {
        // Hidden layers are skipped. Ordering by MetalIndex makes the first layer in stackup order
        // win.
        var metals = model.MetalLayers.Where(l => hiddenLayers is null || !hiddenLayers.Contains(l.Name))
                          .OrderBy(l => l.MetalIndex).ToList();
        EvaluatedLayer? layer = null;
        EvaluatedShape? trace = null;
        foreach (var l in metals)
        {
            // Of all shapes holding the point, the smallest by area wins, so a trace lying over a
            // larger pour on the same layer is taken rather than the pour.
            trace = model.On(l.Name).Where(s => Contains(s.Polygon, p)).OrderBy(s => Area(s.Polygon)).FirstOrDefault();
            if (trace is not null)
            {
                layer = l;
                break;
            }
        }
        if (layer is null || trace is null)
            return (null, "No copper under this point: click on a trace.");

        // The width and the ends of the chord across the line: between the two points given, or
        // else the narrowest chord through the point, searched in steps of 2°.
        double w = double.MaxValue;
        double angle = 0;
        Point2 a = p, b = p;
        if (across is { } span)
        {
            double dx = span.B.X - span.A.X, dy = span.B.Y - span.A.Y;
            w = Math.Sqrt(dx * dx + dy * dy);
            // A drag shorter than 1e-6 mm gives no width or direction.
            if (w < 1e-6)
                return (null, "The two points are the same: drag from one edge of the trace to the other.");
            angle = Math.Atan2(dy, dx);
            (a, b) = (span.A, span.B);
        }
        // The loop runs only when no two points were given. Each direction is cast both ways, so
        // 90 angles over 0° to 178° cover every chord through the point.
        for (int degree = 0; across is null && degree < 180; degree += 2)
        {
            double ang = degree * Math.PI / 180;
            var dir = new Point2(Math.Cos(ang), Math.Sin(ang));
            double s1 = Ray(trace.Polygon, p, dir), s2 = Ray(trace.Polygon, p, new Point2(-dir.X, -dir.Y));
            // A ray that meets no edge returns +∞, so a direction counts only if both sides hit
            // the polygon.
            if (!double.IsInfinity(s1) && !double.IsInfinity(s2) && s1 + s2 < w)
            {
                w = s1 + s2;
                angle = ang;
                a = new Point2(p.X - dir.X * s2, p.Y - dir.Y * s2);
                b = new Point2(p.X + dir.X * s1, p.Y + dir.Y * s1);
            }
        }
        if (w == double.MaxValue || w <= 0)
            return (null, "The width of the copper here could not be found.");
        double s = w;
        // n points along the width chord, and its perpendicular runs along the line.
        var n = new Point2(Math.Cos(angle), Math.Sin(angle));

        // The reference copper: the other metal layer nearest by Z that has copper under the point.
        // The height is the distance between the two and the permittivity that of the dielectrics
        // between them, weighted by thickness. With none, the nearest dielectric gives both.
        var below = model.MetalLayers.Where(l => l.Name != layer.Name)
                         .OrderBy(l => Math.Abs(l.Z - layer.Z))
                         .FirstOrDefault(l => model.On(l.Name).Any(g => Contains(g.Polygon, p)));
        // With neither a reference metal nor a dielectric, h stays 0 and εr stays 1.
        double h = 0, er = 1;
        if (below is not null)
        {
            double zLow = Math.Min(below.Z, layer.Z), zHigh = Math.Max(below.Z, layer.Z);
            h = zHigh - zLow;
            double sum = 0;
            foreach (var d in model.DielectricLayers)
            {
                // Only the part of each dielectric lying between the two metals counts. Example:
                // 0.2 mm of εr 4 and 1.4 mm of εr 4.4 over h 1.6 give (0.8 + 6.16) / 1.6 = 4.35.
                double overlap = Math.Max(0, Math.Min(d.ZTop, zHigh) - Math.Max(d.ZBottom, zLow));
                sum += overlap * d.EpsilonR;
            }
            // Two metals at the same Z give h = 0. εr then stays 1 instead of dividing by zero.
            er = h > 0 ? sum / h : 1;
        }
        else
        {
            // Without a reference metal, the nearest dielectric below the layer is preferred, and
            // the nearest above is used only if there is none. The 1e-9 lets a dielectric touching
            // the layer count.
            var die = model.DielectricLayers.Where(d => d.ZTop <= layer.Z + 1e-9)
                           .OrderByDescending(d => d.ZTop).FirstOrDefault()
                   ?? model.DielectricLayers.Where(d => d.ZBottom >= layer.Z - 1e-9)
                           .OrderBy(d => d.ZBottom).FirstOrDefault();
            er = die?.EpsilonR ?? 1;
            h = die?.Thickness ?? 0;
        }

        // Copper beside it: the other shapes on the layer that hold neither the point nor the
        // points just inside the two ends of the chord.
        var others = model.On(layer.Name)
                          .Where(s => !ReferenceEquals(s, trace) && !Contains(s.Polygon, p)
                                   && !Contains(s.Polygon, Lerp(a, p, 0.02))
                                   && !Contains(s.Polygon, Lerp(b, p, 0.02)))
                          .ToList();
        // the distance from a point to the nearest of those shapes along a direction
        double From(Point2 from, Point2 d) => others.Count == 0 ? double.PositiveInfinity
            : others.Min(s => Contains(s.Polygon, from) ? double.PositiveInfinity : Ray(s.Polygon, from, d));
        // a lies on the −n side of the point and b on the +n side, so each gap is measured outward
        // from its own edge.
        double gap = From(a, new Point2(-n.X, -n.Y)), end = From(b, n);
        // Example: h 1.6 mm and w 3 mm give max(4.8, 9) = 9 mm. Copper farther than that is taken
        // as absent.
        double far = Math.Max(3 * Math.Max(h, 0.1), 3 * s);
        // Both neighbours must be within reach and at a distance above zero. Copper touching the
        // ends of the chord is not treated as a gap.
        bool coplanar = gap <= far && end <= far && gap > 1e-6 && end > 1e-6;
        double spacing = coplanar ? (gap + end) / 2 : double.NaN;

        // The radiating arm: nothing below and nothing beside it, so there is no line at all, but
        // the Schelkunoff monopole impedance of its width and length still reads.
        if (below is null && !coplanar)
        {
            double ew = Ray(trace.Polygon, p, new Point2(-n.Y, n.X))
                      + Ray(trace.Polygon, p, new Point2(n.Y, -n.X));
            // The copper must be longer along the arm than across it. Otherwise there is no arm to
            // read.
            if (double.IsInfinity(ew) || ew <= s)
                return (null, $"{trace.Name} on {layer.Name}: w {s:0.###} mm, no ground below it and no copper close beside it: no line impedance.");
            double a1 = s / 4;                                    // the equivalent wire radius, W/4
            // Example: w 2 mm gives a = 0.5 mm. With L 30 mm, 60 · (ln 120 − 1) = 60 · 3.787 ≈ 227
            // Ω.
            double z0Arm = 60 * (Math.Log(2 * ew / a1) - 1);
            var dielectric = model.DielectricLayers.OrderBy(d => Math.Min(Math.Abs(d.ZTop - layer.Z), Math.Abs(d.ZBottom - layer.Z))).FirstOrDefault();
            // Example: εr 4.3 gives (4.3 + 1) / 2 = 2.65.
            double eff = dielectric is null ? 1 : (dielectric.EpsilonR + 1) / 2;   // between air and the substrate
            // c / f · 1e3 gives the free-space wavelength in mm. Example: at 2.4 GHz with εeff
            // 2.65, 124.9 / 4 / 1.628 ≈ 19.2 mm.
            double lambda4 = frequencyHz > 0 ? SpeedOfLight / frequencyHz * 1e3 / 4 / Math.Sqrt(eff) : 0;
            var radiatingResult = new TraceImpedanceResult(layer.Name, trace.Name,
                LineKind.AntennaArm, s, 0, 0, 1, 1, z0Arm, a, b,
                "")
            { LengthMm = ew, FrequencyHz = frequencyHz, Z0AtF = z0Arm,
              ElectricalDeg = lambda4 > 0 ? 90 * ew / lambda4 : 0 };
            IReadOnlyList<(string, string)> radiating =
            [
                ("What it is", "No ground below and no copper close beside: a radiating arm, not a line. Its average characteristic impedance as a monopole (Schelkunoff); the input impedance of the antenna is found by the simulation."),
                ("Width w", across is null ? $"{s:0.###} mm (the narrowest chord through the point)" : $"{s:0.###} mm (between the two points you chose)"),
                ("Arm length L", $"{ew:0.###} mm (the chord across it, along the arm)"),
                ("Equivalent wire radius a", $"w / 4 = {a1:0.###} mm"),
                ("Formula", "Z0 = 60 · (ln(2L / a) − 1)"),
                ("ln(2L / a)", $"{Math.Log(2 * ew / a1):0.###}"),
                ("Z0", $"{z0Arm:0.#} Ω (does not depend on the frequency: the length sets it)"),
                .. lambda4 > 0
                    ? new (string, string)[] { ("λ/4 at the frequency", $"{lambda4:0.##} mm at {frequencyHz / 1e9:0.###} GHz, on the substrate (εeff ≈ (εr + 1) / 2 = {eff:0.##})"),
                                                ("Arm length", $"{ew / lambda4:0.##} × λ/4 ({90 * ew / lambda4:0.#}°): {
                                                    (Math.Abs(ew / lambda4 - 1) < 0.1 ? "about a quarter wave, resonant here"
                                                        : ew / lambda4 > 1 ? "longer than λ/4: resonant below this frequency" : "shorter than λ/4: resonant above this frequency")}") }
                    : [],
            ];
            return (radiatingResult with { Steps = radiating }, null);
        }

        var steps = new List<(string, string)> { ("Width w", across is null ? $"{s:0.###} mm (the narrowest chord through the point)" : $"{s:0.###} mm (between the two points you chose)") };
        if (coplanar)
            steps.Add(("Gap s", $"{spacing:0.###} mm (mean of {gap:0.###} and {end:0.###} mm to the copper beside it)"));
        if (below is not null)
            steps.Add(("Height h", $"{h:0.###} mm to the copper of {below.Name}"));
        else if (h > 0)
            steps.Add(("Substrate h", $"{h:0.###} mm (no ground below)"));
        steps.Add(("εr", $"{er:0.###}" + (below is not null ? " (the dielectrics between, weighted by thickness)" : "")));

        double eeff, z0;
        LineKind kind;
        // Getting here without coplanar copper means a reference metal was found, so the line is a
        // microstrip over it.
        if (!coplanar)
        {
            (eeff, z0) = Microstrip(s, h, er);
            kind = LineKind.Microstrip;
            // he is Z0 back in air, Z0 · √εeff, listed as its own step.
            double u = s / h, he = z0 * Math.Sqrt(eeff);
            steps.Add(("Line", "microstrip, Hammerstad-Jensen (zero thickness)"));
            steps.Add(("u = w / h", $"{u:0.####}"));
            steps.Add(("εeff", $"{eeff:0.###}"));
            steps.Add(("Z0 in air", $"(η0 / 2π) · ln(F / u + √(1 + 4 / u²)) = {he:0.##} Ω"));
            steps.Add(("Z0", $"Z0 in air / √εeff = {z0:0.#} Ω"));
        }
        else
        {
            // Example: w 1 mm and s 0.2 mm give k = 1 / 1.4 ≈ 0.714.
            double k = s / (s + 2 * spacing);
            steps.Add(("k = w / (w + 2s)", $"{k:0.####}"));
            steps.Add(("K(k) / K(k')", $"{KRatio(k):0.####}"));
            if (below is not null)
            {
                // This is the same k3 that GroundedCoplanar computes, repeated only to list the
                // step. The two must stay the same formula.
                double k3 = Math.Tanh(Math.PI * s / (4 * h)) / Math.Tanh(Math.PI * (s + 2 * spacing) / (4 * h));
                double q3 = KRatio(k3), q = q3 / KRatio(k);
                (eeff, z0) = GroundedCoplanar(s, spacing, h, er);
                kind = LineKind.GroundedCoplanar;
                steps.Add(("Line", "grounded coplanar, conformal mapping"));
                steps.Add(("k3 = tanh(πw/4h) / tanh(π(w+2s)/4h)", $"{k3:0.####}"));
                steps.Add(("K(k3) / K(k3')", $"{q3:0.####}"));
                steps.Add(("εeff", $"(1 + εr·q) / (1 + q), q = {q:0.####}: {eeff:0.###}"));
                steps.Add(("Z0", $"60π / √εeff / (K(k)/K(k') + K(k3)/K(k3')) = {z0:0.#} Ω"));
            }
            else
            {
                (eeff, z0) = Coplanar(s, spacing, h, er);
                kind = LineKind.Coplanar;
                steps.Add(("Line", "coplanar, no ground below, conformal mapping"));
                steps.Add(("εeff", $"{eeff:0.###}"));
                steps.Add(("Z0", $"30π / √εeff · K(k')/K(k) = {z0:0.#} Ω"));
            }
        }

        // The length of the copper along the line through the point, perpendicular to the width.
        double len = Ray(trace.Polygon, p, new Point2(-n.Y, n.X))
                   + Ray(trace.Polygon, p, new Point2(n.Y, -n.X));
        // A chord with no far edge leaves no length, and the electrical-length step is then left
        // out.
        if (double.IsInfinity(len)) len = 0;

        // At the frequency: the dispersion of εeff and Z0 (Kirschning-Jansen for a microstrip,
        // Frankel otherwise), the guided wavelength, and the electrical length of the copper.
        double eeffF = eeff, z0F = z0, deg = 0;
        if (frequencyHz > 0)
        {
            if (kind == LineKind.Microstrip)
                (eeffF, z0F) = MicrostripAt(s, h, er, eeff, z0, frequencyHz);
            else (eeffF, z0F) = CoplanarAt(s, spacing, Math.Max(h, 1e-3), er, eeff, z0, frequencyHz);
            double lam = SpeedOfLight / frequencyHz * 1e3 / Math.Sqrt(eeffF);   // guided wavelength, mm
            deg = len > 0 ? 360 * len / lam : 0;
            steps.Add(("At the frequency", $"{frequencyHz / 1e9:0.###} GHz (the design frequency), with the dispersion of the line ({(kind == LineKind.Microstrip ? "Kirschning-Jansen" : "Frankel")})"));
            steps.Add(("εeff(f)", $"{eeffF:0.###} ({100 * (eeffF / eeff - 1):+0.0;-0.0} % from the static value)"));
            steps.Add(("Z0(f)", $"{z0F:0.#} Ω ({100 * (z0F / z0 - 1):+0.0;-0.0} %)"));
            steps.Add(("Guided wavelength λg", $"c / (f √εeff(f)) = {lam:0.##} mm"));
            if (len > 0) steps.Add(("Electrical length", $"{len:0.##} mm of line = {deg:0.#}° ({len / lam:0.###} λg)"));
        }
        return (new TraceImpedanceResult(layer.Name, trace.Name, kind,
            s, coplanar ? spacing : 0, h, er, eeff, z0, a, b, below?.Name ?? "")
        {
            Steps = steps,
            LengthMm = len,
            FrequencyHz = frequencyHz,
            EpsilonEffAtF = eeffF, Z0AtF = z0F, ElectricalDeg = deg,
        }, null);
    }

    private const double SpeedOfLight = 299_792_458, Eta0 = 376.730313668;

    /// <summary>Hammerstad-Jensen microstrip closed form: effective εr and Z0,
    /// dispersion ignored, at w/h = <paramref name="w"/>/<paramref name="h"/>.</summary>
    public static (double EpsilonEff, double Z0) Microstrip(double w, double h, double er)
    {
        double u = w / h;
        double a = 1 + Math.Log((Math.Pow(u, 4) + Math.Pow(u / 52, 2)) / (Math.Pow(u, 4) + 0.432)) / 49
                 + Math.Log(1 + Math.Pow(u / 18.1, 3)) / 18.7;
        double b = 0.564 * Math.Pow((er - 0.9) / (er + 3), 0.053);
        // εeff goes to (εr + 1) / 2 as u falls to 0 and towards εr as u grows.
        double eeff = (er + 1) / 2 + (er - 1) / 2 * Math.Pow(1 + 10 / u, -a * b);
        // F falls to 6 for narrow lines and rises towards 2π as u grows.
        double f = 6 + (2 * Math.PI - 6) * Math.Exp(-Math.Pow(30.666 / u, 0.7528));
        return (eeff, Eta0 / (2 * Math.PI) * Math.Log(f / u + Math.Sqrt(1 + 4 / (u * u))) / Math.Sqrt(eeff));
    }

    /// <summary>The frequency dependence of Kirschning &amp; Jansen's dispersion model:
    /// εeff and Z0 at frequency <paramref name="hz"/>, from the static values at w/h, f·h and εr,
    /// with f·h in GHz·mm.</summary>
    public static (double EpsilonEff, double Z0) MicrostripAt(double w, double h, double er, double eeff0, double z0, double hz)
    {
        double u = w / h;
        // Example: 2.4 GHz over h 1.6 mm gives f·h = 3.84.
        double fh = hz / 1e9 * h;          // the fitting is in GHz·mm
        double p1 = 0.27488 + (0.6315 + 0.525 / Math.Pow(1 + 0.0157 * fh, 20)) * u
                  - 0.065683 * Math.Exp(-8.7513 * u);
        double p2 = 0.33622 * (1 - Math.Exp(-0.03442 * er));
        double p3 = 0.0363 * Math.Exp(-4.6 * u) * (1 - Math.Exp(-Math.Pow(fh / 38.7, 4.97)));
        double p4 = 1 + 2.751 * (1 - Math.Exp(-Math.Pow(er / 15.916, 8)));
        double p = p1 * p2 * Math.Pow((0.1844 + p3 * p4) * fh, 1.5763);
        // εeff rises from the static value towards εr as P grows with frequency.
        double eeff = er - (er - eeff0) / (1 + p);
        // Z0(f) = Z0 · (εeff(f) - 1)/(εeff(0) - 1) · sqrt(εeff(0)/εeff(f))
        double z = eeff0 > 1.000000001 ? z0 * (eeff - 1) / (eeff0 - 1) * Math.Sqrt(eeff0 / eeff) : z0;
        return (eeff, z);
    }

    /// <summary>The dispersion of the coplanar lines after Frankel's model: √εeff rises from the
    /// static value towards √εr around the transition frequency of the substrate, and Z0 falls
    /// with √(εeff(0)/εeff(f)).</summary>
    public static (double EpsilonEff, double Z0) CoplanarAt(double w, double s, double h, double er, double eeff0, double z0, double hz)
    {
        // With no substrate above air, nothing disperses.
        if (er <= 1.000000001) return (eeff0, z0);
        // h is in mm, hence the 1e-3. Example: h 1.6 mm and εr 4.3 give about 25.8 GHz.
        double f = SpeedOfLight / (4 * h * 1e-3 * Math.Sqrt(er - 1)); // the transition frequency, Hz
        double ln = Math.Log(w / h);
        double a = 0.54 - 0.64 * ln + 0.015 * ln * ln;
        double b = 0.43 - 0.86 * ln + 0.54 * ln * ln;
        double alpha = Math.Exp(a * Math.Log(w / s) + b);
        // √εeff grows by sqrt(εr) - sqrt(εeff(0)) times 1/(1 + α(f/fTE)^-1.8).
        double rootEeff = Math.Sqrt(eeff0) + (Math.Sqrt(er) - Math.Sqrt(eeff0)) / (1 + alpha * Math.Pow(hz / f, -1.8));
        double eeff = rootEeff * rootEeff;
        return (eeff, z0 * Math.Sqrt(eeff0 / eeff));
    }

    /// <summary>Wadell 3.6.2: the grounded coplanar line with a slot of <paramref name="s"/> on
    /// a <paramref name="h"/> thick substrate.</summary>
    public static (double EpsilonEff, double Z0) GroundedCoplanar(double w, double s, double h, double er)
    {
        double ka = w / (w + 2 * s);
        double k3 = Math.Tanh(Math.PI * w / (4 * h)) / Math.Tanh(Math.PI * (w + 2 * s) / (4 * h));
        double qa = KRatio(ka), qb = KRatio(k3), q = qb / qa;
        double eeff = (1 + er * q) / (1 + q);
        return (eeff, 60 * Math.PI / Math.Sqrt(eeff) / (qa + qb));
    }

    /// <summary>Wadell 3.6.1: the coplanar line on a substrate of height <paramref name="h"/> and
    /// εr = <paramref name="er"/> with no ground below; with no height εeff is (1 + εr)/2.</summary>
    public static (double EpsilonEff, double Z0) Coplanar(double w, double s, double h, double er)
    {
        double k = w / (w + 2 * s);
        // This is the value with no height: εeff sits halfway between air and εr.
        double eeff = 1 + (er - 1) / 2;
        if (h > 0)
        {
            double k3 = Math.Sinh(Math.PI * w / (4 * h)) / Math.Sinh(Math.PI * (w + 2 * s) / (4 * h));
            eeff = 1 + (er - 1) / 2 * KRatio(k3) / KRatio(k);
        }
        return (eeff, 30 * Math.PI / Math.Sqrt(eeff) / KRatio(k));
    }

    /// <summary>K(k)/K(k') through the arithmetic-geometric mean, K(k) = π / (2 AGM(1, k')).
    /// k is clamped to <![CDATA[[1e-12, 1 - 1e-12]]]> so the result stays finite.</summary>
    private static double KRatio(double k)
    {
        // At k = 0 the ratio would be 0, and at k = 1, k' = 0 would divide by zero. Example: k =
        // 1/√2 gives k = k', so the ratio is 1.
        k = Math.Clamp(k, 1e-12, 1 - 1e-12);
        double kp = Math.Sqrt(1 - k * k);
        return Agm(1, k) / Agm(1, kp);
    }

    /// <summary>
    /// The means converge quadratically. The 40-step cap bounds the loop if they never meet within
    /// 1e-15.
    /// </summary>
    private static double Agm(double a, double b)
    {
        // until the two means agree, at most 40 steps
        for (int i = 0; i < 40 && Math.Abs(a - b) > 1e-15 * a; i++)
            (a, b) = ((a + b) / 2, Math.Sqrt(a * b));
        return a;
    }

    private static Point2 Lerp(Point2 a, Point2 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>Distance from <paramref name="p"/> along <paramref name="d"/> (unit vector) to the
    /// first edge of the solid ring <paramref name="poly"/>, +∞ if the ray leaves without hitting one.</summary>
    private static double Ray(IReadOnlyList<Point2> poly, Point2 p, Point2 d)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < poly.Count; i++)
        {
            // The last vertex joins back to the first, so the ring must not repeat its first
            // point.
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            double ex = b.X - a.X, ey = b.Y - a.Y, den = d.X * ey - d.Y * ex;
            // Edges parallel to the ray cannot be hit and are skipped.
            if (Math.Abs(den) < 1e-12) continue;
            double t = ((a.X - p.X) * ey - (a.Y - p.Y) * ex) / den;   // along the ray
            double u = ((a.X - p.X) * d.Y - (a.Y - p.Y) * d.X) / den;  // along the edge
            // t > 1e-9 skips an edge the start lies on, so a ray starting on the boundary reaches
            // the next edge. The tolerance on u lets a hit on a vertex count.
            if (t > 1e-9 && u >= -1e-9 && u <= 1 + 1e-9) best = Math.Min(best, t);
        }
        return best;
    }

    /// <summary>Even-odd point-in-ring test.</summary>
    public static bool Contains(IReadOnlyList<Point2> poly, Point2 p)
    {
        bool inside = false;
        // A horizontal edge fails the first test, so the division never sees a zero denominator.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        return inside;
    }

    private static double Area(IReadOnlyList<Point2> poly)
    {
        double a = 0;
        for (int i = 0; i < poly.Count; i++)
            a += poly[i].X * poly[(i + 1) % poly.Count].Y - poly[(i + 1) % poly.Count].X * poly[i].Y;
        return Math.Abs(a) / 2;
    }
}
