/*
 * Turns an evaluated model's volumes into 3-D geometry. `Create` gives one mesh per volume, sorted
 * into a metal group and a translucent group, and `Edges` gives wireframe polylines. Every
 * coordinate goes through the caller's `at` mapping. A volume uses its triangle mesh first, then
 * its cylinder, then its boxes. The cylinder and box builders add flat-shaded faces with their own
 * copies of the vertices.
 */
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaDesigner.Render3D;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AntennaDesigner;

/// <summary>
/// One evaluated volume → one mesh: metals → opaque, anything else → translucent.
/// A volume is drawn from its triangle mesh if it has one, else from its cylinder, else from its boxes.
/// </summary>
internal static class VolumeModels
{
    public static (Model3DGroup Metals, Model3DGroup Dielectrics) Create(EvaluatedModel model,
        Func<double, double, double, Point3D> at)
    {
        var metals = new Model3DGroup();
        var dielectrics = new Model3DGroup();
        foreach (var v in model.Volumes)
        {
            // A fresh mesh per volume, so indices from a triangle mesh can be used as given,
            // starting at zero.
            var mesh = new MeshGeometry3D();
            if (v.Mesh is { } tm)
            {
                // Vertices are stored flat as x, y, z triples; each triple becomes one position.
                for (int i = 0; i < tm.Vertices.Length; i += 3)
                    mesh.Positions.Add(at(tm.Vertices[i], tm.Vertices[i + 1], tm.Vertices[i + 2]));
                mesh.TriangleIndices.AddRange(tm.Faces);
            }
            else if (v.Cylinder is { } c)
            {
                AddCylinder(mesh, c, at);
            }
            else foreach (var b in v.Boxes)
                AddBox(mesh, b, at);

            if (v.Material == VolumeMaterial.Metal)
            {
                var mat = new MaterialGroup();
                mat.Children.Add(new DiffuseMaterial(Color.FromRgb(154, 161, 172)));
                mat.Children.Add(new SpecularMaterial(Colors.White, 60));
                // Using the same material on back faces shows each face from both sides, whatever
                // its winding.
                metals.Children.Add(new GeometryModel3D(mesh, mat) { BackMaterial = mat });
            }
            else
            {
                // Alpha 88 of 255 is about 35 % opacity.
                var mat = new DiffuseMaterial(Color.FromArgb(88, 224, 210, 160));   // the substrate, translucent
                dielectrics.Children.Add(new GeometryModel3D(mesh, mat) { BackMaterial = mat });
            }
        }
        return (metals, dielectrics);
    }

    /// <summary>The wireframe edges of every volume not skipped. A cylinder: its two circles
    /// plus four generators; anything else: the twelve edges of its boxes' bounds.</summary>
    public static IEnumerable<IReadOnlyList<Point3D>> Edges(EvaluatedModel model,
        Func<double, double, double, Point3D> at, Func<EvaluatedVolume, bool>? skip = null)
    {
        foreach (var v in model.Volumes)
        {
            // With no `skip` delegate, every volume gets edges.
            if (skip?.Invoke(v) == true) continue;
            if (v.Cylinder is { } c)
            {
                var circle = c.Circle(c.Radius, 48);
                foreach (var z in new[] { c.MinZ, c.MaxZ })
                    yield return circle.Append(circle[0]).Select(p => at(p.X, p.Y, z)).ToList();
                // Four evenly spaced generators; with a 48-point circle these are i = 0, 12, 24
                // and 36.
                for (int i = 0; i < circle.Count; i += circle.Count / 4)
                    yield return new[] { at(circle[i].X, circle[i].Y, c.MinZ), at(circle[i].X, circle[i].Y, c.MaxZ) };
            }
            else
            {
                // A box (or a sum of them sharing one volume).
                double x0 = v.Boxes.Min(b => b.MinX), x1 = v.Boxes.Max(b => b.MaxX);
                double y0 = v.Boxes.Min(b => b.MinY), y1 = v.Boxes.Max(b => b.MaxY);
                double z0 = v.Boxes.Min(b => b.MinZ), z1 = v.Boxes.Max(b => b.MaxZ);
                foreach (double z in new[] { z0, z1 })
                    yield return new[] { at(x0, y0, z), at(x1, y0, z), at(x1, y1, z), at(x0, y1, z), at(x0, y0, z) };
                foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
                    yield return new[] { at(x, y, z0), at(x, y, z1) };
            }
        }
    }

