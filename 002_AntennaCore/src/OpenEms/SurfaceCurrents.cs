namespace AntennaCore.OpenEms;

using System.Numerics;
using AntennaCore.Geometry;
using AntennaCore.Model;
using PureHDF;

/// <summary>
/// Current flow on the conductors, from the tangential magnetic field just off each
/// conductor. Magnetic field, not electric: the PEC boxes' electric field is zero by
/// construction.
/// </summary>
public static class SurfaceCurrents
{
	public const string BoxName = "current";

	/// <summary>A copper layer's two dump names: just above and just below.</summary>
	public static string DumpName(int metalIndex, bool above) => $"{BoxName}_{metalIndex}_{(above ? "hi" : "lo")}";

	/// <summary>Each side of a 3-D body's box faces, for a wall dump: `current_vol{v}_{b}_{f}` with <paramref name="face"/> 0-5.</summary>
	public static string FaceDumpName(int volume, int box, int face) => $"{BoxName}_vol{volume}_{box}_{face}";

	/// <summary>A volume's faces as (volume, index, box, bounds, face), the naming shared by the XML and the readback.</summary>
	public static IEnumerable<(EvaluatedVolume Volume, int Index, int Box, Box3 Bounds, int Face)> VolumeFaces(EvaluatedModel model)
	{
		// The index counts every metal volume, including the cylinders and meshed bodies skipped
		// below. It is taken before the skip so that face names line up with the same numbering
		// everywhere.
		var vi = 0;
		foreach (var vol in model.Volumes.Where(v => v.Material == VolumeMaterial.Metal))
		{
			var index = vi++;
			if (vol.Cylinder != null || vol.Mesh != null)
				continue;
			for (var bi = 0; bi < vol.Boxes.Count; bi++)
				for (var face = 0; face < 6; face++)
					yield return (vol, index, bi, vol.Boxes[bi], face);
		}
	}

	/// <summary>A 3-D metal body's dump: `current_body{v}`.</summary>
	public static string BodyDumpName(int volume) => $"{BoxName}_body{volume}";

	/// <summary>Each 3-D metal body with a <see cref="EvaluatedVolume.Mesh"/>, paired with its index among the metal volumes.</summary>
	public static IEnumerable<(EvaluatedVolume Volume, int Index)> MetalBodies(EvaluatedModel model)
	{
		var vi = 0;
		foreach (var b in model.Volumes.Where(v => v.Material == VolumeMaterial.Metal))
		{
			// Taken before the mesh test, so a body's index is its position among all metal
			// volumes, not among meshed ones only.
			var c = vi++;
			if (b.Mesh != null)
				yield return (b, c);
		}
	}

	/// <summary>A via's current probe file name.</summary>
	public static string ViaProbeName(int via) => $"via_it_{via}";

	internal static double Low(Box3 b, int axis) => axis == 0 ? b.MinX : axis == 1 ? b.MinY : b.MinZ;
	internal static double High(Box3 b, int axis) => axis == 0 ? b.MaxX : axis == 1 ? b.MaxY : b.MaxZ;

	/// <summary>Whether the simulation directory already has current dumps.</summary>
	public static bool HasDumps(string simDir)
		=> Directory.Exists(simDir) && Directory.GetFiles(simDir, $"{BoxName}_*_hi.h5").Length > 0;

