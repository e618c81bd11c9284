/*
 * Draws a scene of meshes and lights into a caller-supplied ARGB pixel array, and casts picking
 * rays against the same scene. Render flattens the scene into meshes and lights and folds the
 * lights into one ambient sum plus a list of directional lights. It then runs two parallel passes.
 * The first moves each mesh's vertices into camera space and records which image rows each
 * near-clipped triangle covers. The second splits the image into horizontal bands; each task
 * re-clips and rasterises every triangle touching its rows, so the pixel and depth arrays are
 * shared without locks. HitTest builds its ray from the same camera basis and focal length and
 * uses the same two-sided material rule.
 */
using Avalonia;
using Avalonia.Media;

namespace AntennaDesigner.Render3D;

/// <summary>
/// CPU rasteriser for <see cref="Model3D"/> scene graphs: perspective-correct per-pixel shading with
/// ambient/directional Blinn-Phong and a per-pixel depth test, into a straight-alpha 32bpp buffer.
/// </summary>
public static class SoftRenderer
{
    public static void Render(uint[] pixels,
        int width,
        int height,
        Camera camera,
        IEnumerable<Model3D> scene,
        Color background)
    {
        // The background is packed as opaque ARGB, ignoring its alpha; the depth array starts at
        // zero, which means nothing has been drawn yet.
        var bg = 0xFF000000u | ((uint)background.R << 16) | ((uint)background.G << 8) | background.B;
        Array.Fill(pixels, bg, 0, width * height);
        var depth = new float[width * height];

        // Only geometry, ambient and directional lights survive flattening; everything else in the
        // scene is dropped.
        var geometry = new List<GeometryModel3D>();
        var lights = new List<Model3D>();
        foreach (var root in scene)
            Flatten(root, geometry, lights);

        // Ambient colours are summed over all ambient lights, so the total may exceed 1; the
        // per-pixel lighting cap in Raster bounds it.
        float ambR = 0, ambG = 0, ambB = 0;
        var dirs = new List<(float X, float Y, float Z, float R, float G, float B)>();
        foreach (var l in lights)
        {
            if (l is AmbientLight a)
            {
                ambR += a.Color.R / 255f;
                ambG += a.Color.G / 255f;
                ambB += a.Color.B / 255f;
            }
            else if (l is DirectionalLight dl)
            {
                // Each directional light is stored as a unit vector pointing toward the light, so
                // a positive dot product with a surface normal means the surface is lit.
                var toward = (-dl.Direction).Normalized();
                dirs.Add(((float)toward.X,
                    (float)toward.Y,
                    (float)toward.Z,
                    dl.Color.R / 255f,
                    dl.Color.G / 255f,
                    dl.Color.B / 255f));
            }
        }

        // The focal length converts view-space slopes to pixels: a width of 800 with a 90° field
        // of view gives 400 / tan 45° = 400 px.
        var (cameraRight, cameraUp, forward) = camera.Basis();
        var focal = camera.Focal(width);
        var cx = width / 2d;
        var cy = height / 2d;
        var near = camera.NearPlaneDistance;
        var eye = camera.Position;

        // Pass 1: per-mesh, per-triangle scanline bounds (triangles processed in parallel chunks).
        var prepared = new List<Prepared>(geometry.Count);
        foreach (var gm in geometry)
        {
            // Each side's material is collapsed into a Surface; a mesh with neither side drawable
            // is skipped entirely.
            var front = Resolve(gm.Material);
            var back = Resolve(gm.BackMaterial);
            if (front == null && back == null)
                continue;

            var pos = gm.Geometry.Positions;
            var idx = gm.Geometry.TriangleIndices;

            // Each position is expressed in the camera basis, so X and Y are screen-aligned and Z
            // is the depth along the look direction.
            var view = new Vector3D[pos.Count];
            for (var i = 0; i < pos.Count; i++)
            {
                var v = pos[i] - eye;
                view[i] = new Vector3D(Vector3D.DotProduct(v, cameraRight),
                    Vector3D.DotProduct(v, cameraUp),
                    Vector3D.DotProduct(v, forward));
            }

            var p = new Prepared
            {
                Front = front,
                Back = back,
                Pos = pos,
                Idx = idx,
                View = view,
                Normals = gm.Geometry.VertexNormals(),
                Uv = gm.Geometry.TextureCoordinates,
                Rows = new (int Min, int Max, bool IsFront)[idx.Count / 3],
            };
            // Texture coordinates are used only when there is exactly one per position; otherwise
            // every vertex gets (0, 0).
            p.HasUv = p.Uv.Count == pos.Count;

            var tris = p.Rows.Length;
            const int chunk = 4096;
            // Each task takes up to 4096 triangles with its own scratch arrays and writes only its
            // own Rows slots, so no task writes another's data.
            Parallel.For(0, (tris + chunk - 1) / chunk,
                c =>
                {
                    var poly = new Vertex[8];
                    var tmp = new Vertex[8];
                    for (var t = c * chunk; t < Math.Min(tris, (c + 1) * chunk); t++)
                    {
                        // (1, 0) is an empty span (max < min), so a triangle that is culled, lacks
                        // a material or is fully clipped is skipped in pass 2.
                        p.Rows[t] = (1, 0, false);
                        var n = Triangle(p, t, eye, near, poly, tmp, out var isFront);
                        if (n < 3)
                            continue;
                        var lo = double.MaxValue;
                        var hi = double.MinValue;
                        for (var i = 0; i < n; i++)
                        {
                            // The row is projected from the clipped vertices, whose Z is at least
                            // the near distance, so the division cannot flip sign.
                            var y = cy - (tmp[i].Y / tmp[i].Z) * focal;
                            lo = Math.Min(lo, y);
                            hi = Math.Max(hi, y);
                        }

                        // Floor and ceiling keep the span conservative, and the span is clamped to
                        // the image; a triangle entirely above or below the image keeps its empty
                        // span.
                        var rMin = Math.Max(0, (int)Math.Floor(lo));
                        var rMax = Math.Min(height - 1, (int)Math.Ceiling(hi));
                        if (rMin <= rMax)
                            p.Rows[t] = (rMin, rMax, isFront);
                    }
                });
            prepared.Add(p);
        }

        // Pass 2: bands, not triangle chunks — each band is written by exactly one task.
        var maxBands = Math.Min(Environment.ProcessorCount * 2, height / 8);
        // With 8 processors and a height of 600, bands = min(16, 75) = 16; a height under 8 still
        // yields one band.
        var bands = Math.Clamp(maxBands, 1, 64);
        Parallel.For(0, bands,
            band =>
            {
                // Band boundaries come from 64-bit products so every row falls in exactly one
                // band: with height 600 and 16 bands, band 0 covers rows 0–36 and band 1 covers
                // rows 37–74.
                var loRow = (int)((long)height * band / bands);
                var hiRow = (int)((long)height * (band + 1) / bands) - 1;
                if (hiRow < loRow)
                    return;

                // Clipping scratch arrays are per band, because the two passes and the bands run
                // concurrently.
                var poly = new Vertex[8];
                var tmp = new Vertex[8];
                foreach (var p in prepared)
                {
                    for (var t = 0; t < p.Rows.Length; t++)
                    {
                        var (rMin, rMax, _) = p.Rows[t];
                        // The third test rejects the empty (1, 0) spans left by pass 1.
                        if (rMax < loRow || rMin > hiRow || rMax < rMin)
                            continue;

                        // Clipping is repeated here instead of keeping pass 1's polygons; paint
                        // selects the front or back surface.
                        var n = Triangle(p, t, eye, near, poly, tmp, out var paint);
                        if (n < 3)
                            continue;

                        // Triangle returns 0 when the facing side has no Surface, so s is non-null
                        // whenever n ≥ 3.
                        var s = paint ? p.Front : p.Back;
                        // Fan-triangulate the clipped convex polygon.
                        for (var i = 1; i + 1 < n; i++)
                        {
                            // Passing the band's rows confines every pixel and depth write to this
                            // task's band.
                            Raster(pixels,
                                depth,
                                width,
                                height,
                                focal,
                                cx,
                                cy,
                                tmp[0],
                                tmp[i],
                                tmp[i + 1],
                                s!,
                                ambR,
                                ambG,
                                ambB,
                                dirs,
                                eye,
                                loRow,
                                hiRow);
                        }
                    }
                }
            });
    }

