/*
 * Builds a triangle mesh of a box with rounded or chamfered edges by slicing it into horizontal
 * levels. Four corner fillets give a rounded outline in the X–Z plane. At each level, the
 * rectangle from Tank3dEdgeGeometry.Bounds clips that outline, and a shared set of directions
 * picks one outline point per direction. Matching points on neighbouring levels are joined into
 * side triangles, and the lowest and highest loops become the caps.
 */
namespace ValraDor.Modules;

// Triangle mesh of a box whose edges are rounded or chamfered.
public static class Tank3dEdgeMesh
{
    public readonly record struct Vertex(double X, double Y, double Z);
    public sealed record Face(Vertex[] Vertices, bool DrawBorder);
    private readonly record struct Point(double X, double Z);
    private readonly record struct Section(double Y, double MinX, double MaxX, double MinZ, double MaxZ);

    /// <summary>
    /// Each radius becomes a Tank3dFillet with the radius given twice and false.
    /// </summary>
    public static List<Face> Build(double length, double width, double height, double[] radii) =>
        Build(length, width, height, radii.Select(r => new Tank3dFillet(r, r, false)).ToArray());

    public static List<Face> Build(double length, double width, double height, Tank3dFillet[] radii)
    {
        if (radii.Length != 12) throw new ArgumentException("Twelve edge fillets are required.", nameof(radii));
        if (length <= 0 || width <= 0 || height <= 0) return [];
        var limit = Math.Min(length, Math.Min(width, height)) / 2;
        // Fillets larger than half the smallest dimension are scaled by limit/Maximum. For
        // example, dimensions 10×4×6 give a limit of 2, so a fillet with Maximum 3 is scaled by
        // 2/3.
        var edge = radii.Select(f => f.Maximum > limit ? f.Scale(limit / f.Maximum) : f).ToArray();
        var profile = new List<Point>();
        // Fillets 11, 10, 8 and 9 set the corners in quadrants +X+Z, −X+Z, −X−Z and +X−Z. The
        // angle (corner + i/8)·90° then sweeps the outline counterclockwise, and chamfers keep
        // only the two arc ends.
        int[] corners = [11, 10, 8, 9];
        for (var corner = 0; corner < 4; corner++)
        {
            var f = edge[corners[corner]];
            var right = corner == 0 || corner == 3;
            var x = (right ? 1 : -1) * (length / 2 - f.First);
            var z = (corner < 2 ? 1 : -1) * (width / 2 - f.Second);
            for (var i = 0; i <= 8; i++)
            {
                if (f.IsChamfer && i != 0 && i != 8) continue;
                var a = (corner + i / 8.0) * Math.PI / 2;
                var point = new Point(x + f.First * Math.Cos(a), z + f.Second * Math.Sin(a));
                // Points within 1e-9 of the previous point are skipped, and the closing duplicate
                // is removed below.
                if (profile.Count == 0 || Distance(profile[^1], point) > 1e-9) profile.Add(point);
            }
        }
        if (Distance(profile[0], profile[^1]) < 1e-9) profile.RemoveAt(profile.Count - 1);
        var edges = new SortedSet<double> { -height / 2, height / 2 };
        // Fillets 0–3 add levels below the top and fillets 4–7 add levels above the bottom. Each
        // adds 33 lifts of reach·(1−cos θ), and these crowd near the face. The sorted set orders
        // the levels bottom-up and merges exact duplicates.
        for (var e = 0; e < 8; e++)
        {
            var reach = edge[e].Second;
            if (reach <= 0) continue;
            for (var i = 0; i <= 32; i++)
            {
                var lift = reach * (1 - Math.Cos(i * Math.PI / 2 / 32));
                edges.Add(e < 4 ? height / 2 - lift : -height / 2 + lift);
            }
        }
        var sections = edges.Select(y =>
        {
            // Bounds is given the height measured from the bottom.
            var s = Tank3dEdgeGeometry.Bounds(length, width, height, edge, y + height / 2);
            return new Section(y, s.minX, s.maxX, s.minZ, s.maxZ);
        }).ToArray();
        var straight = new SortedSet<double> { 0, Math.PI / 2, Math.PI, -Math.PI / 2 };
        for (var i = 0; i < profile.Count; i++)
        {
            var a = profile[i];
            var b = profile[(i + 1) % profile.Count];
            // This is the angle of the segment's normal pointing away from the counterclockwise
            // outline.
            if (Distance(a, b) > 1e-9) straight.Add(Math.Atan2(a.X - b.X, b.Z - a.Z));
        }
        var ordered = straight.ToArray();
        // Each direction lies midway between neighbouring normal angles, and the last one wraps by
        // 2π. Using the same directions at every level keeps vertex i matched across loops.
        var grid = ordered.Select((a, i) => (a + (i + 1 < ordered.Length ? ordered[i + 1] : ordered[0] + Math.PI * 2)) / 2).ToArray();
        var loops = sections.Select(s =>
        {
            var outline = Clip(profile, p => p.X - s.MinX);
            outline = Clip(outline, p => s.MaxX - p.X);
            outline = Clip(outline, p => p.Z - s.MinZ);
            outline = Clip(outline, p => s.MaxZ - p.Z);
            return grid.Select(a =>
            {
                var dx = Math.Cos(a);
                var dz = Math.Sin(a);
                // An outline clipped away entirely falls back to the origin.
                var p = outline.Count == 0 ? new Point(0, 0) : outline.MaxBy(p => p.X * dx + p.Z * dz);
                return new Vertex(p.X, s.Y, p.Z);
            }).ToArray();
        }).ToArray();
        // Only the caps have DrawBorder set.
        var faces = new List<Face> { new(WithoutRepeats(loops[0]), true), new(WithoutRepeats(loops[^1]), true) };
        for (var s = 0; s < loops.Length - 1; s++)
            for (var i = 0; i < grid.Length; i++)
            {
                var j = (i + 1) % grid.Length;
                AddTriangle(loops[s][i], loops[s + 1][i], loops[s + 1][j]);
                AddTriangle(loops[s][i], loops[s + 1][j], loops[s][j]);
            }
        return faces;

        void AddTriangle(Vertex a, Vertex b, Vertex c)
        {
            var u = b.X - a.X; var v = b.Y - a.Y; var w = b.Z - a.Z;
            var p = c.X - a.X; var q = c.Y - a.Y; var r = c.Z - a.Z;
            var x = v * r - w * q; var y = w * p - u * r; var z = u * q - v * p;
            // Triangles with a near-zero cross product, for example from a repeated vertex, are
            // dropped.
            if (x * x + y * y + z * z > 1e-20) faces.Add(new Face([a, b, c], false));
        }
    }

