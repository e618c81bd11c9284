using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AntennaDesigner.Render3D;
using ObnoTec;

namespace AntennaDesigner;

/// <summary>
/// Interactive orbit-camera 3-D viewer. Derived classes only populate the scene and
/// describe how the model bounds the view.
/// </summary>
public abstract partial class Orbit3DView : UserControl
{
    private const double DefaultAz = 45, DefaultEl = 25;

    // Vertical field of view in degrees.
    private const double FieldOfView = 35;

    protected readonly SceneHolder Scene;
    protected readonly TextBlock Info, Readout;
    private readonly Surface3D _surface;
    private readonly Canvas _labels, _colorBar;
    private readonly Grid _picture;
    private readonly StackPanel _toolbar;
    private readonly Grid _area;
    private readonly List<(TextBlock, Point3D)> _labels3D = [];
    private (double, double, string)? _bar;
    private double _az = DefaultAz, _el = DefaultEl, _zoom = 1, _homeAz = DefaultAz, _homeEl = DefaultEl;
    private Point? _dragFrom;
    private ViewCube? _cube;
    private bool _dragged;
    private bool _handleDrag;
    private Vector3D _target;             // orbit centre (world space)
    private const double MinZoom = 0.05;  // closest
    private const double MaxZoom = 3;     // farthest
    private DispatcherTimer? _zoomEnd;

    public Orbit3DView()
    {
        // The null-conditional covers a change notification arriving before _surface is assigned
        // on the next line.
        Scene = new SceneHolder(() => _surface?.Invalidate());

        _surface = new Surface3D(this);

        // Coordinate labels live on their own layer so they stay crisp text at any
        // zoom level.
        _labels = new Canvas();
        _colorBar = new Canvas();

        _picture = new Grid();
        _picture.Children.Add(_surface);
        _picture.Children.Add(_labels);
        _toolbar = new StackPanel
        {
            Opacity = 0.75, IsVisible = false, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        };
        _picture.Children.Add(_toolbar);

        _area = new Grid { Background = Brushes.White, ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand) };
        _area.Children.Add(_picture);
        _area.Children.Add(_colorBar);
        Readout = Note(4);
        Readout.VerticalAlignment = VerticalAlignment.Top;
        Readout.HorizontalAlignment = HorizontalAlignment.Right;
        _area.Children.Add(Readout);
        Info = Note(12);
        _area.Children.Add(Info);

