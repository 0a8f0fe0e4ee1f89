/*
 * Turns a CavePose of joint angles into a frozen WPF DrawingImage of a side-view caveman. Draw
 * adds a transparent frame, then Build works out the hip, knees, ankles, shoulders, elbows and
 * hands from the angles and fixed segment lengths. It adds fills in paint order: far limbs at
 * reduced opacity, a tool held in the back hand, the near leg, torso, fur, head, a tool held in
 * the front hand, and the near arm. Limb, Poly and Blob return frozen geometries, and Dir and Up
 * turn degrees into unit vectors. The public Hand repeats the arm math so a hand position can be
 * found without drawing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>Articulated side-view caveman, drawn as one silhouette.</summary>
public static class CaveMan
{
    /// <summary>
    /// Spans x from -70 to 70 and y from -150 to 18, with y growing downward. It is symmetric about
    /// x = 0, so the mirror in Draw keeps the figure inside it.
    /// </summary>
    public static readonly Rect Frame = new(-70, -150, 140, 168);

    /// <summary>
    /// Brushes are frozen so one instance can be shared by every drawing; these are plain static
    /// fields, so assigning one changes every later Draw.
    /// </summary>
    public static Brush Skin    = Frozen(Color.FromRgb(214, 162, 119));
    public static Brush Hair    = Frozen(Color.FromRgb(110, 69, 41));
    public static Brush Fur     = Frozen(Color.FromRgb(154, 100, 58));
    public static Brush FurMark = Frozen(Color.FromRgb(82, 49, 27));
    public static Brush Wood    = Frozen(Color.FromRgb(168, 116, 71));
    public static Brush Rock    = Frozen(Color.FromRgb(142, 134, 123));
    public static Brush Flame   = Frozen(Color.FromRgb(240, 164, 60));

    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Segment lengths in frame units. Foot and Shin also serve as plain numbers for widths and
    /// offsets further down, so changing them also moves torso points, back hair and the spear
    /// butt.
    /// </summary>
    private const double Thigh = 23, Shin = 22, Foot = 10, Torso = 33, UpperArm = 18, Forearm = 17, Neck = 6;

    /// <summary>
    /// Limb angle convention: 0 points straight down (+Y) and positive angles swing toward +X.
    /// Dir(90) is (1,0) and Dir(180) is straight up, so an arm at 165 is raised nearly overhead.
    /// </summary>
    private static Vector Dir(double degrees)
    {
        double a = degrees * Math.PI / 180;
        return new Vector(Math.Sin(a), Math.Cos(a));
    }

    /// <summary>Hip-up angles: 0 is up, positive leans over the nose.</summary>
    private static Vector Up(double degrees)
    {
        double a = degrees * Math.PI / 180;
        return new Vector(Math.Sin(a), -Math.Cos(a));
    }

    /// <summary>
    /// Rotates a quarter turn: Up(0) = (0,-1) gives (1,0), so the side axis points toward +X, the
    /// nose side, when there is no lean.
    /// </summary>
    private static Vector Perp(Vector v) => new(-v.Y, v.X);

    /// <summary>A tapered limb from a to b with the given end widths.</summary>
    private static Geometry Limb(Point a, Point b, double wa, double wb, double bulge)
    {
        Vector d = b - a;
        // Coincident ends cannot be normalized, so a round dot of the start width stands in for
        // the limb.
        if (d.Length < 0.01)
            return new EllipseGeometry(a, wa / 2, wa / 2);

        d.Normalize();
        Vector n = Perp(d);
        // The widest point sits 42% along, nearer the start, so muscles swell toward the joint at
        // a.
        Point mid = a + (b - a) * 0.42;
        // Example: widths 8 and 6.5 with bulge 1.15 give m = 8.34, so the two sides curve out to
        // 5.17 and 4.84 against half-widths of 4 and 3.25; the sides differ slightly.
        double m = (wa + wb) / 2 * bulge;
        var path = new StreamGeometry();

        using (StreamGeometryContext c = path.Open())
        {
            c.BeginFigure(a + n * wa / 2, true, true);
            c.QuadraticBezierTo(mid + n * m * 0.62, b + n * wb / 2, true, true);
            c.LineTo(b - n * wb / 2, true, true);
            c.QuadraticBezierTo(mid - n * m * 0.58, a - n * wa / 2, true, true);
        }
        path.FillRule = FillRule.Nonzero;
        path.Freeze();

        // Round caps at both ends.
        var ends = new CombinedGeometry(GeometryCombineMode.Union,
            new EllipseGeometry(a, wa / 2, wa / 2),
            new EllipseGeometry(b, wb / 2, wb / 2));
        // The union flattens curves to within 0.05 units and returns a new geometry, which is
        // frozen like the others.
        var joined = Geometry.Combine(path, ends, GeometryCombineMode.Union, null, 0.05, ToleranceType.Absolute);
        joined.Freeze();
        return joined;
    }

    /// <summary>A convex or simple polygon, used for flat shapes.</summary>
    private static Geometry Poly(bool closed, params Point[] points)
    {
        // Needs at least one point, since an empty array fails on points[0]; the closed flag only
        // decides whether the outline closes, and the shape is filled either way.
        var g = new StreamGeometry();

        using (StreamGeometryContext c = g.Open())
        {
            c.BeginFigure(points[0], true, closed);
            for (int i = 1; i < points.Length; i++)
                c.LineTo(points[i], true, true);
        }
        g.FillRule = FillRule.Nonzero;
        g.Freeze();
        return g;
    }

    /// <summary>A smooth closed blob through points, with no outline.</summary>
    private static Geometry Blob(IList<Point> points)
    {
        var g = new StreamGeometry();
        // Each given point is a control point, not a point on the curve: the outline runs through
        // the midpoints between neighbours, so the blob sits just inside its points. An empty list
        // fails on the modulo by zero.
        int n = points.Count;

        // Midpoint of point i and the next one, wrapping, so M(n) equals M(0) and the last curve
        // closes back to the start.
        Point M(int i) => new((points[i % n].X + points[(i + 1) % n].X) / 2,
            (points[i % n].Y + points[(i + 1) % n].Y) / 2);

        using (StreamGeometryContext c = g.Open())
        {
            c.BeginFigure(M(0), true, true);
            for (int i = 1; i <= n; i++)
                c.QuadraticBezierTo(points[i % n], M(i), true, true);
        }
        g.FillRule = FillRule.Nonzero;
        g.Freeze();
        return g;
    }

    /// <summary>Where the front or back hand ends up for a pose.</summary>
    public static Point Hand(CavePose p, bool front)
    {
        // Computed exactly like the hip in Build, so the result matches the drawn hand.
        var foot = new Point(0, -43 + p.HipDrop - p.Rise);
        Vector up = Up(p.Lean);
        // The shoulder sits 31 units up the lean axis (33 minus 2) and 3.5 units to the side, +3.5
        // for the front arm, matching shoulderR in Build.
        Point shoulder = foot + up * Torso + Perp(up) * (front ? 3.5 : -3.5) + up * -2;
        double arm = front ? p.FrontArm : p.BackArm;
        double elbow = front ? p.FrontElbow : p.BackElbow;
        // Example, Stand front arm (18, elbow 70, no lean): shoulder (3.5,-74), elbow
        // (9.06,-56.88), hand about (26.05,-56.29). The facingLeft mirror is not applied, so
        // negate X for a left-facing figure.
        return shoulder + Dir(arm) * UpperArm + Dir(arm + (elbow)) * Forearm;
    }

    public static DrawingImage Draw(CavePose p, bool facingLeft = false)
    {
        var group = new DrawingGroup();

        // An empty frame keeps every render the same size.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(Frame)));

        var body = new DrawingGroup();
        // Only the body is mirrored; the frame stays put and, being symmetric, keeps its bounds.
        if (facingLeft)
            body.Transform = new ScaleTransform(-1, 1);

        Build(body, p);
        group.Children.Add(body);
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Fills only, with no pen, which is why every shape relies on overlap and colour to read.
    /// </summary>
    private static void Add(DrawingGroup g, Brush fill, Geometry geometry)
    {
        g.Children.Add(new GeometryDrawing(fill, null, geometry));
    }

    /// <summary>
    /// Paint order follows the order of the Add calls, so moving a call changes what covers what.
    /// </summary>
    private static void Build(DrawingGroup g, CavePose p)
    {
        Point hip = new(0, -43 + p.HipDrop - p.Rise);

        // One function for both legs, so nothing around them has to know
        // where a foot is or flatten it onto the ground.

        Point Knee(double leg) => hip + Dir(leg) * Thigh;

        // The shin angle is the thigh angle plus the knee angle; negative knee values fold the
        // shin back toward -X.
        Point Ankle(double leg, double knee) => Knee(leg) + Dir(leg + knee) * Shin;

        // Arms, one function for both, with a forearm that bends the way
        // the pose asks.

        Point Elbow(Point fa, double arm) => fa + Dir(arm) * UpperArm;

        // Shadows the public Hand inside this method.
        Point Hand(Point fe, double arm, double elbow) => Elbow(fe, arm) + Dir(arm + (elbow)) * Forearm;

        // Hip-up basis: legs and belly stay together as the lean changes.

        Vector up = Up(p.Lean);
        Vector side = Perp(up);

        Point T(double along, double across) => hip + up * along + side * across;

        // Head direction with chin direction.
        Vector hu = Up(p.Lean + p.Head);
        Vector hs = Perp(hu);
        // The head centre sits 39 units up the torso axis (Torso plus Neck), then 9 more along the
        // head's own tilt.
        Point head = hip + up * (Torso + Neck) + hu * 9;

        Point H(double along, double across) => head + hu * along + hs * across;

        Point kb = Knee(p.BackLeg), ab = Ankle(p.BackLeg, p.BackKnee);
        Point ke = Knee(p.FrontLeg), af = Ankle(p.FrontLeg, p.FrontKnee);

        // shoulderF sits on the -3.5 side and anchors the back arm; shoulderR on +3.5 anchors the
        // front arm.
        Point shoulderF = hip + up * Torso + side * -3.5 + up * -2;
        Point shoulderR = hip + up * Torso + side * 3.5 + up * -2;
        Point eB = Elbow(shoulderF, p.BackArm);
        Point hB = Hand(shoulderF, p.BackArm, p.BackElbow);
        Point eF = Elbow(shoulderR, p.FrontArm);
        Point hF = Hand(shoulderR, p.FrontArm, p.FrontElbow);

        // Far side: behind the tool hand, as if farther from the eye.
        var far = new DrawingGroup { Opacity = 0.82 };

        // The far group is added before any tool, so a tool in the back hand lies over the dimmed
        // far arm and leg.
        Add(far, Skin, Limb(shoulderF, eB, 8, 6.5, 1.15));
        Add(far, Skin, Limb(eB, hB, 6.5, 5, 1.1));
        Add(far, Skin, new EllipseGeometry(hB, 3.6, 3.4));

        Add(far, Skin, Limb(hip + side * -3, kb, Foot, 7.5, 1.12));
        Add(far, Skin, Limb(kb, ab, 7.5, 5, 1.14));
        // The wrap follows the shin's total angle, thigh plus knee.
        Add(far, Fur, FootWrap(ab, p.BackLeg + p.BackKnee));

        g.Children.Add(far);

        // The tool follows the forearm: its angle is arm plus elbow plus ToolAngle.
        if (p.ToolInBackHand)
            DrawTool(g, p.Tool, hB, p.BackArm + p.BackElbow + p.ToolAngle);

        // Near legs read first.
        Add(g, Skin, Limb(hip + side * 3, ke, 10.5, 7.5, 1.12));
        Add(g, Skin, Limb(ke, af, 7.5, 5, 1.14));
        Add(g, Fur, FootWrap(af, p.FrontLeg + p.FrontKnee));

        // Silhouette, kept broad so it reads without an outline.
        Add(g, Skin, Blob(new[]
        {
            T(-2, -8), T(Foot, -7.5), T(Shin, -9), T(32, -8.5), T(35, -2),
            T(35, 4), T(30, 10.5), T(20, 9.5), T(8, 9), T(-2, 8),
        }));

        // Fur and marks follow the same basis so they turn with the body.
        Point T2(double along, double across) => T(along, across);

        // Shoulder points come first, then eight pairs alternating between about -6 and -11 along
        // the axis to make a ragged hem below the hip, then back up the back.
        var shoulder = new List<Point> { T2(31, -9), T2(34, -4), T2(26, 3), T2(20, 10.2) };
        foreach (var (m, d) in new[] { (-6.0, 11.5), (-11.0, 9), (-6.5, 5.5), (-12.5, 2.5),
            (-7, -1), (-12, -4.5), (-6.5, -7), (-10.5, -10) })
        {
            shoulder.Add(T2(m, d));
        }
        shoulder.Add(T2(6, -10.2));
        shoulder.Add(T2(20, -10));
        Add(g, Fur, Blob(shoulder));
        Add(g, FurMark, new EllipseGeometry(T2(Shin, -4), 2, 1.4));
        Add(g, FurMark, new EllipseGeometry(T2(12, 3), 1.7, 1.2));
        Add(g, FurMark, new EllipseGeometry(T2(2, -5), 1.6, 1.1));
        Add(g, FurMark, new EllipseGeometry(T2(-4, 4), 1.4, 1));

        // A strap across the fur.
        Add(g, FurMark, Limb(T2(9.5, -9.5), T2(8, 9.5), 1.8, 1.8, 1));

        // Hair first, then the face over it.
        Add(g, Hair, Blob(new[]
        {
            H(7, -10), H(11.5, -5), H(12, 1), H(9.5, 5.5), H(7.5, 4), H(7, 0),
            H(3, -3.5), H(-2, -6.5), H(-7, -8), H(-13, -11), H(-17, -8.5),
            H(-11, -12.5), H(-4, -13.5), H(2, -13),
        }));

        // The face goes after the hair blob so the skin covers its front part.
        Add(g, Skin, Blob(new[]
        {
            H(7.5, -6), H(8.5, 1), H(5.5, 7), H(3.5, 8.8), H(1, 9.6),
            H(-1.5, 8), H(-4, 7.5), H(-7.5, 4), H(-8, -2), H(-5, -6.5), H(1, -8),
        }));

        // A lock of hair.
        Add(g, Hair, Poly(true, H(4.8, 1.5), H(5.4, 9.2), H(3.6, 9.6), H(3.2, 2.5)));

        Add(g, FurMark, new EllipseGeometry(H(2.6, 4.2), 1.1, 1.1));

        // Back hair and profile.
        Add(g, Hair, Blob(new[]
        {
            H(0.5, 2), H(-0.5, 8), H(-3.5, 10.5), H(-8.5, Foot), H(-13, 8),
            H(-19, 5.5), H(-15, 3), H(-18.5, 0), H(-12, -1.5), H(-6, -3.5), H(-2, -2.5),
        }));

        Add(g, Skin, Poly(true, H(-1.6, 5), H(-1.2, 8.6), H(-2.6, 8.4)));

        // The front-hand tool is drawn before the near arm, so the hand and forearm cover the
        // grip.
        if (!p.ToolInBackHand)
            DrawTool(g, p.Tool, hF, p.FrontArm + p.FrontElbow + p.ToolAngle);

        // Near arm last, in front of everything.
        Add(g, Skin, Limb(shoulderR, eF, 8.5, 6.8, 1.18));
        Add(g, Skin, Limb(eF, hF, 6.8, 5.2, 1.12));
        Add(g, Skin, new EllipseGeometry(hF, 3.8, 3.6));
        // A short dark streak on the upper arm, from 15% to 35% of the way to the elbow.
        Add(g, Hair, Limb(shoulderR + (eF - shoulderR) * 0.15, shoulderR + (eF - shoulderR) * 0.35, 2.2, 1.6, 1));
    }

    /// <summary>A hide wrap hugging the shin and sloping down to the toe.</summary>
    private static Geometry FootWrap(Point ankle, double shinAngle)
    {
        // Follow the shin so the wrap turns with the leg.
        Vector fd = new(Math.Cos(Math.Max(-35, Math.Min(35, shinAngle * 0.5)) * Math.PI / 180),
            Math.Sin(Math.Max(-35, Math.Min(35, shinAngle * 0.5)) * Math.PI / 180));
        // The shin angle is halved and clamped to ±35°, and (cos, sin) points along the ground
        // toward +X. Example: shin at -87 gives -43.5, clamped to -35, so the toe tips upward.
        Point toe = ankle + fd * Foot + new Vector(0, 1.5);
        // The heel sits 2.5 behind and 2.5 below the ankle, lower than the toe's 1.5 drop.
        Point heel = ankle + fd * -2.5 + new Vector(0, 2.5);

        return Blob(new[]
        {
            heel, ankle + new Vector(-2, -2), ankle + new Vector(3, -2.5),
            toe + new Vector(0, -2.2), toe + new Vector(1.6, 0.6), toe + new Vector(-2, 2.4),
            heel + new Vector(1, 0.6),
        });
    }

    private static void DrawTool(DrawingGroup g, CaveTool tool, Point hand, double angle)
    {
        // d runs along the tool from the hand outward, and n runs across it.
        Vector d = Dir(angle);
        Vector n = Perp(d);

        // Tools without a case, such as None, draw nothing.
        switch (tool)
        {
            case CaveTool.Club:
                // The shaft runs from 4 units behind the hand to 30 ahead, widening toward the
                // knob.
                Point tip = hand + d * 30;
                Add(g, Wood, Limb(hand - d * 4, tip, 3.2, 6.5, 1));
                Add(g, Wood, Blob(new[]
                {
                    tip + n * 5 + d * -2, tip + n * 6.5 + d * 4, tip + n * 2 + d * 8.5,
                    tip - n * 3 + d * 7.5, tip - n * 6 + d * 2, tip - n * 4.5 + d * -3, tip + d * -4.5,
                }));
                Add(g, FurMark, new EllipseGeometry(tip + d * 2 + n * 1.5, 1.2, 1.2));
                break;

            case CaveTool.Spear:
                // The butt trails Shin (22) units behind the hand.
                Point butt = hand - d * Shin;
                Point tipS = hand + d * 30;
                Add(g, Wood, Limb(butt, tipS, 2.2, 2.2, 1));
                // A stone point: long, thin and pointed enough to read as a hunting spear.
                Add(g, Rock, Poly(true, tipS - n * 3.2, tipS + d * 11, tipS + n * 3.2, tipS + d * 2));
                // A fur binding just behind the stone point.
                Add(g, Fur, Poly(true, tipS - d * 1.5 + n * 2.5, tipS - d * 5 + n * 1, tipS - d * 5 - n * 1, tipS - d * 1.5 - n * 2.5));
                break;

            case CaveTool.Stone:
                Add(g, Rock, Blob(new[]
                {
                    hand + n * 4 + d * 1, hand + n * 5 + d * 6, hand + n * 1 + d * 9,
                    hand - n * 4 + d * 7, hand - n * 5 + d * 2, hand - n * 2 + d * -2,
                }));
                break;

            case CaveTool.Slab:
                // Only the centre follows the arm; the axes below are fixed screen directions,
                // with slabD pointing up.
                Point c = hand + d * 6;
                // The slab stays level whatever angle the arm has.
                Vector slabD = new(0, -1);
                Vector slabN = new(1, 0);
                Add(g, Rock, Blob(new[]
                {
                    c + slabN * -9 + slabD * -6, c + slabN * 10 + slabD * -7, c + slabN * 12 + slabD * 14,
                    c + slabN * 2 + slabD * 17, c + slabN * -10 + slabD * 15,
                }));
                var scratch = new GeometryGroup();
                // Three scratches at heights 2, 6.5 and 11 above the centre, with right ends at 6,
                // 4 and 2, so each one is shorter than the last.
                for (int i = 0; i < 3; i++)
                {
                    scratch.Children.Add(Limb(c + slabN * -5 + slabD * (2 + i * 4.5),
                        c + slabN * (6 - i * 2) + slabD * (2 + i * 4.5), 1.1, 1.1, 1));
                }
                scratch.Freeze();
                Add(g, FurMark, scratch);
                break;

            case CaveTool.Brush:
                // The handle runs from 3 behind the hand to 14 ahead; the bristle blob covers from
                // 13 to 21.
                Point hb = hand - d * 3;
                Point t = hand + d * 14;
                Add(g, Wood, Limb(hb, t, 1.8, 1.8, 1));
                Add(g, Hair, Blob(new[]
                {
                    hand + d * 13 + n * 2, hand + d * 19 + n * 1.5, hand + d * 21,
                    hand + d * 19 - n * 1.5, hand + d * 13 - n * 2,
                }));
                break;

            case CaveTool.Torch:
                // The torch head sits UpperArm (18) units along the tool, and the uneven flame
                // blob grows from there.
                var head = hand + d * UpperArm;
                Add(g, Wood, Limb(hand - d * 4, head, 2.6, 3.2, 1));
                Add(g, Flame, Blob(new[]
                {
                    head + n * 4, head + d * 6 + n * 3, head + d * 14 + n * 0.5,
                    head + d * 9 - n * 2, head + d * 11 - n * 4, head - n * 4,
                }));
                break;
        }
    }

}
