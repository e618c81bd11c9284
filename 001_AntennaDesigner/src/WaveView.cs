/*
 * Renders a simulated electric field as a glowing volume inside an orbiting 3D view. SetField
 * checks a WaveFieldResult, fixes the millimetre-to-scene mapping, builds per-axis lookup tables
 * and the board-and-box scene. UpdateValues turns either the field at the current phase or its
 * envelope into brightness values from 0 to 1 on a dB scale, and DrawOverlay ray-marches those
 * values into the rendered frame. The phase slider, the Play timer and AnimationFrames all move
 * the phase, and each change re-runs UpdateValues and then a redraw.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AntennaCore.Geometry;
using AntennaCore.OpenEms;
using AntennaDesigner.Render3D;

namespace AntennaDesigner;

/// <summary>The wave field of the run up close: a cloud, the brighter the stronger the field. Shown as the instant wave (which ripples away from the
/// antenna when animated) or as its envelope (where the wave stays, so standing waves are visible).</summary>
public sealed class WaveView : Orbit3DView
{
    /// <summary>
    /// The largest extent of the simulation box is scaled to this many scene units, so every field
    /// fills the view at the same size.
    /// </summary>
    private const double SceneSize = 2.4;

    private readonly Button _play = new()
    {
        Content = "▶ Play",
        Padding = new Thickness(10, 1),
        Margin = new Thickness(0, 0, 8, 0),
        MinWidth = 76
    };

    private readonly Slider _phase = new() { Minimum = 0, Maximum = 360, Width = 110, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _phaseText = new() { Width = 40, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _show = new() { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _box = new() { Name = "WaveBox", Content = "Box", IsChecked = true, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    private EvaluatedModel? _sceneModel;
    private readonly ComboBox _floor = new() { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Slider _density = new() { Minimum = 0.2, Maximum = 3.0, Value = 1.0, Width = 80, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Each tick advances the phase by 12°, so a full period takes 30 ticks, about 1.8 s.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(60) };

    private WaveFieldResult? _field;
    private float[] _instant = null!;
    private float[] _amplitude = null!;
    /// <summary>
    /// Brightness per grid sample, from 0 to 1, in the same order as the field arrays; DrawOverlay
    /// reads only this.
    /// </summary>
    private float[] _value = Array.Empty<float>();
    /// <summary>
    /// One lookup table per axis (x, y, z), rebuilt for each field.
    /// </summary>
    private Lut[] _lut = Array.Empty<Lut>();
    /// <summary>
    /// Scene units per millimetre; for a 200 × 150 × 100 mm box it is 2.4 / 200 = 0.012.
    /// </summary>
    private double _scale = 1;
    private (double X, double Y, double Z) _centre;

    public bool ShowBox
    {
        get => _box.IsChecked ?? false;
        set => _box.IsChecked = value;
    }

    protected override string ImageSuffix => "_wave";

    public WaveView() : base("Drag to rotate, wheel to zoom, double-click to reset")
    {
        SceneRadius = 1.75;
        _show.ItemsSource = new[] { "Wave (instant)", "Strength (envelope)" };
        _show.SelectedIndex = 0;
        _floor.ItemsSource = new[] { "20 dB", "30 dB", "40 dB", "50 dB" };
        _floor.SelectedIndex = 1; // points within 30 dB of the strongest point: the antenna and the ground, where the wave is
        ToolTip.SetTip(_show, "Wave: the field at one moment of the period, the wave fronts move with Play. Strength: the amplitude over the period.");
        ToolTip.SetTip(_floor, "The weakest field drawn, below the strongest point of the run");
        ToolTip.SetTip(_density, "How dense (opaque) the cloud is");
        AddToolbar(_play);
        AddToolbar(_phase);
        AddToolbar(_phaseText);
        AddToolbar(_show);
        AddToolbar(new TextBlock { Text = "Floor", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        AddToolbar(_floor);
        AddToolbar(new TextBlock { Text = "Density", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        AddToolbar(_density);
        ToolTip.SetTip(_box, "The outline of the simulation box (off: only the board and the field, for a picture or a GIF zoomed in)");
        AddToolbar(_box);

        // Ticking the box rebuilds the scene so that the edge tubes are added or dropped.
        _box.IsCheckedChanged += (_, _) =>
        {
            if (_field is { } f)
            {
                Scene.Content = SceneModel(_sceneModel, f);
            }
        };
        _play.Click += (_, _) => { if (_timer.IsEnabled) Stop(); else Start(); };
        _timer.Tick += (_, _) => _phase.Value = (_phase.Value + 12) % 360; // 30 frames a period, at the work the redraw takes
        _phase.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) UpdateValues(); };
        _show.SelectionChanged += (_, _) => UpdateValues();
        _floor.SelectionChanged += (_, _) => UpdateValues();
        // Density affects only compositing, so it skips UpdateValues and just redraws.
        _density.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) Redraw(); };
        DetachedFromVisualTree += (_, _) => Stop();
        // Starts in the empty state, showing the hint about recording the field.
        SetField(null, null, false);
    }

    public void Start()
    {
        // the amplitude envelope is the same at every phase, so the animated one is the instant wave
        if (_field is null)
        {
            return;
        }
        // Play always animates the instant wave, so the envelope view is switched off first.
        if (_show.SelectedIndex != 0)
        {
            _show.SelectedIndex = 0; // the combo's own handler redraws through UpdateValues
        }
        Animating = true;
        _timer.Start();
        _play.Content = "❚❚ Pause";
    }

    public override IEnumerable<RenderTargetBitmap> AnimationFrames(int count, double scale = 1)
    {
        // With no field or with the envelope shown, the phase does not matter, so the base frames
        // are used instead.
        if (_field is null || _show.SelectedIndex != 0)
        {
            // the envelope is static: the caller's rotation animation still has the base's frames
            foreach (RenderTargetBitmap frame in base.AnimationFrames(count, scale))
            {
                yield return frame;
            }

            yield break;
        }

        // The timer is stopped so that it cannot move the phase between snapshots.
        Stop();
        double phase = _phase.Value;
        try
        {
            for (int i = 0; i < count; i++)
            {
                // Setting the slider fires UpdateValues through its change handler before the
                // snapshot; with count 30 the frames are 12° apart, like Play.
                _phase.Value = 360.0 * i / count;
                yield return Snapshot(scale);
            }
        }
        finally
        {
            // The user's phase is restored even if the caller stops enumerating early.
            _phase.Value = phase;
        }
    }

    public void Stop()
    {
        _timer.Stop();
        _play.Content = "▶ Play";
        // A redraw is needed only when leaving the animated state, so repeated Stop calls cost
        // nothing.
        if (Animating)
        {
            Animating = false;
            Redraw();
        }
    }

    /// <summary>Shows a model's field; null for none (not run yet, or recorded in a project saved before the wave was kept).</summary>
    public void SetField(WaveFieldResult? field, EvaluatedModel? model, bool recorded)
    {
        Stop();
        _field = field;
        // Both cached arrays belong to the previous field and are dropped so they cannot be
        // reused.
        _instant = null!;
        _amplitude = null!;
        // Interpolation needs at least two samples per axis, and the field is divided by
        // MaxAmplitude, so a zero or negative maximum cannot be drawn.
        if (field is null || field.MaxAmplitude <= 0 || field.Nx < 2 || field.Ny < 2 || field.Nz < 2)
        {
            _field = null;
            _value = Array.Empty<float>();
            Scene.Content = null;
            Info.Text = recorded
                ? "No wave field in these results: run the simulation again (the field is kept in the simulation folder, not in the project file)."
                : "Turn on 'Wave field: record' (Board & simulation tab) and run the simulation to see where the RF goes.";
            return;
        }

        double minX = field.X[0], maxX = field.X[^1];
        double minY = field.Y[0], maxY = field.Y[^1];
        double minZ = field.Z[0], maxZ = field.Z[^1];
        // One scale for all axes keeps proportions and lets ray distances in DrawOverlay be
        // measured in millimetres.
        _scale = SceneSize / Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
        _centre = ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        _lut = new[] { new Lut(field.X), new Lut(field.Y), new Lut(field.Z) };
        _sceneModel = model;
        Scene.Content = SceneModel(model, field);

        // Wavelength in mm: at 2.4 GHz it is about 124.9 mm.
        double lambdaMm = 2.99792458e8 / field.FrequencyHz * 1e3;
        Bounds? board = model?.AllBounds();
        // Smallest sideways gap between the board and the box edge, in x and y only; it is
        // negative if the board sticks out.
        double headroom = board is null ? 0 : Math.Min(Math.Min(board.MinX - minX, maxX - board.MaxX), Math.Min(board.MinY - minY, maxY - board.MaxY));
        Info.Text = $"{field.FrequencyHz / 1e9:F4} GHz   Electric field around the antenna, in dB below the strongest field   " +
                    $"(grid {field.Nx}×{field.Ny}×{field.Nz}, {maxX - minX:F0} × {maxY - minY:F0} × {maxZ - minZ:F0} mm)" +
                    (model is not null && headroom < 0.6 * lambdaMm
                        ? Environment.NewLine + $"The air around the board is only {Math.Max(0, headroom):F0} mm ({Math.Max(0, headroom) / lambdaMm:F2} λ) inside the absorbing boundary: " +
                          $"set 'Air margin' to {Math.Ceiling(1.2 * lambdaMm / 10) * 10:F0} mm or more (Board & simulation) to see the waves leave the antenna."
                        : "");
        UpdateValues();
    }

    /// <summary>
    /// Moves the box centre to the origin and scales uniformly from millimetres to scene units.
    /// </summary>
    private Point3D ToScene(double x, double y, double z) => new(
        (x - _centre.X) * _scale, (y - _centre.Y) * _scale, (z - _centre.Z) * _scale);

    private Model3DGroup SceneModel(EvaluatedModel? model, WaveFieldResult f)
    {
        var group = new Model3DGroup();
        Bounds? b = model?.AllBounds();
        // Only drawn for a model with a non-empty footprint.
        if (b is not null && Math.Max(b.Width, b.Height) > 0)
        {
            // the board at its actual height, for scale: box edges pass through it otherwise (the antenna itself is the cloud)
            Point3D a = ToScene(b.MinX, b.MinY, model!.TotalThickness / 2);
            Point3D c = ToScene(b.MaxX, b.MaxY, model.TotalThickness / 2);
            group.Children.Add(TexturedQuad(a.X, a.Y, c.X, c.Y, a.Z, Pattern3DView.BoardImage(model, b), out _));
        }

        // With the box off, only the board quad is returned.
        if (!(_box.IsChecked ?? false))
        {
            return group;
        }

        var box = Color.FromRgb(0xA0, 0xA0, 0xA0);
        double[] xs = { f.X[0], f.X[^1] };
        double[] ys = { f.Y[0], f.Y[^1] };
        double[] zs = { f.Z[0], f.Z[^1] };
        // Twelve edges in total: the four edges along each axis, each a thin grey tube.
        foreach (double y in ys)
        foreach (double z in zs)
        {
            group.Children.Add(Tube(new[] { ToScene(xs[0], y, z), ToScene(xs[1], y, z) }, 0.004, box));
        }

        foreach (double x in xs)
        foreach (double z in zs)
        {
            group.Children.Add(Tube(new[] { ToScene(x, ys[0], z), ToScene(x, ys[1], z) }, 0.004, box));
        }

        foreach (double x in xs)
        foreach (double y in ys)
        {
            group.Children.Add(Tube(new[] { ToScene(x, y, zs[0]), ToScene(x, y, zs[1]) }, 0.004, box));
        }

        return group;
    }

    private void UpdateValues()
    {
        _phaseText.Text = $"{_phase.Value:F0}°";
        WaveFieldResult? f = _field;
        if (f is null)
        {
            return;
        }

        // The envelope is computed once per field and cached; the instant wave is recomputed at
        // each phase, with the previous array passed back in.
        float[] field = _show.SelectedIndex == 1 ? _amplitude ??= f.Amplitude() : _instant = f.Instant(_phase.Value * Math.PI / 180, _instant);
        // Combo indices 0 to 3 map to floors of 20, 30, 40 and 50 dB.
        double floorDb = 20 + 10 * Math.Max(0, _floor.SelectedIndex);
        // The output buffer is reallocated only when the grid size changes, so animation does not
        // allocate each frame.
        if (_value.Length != field.Length)
        {
            _value = new float[field.Length];
        }

        float inv = (float)(1.0 / f.MaxAmplitude);
        float invDb = (float)(20.0 / floorDb);
        for (int i = 0; i < field.Length; i++)
        {
            float v = field[i] * inv;
            // This is 1 + dB / floorDb with dB = 20·log10(v): with a 30 dB floor, v = 0.1 (−20 dB)
            // gives 0.333, and v ≤ 0.0316 (−30 dB) gives 0; zero, negative and non-finite values
            // give 0.
            _value[i] = v <= 0 || !float.IsFinite(v) ? 0 : Math.Clamp(1 + invDb * MathF.Log10(v), 0, 1);
        }

        Redraw();
    }

    // accumulate the cloud straight into the frame, front to back, with early ray termination: each billboard dot would be
    // a generic round of semi-transparent triangles (half the frame of fill rate at high densities), and marching a ray
    // through the low-resolution field is both exact and several times cheaper then
    internal override void DrawOverlay(uint[] pixels, int w, int h, Camera camera)
    {
        WaveFieldResult? f = _field;
        // Nothing is drawn until SetField has produced values and the lookup tables.
        if (f is null || _value.Length == 0 || _lut.Length != 3)
        {
            return;
        }

        var (right, up, look) = camera.Basis();
        double focal = camera.Focal(w);
        int ny = f.Ny;
        int nz = f.Nz;
        float[] value = _value;
        Lut[] lut = _lut;
        double[] lo = { lut[0].Lo, lut[1].Lo, lut[2].Lo };
        double[] hi = { lut[0].Hi, lut[1].Hi, lut[2].Hi };
        // The step along a ray is set from the box diagonal, so the sample count per ray does not
        // depend on the grid resolution.
        double diag = Math.Sqrt((hi[0] - lo[0]) * (hi[0] - lo[0]) + (hi[1] - lo[1]) * (hi[1] - lo[1]) + (hi[2] - lo[2]) * (hi[2] - lo[2]));
        double stepMm = diag / 150; // 150 steps along the box's diagonal
        double density = _density.Value * 0.16;
        // The camera is converted back from scene units to millimetres; directions need no
        // conversion because the scaling is uniform.
        double ox = _centre.X + camera.Position.X / _scale;
        double oy = _centre.Y + camera.Position.Y / _scale;
        double oz = _centre.Z + camera.Position.Z / _scale;
        const int block = 2; // one ray per 2x2 pixel block
        int bw = (w + block - 1) / block;
        int bh = (h + block - 1) / block;
        // Each iteration writes only its own two pixel rows, so the parallel rows never touch the
        // same pixels.
        Parallel.For(0, bh, by =>
        {
            for (int bx = 0; bx < bw; bx++)
            {
                // Offset of the block centre from the image centre, with y pointing up.
                double i = bx * block + block / 2.0 - w / 2.0;
                double j = h / 2.0 - (by * block + block / 2.0);
                Vector3D dir = look * focal + right * i + up * j;
                double dl = dir.Length;
                double dx = dir.X / dl;
                double dy = dir.Y / dl;
                double dz = dir.Z / dl;
                double t0 = 0;
                double t1 = double.MaxValue;
                // The ray is clipped to the box; t0 starts at 0 so that nothing behind the camera
                // is sampled.
                if (!Slab(ox, dx, lo[0], hi[0], ref t0, ref t1) || !Slab(oy, dy, lo[1], hi[1], ref t0, ref t1) || !Slab(oz, dz, lo[2], hi[2], ref t0, ref t1))
                {
                    continue;
                }

                double r = 0, g = 0, b = 0, occ = 0;
                // Sampling at mid-step avoids landing exactly on the entry face.
                double t = t0 + stepMm * 0.5;
                // Marching stops once the accumulated opacity reaches 98 %, since later samples
                // would barely show.
                while (t < t1 && occ < 0.98)
                {
                    double xx = ox + dx * t;
                    double yy = oy + dy * t;
                    double zz = oz + dz * t;
                    lut[0].Find(xx, out int ix, out float fx);
                    lut[1].Find(yy, out int iy, out float fy);
                    lut[2].Find(zz, out int iz, out float fz);
                    // Samples are laid out with z fastest, then y, then x; the lookup tables keep
                    // each index at most one below the last, so the +1 neighbours stay inside the
                    // array.
                    int idx = (ix * ny + iy) * nz + iz;
                    int sx = ny * nz;
                    int sy = nz;
                    float v = value[idx];
                    // Trilinear interpolation: first along x, then along y, then along z.
                    float c000 = v + (value[idx + sx] - v) * fx;
                    float c010 = value[idx + sy] + (value[idx + sx + sy] - value[idx + sy]) * fx;
                    float c001 = value[idx + 1] + (value[idx + sx + 1] - value[idx + 1]) * fx;
                    float c011 = value[idx + sy + 1] + (value[idx + sx + sy + 1] - value[idx + sy + 1]) * fx;
                    float c00 = c000 + (c010 - c000) * fy;
                    float c01 = c001 + (c011 - c001) * fy;
                    float fv = c00 + (c01 - c00) * fz;
                    if (fv <= 0.002f)
                    {
                        t += stepMm;
                        continue;
                    }

                    // With Density at 1, a sample at full strength adds 0.16 opacity per step,
                    // while one at 0.5 adds only 0.02.
                    double alpha = Math.Min(1, density * fv * fv * fv); // strongest voxels nearly opaque, floor barely seen
                    (double cr, double cg, double cb) = Glow(fv);
                    // Front-to-back compositing: each sample counts only as much as the light that
                    // is still unblocked in front of it.
                    double wgt = (1 - occ) * alpha;
                    r += wgt * cr;
                    g += wgt * cg;
                    b += wgt * cb;
                    occ += wgt;
                    t += stepMm;
                }

                // Rays that picked up almost nothing leave the frame untouched.
                if (occ <= 0.002)
                {
                    continue;
                }

                int px0 = by * block;
                int px1 = Math.Min(h, px0 + block);
                int pw = Math.Min(w, bx * block + block);
                for (int py = px0; py < px1; py++)
                for (int px = bx * block; px < pw; px++)
                {
                    int p = py * w + px;
                    uint c = pixels[p];
                    // The accumulated colour is already weighted, so the background shows through
                    // in proportion to 1 − occ; alpha is forced opaque.
                    double k = 1 - occ;
                    uint rr = (uint)Math.Clamp(r + k * ((c >> 16) & 0xFF), 0, 255);
                    uint gg = (uint)Math.Clamp(g + k * ((c >> 8) & 0xFF), 0, 255);
                    uint bb = (uint)Math.Clamp(b + k * (c & 0xFF), 0, 255);
                    pixels[p] = 0xFF000000u | (rr << 16) | (gg << 8) | bb;
                }
            }
        });
    }

    // slab clipping of a ray (origin o, unit direction d) against [lo, hi]: the hit interval is shrunk in place
    private static bool Slab(double o, double d, double lo, double hi, ref double t0, ref double t1)
    {
        // A ray parallel to the slab either lies inside it along its whole length or misses it.
        if (Math.Abs(d) < 1e-12)
        {
            return o >= lo && o <= hi;
        }

        double a = (lo - o) / d;
        double b = (hi - o) / d;
        // With a negative direction, the exit distance is smaller than the entry distance, so the
        // two are swapped.
        if (a > b)
        {
            (a, b) = (b, a);
        }

        t0 = Math.Max(t0, a);
        t1 = Math.Min(t1, b);
        return t1 > t0;
    }

    // dark red (weak) through orange to bright yellow (strongest)
    private static (double R, double G, double B) Glow(float v) => v < 0.6f
        ? (140 + 115 * v / 0.6, 25 + 75 * v / 0.6, 10 * v / 0.6)
        : (255, 100 + 130 * (v - 0.6) / 0.4, 10 + 140 * (v - 0.6) / 0.4);

    /// <summary>
    /// Clicks do nothing in this view.
    /// </summary>
    protected override void OnClick(Point at)
    {
    }

    /// <summary>
    /// Maps a coordinate to its grid cell and fraction in constant time, including on unevenly
    /// spaced axes, by precomputing 1024 evenly spaced bins across the axis.
    /// </summary>
    private sealed class Lut
    {
        private const int Size = 1024;
        private readonly int[] _i = new int[Size];
        private readonly float[] _t = new float[Size];
        public readonly double Lo;
        public readonly double Hi;

        public Lut(double[] axis)
        {
            Lo = axis[0];
            Hi = axis[^1];
            int i = 0;
            for (int b = 0; b < Size; b++)
            {
                double v = Lo + (Hi - Lo) * b / (Size - 1);
                // The cell index only moves forward as v grows, so building the table takes one
                // pass; it stops one short of the last sample so that i + 1 always exists.
                while (i < axis.Length - 2 && axis[i + 1] < v)
                {
                    i++;
                }

                _i[b] = i;
                // For the axis {0, 10, 30}, bin 512 is at v ≈ 15.01, which gives i = 1 and t ≈
                // (15.01 − 10) / 20 ≈ 0.25.
                _t[b] = (float)Math.Clamp((v - axis[i]) / (axis[i + 1] - axis[i]), 0, 1);
            }
        }

        public void Find(double v, out int i, out float t)
        {
            // Rounds to the nearest bin, so the result is accurate to about 1/1023 of the axis
            // span; values outside the box are clamped to the end bins.
            int b = (int)((v - Lo) / (Hi - Lo) * (Size - 1) + 0.5);
            b = Math.Clamp(b, 0, Size - 1);
            i = _i[b];
            t = _t[b];
        }
    }
}
