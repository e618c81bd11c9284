/*
 * Computes received power in dBm at points in a box-shaped room. It sums a direct ray,
 * image-source reflections off the six room faces (up to two bounces) and one bounce off each
 * axis-aligned obstacle face. The constructor turns the far-field table into a realised-gain grid
 * that includes mismatch efficiency. PowerDbm builds each ray with Ray, which takes the antenna
 * field from FieldVector, FieldAt and the antenna/world rotations, reflects it, and scales it by
 * the obstacle transmission from Through. When Interference is set, fields are summed as complex
 * phasors; otherwise powers are added. Plane samples a grid in parallel and Summary reduces it.
 */
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>Received power in a room from a <see cref="FarFieldResult"/>, by image-source ray tracing.</summary>
public sealed class RoomCoverage {
	private readonly FarFieldResult _ff;
	/// <summary>
	/// Permittivity of each material at the far-field frequency, keyed by reference; Ray computes
	/// it directly for any material not found here.
	/// </summary>
	private readonly Dictionary<RoomMaterial, Complex> _eps;
	/// <summary>
	/// Realised gain in dBi on the far-field theta/phi grid: total gain plus mismatch efficiency in
	/// dB.
	/// </summary>
	private readonly double[,] _gainDbi;
	private readonly Complex[,] _eTheta, _ePhi;

	public RoomCoverage(FarFieldResult farField, double mismatchEfficiency) {
		_ff = farField;
		_eps = new Dictionary<RoomMaterial, Complex>(ReferenceEqualityComparer.Instance);
		foreach (var m in RoomMaterial.All) _eps[m] = m.Permittivity(farField.FrequencyHz);
		// Clamping keeps the logarithm finite: 0.5 gives about -3.01 dB, and 0 or less gives -60
		// dB.
		double effDb = 10.0 * Math.Log10(Math.Clamp(mismatchEfficiency, 1e-6, 1.0));
		int nt = farField.ThetaDeg.Length, np = farField.PhiDeg.Length;
		_gainDbi = new double[nt, np];
		for (int i = 0; i < nt; i++)
			for (int j = 0; j < np; j++) _gainDbi[i, j] = farField.GainTotalDbi(i, j) + effDb;
		// Used as the fallback gain when GainDbi is asked for a zero-length direction.
		PeakRealizedGainDbi = _gainDbi.Cast<double>().Max();
		_eTheta = farField.ETheta; _ePhi = farField.EPhi;
	}

	public double FrequencyHz => _ff.FrequencyHz;
	public double PeakRealizedGainDbi { get; }

	/// <summary>
	/// Bilinear lookup of the realised gain toward a direction given in antenna coordinates.
	/// </summary>
	public double GainDbi(double ax, double ay, double az) {
		double r = Math.Sqrt(ax * ax + ay * ay + az * az);
		if (r < 1e-12) return PeakRealizedGainDbi;
		// The ratio is clamped against rounding just outside [-1, 1], and phi is moved into [0,
		// 360) to match the periodic phi grid.
		double theta = Math.Acos(Math.Clamp(az / r, -1.0, 1.0)) * 180.0 / Math.PI;
		double phi = Math.Atan2(ay, ax) * 180.0 / Math.PI;
		if (phi < 0) phi += 360.0;
		double[] tg = _ff.ThetaDeg, pg = _ff.PhiDeg;
		(int t0, int t1, double ft) = Bracket(tg, theta, periodic: false);
		(int p0, int p1, double fp) = Bracket(pg, phi, periodic: true);
		// Interpolation is done in dB: with ft = 0.25 and fp = 0.5, the four corners are weighted
		// 0.375, 0.375, 0.125 and 0.125.
		return (1 - ft) * ((1 - fp) * _gainDbi[t0, p0] + fp * _gainDbi[t0, p1])
			+ ft * ((1 - fp) * _gainDbi[t1, p0] + fp * _gainDbi[t1, p1]);
	}

