/*
 * Computes three heights for a tank sensor: the inner floor, the inner roof and the mount point.
 * At sends barrels to a cylinder formula and every other shape to an elliptical one, which uses
 * Tank3dCrossSection.Chord at position z for the inner and outer half-axes.
 */
namespace ValraDor.Modules;

internal readonly record struct Tank3dSensorGeometry(double Floor, double Roof, double Mount)
{
    internal static Tank3dSensorGeometry At(
        TankShape shape,
        double height,
        double diameter,
        double wall,
        double z,
        bool hasNeck,
        double neckHeight,
        double? width = null,
        double? ellipticalHeight = null)
    {
        // Upright barrels ignore diameter and z; every other shape is treated as an elliptical
        // cross-section.
        return shape is TankShape.Barrel
            ? CylinderGeometry(height, wall, neckHeight, hasNeck)
            : EllipseGeometry(diameter, wall, neckHeight, z, hasNeck, width, ellipticalHeight);
    }

    private static Tank3dSensorGeometry CylinderGeometry(double height, double wall, double neckHeight, bool hasNeck)
    {
        // Wall thickness comes off the top and the bottom. For height 100 and wall 2 the roof is
        // 96, and without a neck the mount is 98.
        var roof = height - 2d * wall;
        return new(0d, roof, hasNeck ? roof + neckHeight : roof + wall);
    }

    private static Tank3dSensorGeometry EllipseGeometry(
        double diameter, double wall, double neckHeight, double z,
        bool hasNeck, double? width, double? ellipticalHeight)
    {
        var a = (width ?? diameter) / 2d;
        var b = (ellipticalHeight ?? diameter) / 2d;
        var innerA = a - wall;
        var innerB = b - wall;
        var dx = Tank3dCrossSection.Chord(innerA, innerB, z);
        // Floor and roof lie symmetric about the inner centre innerB, dx below and dx above it.
        var roofZ = innerB + dx;
        // Without a neck the mount is taken from the outer half-axes a and b rather than the inner
        // ones.
        var mount = hasNeck ? roofZ + neckHeight : innerB + Tank3dCrossSection.Chord(a, b, z);
        return new(innerB - dx, roofZ, mount);
    }
}
