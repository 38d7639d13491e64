/*
 * Converts level-sensor readings into liquid volume, and volume back into sensor height, for three
 * tank shapes: rectangular boxes, barrels, and bodies that are an elliptic cylinder lying along x
 * with ellipsoidal heads. The liquid surface is a plane pinned at the sensor's horizontal position
 * and tipped by the inclination, so a sensor height h gives level h − _slopeX(x − _sensorX) −
 * _slopeZ(z − _sensorZ) at any point. VolumeAtSensorHeightCm first uses FillHeightBounds to return
 * exactly empty or full. Otherwise it hands off to closed forms for level or simple cases, and to
 * Gauss–Legendre quadrature split at the integrand's kinks for tilted or filleted ones. Shape
 * routines return unscaled liters, which are then multiplied by _scale. HeightAtVolumeLiters
 * inverts this by bisection, and all quadrature shares a locked static cache of node and weight
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraDor.Modules;

public sealed class Tank3dVolumeModel
{
    /// <summary>
    /// Gauss–Legendre node and weight tables keyed by point count, filled lazily by Gauss under a
    /// lock and shared by every instance; the cached arrays are handed out directly, so callers
    /// must treat them as read-only.
    /// </summary>
    private static readonly Dictionary<int, (double[] Nodes, double[] Weights)> Quadrature = new();
    private readonly MathTankCalibrationInput _input;
    private readonly double _length;
    private readonly double _width;
    private readonly double _height;
    private readonly double _radius;
    private readonly double _headDepth;
    private readonly double _neckRadius;
    /// <summary>
    /// Eight vertical-corner radii; index i (0 at +x−z, 1 at +x+z, 2 at −x−z, 3 at −x+z, as
    /// RectangleXBounds and RectangleZBounds read them) holds the radius at the top, i + 4 the
    /// radius at the floor, and the radius varies linearly in between.
    /// </summary>
    private readonly double[] _corners;
    /// <summary>
    /// Twelve edge fillets read by index: 0–3 have height breakpoints measured down from the top,
    /// 4–7 up from the floor, and 8–11 sit on the vertical edges at (−x,−z), (+x,−z), (−x,+z) and
    /// (+x,+z).
    /// </summary>
    private readonly Tank3dFillet[] _edges;
    /// <summary>
    /// Horizontal sensor position relative to the tank centre; the tilted surface pivots about this
    /// point, so the level directly at the sensor always equals the sensor height.
    /// </summary>
    private readonly double _sensorX;
    private readonly double _sensorZ;
    /// <summary>
    /// Surface gradient components: the level drops by _slopeX per cm towards +x and by _slopeZ per
    /// cm towards +z.
    /// </summary>
    private readonly double _slopeX;
    private readonly double _slopeZ;
    private readonly double _neckTop;
    /// <summary>
    /// Ratio that maps geometric volume onto the configured total; 1 when no total is given.
    /// </summary>
    private readonly double _scale;
    /// <summary>
    /// Vertical semi-axis of the elliptic cross-section, whose centre sits at this height above the
    /// floor.
    /// </summary>
    private double VerticalRadius => _height / 2;

    internal Tank3dVolumeModel(
        MathTankCalibrationInput input,
        double length,
        double width,
        double height,
        double radius,
        double headDepth,
        double neckRadius,
        double[] corners,
        Tank3dFillet[] edges,
        double sensorX,
        double sensorZ,
        double neckTop,
        double geometricFull)
    {
        _input = input;
        _length = length;
        _width = width;
        _height = height;
        _radius = radius;
        _headDepth = headDepth;
        _neckRadius = neckRadius;
        _corners = corners;
        _edges = edges;
        _sensorX = sensorX;
        _sensorZ = sensorZ;
        _neckTop = neckTop;
        // The bearing splits the tangent of the inclination into x and z parts; for example 10° at
        // bearing 0 gives _slopeX ≈ 0.176 and _slopeZ = 0.
        var bearing = input.InclinationBearingDegrees * Math.PI / 180;
        var slope = Math.Tan(input.InclinationAngleDegrees * Math.PI / 180);
        _slopeX = slope * Math.Cos(bearing);
        _slopeZ = slope * Math.Sin(bearing);
        // geometricFull is in liters, so a configured 1000 L against a computed 950 L gives _scale
        // ≈ 1.0526 and FullVolumeLiters = 1000.
        _scale = input.TotalVolumeLiters is { } total ? total / geometricFull : 1;
        FullVolumeLiters = geometricFull * _scale;
        SensorBottomCm = input.DistanceToBottomCm;
        SensorTopCm = SensorBottomCm + input.SensorLengthCm;
    }
    public double FullVolumeLiters { get; }
    public double InnerHeightCm => _height;
    public double SensorBottomCm { get; }
    public double SensorTopCm { get; }
    public int SensorMaximumCode => _input.SensorMeasurementRange;
    /// <summary>
    /// Linear map from codes 1..SensorMaximumCode onto the sensor span, clamping codes outside that
    /// range; with bottom 5 cm, length 100 cm and maximum code 101, code 51 gives 5 + 50/100 × 100
    /// = 55 cm.
    /// </summary>
    public double SensorHeightAtCode(int code) =>
        SensorBottomCm + (Math.Clamp(code, 1, SensorMaximumCode) - 1)
            / (SensorMaximumCode - 1.0) * _input.SensorLengthCm;
    public double VolumeAtSensorCode(int code) => VolumeAtSensorHeightCm(SensorHeightAtCode(code));
    /// <summary>
    /// Inverts VolumeAtSensorHeightCm by bisection inside FillHeightBounds, relying on volume never
    /// falling as height rises; 48 halvings shrink the bracket by a factor of 2^48.
    /// </summary>
    public double HeightAtVolumeLiters(double liters)
    {
        var target = Math.Clamp(liters, 0, FullVolumeLiters);
        var (low, high) = FillHeightBounds();
        // Non-rectangular tanks return the bracket ends directly for empty and full; rectangular
        // ones fall through, because their bracket can be wider than the true range (see
        // FillHeightBounds).
        if (_input.Shape != TankShape.Rectangular && (target == 0 || target == FullVolumeLiters))
            return target == 0 ? low : high;
        for (var i = 0; i < 48; i++)
        {
            var middle = (low + high) / 2;
            var volume = VolumeAtSensorHeightCm(middle);
            // For a zero target, heights that still give zero volume raise low, so the search
            // settles on the highest empty height, where liquid starts; for a full target, volume
            // < target fails, so high sinks to the lowest full height.
            if (volume < target || (target == 0 && volume == 0)) low = middle;
            else high = middle;
        }
        return (low + high) / 2;
    }
    /// <summary>
    /// Expects a sensor height, not a level at the tank centre; outside the fill bounds it returns
    /// exactly 0 or FullVolumeLiters without integrating.
    /// </summary>
    public double VolumeAtSensorHeightCm(double heightCm)
    {
        var (minimum, maximum) = FillHeightBounds();
        if (heightCm <= minimum) return 0;
        if (heightCm >= maximum) return FullVolumeLiters;
        var h = Math.Clamp(heightCm, minimum, maximum);
        var volume = _input.Shape == TankShape.Rectangular ? RectangularVolume(h) : CylindricalVolume(h);
        // Non-finite integration results stay NaN instead of being clamped into a plausible
        // volume.
        return double.IsFinite(volume) ? Math.Clamp(volume * _scale, 0, FullVolumeLiters) : double.NaN;
    }

    /// <summary>
    /// Sensor heights between which volume goes from empty to full. plane converts a sensor height
    /// into the level at the tank centre (level = height − plane), and tilt is the steepest
    /// gradient, so a horizontal reach d lets the level vary by ±tilt·d.
    /// </summary>
    private (double Minimum, double Maximum) FillHeightBounds()
    {
        var plane = -_slopeX * _sensorX - _slopeZ * _sensorZ;
        var tilt = Math.Sqrt(_slopeX * _slopeX + _slopeZ * _slopeZ);
        // The neck is centred on the sensor, so it is full once height − tilt·_neckRadius reaches
        // _neckTop; with no neck this term never wins the Math.Max.
        var neckMaximum = _neckRadius > 0 ? _neckTop + tilt * _neckRadius : double.NegativeInfinity;
        if (_input.Shape == TankShape.Barrel)
            return (plane - tilt * _radius, Math.Max(_height + plane + tilt * _radius, neckMaximum));
        if (_input.Shape != TankShape.Rectangular)
        {
            // Support distance of the body in the direction (_slopeX, 1, _slopeZ): the cylinder
            // ends add |_slopeX|·L/2, and the ellipsoid with semi-axes (_headDepth,
            // VerticalRadius, _radius) adds the square root. The plane first and last touches the
            // shell at these offsets from the centre.
            var extent = Math.Abs(_slopeX) * _length / 2 + Math.Sqrt(
                _headDepth * _headDepth * _slopeX * _slopeX + VerticalRadius * VerticalRadius
                    + _radius * _radius * _slopeZ * _slopeZ);
            return (VerticalRadius + plane - extent,
                Math.Max(VerticalRadius + plane + extent, neckMaximum));
        }
        // Box corners lie farthest along the tilt, |_slopeX|·L/2 + |_slopeZ|·W/2 from the centre;
        // rounded corners and fillets sit inside the box, so this bracket can only be wider than
        // the true one, and volumes just inside it may still be 0 or full.
        var corner = Math.Abs(_slopeX) * _length / 2 + Math.Abs(_slopeZ) * _width / 2;
        return (plane - corner, Math.Max(_height + plane + corner, neckMaximum));
    }

    /// <summary>
    /// Unscaled full capacity in liters (cm³/1000), neck included.
    /// </summary>
    internal double GeometricFullVolume()
    {
        if (_input.Shape == TankShape.Rectangular)
        {
            var bodyVolume = UsesEdgeFillets
                ? EdgeFilletedBodyVolume()
                : _length * _width * _height;
            if (UsesEdgeFillets)
                return (bodyVolume + Math.PI * _neckRadius * _neckRadius
                    * _input.SensorNeckHeightCm) / 1000;
            // A vertical corner rounded with radius r loses (1 − π/4)r² of area; with r running
            // linearly from the floor value a to the top value b, integrating over the height
            // gives H(a² + ab + b²)/3. For a = b = 10 and H = 100, that removes 0.2146 × 10000 ≈
            // 2146 cm³.
            for (var index = 0; index < 4; index++)
            {
                var cap = _corners[index + 4];
                var inset = _corners[index];
                bodyVolume -= (1 - Math.PI / 4) * _height
                    * (cap * cap + cap * inset + inset * inset) / 3;
            }
            return (bodyVolume + Math.PI * _neckRadius * _neckRadius
                * _input.SensorNeckHeightCm) / 1000;
        }
        if (_input.Shape == TankShape.Barrel)
        {
            var body = Math.PI * _radius * _radius * _height;
            var neck = Math.PI * _neckRadius * _neckRadius * _input.SensorNeckHeightCm;
            return (body + neck) / 1000;
        }
        // Elliptic body of cross-section π·_radius·VerticalRadius along the length, plus two
        // half-ellipsoid heads that together make one ellipsoid of
        // 4/3·π·_radius·VerticalRadius·_headDepth.
        var side = Math.PI * _radius * VerticalRadius * _length;
        var hemisphere = 4.0 / 3 * Math.PI * _radius * VerticalRadius * _headDepth;
        // Passes the level at which the neck is just full; in full mode the integrand uses whole
        // columns, so the level only decides where the angle range is split.
        var neckVolume = IntegrateCurvedNeck(
            _neckTop + Math.Sqrt(_slopeX * _slopeX + _slopeZ * _slopeZ) * _neckRadius, 0.01, true);
        return (side + hemisphere + neckVolume) / 1000;
    }

    /// <summary>
    /// Checks that the sensor lies within the shape's footprint and that its span sits between the
    /// floor and mount heights from Tank3dSensorGeometry and is non-empty. When a neck is present,
    /// it also checks that the neck fits.
    /// </summary>
    internal bool IsValidPlacement()
    {
        var geometry = Tank3dSensorGeometry.At(
            _input.Shape, _input.HeightCm, _input.OuterDiameterCm, _input.WallThicknessCm,
            _sensorZ, _input.HasSensorNeck, _input.SensorNeckHeightCm, Tank3dCrossSection.Width(_input), Tank3dCrossSection.Height(_input));
        if (_input.Shape == TankShape.Rectangular)
            for (var sample = 0; sample <= 32; sample++)
            {
                // 33 samples from bottom to top inclusive, clamped into the body height, since
                // rounded corners can change the footprint with height.
                var height = Math.Clamp(SensorBottomCm + sample * _input.SensorLengthCm / 32, 0, _height);
                if (!InsideRoundedRectangle(_sensorX, _sensorZ, height)) return false;
            }
        else if (_input.Shape == TankShape.Barrel)
        {
            if (_sensorX * _sensorX + _sensorZ * _sensorZ > _radius * _radius + 1e-7) return false;
        }
        else if (Math.Abs(_sensorX) > _length / 2 || Math.Abs(_sensorZ) >= _radius) return false;
        if (SensorBottomCm < geometry.Floor - 1e-7 || SensorTopCm > geometry.Mount + 1e-7
            || SensorBottomCm >= SensorTopCm) return false;
        if (!_input.HasSensorNeck) return true;
        // Rectangular necks are tested at 64 rim points at the body top. A barrel neck fits when
        // its centre is within _radius − _neckRadius of the axis. Other shapes need the neck
        // inside the length and radius and clear of the roof per Tank3dNeckGeometry.ClearsRoof.
        // Only the rectangular branch falls through to the final return.
        if (_input.Shape == TankShape.Rectangular)
            for (var sample = 0; sample < 64; sample++)
            {
                var angle = 2 * Math.PI * sample / 64;
                var x = _sensorX + _neckRadius * Math.Cos(angle);
                var z = _sensorZ + _neckRadius * Math.Sin(angle);
                if (!InsideRoundedRectangle(x, z, _height)) return false;
            }
        else if (_input.Shape == TankShape.Barrel)
            return _sensorX * _sensorX + _sensorZ * _sensorZ
                <= Math.Pow(Math.Max(0, _radius - _neckRadius), 2) + 1e-7;
        else return Math.Abs(_sensorX) + _neckRadius <= _length / 2
            && Math.Abs(_sensorZ) + _neckRadius < _radius
            && Tank3dNeckGeometry.ClearsRoof(
                _radius, _sensorZ, _neckRadius, _input.SensorNeckHeightCm, VerticalRadius);
        return true;
    }

    /// <summary>
    /// Unscaled liters below the surface in a box. With edge fillets the body is integrated slice
    /// by slice. Otherwise vertical corner rounding is handled analytically when level, and by
    /// plain or Gauss tensor integration when tilted. The neck is added in every case.
    /// </summary>
    private double RectangularVolume(double sensorHeight)
    {
        if (UsesEdgeFillets)
        {
            var height = Math.Clamp(sensorHeight, 0, _height);
            var body = (_slopeX == 0 && _slopeZ == 0
                ? EdgeFilletedVolumeAtHeight(height)
                : IntegrateEdgeSections(
                    _height,
                    y => EdgeFilletedCrossSectionArea(y, sensorHeight),
                    sensorHeight))
                    + IntegrateNeck(sensorHeight);
            return body / 1000;
        }
        // Level case per corner: ∫₀^h (a + s·y)² dy = a²h + a·s·h² + s²h³/3, where a is the floor
        // radius and s its growth per cm.
        var fluidHeight = Math.Clamp(sensorHeight, 0, _height);
        var bodyVolume = _length * _width * fluidHeight;
        for (var index = 0; index < 4; index++)
        {
            var inset = _corners[index + 4];
            var slope = (_corners[index] - inset) / _height;
            bodyVolume -= (1 - Math.PI / 4)
                * (inset * inset * fluidHeight + inset * slope * fluidHeight * fluidHeight
                   + slope * slope * fluidHeight * fluidHeight * fluidHeight / 3);
        }
        // Level surface: the neck fills as a plain cylinder over the depth above _height, capped
        // at SensorNeckHeightCm.
        if (_slopeX == 0 && _slopeZ == 0)
        {
            var neckVolume = Math.PI * _neckRadius * _neckRadius
                * Math.Clamp(sensorHeight - _height, 0, _input.SensorNeckHeightCm);
            return (bodyVolume + neckVolume) / 1000;
        }
        // Tilted: square corners take the piecewise-exact path; rounded ones raise the Gauss order
        // until two successive results agree.
        return ((_corners.All(radius => radius == 0)
            ? IntegratePlainRectangleTilt(sensorHeight)
            : IntegrateAdaptive(
                n => IntegrateRectangleTilt(sensorHeight, n)))
              + IntegrateNeck(sensorHeight)) / 1000;
    }
    /// <summary>
    /// For each z, the fluid column along x is clamp(surface, 0, _height), integrated exactly by
    /// IntegrateClampedLine. z is split where the surface at x = ±L/2 crosses the floor or the top,
    /// so between splits the column area is a polynomial in z of degree at most two, and the
    /// 8-point rule is exact.
    /// </summary>
    private double IntegratePlainRectangleTilt(double height)
    {
        var halfLength = _length / 2;
        var halfWidth = _width / 2;
        var angles = new List<double> { -halfWidth, halfWidth };
        // With no z slope the surface does not vary with z, so no inner splits are needed.
        if (Math.Abs(_slopeZ) > 1e-12)
            foreach (var x in new[] { -halfLength, halfLength })
                foreach (var y in new[] { 0, _height })
                {
                    // Solves surface(x, z) = y for z at each end wall, for y = 0 and y = _height.
                    var angle = _sensorZ + (height - _slopeX * (x - _sensorX) - y) / _slopeZ;
                    if (angle > -halfWidth && angle < halfWidth) angles.Add(angle);
                }
        angles.Sort();
        var volume = 0.0;
        // At fixed z the surface along x is intercept − _slopeX·x, with intercept = height +
        // _slopeX·_sensorX − _slopeZ·(z − _sensorZ).
        for (var segment = 1; segment < angles.Count; segment++)
            volume += Integrate1D(
                angles[segment - 1], angles[segment], 8,
                z => IntegrateClampedLine(
                    -halfLength,
                    halfLength,
                    height + _slopeX * _sensorX - _slopeZ * (z - _sensorZ),
                    _slopeX,
                    _height));
        return volume;
    }

    /// <summary>
    /// Exact integral over [low, high] of clamp(intercept − slope·x, 0, maximum), split where the
    /// line crosses 0 and maximum so each piece is linear and the trapezoid rule is exact. For
    /// example, low 0, high 10, intercept 12, slope 2 and maximum 10 split at 1 and 6 and give 10 +
    /// 25 + 0 = 35.
    /// </summary>
    private static double IntegrateClampedLine(
        double low, double high, double intercept, double slope, double maximum)
    {
        if (Math.Abs(slope) < 1e-12)
            return (high - low) * Math.Clamp(intercept, 0, maximum);

        var cuts = new List<double> { low, high };
        foreach (var bound in new[] { 0, maximum })
        {
            var cut = (intercept - bound) / slope;
            if (cut > low && cut < high) cuts.Add(cut);
        }
        cuts.Sort();
        var area = 0.0;
        for (var segment = 1; segment < cuts.Count; segment++)
        {
            var start = Math.Clamp(intercept - slope * cuts[segment - 1], 0, maximum);
            var end = Math.Clamp(intercept - slope * cuts[segment], 0, maximum);
            area += (start + end) * (cuts[segment] - cuts[segment - 1]) / 2;
        }
        return area;
    }

    /// <summary>
    /// Barrels use the closed disc form with the level taken at the axis; other shapes integrate
    /// the elliptic body and heads.
    /// </summary>
    private double CylindricalVolume(double sensorHeight)
    {
        if (_input.Shape == TankShape.Barrel)
        {
            var body = TiltedDiscVolume(
                _radius, 0, _height,
                sensorHeight + _slopeX * _sensorX + _slopeZ * _sensorZ,
                Math.Sqrt(_slopeX * _slopeX + _slopeZ * _slopeZ));
            return (body + IntegrateNeck(sensorHeight)) / 1000;
        }
        return (IntegrateCylinder(sensorHeight) + IntegrateNeck(sensorHeight)) / 1000;
    }
    /// <summary>
    /// Volume of a vertical cylinder between bottom and top lying below height − slope·u, where u
    /// runs across the disc along the tilt. Columns are full for u &lt; topCut, hold height −
    /// bottom − slope·u up to bottomCut, and are empty beyond. Moment is the antiderivative of
    /// u·2√(r² − u²). Example: radius 1, bottom 0, top 2, slope 0.5, height 1 gives cuts −1 and 1,
    /// zero moment difference and π, half of 2π.
    /// </summary>
    private static double TiltedDiscVolume(double radius, double bottom, double top, double height, double slope)
    {
        double Moment(double u) => -2.0 / 3 * Math.Pow(Math.Max(0, radius * radius - u * u), 1.5);
        if (radius <= 0) return 0;
        var maximum = Math.PI * radius * radius * (top - bottom);
        if (height <= bottom - slope * radius) return 0;
        if (height >= top + slope * radius) return maximum;
        if (slope < 1e-12) return Math.PI * radius * radius * Math.Clamp(height - bottom, 0, top - bottom);
        var topCut = Math.Clamp((height - top) / slope, -radius, radius);
        var bottomCut = Math.Clamp((height - bottom) / slope, -radius, radius);
        var topArea = CircleSegment(radius, radius + topCut);
        var bottomArea = CircleSegment(radius, radius + bottomCut);
        return Math.Clamp((top - bottom) * topArea
            + (height - bottom) * (bottomArea - topArea)
            - slope * (Moment(bottomCut) - Moment(topCut)), 0, maximum);
    }
    /// <summary>
    /// Tensor Gauss rule of order n over height y and one horizontal coordinate, with the fill
    /// along the other coordinate found exactly. The exact direction is the one with the larger
    /// slope component, which also keeps FilledZLength's divisor away from zero. Nodes map y to [0,
    /// _height] and the line to ±half its span, hence the Jacobian _height·span/4.
    /// </summary>
    private double IntegrateRectangleTilt(double height, int n)
    {
        var (nodes, weights) = Gauss(n);
        var total = 0.0;
        var xIntegral = Math.Abs(_slopeX) >= Math.Abs(_slopeZ);
        for (var yIndex = 0; yIndex < n; yIndex++)
        {
            var y = (nodes[yIndex] + 1) * _height / 2;
            for (var lineIndex = 0; lineIndex < n; lineIndex++)
            {
                var line = nodes[lineIndex] * (xIntegral ? _width : _length) / 2;
                double left, right;
                if (xIntegral) (left, right) = RectangleXBounds(line, y);
                else (left, right) = RectangleZBounds(line, y);
                // Lines that fall wholly inside a rounded corner have no extent.
                if (right <= left) continue;
                var filled = xIntegral ? FilledXLength(left, right, height, y, line)
                    : FilledZLength(left, right, height, y, line);
                total += weights[yIndex] * weights[lineIndex] * filled;
            }
        }
        return total * _height * (xIntegral ? _width : _length) / 4;
    }

    /// <summary>
    /// Absolute cm³ tolerance for the curved integrals, tightened when _scale exceeds 1 so the
    /// scaled error stays near 0.01 cm³.
    /// </summary>
    private double IntegrationTolerance => 0.01 / Math.Max(1.0, _scale);

    /// <summary>
    /// Unscaled cm³ below the surface in the elliptic cylinder and its heads. Each section is
    /// stretched along z by VerticalRadius/_radius into a circle, where the fluid is a segment
    /// whose chord lies at the surface offset divided by denominator. Multiplying by verticalRatio
    /// restores the ellipse's area.
    /// </summary>
    private double IntegrateCylinder(double height)
    {
        var verticalRatio = _radius / VerticalRadius;
        var denominator = Math.Sqrt(1 + _slopeZ * _slopeZ * verticalRatio * verticalRatio);
        // Level at x = 0, z = 0 minus the axis height; CylinderAreaAt subtracts _slopeX·x to move
        // along the length.
        var intercept = height - VerticalRadius + _slopeX * _sensorX + _slopeZ * _sensorZ;
        double CylinderAreaAt(double x, double radius) =>
            verticalRatio * CircleSegment(radius, radius + (intercept - _slopeX * x) / denominator);
        double lateral;
        if (Math.Abs(_slopeX) < 1e-12)
            lateral = CylinderAreaAt(0, VerticalRadius) * _length;
        else
        {
            // Splits the length where the section becomes exactly empty or full (offset
            // ±VerticalRadius·denominator), since the area is constant beyond those points.
            var cuts = new List<double> { -_length / 2, _length / 2 };
            foreach (var boundary in new[] {
                -VerticalRadius * denominator, VerticalRadius * denominator })
            {
                var cut = (intercept - boundary) / _slopeX;
                if (cut > -_length / 2 && cut < _length / 2) cuts.Add(cut);
            }
            // The tolerance is shared three ways between the body and the two heads.
            lateral = IntegrateCuts(cuts, IntegrationTolerance / 3,
                x => CylinderAreaAt(x, VerticalRadius));
        }
        if (_headDepth <= 0) return lateral;
        // Each head is parametrised by θ in [0, π/2]: x = weld + side·_headDepth·sin θ, section
        // radius VerticalRadius·cos θ, and dx = _headDepth·cos θ dθ, so the section shrinks to a
        // point at the tip. The trig roots split θ where the section turns empty or full.
        foreach (var side in new[] { -1, 1 })
        {
            var weld = side * _length / 2;
            var cuts = new List<double> { 0, Math.PI / 2 };
            foreach (var sign in new[] { -1, 1 })
                AddTrigRoots(cuts, side * _slopeX * _headDepth,
                    sign * VerticalRadius * denominator, intercept - _slopeX * weld);
            lateral += IntegrateCuts(cuts, IntegrationTolerance / 3, angle =>
            {
                var cosine = Math.Cos(angle);
                return CylinderAreaAt(weld + side * _headDepth * Math.Sin(angle),
                    VerticalRadius * cosine) * _headDepth * cosine;
            });
        }
        return lateral;
    }

    /// <summary>
    /// Rectangular and barrel necks are vertical cylinders on a flat top, centred on the sensor so
    /// the level at their axis is the sensor height; other shapes need the curved-roof integral.
    /// </summary>
    private double IntegrateNeck(double height) =>
        _neckRadius <= 0 ? 0
        : _input.Shape == TankShape.Rectangular || _input.Shape == TankShape.Barrel
            ? TiltedDiscVolume(_neckRadius, _height, _neckTop, height,
                Math.Sqrt(_slopeX * _slopeX + _slopeZ * _slopeZ))
        : IntegrateCurvedNeck(height, IntegrationTolerance);

    /// <summary>
    /// Neck volume above a curved roof. The disc is swept by angle a: z = _sensorZ +
    /// _neckRadius·sin a, half chord arcHeight = _neckRadius·cos a along x, and dz = arcHeight·da.
    /// Each chord's column runs from the local roof to _neckTop and is filled to the tilted
    /// surface, or wholly when full is set. Extra splits are the rim angles where the surface meets
    /// _neckTop.
    /// </summary>
    private double IntegrateCurvedNeck(double height, double tolerance, bool full = false)
    {
        if (_neckRadius <= 0) return 0;
        var cuts = new List<double> { -Math.PI / 2, Math.PI / 2 };
        foreach (var sign in new[] { -1, 1 })
            AddTrigRoots(cuts, _slopeZ * _neckRadius, sign * _slopeX * _neckRadius,
                height - _neckTop);
        return IntegrateCuts(cuts, tolerance, angle =>
        {
            var arcHeight = _neckRadius * Math.Cos(angle);
            var z = _sensorZ + _neckRadius * Math.Sin(angle);
            var roof = VerticalRadius + Tank3dCrossSection.Chord(_radius, VerticalRadius, z);
            var available = Math.Max(0, _neckTop - roof);
            return (full
                    ? 2 * arcHeight * available
                    : IntegrateClampedLine(-arcHeight, arcHeight,
                        height - _slopeZ * (z - _sensorZ) - roof, _slopeX, available))
                * arcHeight;
        });
    }

    /// <summary>
    /// Sorts the split points and integrates each piece with an equal share of the tolerance;
    /// duplicate points make empty pieces that add 0.
    /// </summary>
    private static double IntegrateCuts(List<double> cuts, double tolerance, Func<double, double> value)
    {
        cuts.Sort();
        var total = 0.0;
        for (var index = 1; index < cuts.Count; index++)
            total += IntegrateInterval(cuts[index - 1], cuts[index], tolerance / (cuts.Count - 1), value);
        return total;
    }

    /// <summary>
    /// Adds roots of sine·sin θ + cosine·cos θ = target lying strictly inside (cuts[0], cuts[1]),
    /// so it must run while those two entries are still the interval ends. The left side equals
    /// amplitude·sin(θ + phase), giving θ = asin(target/amplitude) − phase and π minus that, each
    /// tried at shifts of −2π, 0 and 2π; with |target| &gt; amplitude there are no roots.
    /// </summary>
    private static void AddTrigRoots(List<double> cuts, double sine, double cosine, double target)
    {
        var amplitude = Math.Sqrt(sine * sine + cosine * cosine);
        if (amplitude == 0 || Math.Abs(target) > amplitude) return;
        var phase = Math.Atan2(cosine, sine);
        var ratio = Math.Asin(Math.Clamp(target / amplitude, -1, 1));
        var low = cuts[0];
        var high = cuts[1];
        foreach (var angle in new[] { ratio - phase, Math.PI - ratio - phase })
            for (var period = -1; period <= 1; period++)
            {
                var candidate = angle + period * 2 * Math.PI;
                if (candidate > low && candidate < high) cuts.Add(candidate);
            }
    }
    /// <summary>
    /// Length of [left, right] at height y and depth z where the surface is at or above y. With
    /// _slopeX &gt; 0 the surface falls towards +x, so the filled part runs from left to bound;
    /// with _slopeX &lt; 0 it runs from bound to right.
    /// </summary>
    private double FilledXLength(double left, double right, double height, double y, double z)
    {
        if (Math.Abs(_slopeX) < 1e-12) return y <= Plane(height, 0, z) ? right - left : 0;
        var bound = _sensorX + (height - y - _slopeZ * (z - _sensorZ)) / _slopeX;
        return _slopeX > 0 ? Math.Clamp(bound - left, 0, right - left)
            : Math.Clamp(right - bound, 0, right - left);
    }

    /// <summary>
    /// The z counterpart of FilledXLength; its only caller uses it when |_slopeZ| exceeds
    /// |_slopeX|, so _slopeZ is non-zero.
    /// </summary>
    private double FilledZLength(double left, double right, double height, double y, double x)
    {
        var bound = _sensorZ + (height - y - _slopeX * (x - _sensorX)) / _slopeZ;
        return _slopeZ > 0 ? Math.Clamp(bound - left, 0, right - left)
            : Math.Clamp(right - bound, 0, right - left);
    }

    /// <summary>
    /// Level at (x, z) for a given sensor height; the plane passes through the sensor position at
    /// that height.
    /// </summary>
    private double Plane(double height, double x, double z) =>
        height - _slopeX * (x - _sensorX) - _slopeZ * (z - _sensorZ);

    /// <summary>
    /// X extent at depth z and height y. Each end's corner radius is interpolated between its floor
    /// (index + 4) and top value, and CornerInset pulls the end in by how far z reaches into that
    /// rounding.
    /// </summary>
    private (double Left, double Right) RectangleXBounds(double z, double y)
    {
        var part = Math.Clamp(y / _height, 0, 1);
        var back = z >= 0 ? 1 : 0;
        var front = z >= 0 ? 3 : 2;
        var backCap = _corners[back + 4] + (_corners[back] - _corners[back + 4]) * part;
        var frontCap = _corners[front + 4] + (_corners[front] - _corners[front + 4]) * part;
        var distanceFromSide = _width / 2 - Math.Abs(z);
        var right = _length / 2 - CornerInset(backCap, distanceFromSide);
        return (-_length / 2 + CornerInset(frontCap, distanceFromSide), right);
    }

    /// <summary>
    /// Z extent at position x and height y, the counterpart of RectangleXBounds with corners chosen
    /// by the sign of x.
    /// </summary>
    private (double First, double Second) RectangleZBounds(double x, double y)
    {
        var part = Math.Clamp(y / _height, 0, 1);
        var right = x >= 0 ? 0 : 2;
        var left = x >= 0 ? 1 : 3;
        var rightCap = _corners[right + 4] + (_corners[right] - _corners[right + 4]) * part;
        var leftCap = _corners[left + 4] + (_corners[left] - _corners[left + 4]) * part;
        var distanceFromEnd = _length / 2 - Math.Abs(x);
        var lower = -_width / 2 + CornerInset(rightCap, distanceFromEnd);
        var upper = _width / 2 - CornerInset(leftCap, distanceFromEnd);
        return (lower, upper);
    }

    /// <summary>
    /// Containment with 1e-8 slack; filleted boxes defer to Tank3dEdgeGeometry, others check z
    /// against the width and x against RectangleXBounds.
    /// </summary>
    private bool InsideRoundedRectangle(double x, double z, double y)
    {
        if (UsesEdgeFillets)
            return Tank3dEdgeGeometry.Contains(
                _length, _width, _height, _edges, x, y, z);
        if (Math.Abs(z) > _width / 2 + 1e-8) return false;
        var (left, right) = RectangleXBounds(z, y);
        return x >= left - 1e-8 && x <= right + 1e-8;
    }

    /// <summary>
    /// How far a quarter circle pulls a boundary in at distanceFromSide from the perpendicular
    /// side; radius 10 at distance 4 gives 10 − √(100 − 36) = 2, distance 0 gives 10, and distance
    /// 10 or more gives 0.
    /// </summary>
    private static double CornerInset(double radius, double distanceFromSide)
    {
        if (radius <= 0 || distanceFromSide >= radius) return 0;
        var innerDistance = radius - distanceFromSide;
        return radius - Math.Sqrt(Math.Max(0, radius * radius - innerDistance * innerDistance));
    }

    /// <summary>
    /// Area of the part of a circle within height of its lowest point; height equal to the radius
    /// gives a half disc, π·radius²/2.
    /// </summary>
    private static double CircleSegment(double radius, double height)
    {
        if (radius <= 0 || height <= 0) return 0;
        if (height >= 2 * radius) return Math.PI * radius * radius;
        var distance = radius - height;
        return radius * radius * Math.Acos(distance / radius)
            - distance * Math.Sqrt(Math.Max(0, radius * radius - distance * distance));
    }

    /// <summary>
    /// Switches to fillet-based geometry as soon as any edge has Maximum above 1e-8; otherwise only
    /// _corners shape the box.
    /// </summary>
    private bool UsesEdgeFillets =>
        _edges.Any(fillet => fillet.Maximum > 1e-8);

    /// <summary>
    /// Level-surface filleted volume: 0 at the floor, the whole body within 1e-10 of the top,
    /// otherwise slices integrated up to the clamped height.
    /// </summary>
    private double EdgeFilletedVolumeAtHeight(double height)
    {
        var value = Math.Clamp(height, 0, _height);
        if (value <= 0) return 0;
        if (value >= _height - 1e-10) return EdgeFilletedBodyVolume();
        return IntegrateEdgeSections(value, y => EdgeFilletedCrossSectionArea(y));
    }

    /// <summary>
    /// Area of the horizontal slice at height y, or with sensorHeight only the part where the
    /// surface is at or above y. The z range is split at the vertical-edge fillet offsets, and,
    /// when tilted, where the surface crosses y at the slice's x extremes; each piece is then
    /// integrated adaptively over z.
    /// </summary>
    private double EdgeFilletedCrossSectionArea(
        double y, double? sensorHeight = null)
    {
        var (minimumX, maximumX, minimumZ, maximumZ) =
            EdgeFilletedBounds(y);
        if (maximumX <= minimumX || maximumZ <= minimumZ) return 0;
        var cuts = new List<double> { minimumZ, maximumZ };
        foreach (var cut in new[]
        {
            -_width / 2 + _edges[8].Second, -_width / 2 + _edges[9].Second,
            _width / 2 - _edges[10].Second, _width / 2 - _edges[11].Second
        }) if (cut > minimumZ && cut < maximumZ) cuts.Add(cut);
        for (var index = 8; index < 12; index++)
        {
            var fillet = _edges[index];
            // Gap between the slice's x extreme and the box end for this vertical edge: even
            // indices at −x, odd at +x.
            var distance = index % 2 == 0
                ? minimumX + _length / 2
                : _length / 2 - maximumX;
            if (distance <= 0 || distance >= fillet.First || fillet.Second <= 0)
                continue;
            var cut = fillet.Swapped.Cut(distance);
            var coordinate = index < 10 ? -_width / 2 + cut : _width / 2 - cut;
            if (coordinate > minimumZ && coordinate < maximumZ) cuts.Add(coordinate);
        }
        if (sensorHeight is { } level)
            if (Math.Abs(_slopeZ) > 1e-12)
                foreach (var x in new[] { minimumX, maximumX })
                {
                    var angle = _sensorZ + (level - y - _slopeX * (x - _sensorX)) / _slopeZ;
                    if (angle > minimumZ && angle < maximumZ) cuts.Add(angle);
                }
        cuts.Sort();
        var volume = 0.0;
        // The tolerance is divided by _height and the piece count so that, after integrating over
        // height, slice errors add up to about 1e-2 cm³ tilted or 1e-3 cm³ level.
        for (var index = 0; index < cuts.Count - 1; index++)
            volume += IntegrateInterval(
                cuts[index], cuts[index + 1],
                (sensorHeight.HasValue ? 1e-2 : 1e-3)
                    / (_height * Math.Max(1, cuts.Count - 1)),
                z =>
                {
                    var (low, high) =
                        Tank3dEdgeGeometry.XBounds(_length, _width, _edges, z);
                    var left = Math.Max(minimumX, low);
                    var right = Math.Min(maximumX, high);
                    if (right <= left) return 0;
                    if (sensorHeight is not { } plane) return right - left;
                    if (Math.Abs(_slopeX) <= 1e-12)
                        return Plane(plane, 0, z) >= y ? right - left : 0;
                    return FilledXLength(left, right, plane, y, z);
                });
        return volume;
    }

    private (double MinimumX, double MaximumX, double MinimumZ, double MaximumZ)
        EdgeFilletedBounds(double y) =>
            Tank3dEdgeGeometry.Bounds(_length, _width, _height, _edges, y);

    /// <summary>
    /// Uses the closed form only when every edge is a round fillet equal to edge 0 with equal First
    /// and Second; otherwise integrates full-height slices.
    /// </summary>
    private double EdgeFilletedBodyVolume()
    {
        if (_edges.All(
            f => !f.IsChamfer && f == _edges[0] && f.First == f.Second))
            return UniformEdgeFilletedBodyVolume(_edges[0].First);
        return IntegrateEdgeSections(
            _height, y => EdgeFilletedCrossSectionArea(y));
    }

    /// <summary>
    /// Integrates area(y) from 0 to height, splitting at each horizontal-edge breakpoint and, when
    /// tilted, where the surface meets the four vertical corner lines, since the slice area has
    /// kinks there. The absolute tolerance is 5 cm³ tilted or 0.005 cm³ level, shared across
    /// pieces.
    /// </summary>
    private double IntegrateEdgeSections(
        double height, Func<double, double> area, double? sensorHeight = null)
    {
        var cuts = new List<double> { 0, height };
        for (var edge = 0; edge < 8; edge++)
        {
            var cut = edge < 4 ? _height - _edges[edge].Second : _edges[edge].Second;
            if (cut > 0 && cut < height) cuts.Add(cut);
        }
        if (sensorHeight is { } level)
            foreach (var x in new[] { -_length / 2, _length / 2 })
                foreach (var z in new[] { -_width / 2, _width / 2 })
                {
                    var cut = Plane(level, x, z);
                    if (cut > 0 && cut < height) cuts.Add(cut);
                }
        cuts.Sort();
        var volume = 0.0;
        for (var index = 0; index < cuts.Count - 1; index++)
            if (cuts[index + 1] > cuts[index])
                volume += IntegrateInterval(
                    cuts[index], cuts[index + 1],
                    (sensorHeight.HasValue ? 5.0 : 0.005)
                        / Math.Max(1, cuts.Count - 1),
                    area);
        return volume;
    }

    /// <summary>
    /// Box minus a (1 − π/4)·r² strip along each of the twelve edges (four each of length, width
    /// and height), plus the corner correction below for the eight places where strips overlap;
    /// clamped at 0.
    /// </summary>
    private double UniformEdgeFilletedBodyVolume(double radius)
    {
        var volume = _length * _width * _height;
        volume -= (1 - Math.PI / 4) * radius * radius
            * (4 * _length + 4 * _width + 4 * _height);
        // Top and bottom each contribute the two-rectangle minus stadium
        // height integral: 8*(4-sqrt(2)-3pi/4)*R^3.
        volume += 8 * (4 - Math.Sqrt(2) - 3 * Math.PI / 4) * radius * radius * radius;
        return Math.Max(0, volume);
    }

    /// <summary>
    /// Substitutes y = low + (high − low)·sin²(θ/2) for θ in [0, π], whose Jacobian (high −
    /// low)·sin θ / 2 vanishes at both ends; this clusters nodes near the endpoints, where
    /// square-root edges of circular pieces make the integrand steep.
    /// </summary>
    private static double IntegrateInterval(
        double low, double high, double tolerance, Func<double, double> value)
    {
        if (high <= low) return 0;
        return IntegrateConverged(
            0, Math.PI,
            tolerance,
            angle =>
            {
                var y = low + (high - low) * Math.Pow(Math.Sin(angle / 2), 2);
                return value(y) * (high - low) * Math.Sin(angle) / 2;
            });
    }

    /// <summary>
    /// Accepts the 16-point result when it lies within tolerance of the 8-point one; otherwise
    /// halves the interval and the tolerance, returning NaN after 20 levels.
    /// </summary>
    private static double IntegrateConverged(
        double low, double high, double tolerance, Func<double, double> value,
        int depth = 0)
    {
        if (high <= low) return 0;
        var coarse = Integrate1D(low, high, 8, value);
        var fine = Integrate1D(low, high, 16, value);
        // A non-finite node generally belongs to an interior kink and must
        // propagate instead of masquerading as converged volume.
        if (!double.IsFinite(fine)) return double.NaN;
        if (Math.Abs(fine - coarse) <= tolerance) return fine;
        if (depth >= 20) return double.NaN;
        var middle = (low + high) / 2;
        return IntegrateConverged(low, middle, tolerance / 2, value, depth + 1)
            + IntegrateConverged(middle, high, tolerance / 2, value, depth + 1);
    }

    /// <summary>
    /// Raises the order from 32 up to 512 until two successive results differ by at most 20 cm³,
    /// returning NaN if that never happens or a result is non-finite.
    /// </summary>
    private static double IntegrateAdaptive(Func<int, double> integration)
    {
        var coarse = integration(32);
        foreach (var n in new[] { 64, 128, 256, 512 })
        {
            var fine = integration(n);
            if (!double.IsFinite(fine)) return double.NaN;
            if (Math.Abs(fine - coarse) <= 20) return fine;
            coarse = fine;
        }
        return double.NaN;
    }

    /// <summary>
    /// Maps nodes from [−1, 1] onto [low, high] and scales the weighted sum by half the width.
    /// </summary>
    private static double Integrate1D(double low, double high, int n, Func<double, double> value)
    {
        var (nodes, weights) = Gauss(n);
        var total = 0.0;
        for (var index = 0; index < n; index++)
            total += weights[index] * value(low + (nodes[index] + 1) * (high - low) / 2);
        return total * (high - low) / 2;
    }
    /// <summary>
    /// Computes Gauss–Legendre nodes and weights once per n. Each root of P_n comes from Newton's
    /// method starting at cos(π(i + 0.75)/(n + 0.5)), with P_n evaluated by the three-term
    /// recurrence and P_n' = n(x·P_n − P_{n−1})/(x² − 1). The weight is 2/((1 − x²)·P_n'²), and
    /// symmetry fills both halves, so odd n writes the middle node twice.
    /// </summary>
    private static (double[] Nodes, double[] Weights) Gauss(int n)
    {
        lock (Quadrature)
        {
            if (Quadrature.TryGetValue(n, out var cached)) return cached;
            var nodes = new double[n]; var weights = new double[n];
            for (var index = 0; index < (n + 1) / 2; index++)
            {
                var x = Math.Cos(Math.PI * (index + .75) / (n + .5));
                double derivative = 0;
                for (var iteration = 0; iteration < 20; iteration++)
                {
                    double previous = 1, present = x;
                    for (var degree = 2; degree <= n; degree++)
                    {
                        var next = ((2 * degree - 1) * x * present - (degree - 1) * previous) / degree;
                        previous = present; present = next;
                    }
                    derivative = n * (x * present - previous) / (x * x - 1);
                    var next2 = x - present / derivative;
                    if (Math.Abs(next2 - x) < 1e-15) { x = next2; break; }
                    x = next2;
                }
                var weight = 2 / ((1 - x * x) * derivative * derivative);
                nodes[index] = -x; nodes[n - index - 1] = x;
                weights[index] = weight; weights[n - index - 1] = weight;
            }
            return Quadrature[n] = (nodes, weights);
        }
    }
}
