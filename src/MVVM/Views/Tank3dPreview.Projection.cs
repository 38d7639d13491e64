using Avalonia;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views;

public sealed partial class Tank3dPreview
{
    /// <summary>
    /// Orthographic camera turned by yaw about the vertical axis and tilted by pitch; the tank
    /// centre lands in the middle of the bounds. Depth (in the main part) runs toward the viewer.
    /// </summary>
    private sealed partial class Projection
    {
        public Point Project(Vec value)
        {
            var right = value.X * Math.Cos(_yaw) - value.Z * Math.Sin(_yaw);
            var horizontalDepth = value.X * Math.Sin(_yaw) + value.Z * Math.Cos(_yaw);
            var up = value.Y * Math.Cos(_pitch) - horizontalDepth * Math.Sin(_pitch);
            return new(_bounds.Center.X + right * _scale, _bounds.Center.Y - up * _scale);
        }

        /// <summary>
        /// Follows the view ray through a screen point down to the plane of the tank's top. A ray
        /// that runs level with it, or meets it outside the tank's outline, gives false.
        /// </summary>
        public bool TryIntersectTopSurface(Point point, TankShape shape, Dimensions d, out Vec hit)
        {
            hit = default;
            var right = (point.X - _bounds.Center.X) / _scale;
            var up = (_bounds.Center.Y - point.Y) / _scale;
            if (Math.Abs(Math.Sin(_pitch)) < 1e-6)
                return false;
            // Along the ray the depth is free; it is chosen so the point reaches the top plane.
            var depth = (d.Height / 2 - up * Math.Cos(_pitch)) / Math.Sin(_pitch);
            var horizontalDepth = depth * Math.Cos(_pitch) - up * Math.Sin(_pitch);
            var x = right * Math.Cos(_yaw) + horizontalDepth * Math.Sin(_yaw);
            var z = horizontalDepth * Math.Cos(_yaw) - right * Math.Sin(_yaw);
            hit = new Vec(x, d.Height / 2, z);
            // The upright barrel's top is a disc; every other top is bounded by length and width.
            return shape == TankShape.Barrel
                ? x * x + z * z <= d.Length * d.Length / 4
                : Math.Abs(x) <= d.Length / 2 && Math.Abs(z) <= d.Width / 2;
        }
    }
}
