/*
 * One picking hit: the mesh struck, the world-space hit point, and the ray distance.
 */
using Avalonia;

namespace AntennaDesigner.Render3D;

public sealed record MeshHitResult(MeshGeometry3D MeshHit, Point3D PointHit, double Distance);