	public double PowerDbm(RoomSetup s, double x, double y, double z) {
		// k is the wavenumber used for the phase term -kL of each coherent ray.
		double lambda = 2.99792458e8 / FrequencyHz, k = 2.0 * Math.PI / lambda;
		double power = 0; Complex ex = 0, ey = 0, ez = 0;
		var dst = new V3(x, y, z);
		var src = new V3(s.X, s.Y, s.Z);
		var surfaces = Surfaces(s);
		// Bounces are limited to 0..2; with 0 only the direct path and no obstacle bounce is
		// summed.
		int nb = Math.Clamp(s.Bounces, 0, 2);
		// Direct path: a = b = -1 means no reflection, so the first point is the source itself.
		Accumulate(src, -1, -1, src, surfaces);
		for (int i = 0; i < surfaces.Length && nb >= 1; i++) {
			if (surfaces[i].Material.Kind == MaterialKind.Absorber) continue;
			var im1 = Mirror(src, surfaces[i]);
			Accumulate(im1, i, -1, im1, surfaces);
			if (nb >= 2)
				for (int j = 0; j < surfaces.Length; j++) {
					// Skipping j == i matters because mirroring twice in the same plane would
					// return the real source.
					if (j == i || surfaces[j].Material.Kind == MaterialKind.Absorber) continue;
					Accumulate(Mirror(im1, surfaces[j]), i, j, im1, surfaces);
				}
		}
		// One specular path off each solid obstruction.
		if (nb >= 1 && s.Obstacles.Count > 0) {
			var of = ObstacleFaces.Of(s);
			for (int i = 0; i < of.Planes.Length; i++) {
				var (n, c, _) = of.Planes[i];
				var (na, ulo, uhi, vlo, vhi) = of.Bounds[i];
				// na is the face side (-1 low, +1 high), so both source and receiver must lie on
				// the face's outer side.
				if (na * (src[n] - c) <= 0 || na * (dst[n] - c) <= 0) continue;  // on one side: nothing to bounce
				var im = Mirror(src, of.Planes[i]);
				// q is where the line from the image to the receiver crosses the face plane; the
				// reflection only counts if q falls inside the face's extent on the other two
				// axes.
				var q = Meet(im, dst, of.Planes[i]);
				int ua = (n + 1) % 3, va = (n + 2) % 3;
				if (q[ua] < ulo || q[ua] > uhi || q[va] < vlo || q[va] > vhi) continue;  // misses the plate
				// The obstacle's planes are passed so Ray reflects with the obstacle material.
				Accumulate(im, i, -1, im, of.Planes);
			}
		}
		if (s.Interference) power = N2(ex) + N2(ey) + N2(ez);
		// Friis-style total: for one unobstructed direct ray at 0 dBi, L = 1 m and 2.4 GHz,
		// (λ/4π)² ≈ 9.88e-5, which gives about -40.05 dB. The 1e-30 floor keeps the log finite
		// when power is zero.
		return s.TxPowerDbm + s.RxGainDbi
			+ 10.0 * Math.Log10(Math.Max(power, 1e-30) * Math.Pow(lambda / (4.0 * Math.PI), 2));

		// This local function adds one ray into the captured ex/ey/ez or power.
		void Accumulate(V3 image, int a, int b, V3 first, (int Axis, double Value, RoomMaterial Material)[] surfs) {
			var (p, q, c) = Ray(s, image, dst, surfs, a, b);
			if (s.Obstacles.Count > 0) { double T = Through(s, src, image, first, dst, surfs, a, b); p *= T; q *= T; c *= T; }
			// Distance is floored at NearLimitM so 1/L² stays bounded near the source.
			double L = Math.Max((dst - image).Length, NearLimitM);
			// Receiver polarisation keeps only matching world components: Vertical keeps z, and
			// the default keeps all three.
			var rx = s.RxPolarisation switch {
				RxPolarisation.Vertical => (Complex.Zero, Complex.Zero, c),
				RxPolarisation.HorizontalX => (p, Complex.Zero, Complex.Zero),
				RxPolarisation.HorizontalY => (Complex.Zero, q, Complex.Zero),
				_ => (p, q, c),
			};
			if (s.Interference) {
				// u = e^(-jkL)/L gives the spherical-wave amplitude and phase.
				var u = Complex.FromPolarCoordinates(1.0 / L, -k * L);
				ex += rx.Item1 * u; ey += rx.Item2 * u; ez += rx.Item3 * u;
			} else power += (N2(rx.Item1) + N2(rx.Item2) + N2(rx.Item3)) / (L * L);
		}
	}

