/*
 * Draws an interactive 3D preview of a tank, with an optional level sensor, neck and liquid fill,
 * on an Avalonia control, and turns pointer gestures into view-model edits. Render scales the
 * bound Scene into model units and reuses meshes cached under a copy of the scene whose fill,
 * camera and display fields are zeroed. It then paints ground, walls, sensor, liquid, handles,
 * dimensions and a hint in a fixed order, each group depth-sorted so later polygons cover earlier
 * ones. Meshes are planar polygon faces in a space centred on the tank with Y up. Pointer handlers
 * hit-test against handle and sensor-head screen positions stored by the last Render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraDor.MVVM.Views;

public sealed partial class Tank3dPreview : Control
{
    /// <summary>
    /// Bound scene state that drives every drawing pass; the constructor's PropertyChanged handler
    /// invalidates the visual whenever a new value is set, so each edit that replaces the state
    /// object triggers a full redraw.
    /// </summary>
    public static readonly StyledProperty<Tank3dPreviewState?> SceneProperty =
        AvaloniaProperty.Register<Tank3dPreview, Tank3dPreviewState?>(nameof(Scene));

    /// <summary>
    /// Screen point where the current drag started; non-null means a drag is in progress. Camera
    /// and sensor drags move it to the latest point on every move, so their deltas are incremental,
    /// while edge and end-depth drags keep it fixed so their deltas are measured from the press.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// Screen position just above the sensor head, cleared at the start of each Render and set only
    /// by DrawSensor, so a press can grab the sensor only if the last frame drew one.
    /// </summary>
    private Point? _lastSensorHead;
    /// <summary>
    /// Index (0 to 11) of the edge handle grabbed at press, matching the indexes of Scene.Fillets
    /// and EdgeRadiiCm; null when no edge handle is being dragged.
    /// </summary>
    private int? _draggingCornerIndex;
    /// <summary>
    /// Screen position of the end-depth handle from the last frame, or null when that handle was
    /// not drawn.
    /// </summary>
    private Point? _endHandle;
    private bool _draggingSensor;
    private PreviewHandle _draggingHandle;
    /// <summary>
    /// Edge or end-depth value in centimetres captured at press; each move adds the total pointer
    /// offset since the press to it rather than accumulating small steps.
    /// </summary>
    private double _handleStartValue;
    /// <summary>
    /// Cached meshes plus the scene key they were built from; GetPreviewGeometry rebuilds them only
    /// when the key changes, and DrawSensor reads the neck faces from here.
    /// </summary>
    private PreviewGeometry? _previewGeometry;
    /// <summary>
    /// Shared tolerance for clipping against the fill plane, for sign tests on normals and for the
    /// zero-length guard in Normalize.
    /// </summary>
    private const double LiquidTolerance = 0.000001;
    /// <summary>
    /// Edge-handle screen positions keyed by edge index, cleared and refilled by
    /// DrawGeometryHandles on every Render so a press only hits handles that were drawn in the last
    /// frame.
    /// </summary>
    private readonly Dictionary<int, Point> _cornerHandles = new();

    public Tank3dPreview()
    {
        ClipToBounds = true;
        PropertyChanged += (_, e) =>
        {
            if (e.Property == SceneProperty)
                InvalidateVisual();
        };
        // The language handler is attached only while the control is in the visual tree and
        // removed on detach, so the localized hint is redrawn in the new language while the
        // control is shown.
        AttachedToVisualTree += (_, _) => AppBus.LanguageChanged += InvalidateVisual;
        DetachedFromVisualTree += (_, _) => AppBus.LanguageChanged -= InvalidateVisual;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        PointerWheelChanged += OnPointerWheelChanged;
    }

    public Tank3dPreviewState? Scene
    {
        get => GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    /// <summary>
    /// Paints the whole preview back to front; the call order below decides what overlaps what,
    /// because there is no depth buffer, only depth-sorted polygons drawn over each other.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var b = Bounds;
        // Uses the theme's SubtleBrush when the resource resolves to a brush; otherwise falls back
        // to a fixed light grey fill.
        context.DrawRectangle(
            this.TryFindResource("SubtleBrush", ActualThemeVariant, out var resource) &&
            resource is IBrush background
                ? background
                : new SolidColorBrush(Color.FromRgb(245, 247, 250)),
            null,
            b);

        var scene = Scene;
        // Reset before any early return so a sensor head from an earlier frame cannot be grabbed
        // when this frame draws no sensor.
        _lastSensorHead = null;
        // Bounds under 8 pixels in either direction leave only the background, which avoids
        // building a projection with an almost-zero scale.
        if (scene is null || b.Width < 8 || b.Height < 8)
            return;

        var d = Dimensions.From(scene);
        // Cached meshes are in model units, so the same geometry serves every camera angle and
        // fill level.
        var geometry = GetPreviewGeometry(scene, d);
        var projection = new Projection(b, scene.CameraYaw, scene.CameraPitch, scene.CameraZoom, d.Maximum);
        DrawGround(context, projection, d);

        // With a negative pitch the sensor head, and the neck outside cutaway mode, is drawn
        // before the tank so the tank faces paint over it; otherwise it is drawn at the end, after
        // the tank and fill.
        var topView = scene.CameraPitch < 0;
        if (scene.HasSensor && topView)
            DrawSensor(context, projection, scene, d, false, true, !scene.IsCutaway);

        // In cutaway mode the cut walls come first, then the sensor tube over them, then the
        // translucent liquid over both so the tube shows through the fill.
        if (scene.IsCutaway)
        {
            DrawCutawayTank(context, projection, scene, d, geometry);
            if (scene.HasSensor)
                DrawSensor(context, projection, scene, d, true, false, true);
            if (scene.HasFill)
                DrawCutawayFill(context, projection, scene, d, geometry.CavityFaces);
        }
        else
        {
            // Outside cutaway mode the tube is drawn before the opaque outer shell, which then
            // covers it wherever the shell faces overlap it.
            if (scene.HasSensor)
                DrawSensor(context, projection, scene, d, true, false);
            DrawTank(context, projection, scene, d, geometry.OuterFaces);
        }

        if (scene.HasSensor && !topView)
            DrawSensor(context, projection, scene, d, false, true, !scene.IsCutaway);

        // The fill endpoint marker and the overlays below are drawn last so handles, dimension
        // arrows and the hint always sit on top of the model.
        if (scene.HasSensor && scene.HasFill)
            DrawFillEndpointMarker(context, projection, scene, d);
        DrawGeometryHandles(context, projection, scene, d);
        DrawDimensions(context, projection, scene, d);
        DrawHint(context, b, scene.HasSensor);
    }

    private static void DrawGround(DrawingContext context, Projection projection, Dimensions d)
    {
        // Ground plane sits 8% of the reference extent below the tank bottom and spans 1.4 times
        // the length and 1.5 times the width, as a faint translucent shadow.
        var y = -d.Height / 2 - d.Maximum * .08;
        var points = new[]
        {
            projection.Project(new(-d.Length * .7, y, -d.Width * .75)),
            projection.Project(new(d.Length * .7, y, -d.Width * .75)),
            projection.Project(new(d.Length * .7, y, d.Width * .75)),
            projection.Project(new(-d.Length * .7, y, d.Width * .75))
        };
        DrawPolygon(context, points, new SolidColorBrush(Color.FromArgb(28, 20, 28, 40)), null);
    }
    private PreviewGeometry GetPreviewGeometry(Tank3dPreviewState scene, Dimensions d)
    {
        // The cache key clears every field that does not change mesh shape, so filling, tilting
        // the liquid, toggling cutaway or moving the camera reuses the cached meshes; record
        // equality on the remaining fields decides when to rebuild.
        var key = scene with
        {
            FillPercent = 0,
            SensorMeasurementRange = 0,
            FillLevel = 0,
            FillByTankVolume = false,
            FillVolumeLiters = 0,
            FillHeightCm = 0,
            ShowVolumeAbove = false,
            IsCutaway = false,
            EditRoundedCornersInPreview = false,
            ShowEndDepthHandle = false,
            InclinationAngleDegrees = 0,
            InclinationBearingDegrees = 0,
            CameraYaw = 0,
            CameraPitch = 0,
            CameraZoom = 0
        };
        if (_previewGeometry is { } cached && Equals(cached.Key, key)) return cached;
        // Rectangular tanks use the prism or filleted edge mesh, barrels stand upright along Y,
        // and other shapes lie along X with radius from half the height and Z stretched to half
        // the width. A missing end depth defaults to 12% of the scaled length, for example 31.2
        // units when the length is 260.
        var outer = scene.Shape == TankShape.Rectangular ? BuildRectangularFaces(scene, d, 0) :
            scene.Shape == TankShape.Barrel ? BuildVerticalBarrelFaces(d.Height, d.Length / 2) :
            BuildCylinderFaces(d.Length, d.Height / 2, scene.Shape == TankShape.TorisphericalCylinder,
                scene.TorisphericalEndDepthCm > 0 ? scene.TorisphericalEndDepthCm * d.ScaleCm : d.Length * .12,
                d.Width / 2);
        // Inner faces are the outer body inset by the wall thickness, with a negative thickness
        // treated as zero; the cavity faces are built separately because they are split into
        // planar pieces and opened under the neck.
        var inner = BuildBodyCavity(scene, d, Math.Max(0, scene.WallThicknessCm * d.ScaleCm));
        var cavity = BuildCavityFaces(scene, d);
        var neck = scene.HasSensorNeck && scene.SensorNeckHeightCm > 0 ? BuildNeckFaces(scene, d) : [];
        _previewGeometry = new(key, outer, inner, cavity, neck);
        return _previewGeometry;
    }

    private static void DrawTank(DrawingContext context, Projection projection, Tank3dPreviewState scene, Dimensions d, List<MeshFace> faces)
    {
        // Rectangular and barrel shells get a solid 1.2 px edge; cylinder shapes, made of many
        // narrow strips, get a faint thin pen so the strip borders do not read as heavy lines.
        var edge = new Pen(new SolidColorBrush(Color.FromRgb(65, 75, 88)), 1.2);
        if (scene.Shape == TankShape.Rectangular || scene.Shape == TankShape.Barrel)
        {
            DrawTankFaces(context, projection, faces, edge, scene, d);
            return;
        }

        var filletEdge = new Pen(new SolidColorBrush(Color.FromArgb(48, 65, 75, 88)), .45);
        DrawTankFaces(context, projection, faces, filletEdge, scene, d);
    }
    private static List<MeshFace> BuildVerticalBarrelFaces(double height, double radius)
    {
        // The upright barrel is 72 side quads around the Y axis plus a top and a bottom 72-gon
        // cap; the radius comes from half the scaled length because Dimensions stores the barrel's
        // outer diameter as its length.
        const int segments = 72;
        var faces = new List<MeshFace>();
        for (var index = 0; index < segments; index++)
        {
            var angle0 = Math.PI * 2 * index / segments;
            var angle1 = Math.PI * 2 * (index + 1) / segments;
            faces.Add(new(
            [
                new Vec(Math.Cos(angle0) * radius, -height / 2, Math.Sin(angle0) * radius),
                new Vec(Math.Cos(angle0) * radius, height / 2, Math.Sin(angle0) * radius),
                new Vec(Math.Cos(angle1) * radius, height / 2, Math.Sin(angle1) * radius),
                new Vec(Math.Cos(angle1) * radius, -height / 2, Math.Sin(angle1) * radius)
            ]));
        }
        faces.Add(new(Enumerable.Range(0, segments).Select(index =>
        {
            var angle = Math.PI * 2 * index / segments;
            return new Vec(Math.Cos(angle) * radius, height / 2, Math.Sin(angle) * radius);
        }).ToArray()));
        faces.Add(new(Enumerable.Range(0, segments).Select(index =>
        {
            var angle = Math.PI * 2 * index / segments;
            return new Vec(Math.Cos(angle) * radius, -height / 2, Math.Sin(angle) * radius);
        }).ToArray()));
        return faces;
    }

    private static void DrawCutawayTank(
        DrawingContext context, Projection projection, Tank3dPreviewState scene,
        Dimensions d, PreviewGeometry geometry)
    {
        // Outer and inner walls use different edge colours and opposite lighting, so the inside of
        // the cut shell reads differently from the outside.
        var outerEdge = new Pen(new SolidColorBrush(Color.FromRgb(65, 75, 88)), 1.2);
        var innerEdge = new Pen(new SolidColorBrush(Color.FromRgb(56, 76, 96)), 1.0);
        DrawCutawayTankFaces(context, projection, geometry.OuterFaces, outerEdge, TankWallFinish.Exterior, scene, d);
        var wall = scene.WallThicknessCm * d.ScaleCm;
        // Inner walls are drawn only when the wall is positive and fits inside every governing
        // dimension. For example, a rectangular 100 by 60 by 40 unit tank with a 25 unit wall
        // fails the height check, since 40 is not greater than 50, so only the outer shell is
        // drawn.
        var hasCavity = scene.Shape == TankShape.Rectangular
            ? wall > 0 && d.Length > 2 * wall && d.Width > 2 * wall && d.Height > 2 * wall
            : scene.Shape == TankShape.Barrel
                ? wall > 0 && d.Height > 2 * wall && d.Length > 2 * wall
                : wall > 0 && d.Height / 2 > wall && d.Width / 2 > wall && d.Length > 2 * wall;
        if (hasCavity)
            DrawCutawayTankFaces(context, projection, geometry.InnerFaces, innerEdge, TankWallFinish.Interior, scene, d);
    }
    private static void DrawCutawayTankFaces(
        DrawingContext context, Projection projection,
        IEnumerable<MeshFace> source, Pen edge, TankWallFinish finish, Tank3dPreviewState scene, Dimensions d)
    {
        // Faces hidden by the cut are dropped first, then the rest are drawn in ascending
        // projected depth so later faces paint over earlier ones.
        foreach (var face in source.Where(face => ShouldRenderCutawayFace(face, scene, d))
            .OrderBy(face => projection.Depth(face.Centre)))
        {
            var points = face.Vertices.Select(projection.Project).ToArray();
            DrawPolygon(context,
                points,
                new SolidColorBrush(GetFaceMaterial(face, finish)), face.DrawBorder ? edge : null);
        }
    }
    private static bool ShouldRenderCutawayFace(MeshFace face, Tank3dPreviewState scene, Dimensions d)
    {
        // For rectangular tanks the face's outward normal decides the cut, and faces whose
        // vertices share one Y are treated as horizontal (top and bottom) rather than vertical
        // sides.
        if (scene.Shape == TankShape.Rectangular)
        {
            var horizontal = face.Vertices.All(vertex => Math.Abs(vertex.Y - face.Vertices[0].Y) < .0001);
            var normal = GetOutwardFaceNormal(face);
            return Tank3dCutaway.ShouldRender(
                horizontal ? Tank3dCutawayFaceKind.RectangularHorizontal : Tank3dCutawayFaceKind.RectangularVertical,
                normal.X,
                normal.Z,
                scene.CameraYaw);
        }
        // For cylinder shapes a face counts as barrel surface when it spans some X and stays
        // within the straight section. A flat end circle has no X span, and the first band of a
        // dished cap starts at the end plane but reaches past it, so both are classed as ends.
        var minX = face.Vertices.Min(vertex => vertex.X);
        var maxX = face.Vertices.Max(vertex => vertex.X);
        var cylindricalSurface = maxX - minX > .0001
            && minX >= -d.Length / 2 - .0001 && maxX <= d.Length / 2 + .0001;
        if (scene.Shape == TankShape.Barrel)
        {
            // For the upright barrel, faces whose vertices share one Y (the top and bottom caps)
            // are passed as ends and the side strips as barrel surface, each judged by the X and Z
            // of its centre.
            var verticalFace = face.Vertices.All(vertex => Math.Abs(vertex.Y - face.Vertices[0].Y) < .0001);
            return Tank3dCutaway.ShouldRender(
                verticalFace ? Tank3dCutawayFaceKind.CylindricalEnd : Tank3dCutawayFaceKind.CylindricalBarrel,
                face.Centre.X,
                face.Centre.Z,
                scene.CameraYaw);
        }
        return Tank3dCutaway.ShouldRender(
            cylindricalSurface ? Tank3dCutawayFaceKind.CylindricalBarrel : Tank3dCutawayFaceKind.CylindricalEnd,
            face.Centre.X,
            face.Centre.Z,
            scene.CameraYaw);
    }
    private static double[] CornerRadii(Tank3dPreviewState scene, Dimensions d, bool top)
    {
        // With twelve per-edge radii, of which at least one is positive, each corner radius is the
        // largest of the three edges meeting there. For example, top ring [1, 3, 11] joins the
        // edge handles at z = +W/2 and x = +L/2 on the top and the vertical edge at (+L/2, +W/2).
        if (scene.EdgeRadiiCm.Length == 12 && scene.EdgeRadiiCm.Any(value => value > 0))
        {
            // Radii are converted to model units and clamped to half the shorter footprint side,
            // so opposite arcs can never cross; for example 60 cm at scale 1.3 gives 78 units,
            // clamped to 39 when the width is 78.
            double Ring(int[] indexes) => Math.Clamp(
                indexes.Max(index => scene.EdgeRadiiCm[index]) * d.ScaleCm,
                0, Math.Min(d.Length, d.Width) / 2);
            return top
                ? [Ring([1, 3, 11]), Ring([1, 2, 10]), Ring([0, 2, 8]), Ring([0, 3, 9])]
                : [Ring([5, 7, 11]), Ring([5, 6, 10]), Ring([4, 6, 8]), Ring([4, 7, 9])];
        }
        // Per-corner fields fall back to the shared corner radius when a corner's own value is
        // zero or negative, then get the same scaling and clamp.
        double Radius(double value) => Math.Clamp(
            (value > 0 ? value : scene.RectangularCornerRadiusCm) * d.ScaleCm, 0,
            Math.Min(d.Length, d.Width) / 2);
        // Corner order is rear right, rear left, front left, front right, which matches the
        // quarter-arc order in Corners.
        return top
            ? [Radius(scene.TopRearRightCornerRadiusCm), Radius(scene.TopRearLeftCornerRadiusCm),
                Radius(scene.TopFrontLeftCornerRadiusCm), Radius(scene.TopFrontRightCornerRadiusCm)]
            : [Radius(scene.BottomRearRightCornerRadiusCm), Radius(scene.BottomRearLeftCornerRadiusCm),
                Radius(scene.BottomFrontLeftCornerRadiusCm), Radius(scene.BottomFrontRightCornerRadiusCm)];
    }
    private static List<MeshFace> BuildRectangularFaces(
        Tank3dPreviewState scene, Dimensions d, double inset)
    {
        // An inset shrinks each dimension on both sides, giving the inner wall surface for a
        // positive wall thickness.
        var l = d.Length - 2 * inset;
        var w = d.Width - 2 * inset;
        var h = d.Height - 2 * inset;
        // A wall that consumes a whole dimension leaves no body, so the empty list becomes an
        // empty cavity and no liquid.
        if (l <= 0 || w <= 0 || h <= 0) return [];
        // Without a usable twelve-edge radius set the simple rounded prism is used; its corner
        // radii shrink by the inset, floored at zero, so the inner arcs stay concentric with the
        // outer ones.
        if (scene.EdgeRadiiCm.Length != 12 || !scene.EdgeRadiiCm.Any(value => value > 0))
        {
            return BuildRoundedPrism(l, w, h,
                CornerRadii(scene, d, true).Select(value => Math.Max(0, value - inset)).ToArray(),
                CornerRadii(scene, d, false).Select(value => Math.Max(0, value - inset)).ToArray());
        }
        // Per-edge fillets are scaled to model units and inset before the edge mesh is built, then
        // its points are copied into this control's own Vec type.
        var fillets = scene.Fillets.Select(f => f.Scale(d.ScaleCm).Inset(inset)).ToArray();
        return Tank3dEdgeMesh.Build(l, w, h, fillets).Select(face => new MeshFace(
            face.Vertices.Select(p => new Vec(p.X, p.Y, p.Z)).ToArray(), face.DrawBorder)).ToList();
    }

    private static List<MeshFace> BuildRoundedPrism(
        double length, double width, double height, double[] topRadii,
        double[] bottomRadii)
    {
        var top = Corners(topRadii);
        var bottom = Corners(bottomRadii);
        // The first two faces are the top and bottom outlines at plus and minus half the height;
        // the side quads then join matching outline points, which works because both rings have
        // the same 36 points.
        var faces = new List<MeshFace>(2)
        {
            new(top.Select(p => p with { Y = height / 2 }).ToArray()),
            new(bottom.Select(p => p with { Y = -height / 2 }).ToArray())
        };
        // Each side quad links point i and i+1 of the bottom and top rings; where a radius is zero
        // the nine arc points coincide and the quads between them have no area.
        for (var i = 0; i < top.Count; i++)
        {
            var a = bottom[i];
            var b = bottom[(i + 1) % bottom.Count];
            var c = top[i];
            var d = top[(i + 1) % top.Count];
            faces.Add(new(
            [
                a with { Y = -height / 2 },
                c with { Y = height / 2 },
                d with { Y = height / 2 },
                b with { Y = -height / 2 }
            ]));
        }
        return faces;

        // Builds a closed footprint of four quarter arcs, nine points each, in the X-Z plane. With
        // length 100, width 60 and radius 10, the first arc has centre (40, 20) and runs from (50,
        // 20) to (40, 30).
        List<Vec> Corners(double[] radii)
        {
            List<Vec> result = [];
            // Start angles of 0, 90, 180 and 270 degrees place the arcs at the +X+Z, -X+Z, -X-Z
            // and +X-Z corners in turn, which fixes the radius index order.
            Span<(double start, int index)> orientation =
            [
                (0, 0), (Math.PI / 2, 1), (Math.PI, 2), (Math.PI * 3 / 2, 3)
            ];
            foreach (var (angle, cornerIndex) in orientation)
            {
                var radius = radii[cornerIndex];
                var x = length / 2 - radius;
                var z = width / 2 - radius;
                // Nine steps of 11.25 degrees cover the quarter arc including both end points, so
                // adjacent arcs are joined by the straight side segments.
                for (var step = 0; step <= 8; step++)
                {
                    var current = angle + step * Math.PI / 2 / 8;
                    result.Add(new Vec(
                        (angle == 0 || angle == Math.PI * 3 / 2 ? x : -x) + Math.Cos(current) * radius,
                        0,
                        (angle == 0 || angle == Math.PI / 2 ? z : -z) + Math.Sin(current) * radius));
                }
            }
            return result;
        }
    }

    private static List<MeshFace> BuildCylinderFaces(
        double cylinderLength, double radius, bool torispherical,
        double endDepth, double? horizontalRadius = null)
    {
        // The horizontal cylinder's axis lies along X; 72 side quads wrap around it, with Y from
        // the sine and Z from the cosine of the angle.
        const int segments = 72;
        var left = -cylinderLength / 2;
        var right = cylinderLength / 2;
        var faces = new List<MeshFace>();
        for (var index = 0; index < segments; index++)
        {
            var a0 = Math.PI * 2 * index / segments;
            var a1 = Math.PI * 2 * (index + 1) / segments;
            faces.Add(new(
            [
                new Vec(left, Math.Sin(a0) * radius, Math.Cos(a0) * radius),
                new Vec(right, Math.Sin(a0) * radius, Math.Cos(a0) * radius),
                new Vec(right, Math.Sin(a1) * radius, Math.Cos(a1) * radius),
                new Vec(left, Math.Sin(a1) * radius, Math.Cos(a1) * radius)
            ]));
        }
        // Dished ends come from BuildEndCap extending past each end by the end depth; plain
        // cylinders get flat 72-gon discs at the two end planes.
        if (torispherical)
        {
            faces.AddRange(BuildEndCap(left, left - endDepth, radius));
            faces.AddRange(BuildEndCap(right, right + endDepth, radius));
        }
        else
        {
            faces.Add(BuildCircle(left, radius));
            faces.Add(BuildCircle(right, radius));
        }
        // An elliptical cross-section is made by scaling every Z by the ratio of the two radii;
        // for example a height radius of 50 and width radius of 75 multiplies each Z by 1.5.
        if (horizontalRadius is { } widthRadius && widthRadius != radius)
        {
            return faces.Select(face => new MeshFace(face.Vertices.Select(
                    p => p with { Z = p.Z * widthRadius / radius })
                .ToArray()))
                .ToList();
        }
        return faces;
    }

    private static IEnumerable<MeshFace> BuildEndCap(double cylinderX, double endX, double radius)
    {
        // Each cap is 8 bands of 72 quads running from the cylinder end to the cap tip.
        const int latitudeSegments = 8;
        const int angularSegments = 72;
        var faces = new List<MeshFace>();
        for (var latitude = 0; latitude < latitudeSegments; latitude++)
        {
            var t0 = latitude / (double)latitudeSegments;
            var t1 = (latitude + 1d) / latitudeSegments;
            // Band edges are spaced evenly along X from the cylinder end toward endX, which lies
            // before it for the left cap and after it for the right cap.
            var x0 = cylinderX + (endX - cylinderX) * t0;
            var x1 = cylinderX + (endX - cylinderX) * t1;
            // The radius follows a quarter ellipse, r times the square root of 1 minus t squared,
            // so halfway along the cap (t = 0.5) the ring radius is about 0.866 r, and at the tip
            // it closes to a point.
            var r0 = radius * Math.Sqrt(Math.Max(0, 1 - t0 * t0));
            var r1 = radius * Math.Sqrt(Math.Max(0, 1 - t1 * t1));
            for (var angleIndex = 0; angleIndex < angularSegments; angleIndex++)
            {
                var a0 = Math.PI * 2 * angleIndex / angularSegments;
                var a1 = Math.PI * 2 * (angleIndex + 1) / angularSegments;
                Vec[] points =
                [
                    new(x0, Math.Sin(a0) * r0, Math.Cos(a0) * r0),
                    new(x1, Math.Sin(a0) * r1, Math.Cos(a0) * r1),
                    new(x1, Math.Sin(a1) * r1, Math.Cos(a1) * r1),
                    new(x0, Math.Sin(a1) * r0, Math.Cos(a1) * r0)
                ];
                faces.Add(new(points));
            }
        }
        return faces;
    }

    private static MeshFace BuildCircle(double x, double radius)
    {
        var points = Enumerable.Range(0, 72).Select(i =>
        {
            var a = Math.PI * 2 * i / 72;
            return new Vec(x, Math.Sin(a) * radius, Math.Cos(a) * radius);
        }).ToArray();
        return new(points);
    }

    private static void DrawTankFaces(
        DrawingContext context, Projection projection, IEnumerable<MeshFace> source, Pen edge,
        Tank3dPreviewState scene,
        Dimensions d)
    {
        // Each face is filled, tinted where submerged, outlined when it asks for a border, and
        // traced along the fill line before the next face is drawn, so a nearer face hides the
        // tint and trace of those behind it.
        foreach (var face in source.OrderBy(face => projection.Depth(face.Centre)).ToList())
        {
            var points = face.Vertices.Select(projection.Project).ToArray();
            DrawPolygon(context, points, new SolidColorBrush(GetFaceMaterial(face, TankWallFinish.Exterior)), null);
            DrawSubmergedTint(context, projection, face, scene, d);
            if (face.DrawBorder)
                DrawPolygon(context, points, null, edge);
            DrawSurfaceFillTrace(context, projection, face, scene, d);
        }
    }
    private static Color GetFaceMaterial(MeshFace face, TankWallFinish finish)
    {
        // Shading is Lambertian: brightness is 0.42 plus 0.58 times the cosine to a fixed light
        // direction, clamped at zero for faces turned away.
        var normal = GetOutwardFaceNormal(face);
        // Interior faces flip their normal because they are seen from inside the tank.
        if (finish == TankWallFinish.Interior) normal = new(-normal.X, -normal.Y, -normal.Z);
        var light = Normalize(new Vec(-.42, .74, -.53));
        var directional = Math.Max(0, Dot(normal, light));
        // For example an exterior face facing straight up has a cosine of about 0.738 to the
        // light, giving brightness near 0.848 and a grey of about 150 from 177.
        var brightness = .42 + .58 * directional;
        var colour = finish == TankWallFinish.Interior
            ? Color.FromRgb(224, 226, 229)
            : Color.FromRgb(177, 181, 185);
        return Color.FromRgb(
            (byte)Math.Clamp(Math.Round(colour.R * brightness), 0, 255),
            (byte)Math.Clamp(Math.Round(colour.G * brightness), 0, 255),
            (byte)Math.Clamp(Math.Round(colour.B * brightness), 0, 255));
    }

    private static Vec GetOutwardFaceNormal(MeshFace face)
    {
        // The normal comes from the first fan triangle with a non-negligible cross product, which
        // skips coincident leading vertices such as those of collapsed corner arcs.
        for (var index = 1; index < face.Vertices.Length - 1; index++)
        {
            var origin = face.Vertices[0];
            var edgeA = Subtract(face.Vertices[index], origin);
            var edgeB = Subtract(face.Vertices[index + 1], origin);
            var normal = Cross(edgeA, edgeB);
            if (Length(normal) < 1e-12) continue;
            normal = Normalize(normal);
            // The normal is flipped to point away from the model origin, which is the tank centre,
            // so outward is judged relative to the centre rather than by vertex winding.
            return Dot(normal, face.Centre) < 0
                ? new(-normal.X, -normal.Y, -normal.Z)
                : normal;
        }
        return new(0, 1, 0);
    }

    private static Vec Subtract(Vec left, Vec right) =>
        new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

    private static Vec Cross(Vec left, Vec right) => new(
        left.Y * right.Z - left.Z * right.Y,
        left.Z * right.X - left.X * right.Z,
        left.X * right.Y - left.Y * right.X);

    private static double Dot(Vec left, Vec right) =>
        left.X * right.X + left.Y * right.Y + left.Z * right.Z;

    private static double Length(Vec value) => Math.Sqrt(Dot(value, value));

    private static Vec Normalize(Vec value)
    {
        // A near-zero vector normalizes to straight up instead of dividing by almost zero.
        var length = Length(value);
        return length < LiquidTolerance ? new(0, 1, 0) : value with
        {
            X = value.X / length,
            Y = value.Y / length,
            Z = value.Z / length
        };
    }

    private static void DrawSurfaceFillTrace(
        DrawingContext context, Projection projection, MeshFace face,
        Tank3dPreviewState scene, Dimensions d)
    {
        // Traces where the fill plane crosses a shell face so the liquid level shows on the
        // outside of an opaque tank.
        if (!scene.HasFill) return;

        List<Vec> points = [];
        for (var i = 0; i < face.Vertices.Length; i++)
        {
            var a = face.Vertices[i];
            var b = face.Vertices[(i + 1) % face.Vertices.Length];
            var aGap = a.Y - FillPlaneY(scene, d, a.X, a.Z);
            var bGap = b.Y - FillPlaneY(scene, d, b.X, b.Z);
            // An edge lying in the plane is drawn directly as part of the fill line.
            if (Math.Abs(aGap) < .00001 && Math.Abs(bGap) < .00001)
            {
                var pen = new Pen(
                    new SolidColorBrush(FillLineColor(scene)),
                    1.8);
                DrawProjectedLine(context, projection, a, b, pen);
                continue;
            }
            // Vertices in the plane and points where an edge crosses it are collected as candidate
            // line ends, without duplicates.
            if (Math.Abs(aGap) < .00001) AddUnique(points, a);
            if (aGap * bGap < -.00001)
            {
                // The crossing parameter is where the gap reaches zero; gaps of -3 and 1 give t =
                // 0.75, three quarters of the way from a to b.
                var t = aGap / (aGap - bGap);
                AddUnique(
                    points,
                    new Vec(
                        a.X + (b.X - a.X) * t,
                        a.Y + (b.Y - a.Y) * t,
                        a.Z + (b.Z - a.Z) * t));
            }
        }
        // Fewer than two points means the plane misses the face or only touches one corner.
        if (points.Count < 2) return;

        var start = points[0];
        var end = points[1];
        var distance = SquaredDistance(start, end);
        // Joins the two candidates farthest apart, which for a face crossed by the plane spans the
        // whole cut even when more than two points were collected.
        for (var i = 0; i < points.Count - 1; i++)
        {
            for (var j = i + 1; j < points.Count; j++)
            {
                var candidateDistance = SquaredDistance(points[i], points[j]);
                if (candidateDistance <= distance) continue;
                start = points[i];
                end = points[j];
                distance = candidateDistance;
            }
        }
        var outline = new Pen(new SolidColorBrush(FillLineColor(scene)), 1.8);
        DrawProjectedLine(context, projection, start, end, outline);
    }
    private static void AddUnique(List<Vec> points, Vec candidate)
    {
        // Squared distance above 1e-7 counts as a new point.
        if (points.All(point => SquaredDistance(point, candidate) > 1e-7))
            points.Add(candidate);
    }

    private static double FillPlaneY(Tank3dPreviewState scene, Dimensions d, double x, double z)
    {
        var wall = scene.WallThicknessCm * d.ScaleCm;
        // The level is measured from the inner floor, one wall thickness above the outer bottom,
        // so a fill height of zero means an empty cavity.
        var baseY = -d.Height / 2 + wall + scene.FillHeightCm * d.ScaleCm;
        // Without inclination the liquid surface is the horizontal plane at that height.
        if (scene.InclinationAngleDegrees <= 0) return baseY;
        var bearing = scene.InclinationBearingDegrees * Math.PI / 180;
        // With inclination the plane pivots around the sensor position, so the level at the sensor
        // stays at the measured height.
        var anchorX = -d.Length / 2 + d.Length * scene.SensorPositionXPercent / 100;
        var anchorZ = -d.Width / 2 + d.Width * scene.SensorPositionYPercent / 100;
        var tilt = Math.Tan(scene.InclinationAngleDegrees * Math.PI / 180);
        // Height drops by tan(angle) per unit along the bearing direction; at 45 degrees and
        // bearing 0, a point 10 units toward +X from the sensor lies 10 units lower.
        return baseY - tilt * ((x - anchorX) * Math.Cos(bearing) + (z - anchorZ) * Math.Sin(bearing));
    }

    /// <summary>
    /// Line and surface colours switch to a darker shade when ShowVolumeAbove is set.
    /// </summary>
    private static Color FillLineColor(Tank3dPreviewState scene) =>
        scene.ShowVolumeAbove
            ? Color.FromRgb(196, 125, 20)
            : Color.FromRgb(218, 166, 24);

    private static Color FillSurfaceColor(Tank3dPreviewState scene) =>
        scene.ShowVolumeAbove
            ? Color.FromRgb(238, 184, 52)
            : Color.FromRgb(247, 202, 67);

    private static void DrawCutawayFill(
        DrawingContext context, Projection projection, Tank3dPreviewState scene, Dimensions d,
        List<MeshFace> cavity)
    {
        var surface = FillSurfaceColor(scene);
        // Liquid pieces are merged by plane, then whole groups are drawn in ascending average
        // depth, so each plane is painted once and its translucency does not stack where pieces
        // meet.
        foreach (var group in GroupLiquidSurfaces(BuildLiquidFaces(scene, d, cavity))
            .OrderBy(group => group.Average(face => projection.Depth(face.Centre))))
        {
            var reference = group[0];
            // The free surface is drawn at full colour; submerged wall pieces are shaded between
            // 0.78 and 1.0 of it depending on how horizontal they are.
            var directional = reference.IsFreeSurface ? 1.0 : .78 + .22 * Math.Abs(GetOutwardFaceNormal(reference).Y);
            // The free surface is more opaque (alpha 145) than submerged walls (alpha 110), and
            // only it gets the fill-line outline.
            var material = Color.FromArgb(
                reference.IsFreeSurface ? (byte)145 : (byte)110,
                (byte)(surface.R * directional),
                (byte)(surface.G * directional),
                (byte)(surface.B * directional));
            DrawLiquidSurface(
                context,
                projection,
                group,
                new SolidColorBrush(material),
                reference.IsFreeSurface
                    ? new(new SolidColorBrush(FillLineColor(scene)), 1.5)
                    : null);
        }
    }

    private static void DrawFillEndpointMarker(
        DrawingContext context, Projection projection, Tank3dPreviewState scene, Dimensions d)
    {
        // The marker applies only when filling by tank volume.
        if (!scene.FillByTankVolume) return;

        var geometry = GetSensorGeometry(scene, d);
        var planeY = FillPlaneY(scene, d, geometry.X, geometry.Z);
        const double surfaceMargin = .02;
        // A level inside the sensor span, more than 0.02 units from either end, is skipped here
        // because DrawSensor already rings the tube there; otherwise a ring in the fill-line
        // colour is drawn at the plane around the sensor axis.
        if (planeY > geometry.BottomY + surfaceMargin && planeY < geometry.TopY - surfaceMargin) return;

        var radius = GetSensorTubeRadius(d.ScaleCm);
        DrawFillTubeRing(
            context, projection, scene, d, geometry.X, geometry.Z, radius, FillLineColor(scene));
    }
    private static double SquaredDistance(Vec first, Vec second) =>
        Math.Pow(first.X - second.X, 2) + Math.Pow(first.Y - second.Y, 2) + Math.Pow(first.Z - second.Z, 2);

    private void DrawGeometryHandles(
        DrawingContext context, Projection projection, Tank3dPreviewState scene, Dimensions d)
    {
        // Handles are rebuilt every frame and cleared first, so handles that are no longer shown
        // cannot be hit.
        _cornerHandles.Clear();
        _endHandle = null;
        if (scene.Shape == TankShape.Rectangular && scene.EditRoundedCornersInPreview)
        {
            // Twelve edge midpoints: 0 to 3 are top edges, 4 to 7 bottom edges, 8 to 11 vertical
            // edges, in the index order used by EdgeRadiiCm, Fillets and EdgeValue.
            Vec[] points =
            [
                new(0, d.Height / 2, -d.Width / 2), new(0, d.Height / 2, d.Width / 2),
                new(-d.Length / 2, d.Height / 2, 0), new(d.Length / 2, d.Height / 2, 0),
                new(0, -d.Height / 2, -d.Width / 2), new(0, -d.Height / 2, d.Width / 2),
                new(-d.Length / 2, -d.Height / 2, 0), new(d.Length / 2, -d.Height / 2, 0),
                new(-d.Length / 2, 0, -d.Width / 2), new(d.Length / 2, 0, -d.Width / 2),
                new(-d.Length / 2, 0, d.Width / 2), new(d.Length / 2, 0, d.Width / 2)
            ];
            for (var index = 0; index < points.Length; index++)
            {
                var point = projection.Project(points[index]);
                // Screen positions are stored for hit testing by OnPointerPressed.
                _cornerHandles[index] = point;
                DrawHandle(context, point, Tank3dPreviewState.EdgeHandleLabel(index, scene.Fillets[index].IsChamfer));
            }
        }
        else if (scene.Shape == TankShape.TorisphericalCylinder && scene.ShowEndDepthHandle)
        {
            // The end-depth handle sits at the tip of the right dished end on the axis, using the
            // same 12% default as the mesh.
            var endDepth = scene.TorisphericalEndDepthCm > 0
                ? scene.TorisphericalEndDepthCm * d.ScaleCm
                : d.Length * .12;
            var point = projection.Project(new(d.Length / 2 + endDepth, 0, 0));
            _endHandle = point;
            DrawHandle(context, point, "D");
        }
    }

    private static void DrawHandle(DrawingContext context, Point point, string label)
    {
        var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Typeface.Default, 9, Brushes.White);
        var brush = new SolidColorBrush(Color.FromRgb(230, 57, 57));
        var pen = new Pen(Brushes.White, 1.5);
        // Single-character labels get a 7 px circle; longer labels get a pill at least 18 px wide
        // sized to the text.
        if (label.Length == 1)
        {
            context.DrawEllipse(brush, pen, point, 7, 7);
        }
        else
        {
            var width = Math.Max(9, text.Width / 2 + 4);
            context.DrawRectangle(brush, pen, new Rect(point.X - width, point.Y - 9, 2 * width, 18), 9, 9);
        }
        context.DrawText(text, new Point(point.X - text.Width / 2, point.Y - text.Height / 2));
    }

    internal static (double Bottom, double Top) GetSensorEndpoints(Tank3dPreviewState scene)
    {
        var d = Dimensions.From(scene);
        var sensor = GetSensorGeometry(scene, d);
        // Converts the sensor's bottom and top back to centimetres above the inner floor by
        // dividing by the scale.
        return ((sensor.BottomY - sensor.InnerBottomY) / d.ScaleCm, (sensor.TopY - sensor.InnerBottomY) / d.ScaleCm);
    }

    private static SensorGeometry GetSensorGeometry(Tank3dPreviewState scene, Dimensions d)
    {
        // Position percentages map 0 to 100 onto the full length and width, so 50% places the
        // sensor on the centre line.
        var x = -d.Length / 2 + d.Length * scene.SensorPositionXPercent / 100;
        var z = -d.Width / 2 + d.Width * scene.SensorPositionYPercent / 100;
        var wall = scene.WallThicknessCm * d.ScaleCm;
        // The mount and roof heights come from the cross-section profile at the sensor's lateral
        // offset in centimetres, which matters for curved roofs.
        var profile = Tank3dSensorGeometry.At(
            scene.Shape, scene.HeightCm, scene.OuterDiameterCm, scene.WallThicknessCm,
            z / d.ScaleCm, scene.HasSensorNeck, scene.SensorNeckHeightCm,
            Tank3dCrossSection.Width(scene), Tank3dCrossSection.Height(scene));
        var innerBottomY = -d.Height / 2 + wall;
        // Roof and mount heights are in centimetres above the inner floor and are scaled into
        // model units here.
        var roofY = innerBottomY + profile.Roof * d.ScaleCm;
        var neckHeight = scene.HasSensorNeck ? Math.Max(0, scene.SensorNeckHeightCm * d.ScaleCm) : 0;
        var topY = innerBottomY + profile.Mount * d.ScaleCm;
        // The sensor hangs down from its mount by its length, so a long sensor can reach below the
        // floor of the drawing.
        var bottomY = topY - scene.SensorLengthCm * d.ScaleCm;
        return new(x, z, innerBottomY, roofY, topY, bottomY, neckHeight);
    }

    private void DrawSensor(
        DrawingContext context, Projection projection, Tank3dPreviewState scene, Dimensions d,
        bool drawTube, bool drawHead, bool drawNeck = false)
    {
        var sensor = GetSensorGeometry(scene, d);
        var tubeRadius = GetSensorTubeRadius(d.ScaleCm);
        var headHeight = GetSensorHeadDimensions(d.ScaleCm).Height;
        if (drawTube)
        {
            DrawVerticalCylinder(context, projection, sensor.X, sensor.Z, sensor.BottomY, sensor.TopY, tubeRadius,
                Color.FromRgb(206, 216, 226), Color.FromRgb(45, 53, 64));
            // A blue ring marks where the fill plane crosses the tube, drawn only when the plane
            // lies within the tube's span.
            var fillY = FillPlaneY(scene, d, sensor.X, sensor.Z);
            if (scene.HasFill && fillY >= sensor.BottomY && fillY <= sensor.TopY)
                DrawFillTubeRing(context, projection, scene, d, sensor.X, sensor.Z, tubeRadius,
                    Color.FromRgb(22, 113, 199));
        }
        // The neck comes from the cached geometry; an empty array draws nothing if no cache exists
        // yet.
        if (drawNeck && sensor.NeckHeight > 0)
            DrawNeck(context, projection, scene, d, _previewGeometry?.NeckFaces ?? Array.Empty<MeshFace>());
        if (drawHead)
            DrawSensorPuck(context, projection, sensor.X, sensor.Z, sensor.TopY, d.ScaleCm);
        // The grab point is stored even when the head is not drawn in this pass, using the top of
        // the head so it matches what the user sees.
        _lastSensorHead = projection.Project(new Vec(sensor.X, sensor.TopY + headHeight, sensor.Z));
    }

    private static void DrawFillTubeRing(
        DrawingContext context, Projection projection, Tank3dPreviewState scene, Dimensions d,
        double x, double z, double radius, Color color)
    {
        // Thirteen points close a 12-sided ring, each placed on the fill plane so the ring tilts
        // with the liquid.
        var points = Enumerable.Range(0, 13).Select(index =>
        {
            var angle = Math.PI * 2 * index / 12;
            var pointX = x + Math.Cos(angle) * radius;
            var pointZ = z + Math.Sin(angle) * radius;
            return projection.Project(new Vec(pointX, FillPlaneY(scene, d, pointX, pointZ), pointZ));
        }).ToArray();
        DrawPolygon(context, points, null, new Pen(new SolidColorBrush(color), 1.6));
    }

    private static void DrawVerticalCylinder(
        DrawingContext context, Projection projection, double x, double z, double bottomY, double topY,
        double radius, Color color, Color edgeColor)
    {
        // The tube is a 10-sided prism with a top cap only, drawn in ascending depth.
        const int segments = 10;
        var faces = new List<MeshFace>();
        for (var index = 0; index < segments; index++)
        {
            var angle0 = Math.PI * 2 * index / segments;
            var angle1 = Math.PI * 2 * (index + 1) / segments;
            faces.Add(new(
            [
                new Vec(x + Math.Cos(angle0) * radius, bottomY, z + Math.Sin(angle0) * radius),
                new Vec(x + Math.Cos(angle0) * radius, topY, z + Math.Sin(angle0) * radius),
                new Vec(x + Math.Cos(angle1) * radius, topY, z + Math.Sin(angle1) * radius),
                new Vec(x + Math.Cos(angle1) * radius, bottomY, z + Math.Sin(angle1) * radius)
            ]));
        }
        faces.Add(new(Enumerable.Range(0, segments).Select(index =>
        {
            var angle = Math.PI * 2 * index / segments;
            return new Vec(x + Math.Cos(angle) * radius, topY, z + Math.Sin(angle) * radius);
        }).ToArray()));
        var edge = new Pen(new SolidColorBrush(edgeColor), 1);
        foreach (var face in faces.OrderBy(face => projection.Depth(face.Centre)))
        {
            DrawPolygon(context, face.Vertices.Select(projection.Project).ToArray(),
                new SolidColorBrush(color), edge);
        }
    }

    /// <summary>
    /// The tube radius is one centimetre in model units, so the tube keeps its real size relative
    /// to the tank.
    /// </summary>
    internal static double GetSensorTubeRadius(double scaleCm) => scaleCm;

    /// <summary>
    /// The head's half width across flats, half width to the tips and height, all in model units
    /// for the given scale.
    /// </summary>
    internal static (double HalfSide, double HalfTip, double Height) GetSensorHeadDimensions(double scaleCm) =>
        (4.4 * scaleCm, 4.85 * scaleCm, 3.3 * scaleCm);

    internal static (double X, double Z)[] GetSensorHeadOutline(double scaleCm)
    {
        var (halfSide, halfTip, _) = GetSensorHeadDimensions(scaleCm);
        // Builds a hexagon with vertices at 30 degrees plus multiples of 60. Dividing X by cos 30
        // degrees puts the flat sides at x = plus or minus halfSide, while the tips lie at z =
        // plus or minus halfTip; at scale 1 the first vertex is (4.4, 2.425).
        return Enumerable.Range(0, 6).Select(i =>
        {
            var angle = Math.PI * 2 * i / 6 + Math.PI / 6;
            return (Math.Cos(angle) * halfSide / Math.Cos(Math.PI / 6), Math.Sin(angle) * halfTip);
        }).ToArray();
    }

    private static void DrawSensorPuck(
        DrawingContext context, Projection projection, double x, double z, double bottomY, double scaleCm)
    {
        var (halfSide, halfTip, height) = GetSensorHeadDimensions(scaleCm);
        // The head is three stacked bands, at 0 to 30%, 30 to 90% and 90 to 100% of its height,
        // with the top ring shrunk to 95% to bevel the upper edge.
        var lowerY = bottomY + height * .3;
        var upperY = bottomY + height * .9;
        var topY = bottomY + height;
        var faces = new List<MeshFace>();
        var outline = GetSensorHeadOutline(scaleCm);

        Vec[] Ring(double y, double scale) =>
            outline.Select(point => new Vec(x + point.X * scale, y, z + point.Z * scale)).ToArray();

        var bottom = Ring(bottomY, 1);
        var lower = Ring(lowerY, 1);
        var upper = Ring(upperY, 1);
        var top = Ring(topY, .95);
        for (var index = 0; index < 6; index++)
        {
            var next = (index + 1) % 6;
            faces.Add(new([bottom[index], lower[index], lower[next], bottom[next]]));
            faces.Add(new([lower[index], upper[index], upper[next], lower[next]]));
            faces.Add(new([upper[index], top[index], top[next], upper[next]]));
        }
        faces.Add(new(bottom));
        faces.Add(new(top));
        var edge = new Pen(new SolidColorBrush(Color.FromRgb(12, 16, 22)), .65);
        foreach (var face in faces.OrderBy(face => projection.Depth(face.Centre)))
        {
            // Faces lying at the top height are drawn lighter than the sides and bottom.
            var colour = face.Vertices.All(vertex => Math.Abs(vertex.Y - topY) < .0001)
                ? Color.FromRgb(55, 62, 73)
                : Color.FromRgb(39, 46, 56);
            DrawPolygon(context, face.Vertices.Select(projection.Project).ToArray(),
                new SolidColorBrush(colour), edge);
        }
        // The badge and emblem are drawn only when the projection shows the top.
        if (!projection.IsTopVisible) return;

        var insetRadius = Math.Min(halfSide, halfTip) * .95 * .63;
        // The badge is lifted slightly above the top face, by at least 0.12 units, so it is not
        // drawn coplanar with it.
        var insetY = topY + Math.Max(.12, height * .035);

        Vec Inset(double u, double v, double y) => new(x + u * insetRadius, y, z + v * insetRadius);

        var badge = Enumerable.Range(0, 6).Select(i =>
        {
            var angle = Math.PI * 2 * i / 6 + Math.PI / 6;
            return Inset(Math.Cos(angle), Math.Sin(angle), insetY);
        }).ToArray();
        DrawPolygon(context, badge.Select(projection.Project).ToArray(),
            new SolidColorBrush(Color.FromRgb(230, 37, 27)), null);

        var glyphY = insetY + .02;
        var white = new SolidColorBrush(Colors.White);

        Vec Glyph(double u, double v) => Inset(u, v, glyphY);

        // The emblem is a single polygon in badge-local u, v coordinates, scaled by the inset
        // radius and raised 0.02 units above the badge.
        List<Vec> emblemOutline = [Glyph(-.36, -.46), Glyph(.28, -.46)];

        // Each arc adds five points after its start, because the start point is already the last
        // outline point.
        void Arc(double centreU, double centreV, double radius, double startAngle, double endAngle)
        {
            for (var step = 1; step <= 5; step++)
            {
                var angle = startAngle + (endAngle - startAngle) * step / 5;
                emblemOutline.Add(Glyph(centreU + radius * Math.Cos(angle), centreV + radius * Math.Sin(angle)));
            }
        }

        Arc(.28, -.29, .17, -Math.PI / 2, 0);
        emblemOutline.Add(Glyph(.45, .29));
        Arc(.28, .29, .17, 0, Math.PI / 2);
        emblemOutline.Add(Glyph(-.36, .46));
        emblemOutline.Add(Glyph(-.36, .28));
        emblemOutline.Add(Glyph(.2, .28));
        Arc(.2, .22, .06, Math.PI / 2, 0);
        emblemOutline.Add(Glyph(.26, -.22));
        Arc(.2, -.22, .06, 0, -Math.PI / 2);
        emblemOutline.Add(Glyph(-.36, -.28));
        DrawPolygon(context, emblemOutline.Select(projection.Project).ToArray(), white, null);
        Vec[] bar = [Glyph(-.1, -.085), Glyph(.31, -.085), Glyph(.31, .085), Glyph(-.1, .085)];
        DrawPolygon(context, bar.Select(projection.Project).ToArray(), white, null);
    }

    private static void DrawDimensions(
        DrawingContext context, Projection projection, Tank3dPreviewState scene, Dimensions d)
    {
        var offset = d.Maximum * .12;
        // Barrels show their height on the left edge; every other shape shows its length below the
        // front bottom edge, offset by 12% of the reference extent.
        if (scene.Shape != TankShape.Barrel)
        {
            DrawDimension(context, projection,
                new(-d.Length / 2, -d.Height / 2 - offset, -d.Width / 2),
                new(d.Length / 2, -d.Height / 2 - offset, -d.Width / 2),
                $"{scene.LengthCm:0.##} cm");
        }
        else
        {
            DrawDimension(context, projection,
                new(-d.Length / 2 - offset, -d.Height / 2, 0),
                new(-d.Length / 2 - offset, d.Height / 2, 0),
                $"{scene.HeightCm:0.##} cm");
        }

        // Boxes and elliptical sections show separate height and width; round cylinders show one
        // diameter vertically, and barrels show theirs across the top.
        if (scene.Shape == TankShape.Rectangular ||
            Tank3dCrossSection.IsElliptical(scene.Shape, scene.UseSeparateWidthAndHeight))
        {
            DrawDimension(context, projection,
                new(-d.Length / 2 - offset, -d.Height / 2, -d.Width / 2),
                new(-d.Length / 2 - offset, d.Height / 2, -d.Width / 2),
                $"{scene.HeightCm:0.##} cm");
            DrawDimension(context, projection,
                new(-d.Length / 2 - offset, -d.Height / 2, -d.Width / 2),
                new(-d.Length / 2 - offset, -d.Height / 2, d.Width / 2),
                $"{scene.WidthCm:0.##} cm");
        }
        else if (scene.Shape != TankShape.Barrel)
        {
            DrawDimension(context, projection,
                new(-d.Length / 2 - offset, -d.Height / 2, 0),
                new(-d.Length / 2 - offset, d.Height / 2, 0),
                $"Ø {scene.OuterDiameterCm:0.##} cm");
        }
        else
        {
            DrawDimension(context, projection,
                new(-d.Length / 2, d.Height / 2 + offset, 0),
                new(d.Length / 2, d.Height / 2 + offset, 0),
                $"Ø {scene.OuterDiameterCm:0.##} cm");
        }

        if (!scene.HasSensor) return;
        var sensor = GetSensorGeometry(scene, d);
        // The sensor arrow runs from the inner floor to the sensor tip, but its label is the
        // scene's DistanceToBottomCm value rather than the drawn length.
        DrawDimension(context, projection,
            new(sensor.X, sensor.InnerBottomY, sensor.Z),
            new(sensor.X, sensor.BottomY, sensor.Z),
            $"{scene.DistanceToBottomCm:0.##} cm");
    }

    private static void DrawDimension(DrawingContext context, Projection projection, Vec start, Vec end, string text)
    {
        var from = projection.Project(start);
        var to = projection.Project(end);
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(220, 57, 57)), 1.15);
        context.DrawLine(pen, from, to);
        DrawArrow(context, from, to, pen);
        DrawArrow(context, to, from, pen);
        // The label is centred on the line midpoint over a mostly opaque white box so it stays
        // readable over the model.
        var middle = new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2);
        var label = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Typeface.Default, 10.5, new SolidColorBrush(Color.FromRgb(157, 34, 34)));
        var box = new Rect(middle.X - label.Width / 2 - 3, middle.Y - label.Height / 2 - 2,
            label.Width + 6, label.Height + 4);
        context.DrawRectangle(new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)), null, box);
        context.DrawText(label, new Point(box.X + 3, box.Y + 2));
    }

    private static void DrawArrow(DrawingContext context, Point tip, Point from, Pen pen)
    {
        // The arrowhead points from the tip back along the line: the unit direction is rotated
        // 0.55 radians either way and drawn 6 px long.
        var dx = from.X - tip.X;
        var dy = from.Y - tip.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // Lines shorter than 0.1 px get no arrowheads, which avoids dividing by a near-zero
        // length.
        if (length < .1) return;
        dx /= length;
        dy /= length;
        const double spread = .55;
        const double size = 6;
        var left = new Point(
            tip.X + (dx * Math.Cos(spread) - dy * Math.Sin(spread)) * size,
            tip.Y + (dx * Math.Sin(spread) + dy * Math.Cos(spread)) * size);
        var right = new Point(
            tip.X + (dx * Math.Cos(-spread) - dy * Math.Sin(-spread)) * size,
            tip.Y + (dx * Math.Sin(-spread) + dy * Math.Cos(-spread)) * size);
        context.DrawLine(pen, tip, left);
        context.DrawLine(pen, tip, right);
    }

    private static void DrawProjectedLine(DrawingContext context, Projection projection, Vec start, Vec end, Pen pen) =>
        context.DrawLine(pen, projection.Project(start), projection.Project(end));

    private void DrawHint(DrawingContext context, Rect bounds, bool hasSensor)
    {
        var brush = this.TryFindResource("MutedTextBrush", ActualThemeVariant, out var resource) &&
            resource is IBrush muted
                ? muted
                : Brushes.Gray;
        // The hint text is chosen by whether a sensor is shown and wraps to the width less 24 px,
        // never below 1.
        var text = new FormattedText(
            LanguageManager.GetString(hasSensor ? "Tank3dPreviewInteractionHint" : "Tank3dTankOnlyHint"),
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 10, brush)
        {
            MaxTextWidth = Math.Max(1, bounds.Width - 24)
        };
        // Placed 12 px from the left and bottom, but never higher than y = 10 when the text is
        // tall.
        context.DrawText(text, new Point(12, Math.Max(10, bounds.Height - text.Height - 12)));
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Scene is null) return;
        var point = e.GetPosition(this);
        // Press priority is edge handle (only in edge edit mode), then end-depth handle, then
        // sensor head within 22 px of its last drawn position, else a camera orbit.
        _draggingCornerIndex = Scene.EditRoundedCornersInPreview ? HitCornerHandle(point) : null;
        _draggingHandle = Scene.ShowEndDepthHandle && _draggingCornerIndex is null && HitHandle(point, _endHandle)
            ? PreviewHandle.EndDepth
            : PreviewHandle.None;
        _draggingSensor = Scene.HasSensor && _draggingHandle == PreviewHandle.None &&
            _lastSensorHead is { } head &&
            Math.Sqrt(Math.Pow(point.X - head.X, 2) + Math.Pow(point.Y - head.Y, 2)) <= 22;
        // The start value uses the same 12% default for end depth as the mesh, but in centimetres
        // from LengthCm, since the view model works in centimetres.
        _handleStartValue = _draggingCornerIndex is { } corner
            ? EdgeValue(Scene, corner)
            : _draggingHandle == PreviewHandle.EndDepth
                ? Scene.TorisphericalEndDepthCm > 0 ? Scene.TorisphericalEndDepthCm : Scene.LengthCm * .12
                : 0;
        _dragStart = point;
        // Capturing the pointer keeps move and release events coming when the drag leaves the
        // control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // All edits go through the calibration view model; with another DataContext the drag
        // changes nothing.
        if (_dragStart is not { } dragStart || Scene is null ||
            DataContext is not ThreeDimensionalTankCalibrationViewModel viewModel)
            return;
        // If edge editing or the end handle is switched off mid-drag, moves are ignored until
        // release.
        if (_draggingCornerIndex.HasValue && !Scene.EditRoundedCornersInPreview ||
            _draggingHandle == PreviewHandle.EndDepth && !Scene.ShowEndDepthHandle)
            return;

        var point = e.GetPosition(this);
        var d = Dimensions.From(Scene);
        // A fresh projection from the current bounds and camera converts pixels back to model
        // units.
        var projection = new Projection(Bounds, Scene.CameraYaw, Scene.CameraPitch, Scene.CameraZoom, d.Maximum);
        if (_draggingCornerIndex is { } corner)
        {
            // Horizontal pixels become centimetres through the projection scale and the model
            // scale. At 2 px per unit and scale 1.3, 52 px is 20 cm, which is subtracted from the
            // signed edge value, so dragging right reduces it.
            var delta = (point.X - dragStart.X) / projectionScale(projection) / d.ScaleCm;
            viewModel.SetEdgeRadiusFromPreview(corner, _handleStartValue - delta);
        }
        else if (_draggingHandle != PreviewHandle.None)
        {
            var delta = (point.X - dragStart.X) / projectionScale(projection) / d.ScaleCm;
            // End depth grows as the pointer moves right, floored at 0.01 cm.
            viewModel.SetGeometryFromPreview(null, Math.Max(.01, _handleStartValue + delta));
        }
        else if (_draggingSensor)
        {
            // The sensor follows the point where the pointer ray meets the tank top, converted
            // back to 0 to 100 percentages; misses leave it in place.
            if (projection.TryIntersectTopSurface(point, Scene.Shape, d, out var hit))
            {
                viewModel.SetSensorPositionFromPreview(
                    (hit.X + d.Length / 2) / d.Length * 100,
                    (hit.Z + d.Width / 2) / d.Width * 100);
            }
        }
        else
        {
            // Orbiting turns 0.45 degrees of yaw per horizontal pixel and 0.35 degrees of pitch
            // per vertical pixel.
            viewModel.SetCameraFromPreview(
                Scene.CameraYaw + (point.X - dragStart.X) * .45,
                Scene.CameraPitch + (point.Y - dragStart.Y) * .35,
                Scene.CameraZoom);
        }
        // Only camera and sensor drags move the start point, since handle drags measure from the
        // press.
        if (_draggingHandle == PreviewHandle.None && _draggingCornerIndex is null)
            _dragStart = point;
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releases that were not preceded by a press on this control are ignored.
        if (_dragStart is null) return;
        _dragStart = null;
        _draggingSensor = false;
        _draggingCornerIndex = null;
        _draggingHandle = PreviewHandle.None;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// End-depth hit radius is 14 px.
    /// </summary>
    private static bool HitHandle(Point point, Point? handle) =>
        handle is { } target &&
        Math.Sqrt(Math.Pow(point.X - target.X, 2) + Math.Pow(point.Y - target.Y, 2)) <= 14;

    private int? HitCornerHandle(Point point)
    {
        // Edge handles use an 18 px hit radius; the first match found is returned when handles
        // overlap.
        foreach (var (index, handle) in _cornerHandles)
        {
            if (Math.Sqrt(Math.Pow(point.X - handle.X, 2) + Math.Pow(point.Y - handle.Y, 2)) <= 18)
                return index;
        }
        return null;
    }

    private static double EdgeValue(Tank3dPreviewState scene, int index)
    {
        if (scene.Fillets.Length != 12 || index < 0 || index >= 12) return 0;
        // Chamfers are returned as negative values so one signed number carries both size and
        // type; an out-of-range index or fewer than twelve fillets gives 0.
        return scene.Fillets[index].First * (scene.Fillets[index].IsChamfer ? -1 : 1);
    }

    private static double projectionScale(Projection projection) => projection.Scale;

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (Scene is null || DataContext is not ThreeDimensionalTankCalibrationViewModel viewModel) return;
        // A positive wheel delta zooms by 1.12 and any other delta by 0.89; one step each way nets
        // about 0.997.
        viewModel.SetCameraFromPreview(Scene.CameraYaw, Scene.CameraPitch,
            Scene.CameraZoom * (e.Delta.Y > 0 ? 1.12 : .89));
        e.Handled = true;
    }

    private static void DrawPolygon(DrawingContext context, IReadOnlyList<Point> points, IBrush? fill, Pen? pen)
    {
        // Fewer than three points cannot enclose an area and are skipped.
        if (points.Count < 3) return;
        var geometry = new StreamGeometry();
        using (var stream = geometry.Open())
        {
            stream.BeginFigure(points[0], true);
            for (var index = 1; index < points.Count; index++)
                stream.LineTo(points[index]);
            stream.EndFigure(true);
        }
        context.DrawGeometry(fill, pen, geometry);
    }

    /// <summary>
    /// Groups liquid faces by plane so each plane draws as one path. The normal sign is
    /// canonicalized so both orientations of a plane match, and the key is the normal rounded to
    /// five decimals, the plane offset and the free-surface flag.
    /// </summary>
    private static IEnumerable<MeshFace[]> GroupLiquidSurfaces(List<MeshFace> faces) =>
        faces.GroupBy(face =>
        {
            var normal = GetOutwardFaceNormal(face);
            if (normal.X < -LiquidTolerance ||
                Math.Abs(normal.X) <= LiquidTolerance && normal.Y < -LiquidTolerance ||
                Math.Abs(normal.X) <= LiquidTolerance && Math.Abs(normal.Y) <= LiquidTolerance && normal.Z < 0)
                normal = new(-normal.X, -normal.Y, -normal.Z);
            return (Math.Round(normal.X, 5), Math.Round(normal.Y, 5), Math.Round(normal.Z, 5),
                Math.Round(Dot(normal, face.Vertices[0]), 5), face.IsFreeSurface);
        }).Select(group => group.ToArray());

    private static void DrawLiquidSurface(
        DrawingContext context, Projection projection, MeshFace[] faces, IBrush fill, Pen? edge)
    {
        var geometry = new StreamGeometry();
        using (var stream = geometry.Open())
        {
            // Each piece is wound to a positive signed area so that under the non-zero rule
            // adjacent and overlapping pieces add together instead of cancelling into holes.
            stream.SetFillRule(FillRule.NonZero);
            foreach (var face in faces)
            {
                var points = face.Vertices.Select(projection.Project).ToArray();
                // Shoelace sum of the projected polygon; its sign gives the screen winding.
                var area = 0d;
                for (var index = 0; index < points.Length; index++)
                {
                    var current = points[index];
                    var next = points[(index + 1) % points.Length];
                    area += current.X * next.Y - next.X * current.Y;
                }
                if (area < 0) Array.Reverse(points);
                stream.BeginFigure(points[0], true);
                for (var index = 1; index < points.Length; index++)
                    stream.LineTo(points[index]);
                stream.EndFigure(true);
            }
        }
        context.DrawGeometry(fill, edge, geometry);
    }

    internal readonly record struct Vec(double X, double Y, double Z);

    private readonly record struct SensorGeometry(
        double X, double Z, double InnerBottomY, double RoofY, double TopY,
        double BottomY, double NeckHeight);
    private sealed record PreviewGeometry(
        Tank3dPreviewState Key,
        List<MeshFace> OuterFaces, List<MeshFace> InnerFaces,
        List<MeshFace> CavityFaces, MeshFace[] NeckFaces);

    internal sealed record MeshFace(Vec[] Vertices, bool DrawBorder = true, bool IsFreeSurface = false)
    {
        /// <summary>
        /// Centre is the plain vertex average, used for depth sorting and for the outward-normal
        /// direction test.
        /// </summary>
        public Vec Centre => new(Vertices.Average(point => point.X), Vertices.Average(point => point.Y),
            Vertices.Average(point => point.Z));
    }

    private sealed partial class Projection(Rect bounds, double yaw, double pitch, double zoom, double maximum)
    {
        private readonly Rect _bounds = bounds;
        private readonly double _yaw = yaw * Math.PI / 180;
        private readonly double _pitch = pitch * Math.PI / 180;
        /// <summary>
        /// Scale fits 1.95 times the reference extent into the shorter side, times zoom; bounds of
        /// 400 by 300 with extent 260 give about 0.592 px per unit at zoom 1.
        /// </summary>
        private readonly double _scale = Math.Min(bounds.Width, bounds.Height) /
            Math.Max(1, maximum * 1.95) * zoom;

        public double Scale => _scale;
        /// <summary>
        /// Whether the top is shown is decided by a positive pitch.
        /// </summary>
        public bool IsTopVisible => _pitch > 0;
        public Rect Bounds => _bounds;

        /// <summary>
        /// Depth rotates the point by yaw around Y and then tilts by pitch; faces are drawn from
        /// low depth to high.
        /// </summary>
        public double Depth(Vec value)
        {
            var horizontalDepth = value.X * Math.Sin(_yaw) + value.Z * Math.Cos(_yaw);
            return value.Y * Math.Sin(_pitch) + horizontalDepth * Math.Cos(_pitch);
        }
    }

    private readonly record struct Dimensions(
        double Length, double Width, double Height, double Maximum, double ScaleCm)
    {
        public static Dimensions From(Tank3dPreviewState scene)
        {
            // A barrel's length is its outer diameter; every dimension has a 1 cm floor so the
            // scale stays finite.
            var length = scene.Shape == TankShape.Barrel ? Math.Max(1, scene.OuterDiameterCm) : Math.Max(1, scene.LengthCm);
            var width = Math.Max(1, Tank3dCrossSection.Width(scene));
            var height = Math.Max(1, Tank3dCrossSection.Height(scene));
            // Torispherical tanks count length plus width as their extent, which leaves room for
            // the dished ends beyond the straight section.
            var envelope = scene.Shape == TankShape.TorisphericalCylinder
                ? length + width
                : length;
            var extent = Math.Max(envelope, Math.Max(width, height));
            const double referenceExtent = 260;
            // The largest extent maps to 260 units; a 200 by 100 by 80 cm box gets scale 1.3 and a
            // length of 260.
            var scale = referenceExtent / extent;
            return new(length * scale, width * scale, height * scale, referenceExtent, scale);
        }
    }

    private enum PreviewHandle
    {
        None,
        EndDepth
    }

    private enum TankWallFinish
    {
        Exterior,
        Interior
    }

    private static bool NeckClearsRoof(Tank3dPreviewState scene)
    {
        // Flat-roofed shapes always accept a neck; curved roofs ask the neck geometry helper with
        // inner half width, neck inner radius, lateral offset, neck height and inner half height
        // in centimetres.
        if (scene.Shape == TankShape.Rectangular || scene.Shape == TankShape.Barrel) return true;
        var roofX = (Tank3dCrossSection.Width(scene) - 2 * scene.WallThicknessCm) / 2;
        var roofZ = (scene.SensorNeckOuterDiameterCm - 2 * scene.WallThicknessCm) / 2;
        // The lateral offset comes from the Y percentage; 50% is the centre line, offset 0.
        var x = (scene.SensorPositionYPercent / 100 - .5) * Tank3dCrossSection.Width(scene);
        return Tank3dNeckGeometry.ClearsRoof(
            roofX, x, roofZ, scene.SensorNeckHeightCm,
            Tank3dCrossSection.Height(scene) / 2 - scene.WallThicknessCm);
    }
    private static void DrawNeck(
        DrawingContext context, Projection projection, Tank3dPreviewState scene, Dimensions d,
        MeshFace[] source)
    {
        var sensor = GetSensorGeometry(scene, d);
        var faces = source;
        // In cutaway mode each neck quad is kept or dropped by the midpoint of its opposite
        // corners relative to the sensor axis, judged like a barrel surface.
        if (scene.IsCutaway)
        {
            faces = source
                .Where(face =>
                {
                    var corner0 = face.Vertices[0];
                    var corner2 = face.Vertices[2];
                    var deltaX = (corner0.X + corner2.X) / 2 - sensor.X;
                    var deltaZ = (corner0.Z + corner2.Z) / 2 - sensor.Z;
                    return Tank3dCutaway.ShouldRender(
                        Tank3dCutawayFaceKind.CylindricalBarrel, deltaX, deltaZ, scene.CameraYaw);
                })
                .ToArray();
        }
        var edge = new Pen(new SolidColorBrush(Color.FromRgb(45, 53, 64)), .6);
        foreach (var face in faces.OrderBy(f => projection.Depth(f.Centre)))
        {
            DrawPolygon(
                context,
                face.Vertices.Select(projection.Project).ToArray(),
                new SolidColorBrush(GetFaceMaterial(face, TankWallFinish.Exterior)),
                null);
            if (scene.IsCutaway) continue;
            DrawSubmergedTint(context, projection, face, scene, d);
            DrawSurfaceFillTrace(context, projection, face, scene, d);
        }
        // After all faces, the rim and top edge of each quad (vertices 0 to 3 and 1 to 2) are
        // stroked so the outlines stay visible over the faces.
        foreach (var face in faces)
        {
            DrawProjectedLine(context, projection, face.Vertices[0], face.Vertices[3], edge);
            DrawProjectedLine(context, projection, face.Vertices[1], face.Vertices[2], edge);
        }
    }

    /// <summary>
    /// Tints only the part of a body face below the liquid plane, so the tank
    /// shows how much of each wall is under water.
    /// </summary>
    private static void DrawSubmergedTint(
        DrawingContext context, Projection projection, MeshFace face,
        Tank3dPreviewState scene, Dimensions d)
    {
        // Skipped when filling by volume with no volume, or when the level is flat at zero height.
        if (scene.FillByTankVolume && scene.FillVolumeLiters <= 0 ||
            scene.InclinationAngleDegrees <= 0 && scene.FillHeightCm <= 0) return;
        // Keeps only the part of the face with a non-positive offset, that is, at or below the
        // fill plane.
        var submerged = ClipPolygon(face.Vertices, p => p.Y - FillPlaneY(scene, d, p.X, p.Z));
        if (submerged.Length < 3) return;
        var colour = FillSurfaceColor(scene);
        DrawPolygon(
            context,
            submerged.Select(projection.Project).ToArray(),
            new SolidColorBrush(Color.FromArgb(110, colour.R, colour.G, colour.B)),
            null);
    }

    /// <summary>
    /// Clips a polygon to the half-space where the offset is at most the tolerance, walking each
    /// edge once as in Sutherland-Hodgman clipping against a single plane.
    /// </summary>
    internal static Vec[] ClipPolygon(IReadOnlyList<Vec> polygon, Func<Vec, double> offset)
    {
        var result = new List<Vec>();
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            var currentOffset = offset(current);
            var nextOffset = offset(next);
            // Points within the tolerance of the boundary are kept as they are, so faces touching
            // the plane do not gain sliver vertices.
            if (currentOffset <= LiquidTolerance) AddLiquidVertex(result, current);
            if ((currentOffset < -LiquidTolerance && nextOffset > LiquidTolerance) ||
                (currentOffset > LiquidTolerance && nextOffset < -LiquidTolerance))
            {
                // A crossing is added only for a clear sign change; offsets of -2 and 2 give t =
                // 0.5, the edge midpoint.
                var t = currentOffset / (currentOffset - nextOffset);
                AddLiquidVertex(result, new Vec(
                    current.X + (next.X - current.X) * t,
                    current.Y + (next.Y - current.Y) * t,
                    current.Z + (next.Z - current.Z) * t));
            }
        }
        // A clipped result without area, such as a line or a single point, comes back empty.
        return HasArea(result) ? [.. result] : [];
    }

    private static void AddLiquidVertex(List<Vec> points, Vec candidate)
    {
        // Duplicates are rejected against every point collected so far, not only the last one.
        if (points.All(p => SquaredDistance(p, candidate) > 1e-12))
            points.Add(candidate);
    }

    private static bool HasArea(IReadOnlyList<Vec> points)
    {
        if (points.Count < 3) return false;

        // Sums the fan cross products, giving twice the vector area; collinear or repeated points
        // sum to nearly zero.
        Vec total = default;
        for (var i = 1; i < points.Count - 1; i++)
        {
            var normal = Cross(Subtract(points[i], points[0]), Subtract(points[i + 1], points[0]));
            total = total with { X = total.X + normal.X, Y = total.Y + normal.Y, Z = total.Z + normal.Z };
        }
        return Length(total) > 1e-12;
    }

    /// <summary>
    /// Builds outer faces, or with inner set the faces inset by the wall thickness, in model units.
    /// </summary>
    internal static List<MeshFace> BuildBodyFaces(Tank3dPreviewState scene, bool inner = false)
    {
        var d = Dimensions.From(scene);
        var wall = inner ? scene.WallThicknessCm * d.ScaleCm : 0;
        return BuildBodyCavity(scene, d, wall);
    }

    private static List<MeshFace> BuildBodyCavity(Tank3dPreviewState scene, Dimensions d, double inset)
    {
        if (scene.Shape == TankShape.Rectangular) return BuildRectangularFaces(scene, d, inset);
        if (scene.Shape == TankShape.Barrel)
            return BuildVerticalBarrelFaces(d.Height - 2 * inset, d.Length / 2 - inset);

        // Dished ends shrink by the wall as well, floored at zero depth.
        var requestedDepth = scene.TorisphericalEndDepthCm > 0
            ? scene.TorisphericalEndDepthCm * d.ScaleCm
            : d.Length * .12;
        return BuildCylinderFaces(
            d.Length - 2 * inset, d.Height / 2 - inset,
            scene.Shape == TankShape.TorisphericalCylinder, Math.Max(0, requestedDepth - inset),
            d.Width / 2 - inset);
    }

    private static List<MeshFace> BuildCavityFaces(
        Tank3dPreviewState scene, Dimensions d)
    {
        var inset = Math.Max(0, scene.WallThicknessCm * d.ScaleCm);
        // Faces are split into planar pieces first so clipping against the fill plane and the neck
        // circle works on flat polygons.
        var body = BuildBodyCavity(scene, d, inset).SelectMany(PlanarFaces).ToList();
        // Without a neck the cavity is closed.
        if (!scene.HasSensorNeck || scene.SensorNeckHeightCm <= 0) return body;

        // The neck's inner radius is its outer radius less one wall; a wall as thick as the neck
        // leaves the cavity closed.
        var radius = (scene.SensorNeckOuterDiameterCm * d.ScaleCm - 2 * inset) / 2;
        if (radius <= 0) return body;
        if (!NeckClearsRoof(scene)) return body;

        var sensor = GetSensorGeometry(scene, d);
        // The rim is the neck circle traced on the cavity roof, with vertices where it crosses
        // roof face edges.
        var rim = BuildNeckRim(scene, d, radius, body);
        var result = new List<MeshFace>();
        foreach (var face in body)
        {
            var normal = GetOutwardFaceNormal(face);
            // Only upward-facing faces can be crossed by the neck opening; walls and floor pass
            // through unchanged.
            if (normal.Y <= LiquidTolerance)
            {
                result.Add(face);
                continue;
            }

            // Split the face exactly along the neck circle.
            var remaining = face.Vertices;
            // For each rim edge, the part of the face outside that edge is emitted and the rest
            // carries on; after all edges only the part inside the circle remains and is dropped,
            // leaving an opening under the neck.
            for (var edgeIndex = 0; edgeIndex < rim.Length && remaining.Length >= 3; edgeIndex++)
            {
                var start = rim[edgeIndex];
                var end = rim[(edgeIndex + 1) % rim.Length];
                var edgeLength = Math.Sqrt(
                    (end.X - start.X) * (end.X - start.X)
                    + (end.Z - start.Z) * (end.Z - start.Z));
                if (edgeLength <= LiquidTolerance) continue;

                // Signed distance from the rim edge in the X-Z plane; it is negative toward the
                // circle centre because the rim runs counterclockwise.
                double Offset(Vec point) =>
                    ((end.Z - start.Z) * (point.X - start.X)
                    - (end.X - start.X) * (point.Z - start.Z))
                    / edgeLength;

                var q = ClipPolygon(remaining, point => -Offset(point));
                if (q.Length >= 3) result.Add(new(q, false));
                remaining = ClipPolygon(remaining, Offset);
            }
        }

        // The neck bore continues from the rim up to the sensor mount and is closed by a lid at
        // that height, so liquid can rise into the neck.
        var top = rim.Select(point => point with { Y = sensor.TopY }).ToArray();
        for (var index = 0; index < rim.Length; index++)
        {
            var currentBottom = rim[index];
            var nextBottom = rim[(index + 1) % rim.Length];
            result.Add(new([currentBottom, currentBottom with { Y = sensor.TopY },
                nextBottom with { Y = sensor.TopY }, nextBottom], false));
        }
        result.Add(new(top, false));
        return result;
    }

    /// <summary>
    /// Faces whose vertices all lie within the tolerance of their plane are kept whole; others are
    /// split into fan triangles, dropping any without area.
    /// </summary>
    private static IEnumerable<MeshFace> PlanarFaces(MeshFace face)
    {
        var normal = GetOutwardFaceNormal(face);
        var origin = face.Vertices[0];
        if (face.Vertices.All(point => Math.Abs(Dot(normal, Subtract(point, origin))) <= LiquidTolerance))
        {
            yield return face;
            yield break;
        }
        for (var index = 1; index < face.Vertices.Length - 1; index++)
        {
            Vec[] triangle = [origin, face.Vertices[index], face.Vertices[index + 1]];
            if (HasArea(triangle)) yield return new(triangle, false);
        }
    }

    /// <summary>
    /// Traces the neck circle across the roof: 72 segments in X-Z around the sensor axis, each
    /// split where it crosses an edge of an upward face, with every point lifted onto the face that
    /// holds it.
    /// </summary>
    private static Vec[] BuildNeckRim(
        Tank3dPreviewState scene, Dimensions d, double radius, List<MeshFace> body)
    {
        var sensor = GetSensorGeometry(scene, d);
        const int segmentCount = 72;
        List<Vec> rim = [];
        // Upward faces are those whose normal has a Y component above the tolerance.
        var topFaces = body.Where(face => GetOutwardFaceNormal(face).Y > LiquidTolerance).ToArray();
        for (var index = 0; index < segmentCount; index++)
        {
            var angle0 = Math.PI * 2 * index / segmentCount;
            var angle1 = Math.PI * 2 * (index + 1) / segmentCount;
            var start = new Vec(
                sensor.X + radius * Math.Cos(angle0),
                0,
                sensor.Z + radius * Math.Sin(angle0));
            var end = new Vec(
                sensor.X + radius * Math.Cos(angle1),
                0,
                sensor.Z + radius * Math.Sin(angle1));

            // Parameter 0 is always present so each segment keeps its start point; the sorted set
            // orders crossings along the segment and removes exact repeats.
            SortedSet<double> crossings = [0];
            foreach (var face in topFaces)
            {
                for (var edge = 0; edge < face.Vertices.Length; edge++)
                {
                    var a = face.Vertices[edge];
                    var b = face.Vertices[(edge + 1) % face.Vertices.Length];
                    var circleX = end.X - start.X;
                    var circleZ = end.Z - start.Z;
                    var edgeX = b.X - a.X;
                    var edgeZ = b.Z - a.Z;
                    var denominator = circleX * edgeZ - circleZ * edgeX;
                    if (Math.Abs(denominator) < LiquidTolerance) continue;
                    var t = ((a.X - start.X) * edgeZ
                        - (a.Z - start.Z) * edgeX) / denominator;
                    var u = ((a.X - start.X) * circleZ
                        - (a.Z - start.Z) * circleX) / denominator;
                    // Standard two-segment intersection, with t along the circle segment and u
                    // along the face edge; crossings at the segment ends are excluded because
                    // neighbouring segments supply them.
                    if (t > LiquidTolerance && t < .999999 && u >= 0 && u <= 1)
                        crossings.Add(t);
                }
            }
            foreach (var crossing in crossings)
            {
                var projected = new Vec(
                    start.X + (end.X - start.X) * crossing,
                    0,
                    start.Z + (end.Z - start.Z) * crossing);
                // If no upward face contains the point, the profile's roof height is used.
                var topY = sensor.RoofY;
                foreach (var face in topFaces)
                {
                    if (!ContainsProjectedPoint(face.Vertices, projected)) continue;
                    var normal = GetOutwardFaceNormal(face);
                    var origin = face.Vertices[0];
                    // Solves the face plane for Y at the point, which is valid because upward
                    // faces have a Y normal above the tolerance.
                    topY = origin.Y - (normal.X * (projected.X - origin.X)
                        + normal.Z * (projected.Z - origin.Z)) / normal.Y;
                    break;
                }
                AddLiquidVertex(rim, projected with { Y = topY });
            }
        }
        return rim.ToArray();
    }

    /// <summary>
    /// A point is inside a convex polygon in the X-Z plane when no two edges place it on opposite
    /// sides; points on an edge count as inside.
    /// </summary>
    private static bool ContainsProjectedPoint(Vec[] polygon, Vec point)
    {
        var hasPositive = false;
        var hasNegative = false;
        for (var index = 0; index < polygon.Length; index++)
        {
            var a = polygon[index];
            var b = polygon[(index + 1) % polygon.Length];
            var cross = (b.X - a.X) * (point.Z - a.Z) - (b.Z - a.Z) * (point.X - a.X);
            hasPositive |= cross > LiquidTolerance;
            hasNegative |= cross < -LiquidTolerance;
        }
        return !(hasPositive && hasNegative);
    }

    /// <summary>
    /// Builds liquid faces in model units from the scene alone, building the cavity as well.
    /// </summary>
    internal static List<MeshFace> BuildLiquidFaces(Tank3dPreviewState scene)
    {
        return BuildLiquidFaces(scene, Dimensions.From(scene));
    }

    private static List<MeshFace> BuildLiquidFaces(Tank3dPreviewState scene, Dimensions d)
    {
        return BuildLiquidFaces(scene, d, BuildCavityFaces(scene, d));
    }

    private static List<MeshFace> BuildLiquidFaces(Tank3dPreviewState scene,
        Dimensions d, List<MeshFace> cavity)
    {
        // No liquid when filling by volume with zero litres or when no cavity vertex lies more
        // than 1e-6 below the fill plane.
        if (scene.FillByTankVolume && scene.FillVolumeLiters <= 0 ||
            !cavity.Any(f => f.Vertices.Any(v => v.Y - FillPlaneY(scene, d, v.X, v.Z) < -1e-6)))
            return [];

        var faces = new List<MeshFace>();
        List<(Vec A, Vec B)> loopEdges = [];
        foreach (var raw in cavity)
        {
            // Each cavity face is clipped to its submerged part, and any faces lying wholly in the
            // fill plane are dropped so they do not duplicate the free surface.
            var submerged = ClipPolygon(raw.Vertices,
                p => p.Y - FillPlaneY(scene, d, p.X, p.Z));
            if (submerged.Length < 3) continue;
            if (submerged.All(v => Math.Abs(FillPlaneY(scene, d, v.X, v.Z) - v.Y) <= LiquidTolerance))
                continue;
            faces.Add(new(submerged, false));
            for (var i = 0; i < submerged.Length; i++)
            {
                var a = submerged[i];
                var b = submerged[(i + 1) % submerged.Length];
                // Edges with both ends on the plane form the outline of the free surface; for a
                // half-filled box each of the four walls contributes one such edge.
                if (Math.Abs(FillPlaneY(scene, d, a.X, a.Z) - a.Y) <= LiquidTolerance &&
                    Math.Abs(FillPlaneY(scene, d, b.X, b.Z) - b.Y) <= LiquidTolerance &&
                    SquaredDistance(a, b) > 1e-12)
                {
                    loopEdges.Add((a, b));
                }
            }
        }

        // Chains the outline edges into closed loops by matching endpoints within 1e-8 squared
        // distance in either direction; each closed loop with area becomes one free-surface face,
        // and open chains are discarded.
        while (loopEdges.Count > 0)
        {
            List<Vec> loop = [loopEdges[^1].A, loopEdges[^1].B];
            loopEdges.RemoveAt(loopEdges.Count - 1);
            while (SquaredDistance(loop[^1], loop[0]) > 1e-8)
            {
                var next = loopEdges.FindIndex(segment =>
                    SquaredDistance(segment.A, loop[^1]) <= 1e-8 ||
                    SquaredDistance(segment.B, loop[^1]) <= 1e-8);
                if (next < 0) break;
                var segment = loopEdges[next];
                loopEdges.RemoveAt(next);
                loop.Add(SquaredDistance(segment.A, loop[^1]) <= 1e-8 ? segment.B : segment.A);
            }
            // A closed loop repeats its first point at the end; that copy is removed before the
            // area test.
            if (SquaredDistance(loop[^1], loop[0]) <= 1e-8)
            {
                loop.RemoveAt(loop.Count - 1);
                if (HasArea(loop)) faces.Add(new([.. loop], false, true));
            }
        }
        return faces;
    }

    internal static MeshFace[] BuildNeckFaces(Tank3dPreviewState scene)
    {
        return BuildNeckFaces(scene, Dimensions.From(scene));
    }
    /// <summary>
    /// Builds the outer neck wall from the outer roof up to the sensor mount; an empty array means
    /// no neck is drawn.
    /// </summary>
    private static MeshFace[] BuildNeckFaces(Tank3dPreviewState scene, Dimensions d)
    {
        if (!NeckClearsRoof(scene)) return [];
        var sensor = GetSensorGeometry(scene, d);

        Vec AtTop(Vec start, Vec end)
        {
            // Interpolates along a rim segment to the mount height; for start and end heights 2
            // units below and above it, along is 0.5.
            var along = (sensor.TopY - start.Y) / (end.Y - start.Y);
            return new(start.X + (end.X - start.X) * along, sensor.TopY, start.Z + (end.Z - start.Z) * along);
        }

        // The outer wall uses the full outer diameter and the outer body with no inset.
        var radius = scene.SensorNeckOuterDiameterCm * d.ScaleCm / 2;
        var rim = BuildNeckRim(scene, d, radius, BuildBodyCavity(scene, d, 0));
        var result = new List<MeshFace>();
        for (var index = 0; index < rim.Length; index++)
        {
            var startPoint = rim[index];
            var endPoint = rim[(index + 1) % rim.Length];
            // Rim segments at or above the mount height have no visible wall and are skipped;
            // partly higher ones are cut at that height.
            if (startPoint.Y >= sensor.TopY && endPoint.Y >= sensor.TopY) continue;
            // Each quad is ordered rim start, top start, top end, rim end, which is the order
            // DrawNeck relies on when stroking its rim and top edges.
            if (startPoint.Y > sensor.TopY) startPoint = AtTop(startPoint, endPoint);
            if (endPoint.Y > sensor.TopY) endPoint = AtTop(startPoint, endPoint);
            result.Add(new(
            [
                startPoint,
                startPoint with { Y = sensor.TopY },
                endPoint with { Y = sensor.TopY },
                endPoint
            ], false));
        }
        return result.ToArray();
    }
}