    private static void AddCylinder(MeshGeometry3D mesh, Cylinder3 c,
        Func<double, double, double, Point3D> at)
    {
        // The wall and both caps share this ring of points.
        var ring = c.Circle(c.Radius, 48);
        int n = ring.Count;
        for (int i = 0; i < n; i++)                               // the wall, a quad per generator
        {
            // The modulo joins the last ring point back to the first.
            var a = ring[i]; var b = ring[(i + 1) % n];
            var p00 = at(a.X, a.Y, c.MinZ); var p10 = at(b.X, b.Y, c.MinZ);
            var p11 = at(b.X, b.Y, c.MaxZ); var p01 = at(a.X, a.Y, c.MaxZ);
            AddPolygon(mesh, new[] { p00, p10, p11, p01 });
            // the two caps, as fans from the centre
            AddPolygon(mesh, new[] { at(c.CX, c.CY, c.MaxZ), at(a.X, a.Y, c.MaxZ), at(b.X, b.Y, c.MaxZ) });
            // The same fan with `a` and `b` swapped, so its normal points opposite to the top
            // cap's.
            AddPolygon(mesh, new[] { at(c.CX, c.CY, c.MinZ), at(b.X, b.Y, c.MinZ), at(a.X, a.Y, c.MinZ) });
        }
    }

    /// <summary>A convex polygon with its flat normal, fan-triangulated.</summary>
    private static void AddPolygon(MeshGeometry3D mesh, Point3D[] p)
    {
        // New indices must be offset by the positions already in the mesh, because several
        // polygons share one mesh.
        int baseIndex = mesh.Positions.Count;
        // The normal follows the winding by the right-hand rule; each polygon gets its own vertex
        // copies so flat normals don't blend across edges.
        var n = Vector3D.CrossProduct(p[1] - p[0], p[2] - p[0]).Normalized();
        foreach (var q in p) { mesh.Positions.Add(q); mesh.Normals.Add(n); }
        // A fan from point 0; a quad gives the triangles (0,1,2) and (0,2,3).
        for (int i = 1; i + 1 < p.Length; i++)                    // fan-triangulate
        {
            mesh.TriangleIndices.Add(baseIndex);
            mesh.TriangleIndices.Add(baseIndex + i);
            mesh.TriangleIndices.Add(baseIndex + i + 1);
        }
    }

    private static void AddBox(MeshGeometry3D mesh, Box3 b,
        Func<double, double, double, Point3D> at)
    {
        // Corners 0–3 are the MinZ square and 4–7 the MaxZ square, in the same X/Y order.
        var corners = new[]
        {
            at(b.MinX, b.MinY, b.MinZ), at(b.MaxX, b.MinY, b.MinZ), at(b.MaxX, b.MaxY, b.MinZ), at(b.MinX, b.MaxY, b.MinZ),
            at(b.MinX, b.MinY, b.MaxZ), at(b.MaxX, b.MinY, b.MaxZ), at(b.MaxX, b.MaxY, b.MaxZ), at(b.MinX, b.MaxY, b.MaxZ)
        };
        // In model coordinates, each face's order makes the cross product point out of the box;
        // for example, bottom 0,3,2 gives (0,0,−dx·dy) and top 4,5,6 gives (0,0,+dx·dy).
        int[][] faces =
        {
            new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }, new[] { 1, 2, 6, 5 }
        };
        foreach (var f in faces)
        {
            int baseIndex = mesh.Positions.Count;
            var n = Vector3D.CrossProduct(corners[f[1]] - corners[f[0]], corners[f[2]] - corners[f[0]]);
            n = n.Normalized();                                        // flat shading per face
            foreach (int i in f)
            {
                mesh.Positions.Add(corners[i]);
                mesh.Normals.Add(n);
            }
            // Two triangles per face, (0,1,2) and (0,2,3), keeping the face's winding.
            mesh.TriangleIndices.Add(baseIndex);
            mesh.TriangleIndices.Add(baseIndex + 1);
            mesh.TriangleIndices.Add(baseIndex + 2);
            mesh.TriangleIndices.Add(baseIndex);
            mesh.TriangleIndices.Add(baseIndex + 2);
            mesh.TriangleIndices.Add(baseIndex + 3);
        }
    }
}