	/// <summary>
	/// Traces source → first reflection point → second reflection point → receiver and multiplies
	/// every obstacle's amplitude transmission over each leg.
	/// </summary>
	private double Through(RoomSetup set, V3 from, V3 image, V3 first, V3 to, (int Axis, double Value, RoomMaterial Material)[] surfaces, int a, int b) {
		V3 p1, p2;
		// For the direct path both points are the source, so the first leg collapses to a single
		// point.
		if (a < 0) p1 = p2 = from;
		else if (b < 0) p1 = p2 = Meet(image, to, surfaces[a]);
		else { p2 = Meet(image, to, surfaces[b]); p1 = Meet(first, p2, surfaces[a]); }
		double T = 1.0;
		foreach (var o in set.Obstacles) {
			// An endpoint inside the solid is not a crossing to attenuate.
			if (o.Contains(to.X, to.Y, to.Z) || o.Contains(from.X, from.Y, from.Z)) continue;
			T *= o.AmplitudeThrough(FrequencyHz, set, from.X, from.Y, from.Z, p1.X, p1.Y, p1.Z);
			if (b >= 0) T *= o.AmplitudeThrough(FrequencyHz, set, p1.X, p1.Y, p1.Z, p2.X, p2.Y, p2.Z);
			T *= o.AmplitudeThrough(FrequencyHz, set, p2.X, p2.Y, p2.Z, to.X, to.Y, to.Z);
		}
		return T;
	}

	/// <summary>
	/// Point where the line p→q crosses the plane axis = value, not limited to the segment. For
	/// example, p.z = 1, q.z = 3 and the plane z = 2 give ft = 0.5, the midpoint. A line parallel
	/// to the plane returns p.
	/// </summary>
	private static V3 Meet(V3 p, V3 q, (int Axis, double Value, RoomMaterial Material) surface) {
		double den = q[surface.Item1] - p[surface.Item1];
		double ft = Math.Abs(den) < 1e-12 ? 0 : (surface.Item2 - p[surface.Item1]) / den;
		return new V3(p.X + (q.X - p.X) * ft, p.Y + (q.Y - p.Y) * ft, p.Z + (q.Z - p.Z) * ft);
	}

	/// <summary>
	/// The six room faces, in the order floor, ceiling, walls at x = 0 and Width, walls at y = 0
	/// and Depth; PowerDbm and Ray use these indices as a and b.
	/// </summary>
	private static (int Axis, double Value, RoomMaterial Material)[] Surfaces(RoomSetup set) => [
		(2, 0, set.Floor), (2, set.Height, set.Ceiling),
		(0, 0, set.Walls), (0, set.Width, set.Walls),
		(1, 0, set.Walls), (1, set.Depth, set.Walls),
	];

	/// <summary>
	/// Reflects one coordinate across the plane: z = 1 across a ceiling at 3 becomes 5.
	/// </summary>
	private static V3 Mirror(V3 p, (int Axis, double Value, RoomMaterial Material) surface) =>
		p.With(surface.Axis, 2.0 * surface.Value - p[surface.Axis]);

	private static double Sq(double v) => v * v;

	private static double N2(Complex c) => c.Real * c.Real + c.Imaginary * c.Imaginary;