    /// <summary>Nearest-hit casting for picking; same geometry and two-sided rules as rendering.</summary>
    public static List<MeshHitResult> HitTest(IEnumerable<Model3D> scene,
        Camera camera,
        double width,
        double height,
        double x,
        double y)
    {
        // Lights are collected but unused here; flattening is shared with Render so both see the
        // same meshes.
        var geometry = new List<GeometryModel3D>();
        var lights = new List<Model3D>();
        foreach (var root in scene)
            Flatten(root, geometry, lights);

        var (right, up, forward) = camera.Basis();
        var focal = camera.Focal(width);
        // This inverts Render's projection: a click at the viewport centre gives dir = forward,
        // and each pixel to the right adds one unit of right per focal length.
        var dir = (forward * focal + right * (x - width / 2) + up * (height / 2 - y)).Normalized();
        var origin = camera.Position;

        var hits = new List<MeshHitResult>();
        foreach (var gm in geometry)
        {
            // Drawability is judged only by whether a material is present, not by what Resolve
            // would produce from it.
            var front = gm.Material != null;
            var back = gm.BackMaterial != null;
            if (!front && !back)
                continue;

            var pos = gm.Geometry.Positions;
            var idx = gm.Geometry.TriangleIndices;
            var nearest = double.MaxValue;
            // Trailing indices that do not complete a triangle are ignored.
            for (var t = 0; t + 2 < idx.Count; t += 3)
            {
                var a = pos[idx[t]];
                var b = pos[idx[t + 1]];
                var c = pos[idx[t + 2]];
                var ab = b - a;
                var ac = c - a;
                var p = Vector3D.CrossProduct(dir, ac);
                var det = Vector3D.DotProduct(ab, p);
                // det is positive when the ray meets the side whose winding normal (ab × ac) faces
                // the ray origin, matching Triangle's front test, so a hit is kept only if that
                // side has a material.
                if (Math.Abs(det) < 1e-15 || (det > 0 ? !front : !back))
                    continue; // parallel, or the side being hit is not rendered at all

                var invDet = 1 / det;
                var s = origin - a;
                var u = Vector3D.DotProduct(s, p) * invDet;
                // u and v are barycentric weights of b and c; a point is inside the triangle only
                // if u ≥ 0, v ≥ 0 and u + v ≤ 1.
                if (u is < 0 or > 1)
                    continue;

                var q = Vector3D.CrossProduct(s, ab);
                var v = Vector3D.DotProduct(dir, q) * invDet;
                if (v < 0 || u + v > 1)
                    continue;

                // Because dir is normalized, distance is in world units; hits nearer than the near
                // plane are dropped, just as rendering clips them away.
                var distance = Vector3D.DotProduct(ac, q) * invDet;
                if (distance > camera.NearPlaneDistance && distance < nearest)
                    nearest = distance;
            }

            // Each mesh contributes at most one result, at its nearest triangle hit.
            if (nearest < double.MaxValue)
                hits.Add(new MeshHitResult(gm.Geometry, origin + dir * nearest, nearest));
        }

        // Results are ordered nearest first across meshes.
        hits.Sort((p, q) => p.Distance.CompareTo(q.Distance));
        return hits;
    }

