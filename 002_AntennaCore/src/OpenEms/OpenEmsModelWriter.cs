/*
 * Turns an already-evaluated board model and its rectilinear mesh into one OpenEMS XML document.
 * Build is the entry point: it derives the excitation band from the sweep, writes the FDTD
 * settings, then appends property elements in a fixed order (volumes, dielectric layers, copper
 * layers, vias, holes, milling, ports with their probes, optional dumps) and finally the grid
 * lines. A single counter, nextId, is passed by ref to every helper, so the IDs follow the order
 * in which properties are appended. Overlaps are settled by primitive priority: 0 for dielectric
 * and probes, 5 for ports, 10 for metal, 20 for vacuum holes and milling. Each number goes through
 * F, so the text does not depend on the current culture.
 */
using System.Globalization;
using System.Xml.Linq;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.OpenEms;

/// <summary>
/// Writes the evaluated board model and mesh to an OpenEMS <c>antenna.xml</c>: the FDTD settings, metal and
/// dielectric properties, lumped ports with their probes, optional near-to-far-field, current and wave-field
/// dumps, and the rectilinear grid.
/// </summary>
public static class OpenEmsModelWriter
{
    /// <summary>Name of the model file inside a simulation's deployed directory.</summary>
    public const string ModelFileName = "antenna.xml";

    /// <summary>OpenEMS voltage-probe name for a port (1-based).</summary>
    public static string VoltageProbeName(int port) => $"port_ut_{port}";

    /// <summary>
    /// The order in which feed ports are listed: the excited feed (the first feed when none matches) comes
    /// first, the others keep their order.
    /// </summary>
    public static List<int> PortOrder(EvaluatedModel model, SimulationSettings sim)
    {
        // FindIndex gives -1 when no feed has the excited name, and Math.Max turns that into 0,
        // the first feed. With no feeds, the range below is empty and the list is empty.
        var excited = Math.Max(0, model.Feeds.FindIndex(f => f.Name == sim.ExcitedFeed));
        // The excited index sorts on key 0 and all others on key 1, then by index. Example: three
        // feeds with feed 2 excited gives the order [2, 0, 1].
        return Enumerable.Range(0, model.Feeds.Count).OrderBy(i => i == excited ? 0 : 1).ThenBy(i => i).ToList();
    }

    /// <summary>OpenEMS current-probe name for a port (1-based).</summary>
    public static string CurrentProbeName(int port) => $"port_it_{port}";