	/// <summary>Field vector of one ray from an image to the receiver, reflected off surfaces a and b.</summary>
	private (Complex, Complex, Complex) Ray(RoomSetup s, V3 image, V3 dst, (int Axis, double Value, RoomMaterial Material)[] surfaces, int a, int b) {
		var d = dst - image;
		double len = d.Length;
		if (len < 1e-12) return (Complex.Zero, Complex.Zero, Complex.Zero);
		// Flipping the reflected axes turns the image→receiver direction into the departure
		// direction from the real source. For example, a floor image sees the ray going up, but
		// the real source emits it downward.
		var k = d * (1.0 / len);
		if (a >= 0) k = k.With(surfaces[a].Axis, -k[surfaces[a].Axis]);
		if (b >= 0) k = k.With(surfaces[b].Axis, -k[surfaces[b].Axis]);
		var E = FieldVector(s, k);
		for (int i = 0; i < 2; i++) {
			int axis = i == 0 ? a : b;
			if (axis < 0) break;
			var (n, _, m) = surfaces[axis];
			// basis is normal to the plane of incidence; at normal incidence the cross product
			// vanishes, so another axis is used instead.
			var basis = V3.Cross(k, V3.Unit(n));
			double bl = basis.Length;
			if (bl < 1e-9) { basis = V3.Cross(k, V3.Unit((n + 1) % 3)); bl = basis.Length; }
			basis *= 1.0 / bl;
			// within is the in-plane transverse direction before reflection, and across is the
			// matching direction after reflection.
			var within = V3.Cross(basis, k);
			var outgoing = k.With(n, -k[n]);
			var across = V3.Cross(basis, outgoing);
			// pc scales the component normal to the plane of incidence and qc the in-plane one;
			// the cosine of incidence is |k[n]|.
			var (pc, qc) = m.Reflection(_eps.TryGetValue(m, out var zc) ? zc : m.Permittivity(FrequencyHz), Math.Abs(k[n]));
			var newX = E.Item1 * basis.X + E.Item2 * basis.Y + E.Item3 * basis.Z;
			var newWithin = E.Item1 * within.X + E.Item2 * within.Y + E.Item3 * within.Z;
			newX *= pc;
			newWithin *= qc;
			// The field is rebuilt from only the two transverse components; any part along k is
			// dropped.
			E = (newX * basis.X + newWithin * across.X, newX * basis.Y + newWithin * across.Y, newX * basis.Z + newWithin * across.Z);
			// The reflected direction becomes the incident direction for surface b.
			k = outgoing;
		}
		return E;
	}

	/// <summary>Local spherical phasor at world direction, including gain, polarisation and orientation.</summary>
	private (Complex, Complex, Complex) FieldVector(RoomSetup s, V3 k) {
		// The antenna-frame direction is used to read θ̂ = (cosθcosφ, cosθsinφ, -sinθ) and φ̂ =
		// (-sinφ, cosφ, 0).
		var (kx, ky, kz) = ToAntenna(s, k.X, k.Y, k.Z);
		double r = Math.Sqrt(kx * kx + ky * ky + kz * kz);
		double theta = Math.Acos(Math.Clamp(kz / r, -1.0, 1.0)), phi = Math.Atan2(ky, kx);
		var (et, ep) = FieldAt(theta * 180.0 / Math.PI, (phi < 0 ? phi + 2 * Math.PI : phi) * 180.0 / Math.PI);
		double ct = Math.Cos(theta), st = Math.Sin(theta), cp = Math.Cos(phi), sp = Math.Sin(phi);
		var lx = et * (ct * cp) - ep * sp; var ly = et * (ct * sp) + ep * cp; var lz = et * -st;
		var W = FromAntenna(s, lx, ly, lz);
		double norm = Math.Sqrt(N2(W.Item1) + N2(W.Item2) + N2(W.Item3));
		// The gain table sets the magnitude and the far field only sets polarisation and phase: 3
		// dBi gives an amplitude of about 1.41. A vanishing field puts all amplitude on x.
		double gain = Math.Sqrt(Math.Pow(10.0, GainDbi(kx, ky, kz) / 10.0));
		if (norm < 1e-30) return (gain, Complex.Zero, Complex.Zero);
		double renormalise = gain / norm;
		return (W.Item1 * renormalise, W.Item2 * renormalise, W.Item3 * renormalise);
	}

	private (Complex ETheta, Complex EPhi) FieldAt(double thetaDeg, double phiDeg) {
		var (t0, t1, ft) = Bracket(_ff.ThetaDeg, thetaDeg, false);
		var (p0, p1, fp) = Bracket(_ff.PhiDeg, phiDeg, true);
		// Real and imaginary parts are interpolated linearly, using the same bracketing as
		// GainDbi.
		Complex Mix(Complex[,] e) => (1 - ft) * ((1 - fp) * e[t0, p0] + fp * e[t0, p1]) + ft * ((1 - fp) * e[t1, p0] + fp * e[t1, p1]);
		return (Mix(_eTheta), Mix(_ePhi));
	}