    // ---- Internals -------------------------------------------------------------------------

    private sealed class Surface
    {
        /// <summary>
        /// Colour components are in 0–1; A comes from the diffuse colour and is multiplied by
        /// Opacity per pixel.
        /// </summary>
        public float R, G, B, A;
        public Texture3D? Texture;
        public float SpecR, SpecG, SpecB, Power;
        public bool HasSpecular;
        public float Opacity = 1f;
    }

    private sealed class Prepared
    {
        /// <summary>
        /// Per-mesh data built in pass 1 and read by every band in pass 2; Rows holds one entry per
        /// complete index triple.
        /// </summary>
        public Surface? Front, Back;
        public required List<Point3D> Pos;
        public required List<int> Idx;
        public required Vector3D[] View, Normals;
        public required List<Point> Uv;
        public bool HasUv;
        public required (int Min, int Max, bool IsFront)[] Rows;
    }

    /// <summary>
    /// Returns null for a missing material, and also for one with no DiffuseMaterial anywhere in
    /// it, so a specular-only material counts as not drawable.
    /// </summary>
    private static Surface? Resolve(Material? m)
    {
        if (m == null)
            return null;

        var s = new Surface();
        var any = false;
        // Group children are walked in order, so the last diffuse and last specular entries
        // override earlier ones.
        void Walk(Material x)
        {
            switch (x)
            {
                case DiffuseMaterial d:
                    any = true;
                    s.Texture = d.Texture;
                    s.R = d.Color.R / 255f;
                    s.G = d.Color.G / 255f;
                    s.B = d.Color.B / 255f;
                    s.A = d.Color.A / 255f;
                    s.Opacity = (float)d.Opacity;
                    break;
                case SpecularMaterial sp:
                    s.HasSpecular = true;
                    s.SpecR = sp.Color.R / 255f;
                    s.SpecG = sp.Color.G / 255f;
                    s.SpecB = sp.Color.B / 255f;
                    s.Power = (float)sp.SpecularPower;
                    break;
                case MaterialGroup g:
                    foreach (var c in g.Children)
                        Walk(c);
                    break;
            }
        }

        Walk(m);
        return any ? s : null;
    }

