/*
 * Models a box with rounded edges, with x and z centered on the box and y rising from 0 at the
 * bottom, and tests whether points lie inside it. Bounds narrows the x and z extents at a height
 * using the eight horizontal edges. XBounds narrows x at a depth using the four vertical edges,
 * and Contains intersects both results. Overloads that take plain radii wrap each one as an
 * equal-valued Tank3dFillet before delegating.
 */
using System;

namespace ValraDor.Modules;

public static class Tank3dEdgeGeometry
{
    public static (double minX, double maxX, double minZ, double maxZ) Bounds(
        double length, double width, double height, double[] edge, double y) =>
        Bounds(length, width, height, Array.ConvertAll(edge,
            r => new Tank3dFillet(r, r, false)), y);
    public static bool Contains(double length, double width, double height,
        double[] edge, double x, double y, double z) =>
        Contains(length, width, height, Array.ConvertAll(edge,
            r => new Tank3dFillet(r, r, false)), x, y, z);
    public static (double minX, double maxX) XBounds(double length, double width,
        double[] edge, double z) => XBounds(length, width, Array.ConvertAll(edge,
        r => new Tank3dFillet(r, r, false)), z);
    /// <summary>
    /// Gives how far a circular edge of this radius sits back from a face, at this distance from
    /// the neighbouring face. Example: radius 10 and distance 4 give cut 6, so the result is 10 − 8
    /// = 2. It returns 0 at or beyond the radius, and the full radius at distance 0 or less.
    /// </summary>
    public static double Inset(double radius, double distance)
    {
        if (radius <= 0 || distance >= radius) return 0;
        double cut = radius - Math.Max(0, distance);
        return radius - Math.Sqrt(Math.Max(0, radius * radius - cut * cut));
    }
    /// <summary>
    /// Edges 0–3 are measured from the top (height − y) and edges 4–7 from the bottom (y). Edges
    /// 2/6 trim minX, 3/7 trim maxX, 0/4 trim minZ and 1/5 trim maxZ, and the larger setback wins.
    /// </summary>
    public static (double minX, double maxX, double minZ, double maxZ) Bounds(
        double length, double width, double height, Tank3dFillet[] edge, double y) => (
        -length / 2 + Math.Max(edge[2].Cut(height - y), edge[6].Cut(y)),
        length / 2 - Math.Max(edge[3].Cut(height - y), edge[7].Cut(y)),
        -width / 2 + Math.Max(edge[0].Cut(height - y), edge[4].Cut(y)),
        width / 2 - Math.Max(edge[1].Cut(height - y), edge[5].Cut(y)));
    /// <summary>
    /// Vertical edges 8 and 9 are measured from the −z face and 10 and 11 from the +z face; 8 and
    /// 10 trim minX, 9 and 11 trim maxX.
    /// </summary>
    public static (double minX, double maxX) XBounds(double length, double width,
        Tank3dFillet[] edge, double z) => (
        -length / 2 + Math.Max(edge[8].Cut(z + width / 2), edge[10].Cut(width / 2 - z)),
        length / 2 - Math.Max(edge[9].Cut(z + width / 2), edge[11].Cut(width / 2 - z)));
    public static bool Contains(double length, double width, double height,
        Tank3dFillet[] edge, double x, double y, double z)
    {
        // The 1e-8 tolerance lets points lying exactly on the surface count as inside.
        const double e = 1e-8;
        if (y < -e || y > height + e) return false;
        var bounds = Bounds(length, width, height, edge, y);
        if (z < bounds.minZ - e || z > bounds.maxZ + e) return false;
        var xBounds = XBounds(length, width, edge, z);
        return x >= Math.Max(bounds.minX, xBounds.minX) - e &&
               x <= Math.Min(bounds.maxX, xBounds.maxX) + e;
    }
}