	private static (Complex, Complex, Complex) FromAntenna(RoomSetup s, Complex x, Complex y, Complex z) {
		var (cr, sr, ct, st, cw, sw) = Trig.Of(s);
		// Applies roll about y, then tilt about x, then yaw about z.
		var x1 = x * cr + z * sr; var z2 = -x * sr + z * cr;
		var y3 = y * ct - z2 * st; var z4 = y * st + z2 * ct;
		return (x1 * cw - y3 * sw, x1 * sw + y3 * cw, z4);
	}

	public static (double, double, double) FromAntenna(RoomSetup s, double x, double y, double z) {
		var (a, b, c) = FromAntenna(s, (Complex)x, (Complex)y, (Complex)z);
		return (a.Real, b.Real, c.Real);
	}

	/// <summary>Inverse of <see cref="FromAntenna(RoomSetup, double, double, double)"/> (the unitary transpose): world components to antenna-local.</summary>
	public static (double, double, double) ToAntenna(RoomSetup s, double x, double y, double z) {
		var (cr, sr, ct, st, cw, sw) = Trig.Of(s);
		// Undoes yaw, then tilt, then roll, in reverse order.
		double x1 = x * cw + y * sw, z2 = -x * sw + y * cw;
		double y3 = z * st + z2 * ct, z4 = -z2 * st + z * ct;
		return (x1 * cr - z4 * sr, y3, x1 * sr + z4 * cr);
	}

	/// <summary>
	/// Coverage over a horizontal plane, sampled at cell centres. Parallel over rows.
	/// </summary>
	public double[,] Plane(RoomSetup s, double z, int nx, int ny) {
		var g = new double[nx, ny];
		Parallel.For(0, nx, i => {
			// Each task writes only its own row. Cell centres: Width 4 with nx 4 gives x = 0.5,
			// 1.5, 2.5 and 3.5.
			for (int j = 0; j < ny; j++) g[i, j] = PowerDbm(s, (i + 0.5) * s.Width / nx, (j + 0.5) * s.Depth / ny, z);
		});
		return g;
	}

	/// <summary>Fraction of cells at or above the sensitivity, with the plane's minimum and maximum.</summary>
	public static (double Fraction, double MinDbm, double MaxDbm) Summary(double[,] plane, double sensitivityDbm) {
		int total = 0, covered = 0;
		// An empty plane returns fraction 0 with min = MaxValue and max = MinValue.
		double min = double.MaxValue, max = double.MinValue;
		foreach (double v in plane) {
			total++;
			if (v >= sensitivityDbm) covered++;
			min = Math.Min(min, v);
			max = Math.Max(max, v);
		}
		return (total > 0 ? (double)covered / total : 0, min, max);
	}

	/// <summary>
	/// Returns two indices and the weight of the second, assuming an ascending grid. For a periodic
	/// phi grid 0..355 in steps of 5, v = 357 gives (71, 0, 0.4). Outside a non-periodic grid the
	/// edge value is used with weight 0.
	/// </summary>
	private static (int, int, double) Bracket(double[] grid, double v, bool periodic) {
		int n = grid.Length;
		if (n == 1) return (0, 0, 0);
		if (periodic) {
			if (v >= grid[0] && v <= grid[n - 1]) {
				int i = Below(grid, v);
				return (i, i + 1, Frac(grid[i], grid[i + 1], v));
			}
			return (n - 1, 0, Frac(grid[n - 1], grid[0] + 360.0, v < grid[0] ? v + 360.0 : v));
		}
		if (v <= grid[0]) return (0, 0, 0);
		if (v >= grid[n - 1]) return (n - 1, n - 1, 0);
		int j = Below(grid, v);
		return (j, j + 1, Frac(grid[j], grid[j + 1], v));
	}

	private static int Below(double[] grid, double v) {
		// Finds the largest lo with grid[lo] <= v while keeping hi = lo + 1 valid; v = grid[n-1]
		// gives n-2.
		int lo = 0, hi = grid.Length - 1;
		while (hi - lo > 1) {
			int mid = (lo + hi) >> 1;
			if (grid[mid] <= v) lo = mid;
			else hi = mid;
		}
		return lo;
	}

	private static double Frac(double a, double b, double v) {
		// The negated test also returns 0 for NaN and for reversed or zero-width intervals.
		if (!(b - a > 1e-12)) return 0;
		return Math.Clamp((v - a) / (b - a), 0.0, 1.0);
	}