    /// <summary>Containers expand; anything not understood is ignored.</summary>
    private static void Flatten(Model3D model, List<GeometryModel3D> geometry, List<Model3D> lights)
    {
        // Groups are expanded recursively; geometry and the two light kinds are appended to their
        // lists in scene order.
        switch (model)
        {
            case Model3DGroup g:
                foreach (var c in g.Children)
                    Flatten(c, geometry, lights);
                break;
            case GeometryModel3D gm:
                geometry.Add(gm);
                break;
            case AmbientLight or DirectionalLight:
                lights.Add(model);
                break;
        }
    }

    private struct Vertex
    {
        /// <summary>
        /// X/Y/Z are view-space coordinates, U/Vv are texture coordinates, N is the side-corrected
        /// normal, and W is the world position used for the specular view vector.
        /// </summary>
        public double X, Y, Z, U, Vv;
        public double Nx, Ny, Nz;
        public double Wx, Wy, Wz;

        /// <summary>
        /// Linear interpolation in view space is exact for clipping against the plane Z = near,
        /// because that plane is flat in view space.
        /// </summary>
        public static Vertex Lerp(in Vertex a, in Vertex b, double t)
            => new()
            {
                X = a.X + (b.X - a.X) * t,
                Y = a.Y + (b.Y - a.Y) * t,
                Z = a.Z + (b.Z - a.Z) * t,
                U = a.U + (b.U - a.U) * t,
                Vv = a.Vv + (b.Vv - a.Vv) * t,
                Nx = a.Nx + (b.Nx - a.Nx) * t,
                Ny = a.Ny + (b.Ny - a.Ny) * t,
                Nz = a.Nz + (b.Nz - a.Nz) * t,
                Wx = a.Wx + (b.Wx - a.Wx) * t,
                Wy = a.Wy + (b.Wy - a.Wy) * t,
                Wz = a.Wz + (b.Wz - a.Wz) * t,
            };
    }