	/// <summary>
	/// Reads the dumps and returns the surface current normalized to the feed voltage.
	/// </summary>
	/// <param name="voltageProbe">the voltage probe file at the feed, which the current is normalized against</param>
	public static SurfaceCurrentResult Read(string simDir, EvaluatedModel model, string voltageProbe)
	{
		var layers = new List<CurrentLayer>();
		double frequency = 0;
		double volts = 0; // the feed voltage, from its probe

		double Volts(double hz)
		{
			// Zero means the probe has not been read yet. The voltage is read once, at the first
			// frequency asked for, and reused by every later call.
			if (volts == 0)
			{
				var (t, v) = PortResults.ReadProbe(Path.Combine(simDir, voltageProbe));
				volts = (PortResults.Dft(t, v, [hz])[0] * 2).Magnitude;
				// The throw means the divisions by the voltage below never divide by zero.
				if (volts <= 0)
					throw new InvalidDataException("no voltage at the feed at this frequency");
			}
			return volts;
		}

		var layerIndex = 0;
		foreach (var layer in model.MetalLayers)
		{
			// The index advances even for layers that are skipped, so dump names stay tied to the
			// layer's position.
			var i = layerIndex++;
			var pathA = Path.Combine(simDir, $"{DumpName(i, false)}.h5");
			var pathB = Path.Combine(simDir, $"{DumpName(i, true)}.h5");
			if (!File.Exists(pathA) || !File.Exists(pathB))
				continue;

			// A PCB trace is a surface of its own and the RF current flows on both sides, so
			// their difference across the faces is the current in the sheet.
			var below = ReadPlaneChecked(pathA);
			var above = ReadPlaneChecked(pathB);
			// The two planes are differenced point by point on the same flat index, so their grids
			// must have equal sizes.
			if (below.X.Length != above.X.Length || below.Y.Length != above.Y.Length)
				throw new InvalidDataException($"the field planes around {layer.Name} do not match");

			frequency = above.FrequencyHz;
			Volts(frequency);
			var nx = above.X.Length;
			var ny = above.Y.Length;
			var j = new double[nx, ny];
			for (var ix = 0; ix < nx; ix++)
			{
				for (var iy = 0; iy < ny; iy++)
				{
					// X-major flat index, matching the layout ReadPlane returns. With ny=4, point
					// (1,2) is k=6.
					var k = ix * ny + iy;
					// H x n: Hx is the y component, Hy the x one, and n is -z on the low side and +z on the high side.
					var ax = -(above.Hy[k] - below.Hy[k]);
					var ay = above.Hx[k] - below.Hx[k];
					// The magnitude of a complex 2-vector, sqrt(|ax|²+|ay|²), per volt at the
					// feed.
					j[ix, iy] = Math.Sqrt((ax.Magnitude * ax.Magnitude) + (ay.Magnitude * ay.Magnitude)) / volts;
				}
			}
			layers.Add(new CurrentLayer { Layer = layer.Name, MetalIndex = layer.MetalIndex, Z = layer.Z, X = above.X, Y = above.Y, J = j });
		}

		// Each side of each metal box is a dump; the two field components parallel to
		// that side give the surface current.
		var faces = new List<CurrentFace>();
		foreach (var (volume, index, box, bounds, face) in VolumeFaces(model))
		{
			var path = Path.Combine(simDir, $"{FaceDumpName(index, box, face)}.h5");
			if (!File.Exists(path))
				continue;
			var f = ReadBoxChecked(path);
			frequency = f.Frequency;
			var feedVolts = Volts(frequency);

			// Faces run in pairs along each axis: even is the low side, odd the high side. Face 3
			// is axis 1 on the high side, with tangential axes x and z.
			var axis = face / 2;
			var (t0, t1) = (axis == 0 ? 1 : 0, axis == 2 ? 1 : 2);
			var u = f.Lines[t0];
			var v = f.Lines[t1];
			var j = new double[u.Length, v.Length];
			for (var i0 = 0; i0 < u.Length; i0++)
				for (var i1 = 0; i1 < v.Length; i1++)
				{
					// The normal axis stays at index 0, the dump's first line across that face.
					var idx = new int[3];
					idx[t0] = i0;
					idx[t1] = i1;
					// Crossing H with the face normal only rotates the two tangential components,
					// so their magnitude is the current's magnitude.
					var a = f.H(t0, idx);
					var b = f.H(t1, idx);
					j[i0, i1] = Math.Sqrt((a.Magnitude * a.Magnitude) + (b.Magnitude * b.Magnitude)) / feedVolts;
				}
			faces.Add(new CurrentFace
			{
				Volume = volume.Name,
				Axis = axis,
				Side = face % 2 == 0 ? -1 : 1,
				At = face % 2 == 0 ? Low(bounds, axis) : High(bounds, axis),
				U0 = Low(bounds, t0),
				U1 = High(bounds, t0),
				V0 = Low(bounds, t1),
				V1 = High(bounds, t1),
				U = u,
				V = v,
				J = j
			});
		}

		// A via's current is its explicit probe against the feed's.
		var vias = new List<CurrentVia>();
		// At this point the frequency can only have come from a layer or face dump.
		if (frequency > 0)
		{
			Complex? source = null;
			for (var i = 0; i < model.Vias.Count; i++)
			{
				var path = Path.Combine(simDir, ViaProbeName(i));
				if (!File.Exists(path))
					continue;
				// Only I/O, format and data errors are swallowed; anything else propagates.
				try
				{
					// The feed probe's transform is read at most once and reused for every via. It
					// is not doubled here, because a via's value is the plain ratio of the two
					// transforms.
					if (source == null)
					{
						var (t, v) = PortResults.ReadProbe(Path.Combine(simDir, voltageProbe));
						source = PortResults.Dft(t, v, [frequency])[0];
					}
					var (viaT, viaV) = PortResults.ReadProbe(path);
					// A silent feed gives zero amps instead of a division by zero.
					var amps = source.Value.Magnitude > 0
						? (PortResults.Dft(viaT, viaV, [frequency])[0] / source.Value).Magnitude
						: 0;
					var via = model.Vias[i];
					// With the 0.3 default, the circumference is π·0.3/1000 ≈ 0.000942, so 1 A
					// gives about 1061 per unit length.
					var diameter = via.Diameter > 0 ? via.Diameter : 0.3;
					vias.Add(new CurrentVia
					{
						Name = via.Name,
						X = via.Position.X,
						Y = via.Position.Y,
						Z1 = via.Z1,
						Z2 = via.Z2,
						Amps = amps,
						// Amps over the barrel's circumference.
						J = amps / (Math.PI * diameter / 1000.0)
					});
				}
				catch (Exception e) when (e is IOException or FormatException or InvalidDataException)
				{
					// A partial dump is skipped the same as a missing one.
				}
			}
		}

		// A 3-D metal body's dump is a field box around it, read at each mesh vertex.
		var bodies = new List<CurrentBody>();
		foreach (var (volume, index) in MetalBodies(model))
		{
			var path = Path.Combine(simDir, $"{BodyDumpName(index)}.h5");
			if (!File.Exists(path))
				continue;
			var a = ReadBoxChecked(path);
			frequency = a.Frequency;
			bodies.Add(new CurrentBody { Volume = volume.Name, J = BodyCurrents(volume.Mesh!, a, Volts(frequency)) });
		}

		// Vias alone do not count as a result.
		if (layers.Count == 0 && faces.Count == 0 && bodies.Count == 0)
			throw new FileNotFoundException("no current dumps in the simulation folder");
		// The frequency reported is the one from the last dump read.
		return new SurfaceCurrentResult { FrequencyHz = frequency, Layers = layers, Faces = faces, Vias = vias, Bodies = bodies };
	}