	/// <summary>
	/// Cached cosines and sines of the setup's roll, tilt and yaw.
	/// </summary>
	private sealed record Trig(RoomSetup Setup, double Cr, double Sr, double Ct, double St, double Cw, double Sw) {
		private static Trig? _last;
		public static (double Cr, double Sr, double Ct, double St, double Cw, double Sw) Of(RoomSetup s) {
			var last = _last;
			if (last is null || !ReferenceEquals(last.Setup, s)) {
				double r = s.RollDeg * Math.PI / 180.0, t = s.TiltDeg * Math.PI / 180.0, w = s.YawDeg * Math.PI / 180.0;
				_last = last = new Trig(s, Math.Cos(r), Math.Sin(r), Math.Cos(t), Math.Sin(t), Math.Cos(w), Math.Sin(w));
			}
			return (last.Cr, last.Sr, last.Ct, last.St, last.Cw, last.Sw);
		}
	}

	/// <summary>
	/// Minimum path length used in PowerDbm.
	/// </summary>
	public const double NearLimitM = 0.1;

	/// <summary>
	/// Axis-aligned reflecting faces of the setup's solid obstacles, cached per setup.
	/// </summary>
	private sealed class ObstacleFaces {
		private static ObstacleFaces? _last;
		public RoomSetup Setup = default!;
		public (int Axis, double Value, RoomMaterial Material)[] Planes = [];
		public (int Normal, double Ulo, double Uhi, double Vlo, double Vhi)[] Bounds = [];

		public static ObstacleFaces Of(RoomSetup s) {
			var c = _last;
			if (c is not null && ReferenceEquals(c.Setup, s)) return c;
			var planes = new List<(int, double, RoomMaterial)>();
			var bounds = new List<(int, double, double, double, double)>();
			foreach (var o in s.Obstacles) {
				if (o.Kind == ObstacleKind.Person || o.Material.Kind == MaterialKind.Absorber) continue;
				// The box runs from floor level to the obstacle height.
				var lo = new[] { Math.Max(o.X - o.SizeX / 2.0, 0), Math.Max(o.Y - o.SizeY / 2.0, 0), 0.0 };
				var hi = new[] { Math.Min(o.X + o.SizeX / 2.0, s.Width), Math.Min(o.Y + o.SizeY / 2.0, s.Depth), Math.Min(o.Height, s.Height) };
				for (int n = 0; n < 3; n++) {
					var (ua, va) = ((n + 1) % 3, (n + 2) % 3);
					foreach (int side in new[] { -1, 1 }) {
						double v = side < 0 ? lo[n] : hi[n];
						if (n == 2 && side < 0) continue;
						if (v <= 0 || (n == 0 && v >= s.Width) || (n == 1 && v >= s.Depth) || (n == 2 && v >= s.Height)) continue;
						planes.Add((n, v, o.Material));
						// The extents on axes (n+1)%3 and (n+2)%3 match the order PowerDbm checks.
						bounds.Add((side, lo[ua], hi[ua], lo[va], hi[va]));
					}
				}
			}
			_last = c = new ObstacleFaces { Setup = s, Planes = planes.ToArray(), Bounds = bounds.ToArray() };
			return c;
		}
	}

	/// <summary>
	/// The indexer maps 0 to X, 1 to Y and anything else to Z; With returns a copy with one axis
	/// replaced.
	/// </summary>
	private readonly record struct V3(double X, double Y, double Z) : IEquatable<V3> {
		public double X { get; init; } = X;
		public double Y { get; init; } = Y;
		public double Z { get; init; } = Z;
		public double this[int axis] => axis == 0 ? X : axis == 1 ? Y : Z;
		public V3 With(int axis, double v) => axis == 0 ? this with { X = v } : axis == 1 ? this with { Y = v } : this with { Z = v };
		public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
		public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static V3 operator *(V3 a, double f) => new(a.X * f, a.Y * f, a.Z * f);
		public static V3 Cross(V3 a, V3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
		public static V3 Unit(int axis) => axis == 0 ? new(1, 0, 0) : axis == 1 ? new(0, 1, 0) : new(0, 0, 1);
	}
}