    /// <summary>
    /// Faces are two-sided with the normal flipped toward either a front or back material. The
    /// triangle is staged in <paramref name="poly"/>; the near-clipped polygon (3 or 4 vertices) is
    /// written to <paramref name="tmp"/> and its vertex count returned, or 0 to skip.
    /// </summary>
    private static int Triangle(Prepared m,
        int t,
        Point3D eye,
        double near,
        Vertex[] poly,
        Vertex[] tmp,
        out bool isFront)
    {
        isFront = false;
        var pos = m.Pos;
        // Triangle t reads indices 3t, 3t+1 and 3t+2.
        var a = m.Idx[3 * t];
        var b = m.Idx[3 * t + 1];
        var c = m.Idx[3 * t + 2];
        // The unsigned cast rejects negative and too-large indices in one comparison each.
        if ((uint)a >= pos.Count || (uint)b >= pos.Count || (uint)c >= pos.Count)
            return 0;

        var facing = Vector3D.CrossProduct(pos[b] - pos[a], pos[c] - pos[a]);
        // The side is chosen in world space from the winding normal against the eye, and this
        // matches HitTest's det sign.
        var front = Vector3D.DotProduct(facing, eye - pos[a]) > 0;

        Vertex V(int i)
        {
            var n = m.Normals[i];
            // Back-facing triangles use negated normals, so lighting always sees the normal facing
            // the viewer.
            var o = front ? n : -n;
            return new Vertex
            {
                X = m.View[i].X,
                Y = m.View[i].Y,
                Z = m.View[i].Z,
                U = m.HasUv ? m.Uv[i].X : 0,
                Vv = m.HasUv ? m.Uv[i].Y : 0,
                Nx = o.X,
                Ny = o.Y,
                Nz = o.Z,
                Wx = pos[i].X,
                Wy = pos[i].Y,
                Wz = pos[i].Z,
            };
        }

        isFront = front;
        // isFront is set before this exit, so pass 1 still reports the side for triangles whose
        // facing material is absent.
        if ((front ? m.Front : m.Back) == null)
            return 0;

        poly[0] = V(a);
        poly[1] = V(b);
        poly[2] = V(c);
        return ClipNear(poly, 3, tmp, near);
    }

    /// <summary>Sutherland-Hodgman against the near plane only; the frustum edges are the viewport itself.</summary>
    private static int ClipNear(Vertex[] input, int n, Vertex[] output, double near)
    {
        // Each edge emits its start vertex if inside, then a crossing point if it crosses near:
        // one vertex behind gives 4 vertices, two behind give 3, all behind give 0.
        var o = 0;
        for (var i = 0; i < n; i++)
        {
            ref var cur = ref input[i];
            ref var next = ref input[(i + 1) % n];
            var curIn = cur.Z >= near;
            var nextIn = next.Z >= near;
            if (curIn)
                output[o++] = cur;
            // Example crossing: cur.Z = 0.01, next.Z = 1.05, near = 0.05 gives t = 0.04 / 1.04 ≈
            // 0.038; the length check keeps writes inside the output array.
            if (curIn != nextIn && o < output.Length)
                output[o++] = Vertex.Lerp(in cur, in next, (near - cur.Z) / (next.Z - cur.Z));
        }

        return o;
    }