        _area.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(_area).Properties.IsLeftButtonPressed)
                return;
            // Toolbar widgets keep mouse events for themselves.
            if (e.Source is TextBox || (e.Source as Visual)?.GetVisualAncestors().OfType<TextBox>().Any() == true)
                return;
            // A claimed press takes priority over both the double-click reset and orbiting.
            if (OnPress(e.GetPosition(_surface), e.KeyModifiers))
            {
                _handleDrag = true;
                e.Pointer.Capture(_area);
                e.Handled = true;
                return;
            }
            // The second press of a double-click starts no drag, so its release raises no OnClick.
            if (e.ClickCount == 2) { ResetView(); return; }
            _dragFrom = e.GetPosition(_area);
            _dragged = false;
            e.Pointer.Capture(_area);
        };
        _area.PointerMoved += (_, e) =>
        {
            // A claimed drag receives every move and suppresses hover and orbiting.
            if (_handleDrag) { OnDragTo(e.GetPosition(_surface), e.KeyModifiers); return; }
            // Hover is reported only while no orbit grab is held.
            if (_dragFrom is null) OnHover(e.GetPosition(_surface));
            if (_dragFrom is not { } from || !e.GetCurrentPoint(_area).Properties.IsLeftButtonPressed)
                return;
            var position = e.GetPosition(_area);
            var delta = position - from;
            // The first 3 px of motion are ignored, so a slightly shaky click still counts as a
            // click. Once past that, every move rotates.
            if (!_dragged && Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y) < 3) return;
            _dragged = true;
            _surface.Moving = true;
            // Each pixel of drag turns the view 0.4°. Dragging right lowers the azimuth.
            _az -= delta.X * 0.4;
            // Clamping to ±85° keeps the view direction off the camera's up axis (0, 0, 1).
            _el = Math.Clamp(_el + delta.Y * 0.4, -85, 85);
            // The next delta is measured from here, so the rotation is incremental.
            _dragFrom = position;
            UpdateCamera();
        };
        _area.PointerReleased += (_, e) =>
        {
            e.Pointer.Capture(null);
            if (_handleDrag) { _handleDrag = false; OnDragEnd(e.GetPosition(_surface)); return; }
            // A click is reported only when a press began an orbit grab and never moved past the
            // dead zone.
            if (_dragFrom is not null && !_dragged)
                OnClick(e.GetPosition(_surface));
            _dragFrom = null;
            // The orbit rendered at native resolution; redraw once at full quality now that it has
            // stopped.
            if (_surface.Moving)
            {
                _surface.Moving = false;
                _surface.Invalidate();
            }
        };
        _area.PointerWheelChanged += (_, e) =>
            ZoomAt(e.GetPosition(_surface), e.Delta.Y > 0 ? 0.9 : 1.1);
        _area.SizeChanged += (_, _) => UpdateCamera();
        _colorBar.SizeChanged += (_, _) => DrawColorBar();
        Content = _area;
    }

    /// <summary>A view whose mouse gestures are told in <paramref name="hint"/>, shown as the tooltip.</summary>
    protected Orbit3DView(string hint) : this() => ToolTip.SetTip(_area, hint);

    /// <summary>An overlay line of text along the bottom of the viewport that lets the mouse through.</summary>
    private static TextBlock Note(double margin) => new()
    {
        Margin = new Thickness(margin),
        FontSize = 12,
        Foreground = Brushes.DimGray,
        TextWrapping = TextWrapping.Wrap,
        IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Bottom,
    };

    protected abstract string ImageSuffix { get; }

    /// <summary>Called for a click on the viewport that did not turn into a drag.</summary>
    protected abstract void OnClick(Point at);

    #region Optional behaviour

    /// <summary>
    /// Radius of a sphere around the origin that encloses the scene. The camera's
    /// orbit distance - and hence the zoom range - is derived from it, so a view of a
    /// small detail is proportioned to that detail rather than to some fixed global scale.
    /// </summary>
    protected double SceneRadius { get; set; }

    /// <summary>
    /// Adds a grey ambient term and a headlight. For scenes drawn in flat single colours,
    /// where the view direction would otherwise be the only source of shading.
    /// </summary>
    protected bool DefaultLights { get; set; } = true;

    /// <summary>
    /// Where the compass sits inside the viewport. The compass reopens the standard
    /// navigation views; set <see cref="ShowViewCube"/> false to drop it entirely.
    /// </summary>
    protected Thickness ViewCubeMargin { set { if (_cube is not null) _cube.Margin = value; } }

    protected bool ShowViewCube
    {
        get => _cube is not null;
        set
        {
            // Ignoring a repeat setting keeps a second cube from being added.
            if (value == (_cube is not null))
                return;
            if (value)
            {
                _cube = new ViewCube(() => (_az, _el),
                    (az, el, moving) =>
                    {
                        _az = az;
                        _el = el;
                        _surface.Moving = moving;
                        UpdateCamera();
                    });
                _area.Children.Add(_cube);
            }
            else
            {
                _area.Children.Remove(_cube);
                _cube = null;
            }
        }
    }

    #endregion

    /// <summary>
    /// Called on a primary-button press before the camera grab. Returning true claims the
    /// gesture, for example to interact with a 3-D widget rather than orbiting.
    /// </summary>
    protected virtual bool OnPress(Point at, KeyModifiers keys) => false;

    /// <summary>Pointer motion while the press claimed by OnPress stays down.</summary>
    protected virtual void OnDragTo(Point at, KeyModifiers keys) { }

    protected virtual void OnDragEnd(Point at) { }

    /// <summary>Pointer motion over the viewport while no drag is in progress.</summary>
    protected virtual void OnHover(Point at) { }

    /// <summary>The orbit state changed. Fires after camera and labels have been updated.</summary>
    protected virtual void CameraChanged() { }

    /// <summary>A layer drawn over the model - it shares the viewport, not the panel beneath it.</summary>
    protected void AddOverlay(Control control)
    {
        // The overlay goes just beneath Readout and Info, above the picture and the colour bar.
        _area.Children.Insert(_area.Children.IndexOf(Readout), control);
    }

    protected Size ViewSize => _surface.Bounds.Size;

    protected (Point3D Origin, Vector3D Direction) Ray(Point at)
    {
        double width = _surface.Bounds.Width, height = _surface.Bounds.Height;
        var (Right, Up, View) = Camera.Basis();
        // The width is floored at 1 to avoid dividing by a zero focal length before layout.
        double focal = Camera.Focal(Math.Max(width, 1));
        return (Camera.Position,
            View + Right * ((at.X - width / 2) / focal) + Up * ((height / 2 - at.Y) / focal));
    }

    /// <summary>Projects a world-space point to viewport pixels; null when behind the eye.</summary>
    protected Point? ToScreen(Point3D p) => Project(p);

    /// <summary>File-name stem the export buttons use; set after the subview is built.</summary>
    public string? FileStem { get; set; }

    /// <summary>Gives the Reset View button somewhere to return to.</summary>
    protected void SetDefaultView(double azimuth, double elevation)
    {
        _az = _homeAz = azimuth;
        _el = _homeEl = elevation;
        UpdateCamera();
    }

    /// <summary>Drops to a lightweight preview for the duration of an animation.</summary>
    protected bool Animating { get; set; }

    /// <summary>Re-render now; for state, such as pan, that moves no geometry.</summary>
    protected void Redraw() => _surface.Invalidate();

    /// <summary>Hook for geometry the polygonised scene cannot carry.</summary>
    internal virtual void DrawOverlay(uint[] pixels, int w, int h, Camera camera) { }

    /// <summary>The strip across the top of the frame, for controls such as a time slider.</summary>
    protected void AddToolbar(Control element)
    {
        _toolbar.Children.Add(element);
        _toolbar.IsVisible = true;
    }

    /// <summary>
    /// Intersects the cursor ray with the scene and returns the nearest accepted surface.
    /// </summary>
    protected MeshHitResult? HitTest(Point at, Func<MeshGeometry3D, bool> accept)
        => HitTestAll(at).FirstOrDefault(h => accept(h.MeshHit));

    /// <summary>Every surface under the cursor, nearest first.</summary>
    protected List<MeshHitResult> HitTestAll(Point at)
    {
        var size = _surface.Bounds.Size;
        // Before layout there is nothing to hit.
        if (size.Width <= 0 || size.Height <= 0)
            return [];
        return SoftRenderer.HitTest(SceneModels(), Camera, size.Width, size.Height, at.X, at.Y);
    }

    /// <summary>Labels pinned to world-space points; they track the camera and hide behind it.</summary>
    protected void SetLabels(params (string Text, Point3D Position)[] labels)
    {
        _labels.Children.Clear();
        _labels3D.Clear();
        foreach (var (text, position) in labels)
        {
            var block = new TextBlock { Text = text, FontSize = 15, Foreground = Brushes.DimGray };
            _labels.Children.Add(block);
            _labels3D.Add((block, position));
        }
        UpdateLabels();
    }

    /// <summary>A value ramp down the right-hand edge, for scenes painted with <see cref="Jet"/>.</summary>
    protected void SetColorBar(double min, double max, string unit)
    {
        _bar = (min, max, unit);
        _colorBar.IsVisible = true;
        DrawColorBar();
    }

    protected void ClearColorBar()
    {
        _bar = null;
        _colorBar.IsVisible = false;
        DrawColorBar();
    }

    private void DrawColorBar()
    {
        _colorBar.Children.Clear();
        double height = _colorBar.Bounds.Height;
        // Nothing is drawn below 150 px of height, or when the range is empty or inverted.
        if (_bar is not (var min, var max, var unit) || height < 150 || max <= min)
            return;
        // The ramp starts below the view cube, and its labels and title end 6 px from the right edge.
        const double margin = 110, width = 18;
        double pad = _colorBar.Bounds.Width - 80;
        double bottom = height - 30, top = margin;
        double span = max - min;

        // Cold at the bottom, warm at the top, following the jet colour map.
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        };
        for (int i = 0; i <= 16; i++)
            brush.GradientStops.Add(new GradientStop(Jet(i / 16.0), i / 16.0));
        var rect = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = width, Height = bottom - top, Fill = brush, Stroke = Brushes.Gray, StrokeThickness = 0.5,
        };
        Canvas.SetLeft(rect, pad);
        Canvas.SetTop(rect, top);
        _colorBar.Children.Add(rect);

        // Ticks at nice round numbers that fit the range.
        double step = NiceStep(span / 6);
        // About six ticks at a 1-2-5 step, starting at the first multiple of the step at or above
        // min. The span-relative tolerance keeps max despite accumulated rounding. For a range of
        // 0 to 10, the step is 2 and the ticks are 0, 2, 4, 6, 8 and 10.
        for (double value = Math.Ceiling(min / step) * step; value <= max + 1e-9 * span; value += step)
        {
            double y = bottom - (value - min) / span * (bottom - top);
            _colorBar.Children.Add(new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Point(pad + width, y), EndPoint = new Point(pad + width + 4, y),
                Stroke = Brushes.Gray, StrokeThickness = 1,
            });
            // Values within rounding of zero print as 0 instead of "-0".
            var tick = new TextBlock { Text = (Math.Abs(value) < 1e-9 * span ? 0 : value).ToString("0.##"), FontSize = 11 };
            Canvas.SetLeft(tick, pad + width + 6);
            Canvas.SetTop(tick, y - 8);
            _colorBar.Children.Add(tick);
        }

        var title = new LayoutTransformControl
        {
            LayoutTransform = new RotateTransform(-90),  // unit text up the ramp's flank
            Child = new TextBlock { Text = unit, FontSize = 11 },
        };
        Canvas.SetLeft(title, pad + width + 40);
        Canvas.SetTop(title, (top + bottom) / 2 - 10);
        _colorBar.Children.Add(title);
    }

    private static double NiceStep(double rough)
    {
        if (rough <= 0) return 1;
        // This rounds to 1, 2, 5 or 10 times a power of ten. A rough step of 0.037 gives magnitude
        // 0.01, fraction 3.7, and a step of 0.05. A rough step of zero or less returns 1.
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        double fraction = rough / magnitude;
        return (fraction < 1.5 ? 1 : fraction < 3.5 ? 2 : fraction < 7.5 ? 5 : 10) * magnitude;
    }

    /// <summary>The classic "jet" ramp: blue at 0 through green and yellow to red at 1.</summary>
    public static Color Jet(double v)
    {
        static byte C(double x) => (byte)Math.Round(255 * Math.Clamp(x, 0, 1));
        v = Math.Clamp(v, 0, 1);
        // Each channel is a clamped triangular ramp offset by a quarter of the range. 0 maps to
        // (0, 0, 128) and 1 to (128, 0, 0).
        return Color.FromRgb(C(1.5 - Math.Abs(4 * v - 3)), C(1.5 - Math.Abs(4 * v - 2)), C(1.5 - Math.Abs(4 * v - 1)));
    }

    /// <summary>A polygonal tube along a polyline.</summary>
    protected static GeometryModel3D Tube(IReadOnlyList<Point3D> pts, double radius, Color color)
    {
        var mesh = new MeshGeometry3D();
        const int Sides = 8;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[i + 1];
            var axis = b - a;
            // Zero-length segments, such as repeated points, are skipped because their axis cannot
            // be normalised.
            if (axis.Length < 1e-12) continue;
            axis = axis.Normalized();
            // The helper axis is chosen so it is never nearly parallel to the segment, which keeps
            // the cross product away from zero.
            var u = Vector3D.CrossProduct(axis, Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0)).Normalized();
            var v = Vector3D.CrossProduct(axis, u);
            // Each segment gets its own ring of vertices, with no sharing and no end caps. Vertex
            // 2k lies at a and 2k + 1 at b.
            int start = mesh.Positions.Count;
            for (int k = 0; k < Sides; k++)
            {
                double angle = 2 * Math.PI * k / Sides;
                var offset = radius * (Math.Cos(angle) * u + Math.Sin(angle) * v);
                mesh.Positions.Add(a + offset);
                mesh.Positions.Add(b + offset);
            }
            for (int k = 0; k < Sides; k++)
            {
                int i0 = start + 2 * k, i1 = i0 + 1;
                // The modulo closes the tube between the last side and the first.
                int j0 = start + 2 * ((k + 1) % Sides), j1 = j0 + 1;
                mesh.TriangleIndices.Add(i0); mesh.TriangleIndices.Add(j0); mesh.TriangleIndices.Add(i1);
                mesh.TriangleIndices.Add(i1); mesh.TriangleIndices.Add(j0); mesh.TriangleIndices.Add(j1);
            }
        }
        var material = new DiffuseMaterial(color);
        // The open ends show the inner faces, so the back faces carry the same material.
        return new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    /// <summary>A flat rectangle at height <paramref name="z"/> showing an image on both faces.</summary>
    protected static GeometryModel3D TexturedQuad(double x0, double y0, double x1, double y1, double z,
        Texture3D image, out MeshGeometry3D mesh, double opacity = 1)
    {
        mesh = new MeshGeometry3D
        {
            Positions = { new Point3D(x0, y0, z), new Point3D(x1, y0, z), new Point3D(x1, y1, z), new Point3D(x0, y1, z) },
            TextureCoordinates = { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) },
            TriangleIndices = { 0, 1, 2, 0, 2, 3 },
        };
        var material = new DiffuseMaterial(image) { Opacity = opacity };
        return new GeometryModel3D(mesh, material) { BackMaterial = material };
    }

    internal Camera Camera { get; private set; }

    // Focus pull toward/away from the cursor: repaint, then re-project the labels.

    private void ZoomAt(Point mouse, double factor)
    {
        double target = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
        double width = _surface.Bounds.Width, height = _surface.Bounds.Height;
        if (width > 0 && height > 0)
        {
            var (right, up, _) = Camera.Basis();
            double distance = Camera.LookDirection.Length;
            double focal = Camera.Focal(width);
            // World-space offset of the cursor from the orbit centre, measured in the plane
            // through that centre. This relies on LookDirection's length being the orbit distance,
            // which UpdateCamera sets.
            var toward = right * ((mouse.X - width / 2) / focal * distance)
                       + up * ((height / 2 - mouse.Y) / focal * distance);
            // Moving the orbit centre by this fraction of the cursor's offset keeps the point
            // under the cursor fixed on screen. Zooming from 1 to 0.9 moves the centre 10% of the
            // way toward it. When the clamp leaves the zoom unchanged, the factor is 0 and nothing
            // moves.
            _target += toward * (1 - target / _zoom);
            // Back at the default distance or farther: orbit about the origin again.
            if (target >= 1)
                _target = new Vector3D(0, 0, 0);
        }
        _zoom = target;
        _surface.Moving = true;
        // The timer is created once. Restarting it on every wheel step holds back the full-quality
        // redraw until 250 ms after the last step.
        _zoomEnd ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) =>
            {
                _zoomEnd!.Stop();
                // During a drag, the pointer release restores full quality instead.
                if (_dragFrom is null)
                {
                    _surface.Moving = false;
                    _surface.Invalidate();
                }
            });
        _zoomEnd.Stop();
        _zoomEnd.Start();
        UpdateCamera();
    }

    private void UpdateCamera()
    {
        double azimuth = _az * Math.PI / 180, elevation = _el * Math.PI / 180;
        var direction = new Vector3D(
            Math.Cos(elevation) * Math.Cos(azimuth),
            Math.Cos(elevation) * Math.Sin(azimuth),
            Math.Sin(elevation));
        double width = _surface.Bounds.Width, height = _surface.Bounds.Height;
        // When the viewport is wider than tall, the half-angle is scaled by height/width, so the
        // fit follows the narrower extent.
        double halfFov = Math.Atan(Math.Tan(FieldOfView * Math.PI / 360)
                                   * (width > 0 && height > 0 ? Math.Min(1, height / width) : 1));
        // At zoom 1 this distance makes the SceneRadius sphere just touch the frustum. In a square
        // viewport the half-angle is 17.5°, and the distance is about 3.33 × SceneRadius.
        double distance = SceneRadius / Math.Sin(halfFov) * _zoom;
        // LookDirection runs from the eye to the orbit centre, so its length equals the orbit
        // distance.
        Camera = new Camera((Point3D)(_target + direction * distance), -direction * distance,
            new Vector3D(0, 0, 1), FieldOfView, 0.05);
        _surface.Invalidate();
        UpdateLabels();
        // The cube reads _az and _el, so it must repaint when they change.
        _cube?.InvalidateVisual();
        CameraChanged();
    }

    internal IEnumerable<Model3D> SceneModels()
    {
        if (DefaultLights)
        {
            yield return new AmbientLight(Color.FromRgb(184, 184, 184));
            // The headlight points along the current view, so SceneModels must be enumerated after
            // Camera is set.
            yield return new DirectionalLight(Color.FromRgb(80, 80, 80), Camera.LookDirection);
        }
        yield return Scene.Content;
    }

    private Point? Project(Point3D p)
    {
        double width = _surface.Bounds.Width, height = _surface.Bounds.Height;
        if (width <= 0 || height <= 0)
            return null;
        var (right, up, view) = Camera.Basis();
        var d = p - Camera.Position;
        double depth = Vector3D.DotProduct(d, view);
        // Points at or behind the eye have no projection, and their labels are hidden.
        if (depth <= 1e-6)
            return null;
        double focal = Camera.Focal(width);
        return new Point(width / 2 + Vector3D.DotProduct(d, right) / depth * focal,
                         height / 2 - Vector3D.DotProduct(d, up) / depth * focal);
    }

    private void UpdateLabels()
    {
        foreach (var (block, position) in _labels3D)
        {
            var pos = Project(position);
            block.IsVisible = pos != null;
            if (pos is { } t)
            {
                Canvas.SetLeft(block, t.X - 4);
                Canvas.SetTop(block, t.Y - 11);
            }
        }
    }

    /// <summary>Renders the view to a PNG at <paramref name="scale"/> times the on-screen size.</summary>
    public void SaveImage(string path, double scale = 2) => Pictures.SavePng(Snapshot(scale), path);

    /// <summary>Current zoom level: 1 is the default view, smaller is closer.</summary>
    public double Zoom
    {
        get => _zoom;
        set
        {
            _zoom = Math.Clamp(value, MinZoom, MaxZoom);
            UpdateCamera();
        }
    }

    /// <summary>Zooms about the given viewport point (pixels, as a wheel reports it).</summary>
    internal void ZoomAtPoint(Point mouse, double factor) => ZoomAt(mouse, factor);

    public string ImageName => FileStem + ImageSuffix;

    public bool HasScene => Scene.Content is not null;

    /// <summary>
    /// Renders one orbit revolution, one snapshot per frame, at preview scale by default.
    /// The caller encodes.
    /// </summary>
    public virtual IEnumerable<RenderTargetBitmap> AnimationFrames(int count, double scale = 1)
    {
        // This is a lazy iterator: the camera moves only as each frame is pulled. The finally
        // block restores the azimuth when the loop ends or the enumerator is disposed early. A
        // count of 36 steps by 10°, with the last frame at 350°, so the loop repeats without a
        // doubled frame. A count of zero or less yields nothing.
        double startAzimuth = _az;
        try
        {
            for (int i = 0; i < count; i++)
            {
                _az = startAzimuth + 360.0 * i / count;
                UpdateCamera();
                yield return Snapshot(scale);
            }
        }
        finally
        {
            _az = startAzimuth;
            UpdateCamera();
        }
    }

    /// <summary>
    /// Renders the current view, labels included, into a bitmap - without saving it.
    /// </summary>
    public RenderTargetBitmap Snapshot(double scale = 2)
    {
        // While ExportScale is set, Render draws into a fresh bitmap at that scale. The finally
        // block clears it so later screen paints use the display buffer again.
        _surface.ExportScale = scale;
        try
        {
            return Pictures.Snapshot(_picture, scale);
        }
        finally
        {
            _surface.ExportScale = null;
        }
    }

    /// <summary>Orbits about a scene point with the camera pulled to a sphere of the given radius.</summary>
    internal void FocusOn(Vector3D target, double radius)
    {
        _target = target;
        // Distance scales linearly with zoom, so this ratio fits a sphere of the given radius.
        _zoom = Math.Clamp(radius / SceneRadius, MinZoom, MaxZoom);
        UpdateCamera();
    }

    public void ResetView()
    {
        _az = _homeAz;
        _el = _homeEl;
        _zoom = 1;
        // Reset also drops any zoom-to-cursor offset.
        _target = new Vector3D(0, 0, 0);
        UpdateCamera();
    }

    protected static readonly Texture3D JetTexture = Texture3D.FromColors(256, 1, (x, _) => Jet(x / 255.0));

    /// <summary>Hosts the scene and tells its owner when the model changed.</summary>
    protected sealed class SceneHolder(Action changed)
    {
        private Model3D? _content;

        public Model3D? Content
        {
            get => _content;
            // Every assignment fires the callback, even one that sets the same model again.
            set { _content = value; changed(); }
        }
    }

    /// <summary>The render target: a cached colour buffer that is only rebuilt when dirty.</summary>
    private sealed class Surface3D : Control
    {
        private readonly Orbit3DView _owner;
        private WriteableBitmap? _bitmap;
        private bool _dirty = true;
        private uint[] _pixels = [];
        private uint[] _small = [];

        public Surface3D(Orbit3DView owner) => _owner = owner;

        public bool Moving { get; set; }
        public double? ExportScale { get; set; }

        /// <summary>Marks the buffer stale and asks for a repaint; rendered lazily.</summary>
        public void Invalidate()
        {
            // InvalidateVisual only schedules a paint; the dirty flag makes Render redraw the
            // scene.
            _dirty = true;
            InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            var bounds = Bounds.Size;
            if (bounds.Width < 1 || bounds.Height < 1) return;
            // An export scale overrides the screen's render scaling.
            double scale = ExportScale ?? TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            int w = Math.Max(1, (int)Math.Round(bounds.Width * scale));
            int h = Math.Max(1, (int)Math.Round(bounds.Height * scale));
            if (_bitmap is null || _bitmap.PixelSize.Width != w || _bitmap.PixelSize.Height != h ||
                ExportScale != null)   // export bitmaps are created fresh: never contaminate the display buffer
            {
                // The DPI is set to 96 × scale so the bitmap maps onto the logical bounds.
                _bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96 * scale, 96 * scale),
                    Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
                _dirty = true;
            }
            // Exports always redraw, even when the display buffer is current.
            if (_dirty || ExportScale != null)
            {
                Draw(w, h);
                _dirty = false;
            }
            context.DrawImage(_bitmap, new Rect(0, 0, w, h), new Rect(bounds));
        }

        private void Draw(int w, int h)
        {
            var background = Color.FromRgb(245, 245, 245);

            // Anti-aliased by rendering at twice the resolution and averaging 2x2 blocks. While
            // orbiting or animating, or with more pixels than it can afford, the frame is
            // rendered at native resolution so turning stays responsive.
            int factor = Moving || _owner.Animating || (long)w * h > 6_000_000 ? 1 : 2;
            int sw = w * factor, sh = h * factor;
            // The buffer is reallocated only when the pixel count changes.
            if (_small.Length != sw * sh) _small = new uint[sw * sh];
            SoftRenderer.Render(_small, sw, sh, _owner.Camera, _owner.SceneModels(), background);
            // The overlay is drawn at the supersampled size, so it is anti-aliased along with the
            // scene.
            _owner.DrawOverlay(_small, sw, sh, _owner.Camera);

            if (_pixels.Length != w * h) _pixels = new uint[w * h];
            if (factor == 1)
            {
                Array.Copy(_small, _pixels, w * h);
            }
            else
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = 2 * y * sw + 2 * x;
                        uint a = _small[i], b = _small[i + 1], c = _small[i + sw], d = _small[i + sw + 1];
                        // Each channel, alpha included, is averaged over the 2x2 block and
                        // rounded; the +2 rounds half up. For example, 10, 11, 11, 11 gives (43 +
                        // 2) / 4 = 11.
                        uint Avg(int shift) => (((a >> shift & 255) + (b >> shift & 255) + (c >> shift & 255) + (d >> shift & 255) + 2) / 4) << shift;
                        _pixels[y * w + x] = Avg(24) | Avg(16) | Avg(8) | Avg(0);
                    }
            }
            using var fb = _bitmap!.Lock();
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy((int[])(object)_pixels, y * w, fb.Address + y * fb.RowBytes, w);
        }
    }
}