	/// <summary>
	/// A 3-D body's surface current from its dump: the magnitude of the tangential
	/// magnetic field just off each mesh vertex, over the feed voltage.
	/// </summary>
	private static float[] BodyCurrents(TriangleMesh mesh, FieldBox f, double volts)
	{
		var vertices = mesh.Vertices;
		// Vertices are flat x,y,z triples, and faces are flat triples of vertex numbers; ×3 turns
		// a vertex number into its offset.
		var count = vertices.Length / 3;
		var normal = new double[count * 3];
		var faces = mesh.Faces;
		for (var i = 0; i < faces.Length; i += 3)
		{
			var a = faces[i] * 3;
			var b = faces[i + 1] * 3;
			var c = faces[i + 2] * 3;
			var ux = vertices[b] - vertices[a];
			var uy = vertices[b + 1] - vertices[a + 1];
			var uz = vertices[b + 2] - vertices[a + 2];
			var vx = vertices[c] - vertices[a];
			var vy = vertices[c + 1] - vertices[a + 1];
			var vz = vertices[c + 2] - vertices[a + 2];
			// The cross product u×v points along the normal given by the triangle's winding.
			var nx = (uy * vz) - (uz * vy);
			var ny = (uz * vx) - (ux * vz);
			var nz = (ux * vy) - (uy * vx);
			// The raw cross product's magnitude is twice the triangle's area, which
			// weights a vertex's normal by the faces it closes; normalized below.
			foreach (var o in new[] { a, b, c })
			{
				normal[o] += nx;
				normal[o + 1] += ny;
				normal[o + 2] += nz;
			}
		}

		var j = new float[count];
		for (var i = 0; i < count; i++)
		{
			var x = normal[3 * i];
			var y = normal[(3 * i) + 1];
			var z = normal[(3 * i) + 2];
			var len = Math.Sqrt((x * x) + (y * y) + (z * z));
			// A vertex that no face uses, or whose face normals cancel, keeps zero current.
			if (len <= 0)
				continue;
			x /= len;
			y /= len;
			z /= len;
			// Reading the field 0.1 mm off the surface along +n.
			var p = new[] { vertices[3 * i] + (x * 0.1), vertices[(3 * i) + 1] + (y * 0.1), vertices[(3 * i) + 2] + (z * 0.1) };
			var h = new Complex[3];
			for (var k = 0; k < 3; k++)
				h[k] = Trilinear(f, k, p);
			// Removing the normal part d·n leaves the tangential field.
			var d = (h[0] * x) + (h[1] * y) + (h[2] * z);
			var kx = h[0] - (d * x);
			var ky = h[1] - (d * y);
			var kz = h[2] - (d * z);
			j[i] = (float)(Math.Sqrt((kx.Magnitude * kx.Magnitude) + (ky.Magnitude * ky.Magnitude) + (kz.Magnitude * kz.Magnitude)) / volts);
		}
		return j;
	}