    /// <summary>
    /// This is the Manhattan distance, compared only against the 1e-9 tolerance.
    /// </summary>
    private static double Distance(Point a, Point b) => Math.Abs(a.X - b.X) + Math.Abs(a.Z - b.Z);

    /// <summary>
    /// Clips the polygon to one half-plane where inside(p) ≥ 0, starting from the last point so the
    /// closing edge is included. A crossing is placed at t = previous/(previous − side), so sides 2
    /// and −1 give t = 2/3.
    /// </summary>
    private static List<Point> Clip(List<Point> polygon, Func<Point, double> inside)
    {
        var result = new List<Point>();
        if (polygon.Count == 0) return result;
        var previous = polygon[^1];
        var previousSide = inside(previous);
        foreach (var point in polygon)
        {
            var side = inside(point);
            if (previousSide >= 0 != side >= 0)
            {
                var t = previousSide / (previousSide - side);
                result.Add(new Point(previous.X + t * (point.X - previous.X), previous.Z + t * (point.Z - previous.Z)));
            }
            if (side >= 0) result.Add(point);
            previous = point;
            previousSide = side;
        }
        return result;
    }

    /// <summary>
    /// Drops each vertex equal to its cyclic predecessor, so [A, A, B] becomes [A, B].
    /// </summary>
    internal static Vertex[] WithoutRepeats(Vertex[] loop) => loop.Where((p, i) => p != loop[(i + loop.Length - 1) % loop.Length]).ToArray();
}