    /// <returns>The <c>antenna.xml</c> document for an already-evaluated model. The port carrying the source
    /// is 1-based.</returns>
    public static XDocument Build(EvaluatedModel model, Mesh mesh, SimulationSettings sim, int excitedPort = 1)
    {
        // Example: a sweep of 1 to 3 GHz gives f0 = 2e9 and fc = max(1e9, 1e9) = 1e9, so f_max is
        // written as 3e9.
        var (f0, fc) = ExcitationBand(sim);
        var nextId = 0;
        // endCriteria is the dB setting turned into a linear power ratio. For example, -40 dB
        // becomes 1e-4.
        var fdtd = new XElement("FDTD",
            new XAttribute("NumberOfTimesteps", sim.MaxTimesteps),
            new XAttribute("endCriteria", F(Math.Pow(10, sim.EndCriteriaDb / 10.0))),
            // f_max: upper edge of the excitation band
            new XAttribute("f_max", F(f0 + fc)),
            new XElement("Excitation", new XAttribute("Type", 0), new XAttribute("f0", F(f0)), new XAttribute("fc", F(fc))),
            BoundaryElement(sim.Boundary));
        // Every material, metal, port and probe is appended here in the order below, and the IDs
        // come from the same sequence.
        var props = new XElement("Properties");

        foreach (var volume in model.Volumes)
        {
            var name = "volume_" + volume.Name;
            XElement material;
            if (volume.Material == VolumeMaterial.Metal)
            {
                material = new XElement("Metal", new XAttribute("ID", nextId++), new XAttribute("Name", name),
                    Fill(150, 150, 160, 200));
            }
            else
            {
                // A constant conductivity that gives the volume's loss tangent at the band centre:
                // 2π·f0·ε0·εr·tanδ. Example: f0 = 2e9, εr = 4.4, tanδ = 0.02 gives about 0.0098
                // S/m. At other frequencies the effective loss tangent scales as f0/f.
                var kappa = 2 * Math.PI * f0 * 8.8541878128e-12 * volume.EpsilonR * volume.LossTangent;
                material = new XElement("Material", new XAttribute("ID", nextId++), new XAttribute("Name", name),
                    Fill(200, 190, 160, 70),
                    new XElement("Property", new XAttribute("Epsilon", F(volume.EpsilonR)), new XAttribute("Kappa", F(kappa))));
            }

            // metal beats dielectric where they meet
            var priority = volume.Material == VolumeMaterial.Metal ? 10 : 0;
            // A triangle mesh takes precedence over a cylinder, and a cylinder over the volume's
            // boxes. Only one of the three forms is written.
            material.Add(new XElement("Primitives",
                volume.Mesh != null ? new[] { Polyhedron(priority, volume.Mesh) } :
                volume.Cylinder is { } cylinder ? CylinderPrimitives(priority, cylinder) : volume.Boxes.Select(b => Box(priority, b.MinX, b.MinY, b.MinZ, b.MaxX, b.MaxY, b.MaxZ))));
            props.Add(material);
        }

        foreach (var layer in model.DielectricLayers)
        {
            // Shapes are looked up under the layer's outline name. A layer with no shapes emits no
            // material, so it consumes no ID.
            var shapes = model.On(layer.Outline).ToList();
            if (shapes.Count == 0)
            {
                continue;
            }
            // Same conversion from loss tangent to conductivity as for dielectric volumes,
            // evaluated at f0.
            var kappa = 2 * Math.PI * f0 * 8.8541878128e-12 * layer.EpsilonR * layer.LossTangent;
            var material = new XElement("Material", new XAttribute("ID", nextId++),
                new XAttribute("Name", "dielectric_" + layer.Name),
                Fill(30, 140, 60, 120),
                new XElement("Property", new XAttribute("Epsilon", F(layer.EpsilonR)), new XAttribute("Kappa", F(kappa))));
            var primitives = new XElement("Primitives");
            foreach (var shape in shapes)
            {
                // Axis-aligned rectangles become boxes. Any other outline is extruded along z from
                // ZBottom by the layer thickness.
                if (shape.IsAxisRect)
                {
                    var r = shape.Bounds;
                    primitives.Add(Box(0, r.MinX, r.MinY, layer.ZBottom, r.MaxX, r.MaxY, layer.ZTop));
                }
                else
                {
                    primitives.Add(LinPoly(0, shape.Polygon, layer.ZBottom, layer.Thickness));
                }
            }

            material.Add(primitives);
            props.Add(material);
        }

        foreach (var layer in model.MetalLayers)
        {
            var shapes = model.On(layer.Name).ToList();
            if (shapes.Count == 0)
            {
                continue;
            }
            // Host layers come out grey. Board layers use the position-based palette in
            // MetalColor.
            var (r, g, b) = LayerColor(layer, model);
            var metal = new XElement("Metal", new XAttribute("ID", nextId++), new XAttribute("Name", "metal_" + layer.Name),
                Fill(r, g, b, 255));
            var primitives = new XElement("Primitives");
            foreach (var shape in shapes)
            {
                if (shape.IsAxisRect)
                {
                    var bounds = shape.Bounds;
                    // The box has the same z on both corners, so copper is modelled as a
                    // zero-thickness sheet at the layer height. Its priority of 10 lets it
                    // override dielectric.
                    primitives.Add(Box(10, bounds.MinX, bounds.MinY, layer.Z, bounds.MaxX, bounds.MaxY, layer.Z));
                }
                else
                {
                    primitives.Add(Polygon(10, shape.Polygon, layer.Z));
                }
            }

            metal.Add(primitives);
            props.Add(metal);
        }

        // via barrels: PEC boxes between Z1 and Z2
        if (model.Vias.Count > 0)
        {
            var viaMetal = new XElement("Metal", new XAttribute("ID", nextId++), new XAttribute("Name", "vias"),
                Fill(20, 20, 20, 255));
            var primitives = new XElement("Primitives");
            foreach (var via in model.Vias)
            {
                // The via barrel is a square of side 2·HalfSide centred on the via position.
                var h = via.HalfSide;
                var x1 = via.Position.X - h; var x2 = via.Position.X + h;
                var y1 = via.Position.Y - h; var y2 = via.Position.Y + h;
                if (!OnLine(mesh.X, x1) || !OnLine(mesh.X, x2) || !OnLine(mesh.Y, y1) || !OnLine(mesh.Y, y2))
                {
                    // sides off the mesh: collapse onto the nearest lines
                    x1 = x2 = Nearest(mesh.X, via.Position.X);
                    // The barrel becomes a zero-area box, that is a z-directed line at the mesh
                    // crossing nearest the via centre. A square whose sides do not all lie on mesh
                    // lines is never written.
                    y1 = y2 = Nearest(mesh.Y, via.Position.Y);
                }

                primitives.Add(Box(10, x1, y1, via.Z1, x2, y2, via.Z2));
            }

            viaMetal.Add(primitives);
            props.Add(viaMetal);
        }

        // holes: vacuum columns punched through the dielectric stack
        if (model.Holes.Count > 0)
        {
            // Host dielectric layers are excluded. The hole column spans from the lowest bottom to
            // the highest top of the remaining layers, and is skipped entirely when none remain.
            var dielZ = model.DielectricLayers.Where(d => !d.Host).ToList();
            if (dielZ.Count > 0)
            {
                var z1 = dielZ.Min(d => d.ZBottom);
                var z2 = dielZ.Max(d => d.ZTop);
                var hole = new XElement("Material", new XAttribute("ID", nextId++), new XAttribute("Name", "holes"),
                    Fill(255, 255, 255, 60), new XElement("Property", new XAttribute("Epsilon", "1"), new XAttribute("Kappa", "0")));
                var primitives = new XElement("Primitives");
                foreach (var h in model.Holes)
                {
                    // The half-side of a square whose area equals the circle's: side = d·√π/2.
                    // Example: d = 1 gives half ≈ 0.443 and side ≈ 0.886, so the area is π/4 ≈
                    // 0.785. Priority 20 puts the vacuum above both dielectric (0) and metal (10).
                    var half = h.Diameter / 2.0 * Math.Sqrt(Math.PI) / 2.0; // area-matched square
                    primitives.Add(Box(20, h.Position.X - half, h.Position.Y - half, z1, h.Position.X + half, h.Position.Y + half, z2));
                }

                hole.Add(primitives);
                props.Add(hole);
            }
        }

        // milling: vacuum corridors through the dielectric stack
        var millShapes = model.On("Milling").ToList();
        // The milled shapes are extruded through the same non-host z range as the holes, with the
        // same vacuum material and priority 20.
        if (millShapes.Count > 0)
        {
            var dielZ = model.DielectricLayers.Where(d => !d.Host).ToList();
            if (dielZ.Count > 0)
            {
                var z1 = dielZ.Min(d => d.ZBottom);
                var z2 = dielZ.Max(d => d.ZTop);
                var mill = new XElement("Material", new XAttribute("ID", nextId++), new XAttribute("Name", "milling"),
                    Fill(255, 255, 255, 60), new XElement("Property", new XAttribute("Epsilon", "1"), new XAttribute("Kappa", "0")));
                var primitives = new XElement("Primitives");
                foreach (var shape in millShapes)
                {
                    primitives.Add(LinPoly(20, shape.Polygon, z1, z2 - z1));
                }

                mill.Add(primitives);
                props.Add(mill);
            }
        }

        // Both local helpers are used only by the via loop above. OnLine accepts a line within
        // 1e-6 of the coordinate.
        bool OnLine(double[] lines, double x) => lines.Any(v => Math.Abs(v - x) < 1e-6);
        double Nearest(double[] lines, double x) => lines.MinBy(v => Math.Abs(v - x));

        // Port numbers are positions in this order, starting at 1. The excited feed therefore
        // becomes port 1, which matches the default excitedPort.
        var listedPorts = PortOrder(model, sim);
        for (var pos = 0; pos < listedPorts.Count; pos++)
        {
            var port = pos + 1;
            var feed = model.Feeds[listedPorts[pos]];
            var (start, stop, dir) = PortLine(feed);
            var (s, st) = SnapPort(start, stop, dir, mesh);
            // Ports with ascending mesh lines leave st above s after SnapPort, so sign is then +1.
            // It sets the direction of the excitation and the weight of each probe.
            var sign = Math.Sign(st[dir] - s[dir]);

            // A lumped resistor of the feed impedance fills the snapped port box and terminates
            // every port, whether or not it is excited.
            props.Add(new XElement("LumpedElement",
                new XAttribute("ID", nextId++), new XAttribute("Name", $"port_resist_{port}"),
                new XAttribute("Direction", dir), new XAttribute("Caps", 1),
                new XAttribute("R", F(feed.Impedance)),
                new XElement("Primitives", Box(5, s, st))));

            // only the port carrying the source radiates; the rest are resistive probe terminations
            if (port == excitedPort)
            {
                var ex = new double[3];
                // The excitation points against the port direction. Example: an x-directed port
                // with sign +1 gets Excite "-1,0,0".
                ex[dir] = -1 * sign;
                props.Add(new XElement("Excitation",
                    new XAttribute("ID", nextId++), new XAttribute("Name", $"port_excite_{port}"),
                    new XAttribute("Number", 0), new XAttribute("Type", 0), new XAttribute("Frequency", 0),
                    new XAttribute("Delay", 0), new XAttribute("Excite", $"{F(ex[0])},{F(ex[1])},{F(ex[2])}"),
                    new XElement("Primitives", Box(5, s, st))));
            }

            // The midpoint of the snapped port box, used to place both probes.
            var mid = new double[3];
            for (var a = 0; a < 3; a++)
            {
                mid[a] = 0.5 * (s[a] + st[a]);
            }

            // The voltage probe is a line along the port direction through the box centre, from
            // the start plane to the stop plane. Its weight of -sign matches the negative
            // excitation direction.
            var tip = (double[])mid.Clone(); tip[dir] = s[dir];
            var end = (double[])mid.Clone(); end[dir] = st[dir];
            props.Add(new XElement("ProbeBox",
                new XAttribute("ID", nextId++), new XAttribute("Name", VoltageProbeName(port)),
                new XAttribute("Number", 0), new XAttribute("Type", 0), new XAttribute("Weight", F(-sign)),
                new XElement("Primitives", Box(0, tip, end))));

            // The current probe is the port's cross-section, flattened to the mid-plane along the
            // port direction. For a vertical port at one x/y point this reduces to a single point
            // at mid height.
            var ct = (double[])s.Clone(); ct[dir] = mid[dir];
            var ce = (double[])st.Clone(); ce[dir] = mid[dir];
            props.Add(new XElement("ProbeBox",
                new XAttribute("ID", nextId++), new XAttribute("Name", CurrentProbeName(port)),
                new XAttribute("Number", 0), new XAttribute("Type", 1), new XAttribute("Weight", F(sign)),
                new XAttribute("NormDir", dir), new XElement("Primitives", Box(0, ct, ce))));
        }

        // Each optional dump helper appends its elements and advances the shared ID counter.
        if (sim.FarField)
        {
            AddNf2ffBox(props, mesh, sim, ref nextId);
        }

        if (sim.CurrentDistribution)
        {
            AddCurrentPlanes(props, model, mesh, sim, ref nextId);
            AddVolumeCurrentPlanes(props, model, mesh, sim, ref nextId);
            AddViaCurrentProbes(props, model, mesh, ref nextId);
            AddBodyCurrentBoxes(props, model, mesh, sim, ref nextId);
        }

        if (sim.WaveField)
        {
            AddWaveField(props, mesh, sim, ref nextId);
        }

        // A DeltaUnit of 0.001 makes every coordinate in the document, including the primitives
        // above, a value in millimetres.
        var grid = new XElement("RectilinearGrid",
            new XAttribute("DeltaUnit", "0.001"), new XAttribute("CoordSystem", 0),
            new XElement("XLines", Lines(mesh.X)),
            new XElement("YLines", Lines(mesh.Y)),
            new XElement("ZLines", Lines(mesh.Z)));
        var structure = new XElement("ContinuousStructure", new XAttribute("CoordSystem", 0), props, grid);

        // The FDTD settings come before the structure, and the grid closes the structure after all
        // properties.
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement("openEMS", fdtd, structure));
    }

    /// <summary>
    /// Mesh lines between the grid edge and the near-to-far-field box: 10 with the PML boundary, 4 otherwise.
    /// </summary>
    public static int Nf2ffInset(SimulationSettings sim) =>
        sim.Boundary == BoundaryType.PML_8 ? 10 : 4;

    /// <summary>
    /// Builds a closed box of six faces, each inset k mesh lines from the grid edge. Each face gets
    /// one frequency-domain E dump (type 10) and one H dump (type 11) at the far-field frequency.
    /// </summary>
    private static void AddNf2ffBox(XElement props, Mesh mesh, SimulationSettings sim, ref int id)
    {
        var k = Nf2ffInset(sim);
        // Each axis needs at least 2k+3 lines for the inset box to have room. Example: with PML, k
        // = 10, so 23 lines are needed. If any axis is shorter, no far-field box is written at
        // all.
        if (new[] { mesh.X, mesh.Y, mesh.Z }.Any(l => l.Length < 2 * k + 3))
        {
            return;
        }

        // The box runs from index k to index Length-k-1 on each axis. Example: 30 lines with k = 4
        // gives indices 4 and 25.
        var lo = new[] { mesh.X[k], mesh.Y[k], mesh.Z[k] };
        var hi = new[] { mesh.X[^(k + 1)], mesh.Y[^(k + 1)], mesh.Z[^(k + 1)] };
        var fd = F(sim.FarFieldFrequencyHz);
        for (var axis = 0; axis < 3; axis++)
        {
            for (var h = 0; h < 2; h++)
            {
                var start = (double[])lo.Clone();
                var stop = (double[])hi.Clone();
                if (h == 0)
                {
                    // The low face (h = 0) is the box flattened to its lower bound on this axis,
                    // and the high face (h = 1) is flattened to its upper bound. Faces are looked
                    // up as 2·axis + h.
                    stop[axis] = lo[axis];
                }
                else
                {
                    start[axis] = hi[axis];
                }

                var face = Nf2ff.Faces[2 * axis + h];
                foreach (var (field, dumpType) in new[] { ("E", 10), ("H", 11) })
                {
                    props.Add(new XElement("DumpBox",
                        new XAttribute("ID", id++),
                        new XAttribute("Name", $"nf2ff_{field}_{face}"),
                        new XAttribute("DumpType", dumpType), new XAttribute("DumpMode", 1), new XAttribute("FileType", 1),
                        new XElement("FD_Samples", fd), new XElement("Primitives", Box(0, start, stop))));
                }
            }
        }
    }

    /// <summary>
    /// A surface-current plane one mesh line outside each volume face listed by <c>SurfaceCurrents.VolumeFaces</c>,
    /// spanning that face.
    /// </summary>
    private static void AddVolumeCurrentPlanes(XElement props, EvaluatedModel model, Mesh mesh, SimulationSettings sim, ref int id)
    {
        var fd = F(sim.FarFieldFrequencyHz);
        var lines = new[] { mesh.X, mesh.Y, mesh.Z };
        foreach (var (_, body, boxIndex, b, face) in SurfaceCurrents.VolumeFaces(model))
        {
            // A face code encodes the axis as face/2 and the side as its parity. Example: face 5
            // is the high z face.
            var axis = face / 2;
            var high = face % 2 == 1;
            var inset = high ? 1 : -1;
            var at = high ? SurfaceCurrents.High(b, axis) : SurfaceCurrents.Low(b, axis);
            var l = lines[axis];
            // Finds the index of the line nearest to the face, then steps one line outward: down
            // for a low face, up for a high one. Faces whose outward line would be the first or
            // last grid line, or outside the grid, are skipped.
            var idx = Array.IndexOf(l, l.MinBy(x => Math.Abs(x - at))) + inset;
            if (idx < 1 || idx >= l.Length - 1)
            {
                continue;
            }

            var sMin = new[] { b.MinX, b.MinY, b.MinZ };
            var sMax = new[] { b.MaxX, b.MaxY, b.MaxZ };
            // The plane keeps the box's extent on the other two axes and is pinned to the chosen
            // line on this one.
            sMin[axis] = sMax[axis] = l[idx];
            props.Add(new XElement("DumpBox",
                new XAttribute("ID", id++), new XAttribute("Name", SurfaceCurrents.FaceDumpName(body, boxIndex, face)),
                new XAttribute("DumpType", 11), new XAttribute("DumpMode", 1), new XAttribute("FileType", 1),
                new XElement("FD_Samples", fd), new XElement("Primitives", Box(0, sMin, sMax))));
        }
    }

    /// <summary>
    /// A z-directed current probe for every via that has a mesh line strictly inside its barrel: on the inner
    /// line nearest the barrel's middle, spanning the mesh lines just outside the barrel in x and y.
    /// </summary>
    private static void AddViaCurrentProbes(XElement props, EvaluatedModel model, Mesh mesh, ref int id)
    {
        int Below(double[] ls, double v) => Math.Max(Array.FindLastIndex(ls, x => x < v - 1e-6), 0);
        int Above(double[] ls, double v) { var i = Array.FindIndex(ls, x => x > v + 1e-6); return i < 0 ? ls.Length - 1 : i; }
        for (var via = 0; via < model.Vias.Count; via++)
        {
            var v = model.Vias[via];
            var a = Math.Min(v.Z1, v.Z2);
            var b = Math.Max(v.Z1, v.Z2);
            // Only z lines strictly between the via ends count, whichever of Z1 and Z2 is lower. A
            // via with none gets no probe.
            var inner = mesh.Z.Where(z => z > a + 1e-6 && z < b - 1e-6).ToList();
            if (inner.Count == 0)
            {
                continue;
            }

            // The probe plane sits on the inner line closest to the barrel's middle. Its name is
            // derived from the via's index in the model's via list.
            var at = inner.MinBy(z => Math.Abs(z - (a + b) / 2.0));
            var h = v.HalfSide;
            var min = new[] { mesh.X[Below(mesh.X, v.Position.X - h)], mesh.Y[Below(mesh.Y, v.Position.Y - h)], at };
            var max = new[] { mesh.X[Above(mesh.X, v.Position.X + h)], mesh.Y[Above(mesh.Y, v.Position.Y + h)], at };
            props.Add(new XElement("ProbeBox",
                new XAttribute("ID", id++), new XAttribute("Name", SurfaceCurrents.ViaProbeName(via)),
                new XAttribute("Number", 0), new XAttribute("Type", 1), new XAttribute("Weight", "1"),
                new XAttribute("NormDir", 2), new XElement("Primitives", Box(0, min, max))));
        }
    }

    /// <summary>
    /// One surface-current dump box per metal body, enclosing the body's first box.
    /// </summary>
    private static void AddBodyCurrentBoxes(XElement props, EvaluatedModel model, Mesh mesh, SimulationSettings sim, ref int id)
    {
        var fd = F(sim.FarFieldFrequencyHz);
        var lines = new[] { mesh.X, mesh.Y, mesh.Z };
        foreach (var (volume, index) in SurfaceCurrents.MetalBodies(model))
        {
            // Only the body's first box is enclosed, so any further boxes of the same body lie
            // outside this dump unless they fit in the widened region.
            var box = volume.Boxes[0];
            // widened to the mesh lines two beyond the body on every side, clamped to the grid
            var min = new[] { box.MinX, box.MinY, box.MinZ };
            var max = new[] { box.MaxX, box.MaxY, box.MaxZ };
            for (var a = 0; a < 3; a++)
            {
                var l = lines[a];
                // Takes the last line at or below the box minimum, then moves two lines further
                // out, clamped to index 0. If there is no such line, -1 - 2 is also clamped to 0.
                var lo = Math.Max(0, Array.FindLastIndex(l, x => x <= min[a] + 1e-9) - 2);
                // Takes the first line at or above the box maximum plus two, clamped to the last
                // index. If there is no such line, the last index is used. Example: lines at each
                // integer from 0 to 10 and a box from 3.2 to 5.7 give a dump from 1 to 8.
                var hi = Math.Min(l.Length - 1, Array.FindIndex(l, x => x >= max[a] - 1e-9) is var h && h >= 0 ? h + 2 : l.Length - 1);
                min[a] = l[lo];
                max[a] = l[hi];
            }

            props.Add(new XElement("DumpBox",
                new XAttribute("ID", id++), new XAttribute("Name", SurfaceCurrents.BodyDumpName(index)),
                new XAttribute("DumpType", 11), new XAttribute("DumpMode", 1), new XAttribute("FileType", 1),
                new XElement("FD_Samples", fd), new XElement("Primitives", Box(0, min, max))));
        }
    }

    /// <summary>
    /// Two surface-current planes per metal layer, on the mesh lines either side of it, spanning the copper
    /// bounds plus a 0.5 margin in x/y.
    /// </summary>
    private static void AddCurrentPlanes(XElement props, EvaluatedModel model, Mesh mesh, SimulationSettings sim, ref int id)
    {
        // Without any copper bounds, no planes are written.
        var mb = model.MetalBounds();
        if (mb == null)
        {
            return;
        }

        var fd = F(sim.FarFieldFrequencyHz);
        var layer = 0;
        foreach (var l in model.MetalLayers)
        {
            // The layer index advances for every metal layer, skipped ones included, so a dump
            // name keeps the layer's position in the model.
            var li = layer++;
            var zi = Array.FindIndex(mesh.Z, z => Math.Abs(z - l.Z) < 1e-6);
            // The layer height must sit exactly on a z line, within 1e-6, and have a neighbouring
            // line on each side. Otherwise that layer gets no planes.
            if (zi <= 0 || zi + 1 >= mesh.Z.Length)
            {
                continue;
            }

            foreach (var below in new[] { false, true })
            {
                // below = false uses the previous z line and below = true the next one. The plane
                // spans the copper bounds widened by 0.5 mm in x and y.
                var pz = mesh.Z[below ? zi + 1 : zi - 1];
                props.Add(new XElement("DumpBox",
                    new XAttribute("ID", id++), new XAttribute("Name", SurfaceCurrents.DumpName(li, below)),
                    new XAttribute("DumpType", 11), new XAttribute("DumpMode", 1), new XAttribute("FileType", 1),
                    new XElement("FD_Samples", fd),
                    new XElement("Primitives", Box(0, mb.MinX - 0.5, mb.MinY - 0.5, pz, mb.MaxX + 0.5, mb.MaxY + 0.5, pz))));
            }
        }
    }

    /// <summary>
    /// A field dump named <c>wavefield</c> over the grid inset by 9 lines (PML) or 2, at the far-field frequency,
    /// with the wave-field sample step as its resolution.
    /// </summary>
    private static void AddWaveField(XElement props, Mesh mesh, SimulationSettings sim, ref int id)
    {
        // The inset is 9 lines with PML and 2 otherwise. It needs 2·inset+3 lines per axis, just
        // as the far-field box does, or no wave-field dump is written.
        var inset = sim.Boundary == BoundaryType.PML_8 ? 9 : 2;
        if (new[] { mesh.X, mesh.Y, mesh.Z }.Any(l => l.Length < 2 * inset + 3))
        {
            return;
        }

        var min = new[] { mesh.X[inset], mesh.Y[inset], mesh.Z[inset] };
        var max = new[] { mesh.X[^(inset + 1)], mesh.Y[^(inset + 1)], mesh.Z[^(inset + 1)] };
        // The same step is used on all three axes as the dump's optional resolution. DumpMode 2
        // differs from the mode 1 used by the surface dumps.
        var step = WaveField.SampleStepMm(sim.FarFieldFrequencyHz);
        props.Add(new XElement("DumpBox",
            new XAttribute("ID", id++), new XAttribute("Name", "wavefield"),
            new XAttribute("DumpType", 10), new XAttribute("DumpMode", 2), new XAttribute("FileType", 1),
            new XAttribute("OptResolution", $"{F(step)},{F(step)},{F(step)}"),
            new XElement("FD_Samples", F(sim.FarFieldFrequencyHz)), new XElement("Primitives", Box(0, min, max))));
    }

    /// <summary>Fill colour for copper layers: grey for host layers, orange and blue on the outside, then cycling
    /// violet, teal, olive and red for the inner layers.</summary>
    public static (byte R, byte G, byte B) LayerColor(EvaluatedLayer layer, EvaluatedModel model)
    {
        if (layer.Host)
        {
            return (140, 140, 140);
        }

        return MetalColor(layer.MetalIndex, model.BoardMetalCount);
    }

    /// <summary>The palette of <see cref="LayerColor"/>, usable for other objects (vias).</summary>
    public static (byte R, byte G, byte B) MetalColor(int metalIndex, int metalCount)
    {
        // Index 0 or below is the top layer. This test comes first, so a board with a single metal
        // layer gets orange, not blue.
        if (metalIndex <= 0)
        {
            return (224, 138, 43);   // top: orange
        }

        // Any index at or beyond the last board metal is treated as the bottom layer.
        if (metalIndex >= metalCount - 1)
        {
            return (45, 95, 200);    // bottom: blue
        }

        var cycle = new (byte, byte, byte)[] { (150, 70, 190), (30, 150, 150), (150, 150, 40), (200, 70, 110) };
        // Inner layers cycle from index 1. Example: with six metals, indices 1 to 4 get violet,
        // teal, olive and red. With eight metals, index 5 wraps back to violet.
        return cycle[(metalIndex - 1) % cycle.Length];
    }

    /// <summary>The excitation's centre frequency (the sweep centre) and bandwidth (half the sweep span, but at
    /// least half the centre frequency).</summary>
    public static (double F0, double Fc) ExcitationBand(SimulationSettings sim)
    {
        // Example: a sweep of 2.4 to 2.5 GHz gives f0 = 2.45e9. Half the span is only 0.05e9, so
        // fc becomes 0.5·f0 = 1.225e9, widening narrow sweeps to at least ±f0/2.
        var f0 = 0.5 * (sim.FStartGHz + sim.FStopGHz) * 1e9;
        var fc = Math.Max(0.5 * (sim.FStopGHz - sim.FStartGHz) * 1e9, 0.5 * f0);
        return (f0, fc);
    }

    /// <summary>
    /// Gives a feed's two end points in millimetres and the index of its axis (0 = x, 1 = y, 2 =
    /// z), ordered so that start is not above stop along that axis.
    /// </summary>
    public static (double[] Start, double[] Stop, int Dir) PortLine(EvaluatedFeed f)
    {
        double[] start;
        double[] stop;
        int dir;
        if (f.Mode == FeedMode.Vertical)
        {
            // Vertical feeds ignore Stop and run along z from Z1 to Z2 at the start point's x and
            // y.
            start = new[] { f.Start.X, f.Start.Y, f.Z1 };
            stop = new[] { f.Start.X, f.Start.Y, f.Z2 };
            dir = 2;
        }
        else
        {
            start = new[] { f.Start.X, f.Start.Y, f.Z1 };
            stop = new[] { f.Stop.X, f.Stop.Y, f.Z2 };
            // A horizontal feed is taken as x-directed when its X changes by more than 1e-9, and
            // as y-directed otherwise. Its end points still carry Z1 and Z2 as their heights.
            dir = Math.Abs(f.Stop.X - f.Start.X) > 1e-9 ? 0 : 1;
        }

        // Both whole points are swapped, not just the coordinate on the port axis.
        return start[dir] <= stop[dir] ? (start, stop, dir) : (stop, start, dir);
    }

    /// <summary>Snaps a port's ends to the nearest mesh lines; if they collapse along the port direction, the
    /// stop moves one line on, or the start one line back at the end of the mesh.</summary>
    public static (double[] Start, double[] Stop) SnapPort(double[] start, double[] stop, int dir, Mesh mesh)
    {
        // Uses strict < comparison, so among equally near lines the first in the array is kept.
        double Nearest(double[] lines, double v)
        {
            var best = lines[0];
            foreach (var x in lines)
            {
                if (Math.Abs(x - v) < Math.Abs(best - v))
                {
                    best = x;
                }
            }

            return best;
        }

        var lineSets = new[] { mesh.X, mesh.Y, mesh.Z };
        var s = new double[3];
        var st = new double[3];
        for (var a = 0; a < 3; a++)
        {
            s[a] = Nearest(lineSets[a], start[a]);
            st[a] = Nearest(lineSets[a], stop[a]);
        }

        if (st[dir] <= s[dir])
        {
            var lines = lineSets[dir];
            // s[dir] was taken from this array, so IndexOf finds its exact position.
            var i = Array.IndexOf(lines, s[dir]);
            if (i + 1 < lines.Length)
            {
                st[dir] = lines[i + 1];
            }
            else
            {
                s[dir] = lines[i - 1];
            }
        }

        return (s, st);
    }

    private static XElement BoundaryElement(BoundaryType b)
    {
        // MUR_1 writes the numeric code 2 on all six sides. Every other boundary value writes
        // PML_8 on all six.
        var side = b == BoundaryType.MUR_1 ? "2" : "PML_8";
        return new XElement("BoundaryCond",
            new XAttribute("xmin", side), new XAttribute("xmax", side),
            new XAttribute("ymin", side), new XAttribute("ymax", side),
            new XAttribute("zmin", side), new XAttribute("zmax", side));
    }

    /// <summary>
    /// Colours with alpha are for display only, and the simulation does not use them.
    /// </summary>
    private static XElement Fill(int r, int g, int b, int a) =>
        new("FillColor", new XAttribute("R", r), new XAttribute("G", g), new XAttribute("B", b), new XAttribute("a", a));

    /// <summary>
    /// Vertices are read from a flat array as x, y, z triples, and faces as triples of vertex
    /// indices into that list.
    /// </summary>
    private static XElement Polyhedron(int priority, TriangleMesh mesh)
    {
        var p = new XElement("Polyhedron", new XAttribute("Priority", priority));
        var v = mesh.Vertices;
        for (var i = 0; i < v.Length; i += 3)
        {
            p.Add(new XElement("Vertex", $"{F(v[i])},{F(v[i + 1])},{F(v[i + 2])}"));
        }

        var f = mesh.Faces;
        for (var i = 0; i < f.Length; i += 3)
        {
            p.Add(new XElement("Face", $"{f[i]},{f[i + 1]},{f[i + 2]}"));
        }

        return p;
    }

    private static XElement Box(int priority, double[] p1, double[] p2) =>
        Box(priority, p1[0], p1[1], p1[2], p2[0], p2[1], p2[2]);

    private static XElement Box(int priority, double x1, double y1, double z1, double x2, double y2, double z2) =>
        new("Box", new XAttribute("Priority", priority),
            new XElement("P1", new XAttribute("X", F(x1)), new XAttribute("Y", F(y1)), new XAttribute("Z", F(z1))),
            new XElement("P2", new XAttribute("X", F(x2)), new XAttribute("Y", F(y2)), new XAttribute("Z", F(z2))));

    /// <summary>XY outline polygon at a fixed z.</summary>
    private static XElement Polygon(int priority, IReadOnlyList<Point2> pts, double z)
    {
        // NormDir 2 makes the outline lie in the xy plane at the given elevation. X1 and X2 are
        // the point's x and y.
        var p = new XElement("Polygon", new XAttribute("Priority", priority), new XAttribute("NormDir", 2),
            new XAttribute("Elevation", F(z)), new XAttribute("QtyVertices", pts.Count));
        foreach (var v in pts)
        {
            p.Add(new XElement("Vertex", new XAttribute("X1", F(v.X)), new XAttribute("X2", F(v.Y))));
        }

        return p;
    }

    /// <summary>Thick XY outline polygon (dielectric layer or milled corridor) spanning <paramref name="length"/> along z.</summary>
    private static XElement LinPoly(int priority, IReadOnlyList<Point2> pts, double z, double length)
    {
        // The outline is extruded along z from the elevation by Length. A negative length would
        // extrude downward.
        var p = new XElement("LinPoly", new XAttribute("Priority", priority), new XAttribute("NormDir", 2),
            new XAttribute("Elevation", F(z)), new XAttribute("Length", F(length)), new XAttribute("QtyVertices", pts.Count));
        foreach (var v in pts)
        {
            p.Add(new XElement("Vertex", new XAttribute("X1", F(v.X)), new XAttribute("X2", F(v.Y))));
        }

        return p;
    }

    private static IEnumerable<XElement> CylinderPrimitives(int priority, Cylinder3 c)
    {
        XElement El(string kind, double z1, double z2, params XAttribute[] size) =>
            new(kind, new XAttribute("Priority", priority), size,
                new XElement("P1", new XAttribute("X", F(c.CX)), new XAttribute("Y", F(c.CY)), new XAttribute("Z", F(z1))),
                new XElement("P2", new XAttribute("X", F(c.CX)), new XAttribute("Y", F(c.CY)), new XAttribute("Z", F(z2))));

        // With no wall thickness, the cylinder is solid from MinZ to MaxZ.
        if (c.Wall <= 0)
        {
            yield return El("Cylinder", c.MinZ, c.MaxZ, new XAttribute("Radius", F(c.Radius)));
            yield break;
        }

        // The shell is centred on Radius − Wall/2, so its outer surface lies at Radius. Two end
        // discs of thickness Wall close it. Example: radius 5 and wall 1 give a shell from 4 to 5,
        // with caps at MinZ to MinZ+1 and at MaxZ−1 to MaxZ.
        yield return El("CylindricalShell", c.MinZ, c.MaxZ, new XAttribute("Radius", F(c.Radius - c.Wall / 2)), new XAttribute("ShellWidth", F(c.Wall)));
        yield return El("Cylinder", c.MinZ, c.MinZ + c.Wall, new XAttribute("Radius", F(c.Radius)));
        yield return El("Cylinder", c.MaxZ - c.Wall, c.MaxZ, new XAttribute("Radius", F(c.Radius)));
    }

    /// <summary>
    /// Mesh lines are written comma-separated in the array's own order.
    /// </summary>
    private static string Lines(double[] v) => string.Join(",", v.Select(F));

    /// <summary>
    /// Round-trip invariant XML number; values below 1e6 in magnitude are first rounded with
    /// <c>MeshGenerator.Round</c>.
    /// </summary>
    private static string F(double v) => (Math.Abs(v) < 1e6 ? MeshGenerator.Round(v) : v).ToString("R", CultureInfo.InvariantCulture);
}