	/// <summary>A field component at a point by linear interpolation, clamped at the dumped region's edges.</summary>
	private static Complex Trilinear(FieldBox f, int component, double[] p)
	{
		var cell = new int[3];
		var fraction = new double[3];
		for (var axis = 0; axis < 3; axis++)
		{
			var line = f.Lines[axis];
			if (line.Length == 1 || p[axis] <= line[0]) // a one-line axis carries the box's own plane: clamp, never scale by it
			{
				cell[axis] = 0;
				fraction[axis] = 0;
			}
			else if (p[axis] >= line[^1])
			{
				// At or past the last line, interpolation uses the last cell at fraction 1.
				cell[axis] = line.Length - 2;
				fraction[axis] = 1;
			}
			else
			{
				var i = Array.BinarySearch(line, p[axis]);
				// An exact hit is capped at Length-2 so i+1 stays in range. A miss gives the
				// insertion point, and one less is the lower line. For lines [0,1,2] and p=1.5,
				// i=1 and the fraction is 0.5.
				i = i >= 0 ? Math.Min(i, line.Length - 2) : (~i) - 1;
				cell[axis] = i;
				fraction[axis] = (p[axis] - line[i]) / (line[i + 1] - line[i]);
			}
		}
		var value = Complex.Zero;
		for (var a = 0; a < 2; a++)
			for (var b = 0; b < 2; b++)
				for (var c = 0; c < 2; c++)
				{
					var w = (a == 0 ? 1 - fraction[0] : fraction[0]) * (b == 0 ? 1 - fraction[1] : fraction[1]) * (c == 0 ? 1 - fraction[2] : fraction[2]);
					// Zero weights are skipped, and the Min keeps a one-line axis from indexing
					// past its only line.
					if (w != 0)
						value += w * f.H(component, [Math.Min(cell[0] + a, f.Lines[0].Length - 1), Math.Min(cell[1] + b, f.Lines[1].Length - 1), Math.Min(cell[2] + c, f.Lines[2].Length - 1)]);
				}
		return value;
	}

	/// <summary>
	/// A complex value as openEMS writes it: a compound of <c>real</c> and <c>imag</c>,
	/// each member a 4- or 8-byte IEEE float.
	/// </summary>
	private struct Complex64 { public double real; public double imag; }

	private struct Complex32 { public float real; public float imag; }

	/// <summary>A dumped H-field box: its own grid lines per axis, and the three field components at every point.</summary>
	private sealed record FieldBox(double Frequency, double[][] Lines, Complex[] Values)
	{
		public Complex H(int component, int[] i)
		{
			var nx = Lines[0].Length;
			var ny = Lines[1].Length;
			var nz = Lines[2].Length;
			// The layout is component, then x, then y, then z. For sizes 2,3,4, H(1,[1,2,3]) is
			// ((1·2+1)·3+2)·4+3 = 47.
			return Values[(((component * nx) + i[0]) * ny + i[1]) * nz + i[2]];
		}
	}