    private static void Raster(uint[] pixels,
        float[] depth,
        int width,
        int height,
        double f,
        double cx,
        double cy,
        in Vertex a,
        in Vertex b,
        in Vertex c,
        Surface s,
        float ambR,
        float ambG,
        float ambB,
        List<(float X, float Y, float Z, float R, float G, float B)> lights,
        Point3D eye,
        int rowLo,
        int rowHi)
    {
        // Perspective divide: screen x grows rightward with view X, while screen y is flipped
        // because view Y points up.
        var ax = cx + (a.X / a.Z) * f;
        var ay = cy - (a.Y / a.Z) * f;
        var bx = cx + (b.X / b.Z) * f;
        var by = cy - (b.Y / b.Z) * f;
        var ccx = cx + (c.X / c.Z) * f;
        var ccy = cy - (c.Y / c.Z) * f;

        // Twice the signed screen area; it is used only to normalise the weights, so its sign
        // cancels and both windings rasterise.
        var area = (bx - ax) * (ccy - ay) - (by - ay) * (ccx - ax);
        if (Math.Abs(area) < 1e-12)
            return;

        var minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, ccx))));
        var maxX = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, ccx))));
        // Rows are clamped to the caller's band as well as the image.
        var minY = Math.Max(rowLo, (int)Math.Floor(Math.Min(ay, Math.Min(by, ccy))));
        var maxY = Math.Min(rowHi, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, ccy))));
        if (minX > maxX || minY > maxY)
            return;

        var invArea = 1 / area;
        // Reciprocal depths interpolate linearly in screen space, which the depth test and
        // perspective correction rely on.
        var iZa = 1 / a.Z;
        var iZb = 1 / b.Z;
        var iZc = 1 / c.Z;
        var textured = s.Texture != null;

        for (var py = minY; py <= maxY; py++)
        {
            var sy = py + 0.5;
            var row = py * width;
            for (var px = minX; px <= maxX; px++)
            {
                var sx = px + 0.5;
                // Barycentric weights of a and b at the pixel centre; a pixel is covered only if
                // all three weights are non-negative.
                var l0 = ((bx - sx) * (ccy - sy) - (by - sy) * (ccx - sx)) * invArea;
                var l1 = ((ccx - sx) * (ay - sy) - (ccy - sy) * (ax - sx)) * invArea;
                var l2 = 1 - l0 - l1;
                if (l0 < 0 || l1 < 0 || l2 < 0)
                    continue;

                var invZ = l0 * iZa + l1 * iZb + l2 * iZc;
                var i = row + px;
                // Depth holds 1/z, so larger means nearer; the zero fill lets any first fragment
                // pass.
                if (invZ <= depth[i])
                    continue; // not closer than what is already drawn

                // Perspective-correct attribute interpolation, weighting each by 1/z.
                var p0 = l0 * iZa / invZ;
                var p1 = l1 * iZb / invZ;
                var p2 = l2 * iZc / invZ;

                float cr, cg, cb, ca;
                if (textured)
                {
                    var u = p0 * a.U + p1 * b.U + p2 * c.U;
                    var v = p0 * a.Vv + p1 * b.Vv + p2 * c.Vv;
                    var texel = s.Texture!.Sample(u, v);
                    // The texel's colour is divided by its alpha, treating the sample as
                    // premultiplied and recovering straight colour.
                    ca = (texel >> 24) / 255f;
                    if (ca <= 0.002f)
                        continue;
                    cr = ((texel >> 16) & 0xFF) / 255f / ca;
                    cg = ((texel >> 8) & 0xFF) / 255f / ca;
                    cb = (texel & 0xFF) / 255f / ca;
                }
                else
                {
                    (cr, cg, cb, ca) = (s.R, s.G, s.B, s.A);
                }

                // Nearly transparent pixels are skipped before any write, so they leave depth
                // untouched.
                ca *= s.Opacity;
                if (ca <= 0.002f)
                    continue;

                var nx = p0 * a.Nx + p1 * b.Nx + p2 * c.Nx;
                var ny = p0 * a.Ny + p1 * b.Ny + p2 * c.Ny;
                var nz = p0 * a.Nz + p1 * b.Nz + p2 * c.Nz;
                // The interpolated normal shortens between vertices, so it is renormalised; a
                // zero-length normal stays zero and receives only ambient light.
                var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len > 0)
                {
                    nx /= len;
                    ny /= len;
                    nz /= len;
                }

                float lr = ambR, lg = ambG, lb = ambB, sr = 0, sg = 0, sb = 0;
                double vx = 0, vy = 0, vz = 0;
                if (s.HasSpecular)
                {
                    // The unit vector from the surface point toward the eye is needed only for the
                    // specular term.
                    vx = eye.X - (p0 * a.Wx + p1 * b.Wx + p2 * c.Wx);
                    vy = eye.Y - (p0 * a.Wy + p1 * b.Wy + p2 * c.Wy);
                    vz = eye.Z - (p0 * a.Wz + p1 * b.Wz + p2 * c.Wz);
                    var vl = Math.Sqrt(vx * vx + vy * vy + vz * vz);
                    if (vl > 0)
                    {
                        vx /= vl;
                        vy /= vl;
                        vz /= vl;
                    }
                }

                foreach (var d in lights)
                {
                    // Lights behind the surface add neither diffuse nor specular.
                    var nDotL = nx * d.X + ny * d.Y + nz * d.Z;
                    if (nDotL <= 0)
                        continue;

                    lr += (float)(d.R * nDotL);
                    lg += (float)(d.G * nDotL);
                    lb += (float)(d.B * nDotL);
                    if (!s.HasSpecular)
                        continue;

                    // Blinn-Phong half vector.
                    var hx = d.X + vx;
                    var hy = d.Y + vy;
                    var hz = d.Z + vz;
                    // Dividing by hl normalises the half vector inside the dot product.
                    var hl = Math.Sqrt(hx * hx + hy * hy + hz * hz);
                    if (hl <= 0)
                        continue;

                    var nDotH = (nx * hx + ny * hy + nz * hz) / hl;
                    if (nDotH <= 0)
                        continue;

                    // Example: N·H = 0.9 with power 20 gives a factor of about 0.12.
                    var spec = (float)Math.Pow(nDotH, s.Power);
                    sr += d.R * s.SpecR * spec;
                    sg += d.G * s.SpecG * spec;
                    sb += d.B * s.SpecB * spec;
                }

                // Diffuse light is capped at 1 before tinting the colour; specular is added
                // untinted by the base colour, then each channel is capped.
                var or = Math.Min(1f, cr * Math.Min(1f, lr) + sr);
                var og = Math.Min(1f, cg * Math.Min(1f, lg) + sg);
                var ob = Math.Min(1f, cb * Math.Min(1f, lb) + sb);

                var dst = pixels[i];
                // The colour is composited over whatever is already in the buffer, weighted by the
                // source alpha.
                var inv = 1 - ca;
                var dr = ((dst >> 16) & 0xFF) / 255f;
                var dg = ((dst >> 8) & 0xFF) / 255f;
                var db = (dst & 0xFF) / 255f;
                var da = (dst >> 24) / 255f;

                // Straight (non-premultiplied) alpha output: source alpha over destination alpha.
                var outR = or * ca + dr * inv;
                var outG = og * ca + dg * inv;
                var outB = ob * ca + db * inv;
                var outA = ca + da * inv;

                // Rounding adds 0.5, and each channel is capped at 255 before packing.
                pixels[i] = ((uint)Math.Min(255, (int)(outA * 255 + 0.5f)) << 24)
                            | ((uint)Math.Min(255, (int)(outR * 255 + 0.5f)) << 16)
                            | ((uint)Math.Min(255, (int)(outG * 255 + 0.5f)) << 8)
                            | (uint)Math.Min(255, (int)(outB * 255 + 0.5f));

                // Depth is written even for translucent pixels, so later fragments behind them
                // fail the depth test.
                depth[i] = (float)invZ;
            }
        }
    }
}