	/// <summary>Reads a box dump, or says why not: the dump is written while the simulation runs, so one the simulation never finished writing is the plain case.</summary>
	private static FieldBox ReadBoxChecked(string path)
	{
		try
		{
			using var file = H5File.OpenRead(path);
			var lines = new[] { "x", "y", "z" }
				.Select(a => file.Dataset($"/Mesh/{a}").Read<double[]>().Select(v => Math.Round(v * 1000, 9)).ToArray())
				.ToArray();
			var d = file.Dataset("/FieldData/FD/f0");
			var frequency = d.Attribute("frequency").Read<double[]>()[0];
			var dims = d.Space.Dimensions;
			// The shape is checked before reading, so H's index arithmetic stays inside Values.
			if (dims.Length != 4 || dims[0] != 3 || (int)dims[1] != lines[0].Length || (int)dims[2] != lines[1].Length || (int)dims[3] != lines[2].Length)
				throw new InvalidDataException("unexpected field layout in " + Path.GetFileName(path));
			// A 16-byte element is a pair of doubles; any other size is read as a pair of floats.
			var values = d.Type.Size == 16
				? d.Read<Complex64[]>().Select(c => new Complex(c.real, c.imag)).ToArray()
				: d.Read<Complex32[]>().Select(c => new Complex(c.real, c.imag)).ToArray();
			return new FieldBox(frequency, lines, values);
		}
		catch (Exception e) when (e is not (IOException or InvalidDataException or OutOfMemoryException))
		{
			// IO, data and memory errors pass through unchanged; every other failure is reported
			// as an unfinished dump.
			throw new InvalidDataException(Path.GetFileName(path) + " is incomplete (" + e.Message + "); the simulation was probably stopped before it finished. Run it again.", e);
		}
	}

	/// <summary>Reads a plane dump, or says why not: the dump is written while the simulation runs, so one the simulation never finished writing is the plain case.</summary>
	private static (double FrequencyHz, double[] X, double[] Y, Complex[] Hx, Complex[] Hy) ReadPlaneChecked(string path)
	{
		try
		{
			return ReadPlane(path);
		}
		catch (Exception e) when (e is not (IOException or InvalidDataException or OutOfMemoryException))
		{
			throw new InvalidDataException(Path.GetFileName(path) + " is incomplete (" + e.Message + "); the simulation was probably stopped before it finished. Run it again.", e);
		}
	}

	private static (double FrequencyHz, double[] X, double[] Y, Complex[] Hx, Complex[] Hy) ReadPlane(string path)
	{
		using var file = H5File.OpenRead(path);

		// The grid lines are in metres; in mm, rounded to shed float noise.
		double[] ReadAxis(string axis) => file.Dataset($"/Mesh/{axis}").Read<double[]>().Select(v => Math.Round(v * 1000, 9)).ToArray();
		var x = ReadAxis("x");
		var y = ReadAxis("y");

		var d = file.Dataset("/FieldData/FD/f0");
		var frequency = d.Attribute("frequency").Read<double[]>()[0];
		// H0's shape is: component count, then one dimension per axis with x, then y, then z.
		var dims = d.Space.Dimensions;
		if (dims.Length != 4 || dims[0] != 3 || (int)dims[1] != x.Length || (int)dims[2] != y.Length)
			throw new InvalidDataException("unexpected field layout in " + Path.GetFileName(path));
		// The z count is also the stride between neighbouring (x,y) points at the first z line.
		var z = (int)dims[3]; // the z lines this plane is dumped over; the first is read

		var values = d.Type.Size == 16
			? d.Read<Complex64[]>().Select(c => new Complex(c.real, c.imag)).ToArray()
			: d.Read<Complex32[]>().Select(c => new Complex(c.real, c.imag)).ToArray();
		var n = x.Length * y.Length;
		var hx = new Complex[n];
		var hy = new Complex[n];
		for (var i = 0; i < n; i++)
		{
			hx[i] = values[i * z];
			// Hy is component 1, so it starts n points after Hx, each point z entries apart.
			hy[i] = values[(n + i) * z];
		}
		return (frequency, x, y, hx, hy);
	}
}
