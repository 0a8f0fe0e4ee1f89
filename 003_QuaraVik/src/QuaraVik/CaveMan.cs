/*
 * Builds a caveman figure as a frozen WPF vector image from a pose made of joint angles. CavePose
 * holds the angles and can blend two poses into an in-between frame. Draw wraps Build in a
 * transparent rectangle the size of the frame and can mirror the figure. Build starts at the hip
 * and chains lengths and angles out to knees, ankles, shoulders, wrists and head, then paints
 * layers from back to front. Hand repeats the same arm chain so callers can find where a tool is
 * held.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace QuaraVik
{
    public enum CaveTool { None, Club, Spear, Stone, Slab, Brush, Torch }

    /// <summary>
    /// A pose in degrees: limb angles go through Dir (measured from straight down) and Lean and
    /// Head go through Up (measured from straight up). Every field is a public, mutable value.
    /// </summary>
    public sealed class CavePose
    {
        /// <summary>
        /// HipDrop moves the hip down and Rise moves it up, since hip y is -43 + HipDrop - Rise.
        /// Head is added to Lean, so the head tilts relative to the torso.
        /// </summary>
        public double Lean, Head, HipDrop, Rise;
        /// <summary>
        /// Each elbow and knee angle is added to its limb's angle. With BackArm -10 and BackElbow
        /// 20, the forearm points at 10 degrees.
        /// </summary>
        public double BackArm = -10, BackElbow = 20;
        public double FrontArm = 12, FrontElbow = 25;
        public double BackLeg = -6, BackKnee = -4;
        public double FrontLeg = 6, FrontKnee = -4;
        /// <summary>
        /// Added to the forearm's absolute angle to set the direction of the held tool.
        /// </summary>
        public double ToolAngle;
        public CaveTool Tool = CaveTool.None;
        public bool ToolInBackHand;

        /// <summary>
        /// A shallow copy, which is enough because every field is a value type or an enum.
        /// </summary>
        public CavePose Clone() { return (CavePose)MemberwiseClone(); }

        /// <summary>
        /// t is not clamped. With Lean going from 0 to 20, t = 0.25 gives 5, and t = 1.5 would
        /// overshoot to 30.
        /// </summary>
        public static CavePose Lerp(CavePose a, CavePose b, double t)
        {
            // Tool and ToolInBackHand cannot be blended, so they come from a when t is below 0.5
            // and from b from 0.5 on.
            CavePose o = (t < 0.5 ? a : b).Clone();
            double L(double x, double y) { return x + (y - x) * t; }
            o.Lean = L(a.Lean, b.Lean); o.Head = L(a.Head, b.Head);
            o.HipDrop = L(a.HipDrop, b.HipDrop); o.Rise = L(a.Rise, b.Rise);
            o.BackArm = L(a.BackArm, b.BackArm); o.BackElbow = L(a.BackElbow, b.BackElbow);
            o.FrontArm = L(a.FrontArm, b.FrontArm); o.FrontElbow = L(a.FrontElbow, b.FrontElbow);
            o.BackLeg = L(a.BackLeg, b.BackLeg); o.BackKnee = L(a.BackKnee, b.BackKnee);
            o.FrontLeg = L(a.FrontLeg, b.FrontLeg); o.FrontKnee = L(a.FrontKnee, b.FrontKnee);
            o.ToolAngle = L(a.ToolAngle, b.ToolAngle);
            return o;
        }
    }

    // Draws the caveman figure as a frozen vector image.
    public static class CaveMan
    {
        // The fixed bounds of every drawn frame, in hip-centred pixels.
        public static readonly Rect Frame = new Rect(-70, -150, 140, 168);

        /// <summary>
        /// Segment lengths in pixels. A leg straight down reaches 45 below the hip, and the arm
        /// segments total 35.
        /// </summary>
        const double Thigh = 23, Shin = 22, Foot = 10, Torso = 33;
        const double UpperArm = 18, Forearm = 17, Neck = 6;

        /// <summary>
        /// Each brush is frozen so one instance can be shared by every drawing. The fields are not
        /// readonly, so reassigning one changes only later Draw calls.
        /// </summary>
        public static Brush Skin = Frozen(Color.FromRgb(0xD6, 0xA2, 0x77));
        public static Brush Hair = Frozen(Color.FromRgb(0x6E, 0x45, 0x29));
        public static Brush Fur = Frozen(Color.FromRgb(0x9A, 0x64, 0x3A));
        public static Brush FurMark = Frozen(Color.FromRgb(0x52, 0x31, 0x1B));
        public static Brush Wood = Frozen(Color.FromRgb(0xA8, 0x74, 0x47));
        public static Brush Rock = Frozen(Color.FromRgb(0x8E, 0x86, 0x7B));
        public static Brush Flame = Frozen(Color.FromRgb(0xF0, 0xA4, 0x3C));

        static SolidColorBrush Frozen(Color c)
        {
            SolidColorBrush b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // Angle degrees from straight down, clockwise toward the viewer's right.
        static Vector Dir(double degrees)
        {
            // WPF y grows downward, so Dir(0) is (0,1), which is down, and Dir(90) is (1,0).
            double r = degrees * Math.PI / 180;
            return new Vector(Math.Sin(r), Math.Cos(r));
        }

        // Angle degrees from straight up.
        static Vector Up(double degrees)
        {
            // Up(0) is (0,-1), straight up on screen. A positive Lean tips the torso toward +x.
            double r = degrees * Math.PI / 180;
            return new Vector(Math.Sin(r), -Math.Cos(r));
        }

        /// <summary>
        /// Rotates a quarter turn. Perp(Up(0)) is (1,0), so for an upright torso a positive side
        /// offset lies toward +x.
        /// </summary>
        static Vector Perp(Vector v) { return new Vector(-v.Y, v.X); }

        /// <summary>
        /// A tapered capsule from a to b that is wa wide at a and wb wide at b. Bulge pushes both
        /// sides outward in curves.
        /// </summary>
        static Geometry Limb(Point a, Point b, double wa, double wb, double bulge)
        {
            Vector d = b - a;
            // For near-zero length there is no direction to normalize, so it falls back to a
            // circle at a.
            if (d.Length < 0.01) return new EllipseGeometry(a, wa / 2, wa / 2);
            d.Normalize();
            Vector p = Perp(d);
            // The curve control point sits 42% of the way from a, so the swelling sits nearer the
            // start, like a muscle.
            Point mid = a + (b - a) * 0.42;
            // For widths 8 and 6.5 with bulge 1.15, curve is 7.25 × 1.15 ≈ 8.34. The two sides use
            // 0.62 and 0.58 of it, so the outline is slightly uneven.
            double curve = ((wa + wb) / 2) * bulge;

            StreamGeometry body = new StreamGeometry();
            using (StreamGeometryContext c = body.Open())
            {
                c.BeginFigure(a + p * (wa / 2), true, true);
                c.QuadraticBezierTo(mid + p * curve * 0.62, b + p * (wb / 2), true, true);
                c.LineTo(b - p * (wb / 2), true, true);
                c.QuadraticBezierTo(mid - p * curve * 0.58, a - p * (wa / 2), true, true);
            }
            body.FillRule = FillRule.Nonzero;
            body.Freeze();

            // Circles at both ends round off the joints so that chained limbs meet without gaps.
            CombinedGeometry joints = new CombinedGeometry(GeometryCombineMode.Union,
                new EllipseGeometry(a, wa / 2, wa / 2), new EllipseGeometry(b, wb / 2, wb / 2));
            // The union produces a single path geometry, flattened to an absolute tolerance of
            // 0.05 px.
            Geometry all = Geometry.Combine(body, joints, GeometryCombineMode.Union, null, 0.05, ToleranceType.Absolute);
            all.Freeze();
            return all;
        }

        /// <summary>
        /// Straight segments through the points in order. An empty array throws at points[0].
        /// </summary>
        static Geometry Poly(bool closed, params Point[] points)
        {
            StreamGeometry s = new StreamGeometry();
            using (StreamGeometryContext c = s.Open())
            {
                c.BeginFigure(points[0], true, closed);
                for (int i = 1; i < points.Length; i++) c.LineTo(points[i], true, true);
            }
            s.FillRule = FillRule.Nonzero;
            s.Freeze();
            return s;
        }

        /// <summary>
        /// A smooth closed curve through the midpoints of neighbouring points, with each point used
        /// as a Bezier control. The outline therefore rounds the corners and does not touch the
        /// given points. An empty list throws because i % n divides by zero.
        /// </summary>
        static Geometry Blob(IList<Point> points)
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                int n = points.Count;
                Point Mid(int i) { return new Point((points[i % n].X + points[(i + 1) % n].X) / 2, (points[i % n].Y + points[(i + 1) % n].Y) / 2); }
                c.BeginFigure(Mid(0), true, true);
                // Running i up to n wraps back to Mid(0). With three points, the curve goes mid01,
                // then via p1 to mid12, via p2 to mid20, and via p0 back to mid01.
                for (int i = 1; i <= n; i++) c.QuadraticBezierTo(points[i % n], Mid(i), true, true);
            }
            g.FillRule = FillRule.Nonzero;
            g.Freeze();
            return g;
        }

        // Where the chosen hand is, in the same hip-centred pixels as the tool.
        public static Point Hand(CavePose p, bool front)
        {
            // This hip, torso and shoulder chain must stay identical to the one in Build, or tools
            // and hands will come apart.
            Point hip = new Point(0, -43 + p.HipDrop - p.Rise);
            Vector up = Up(p.Lean);
            Point shoulder = hip + up * Torso;
            // The shoulder joints sit 3.5 px to either side and 2 px down the torso from the
            // shoulder point.
            Point anchor = shoulder + Perp(up) * (front ? 3.5 : -3.5) + up * -2;
            double a = front ? p.FrontArm : p.BackArm;
            double e = front ? p.FrontElbow : p.BackElbow;
            return anchor + Dir(a) * UpperArm + Dir(a + e) * Forearm;
        }

        public static DrawingImage Draw(CavePose p, bool facingLeft = false)
        {
            DrawingGroup g = new DrawingGroup();

            // A transparent anchor so the image's bounds always match the full frame.
            g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(Frame)));

            // Building inside a flipped group keeps every left/right pairing
            // self-consistent, so the mirrored man is still a well-drawn man.
            DrawingGroup man = new DrawingGroup();
            // The mirror is about x = 0, the hip centre, so the figure stays inside the symmetric
            // -70..70 frame. The transparent anchor is outside the flip.
            if (facingLeft) man.Transform = new ScaleTransform(-1.0, 1.0);
            Build(man, p);
            g.Children.Add(man);

            // Freezing the group and the image makes the result unmodifiable and usable across
            // threads.
            g.Freeze();
            DrawingImage img = new DrawingImage(g);
            img.Freeze();
            return img;
        }

        /// <summary>
        /// Fill only, with no outline pen.
        /// </summary>
        static void Add(DrawingGroup g, Brush fill, Geometry geometry)
        {
            g.Children.Add(new GeometryDrawing(fill, null, geometry));
        }

        /// <summary>
        /// Paint order is call order, so each Add lands on top of everything added before it.
        /// </summary>
        static void Build(DrawingGroup g, CavePose p)
        {
            Point hip = new Point(0, -43 + p.HipDrop - p.Rise);

            // Legs
            Point backKnee = hip + Dir(p.BackLeg) * Thigh;
            // The shin direction is the thigh angle plus the knee angle. With FrontLeg 6 and
            // FrontKnee -4, the shin points at 2 degrees.
            Point backAnkle = backKnee + Dir(p.BackLeg + p.BackKnee) * Shin;
            Point frontKnee = hip + Dir(p.FrontLeg) * Thigh;
            Point fronAnkle = frontKnee + Dir(p.FrontLeg + p.FrontKnee) * Shin;

            Vector up = Up(p.Lean);
            Point shoulder = hip + up * Torso;
            // The arm roots sit on opposite sides of the torso axis, using the same offsets as
            // Hand.
            Point backArm = shoulder + Perp(up) * -3.5 + up * -2;
            Point frontArm = shoulder + Perp(up) * 3.5 + up * -2;

            // Neck and head.
            Point neck = shoulder + up * Neck;
            Vector headUp = Up(p.Lean + p.Head);
            // The head centre is 9 px beyond the neck along the tilted head axis.
            Point head = neck + headUp * 9;

            Point backElbow = backArm + Dir(p.BackArm) * UpperArm;
            Point backWrist = backElbow + Dir(p.BackArm + p.BackElbow) * Forearm;
            Point frontElbow = frontArm + Dir(p.FrontArm) * UpperArm;
            Point frontWrist = frontElbow + Dir(p.FrontArm + p.FrontElbow) * Forearm;

            // Back arm and back leg, slightly faded.
            DrawingGroup back = new DrawingGroup();
            // Opacity is applied to the whole group, so overlapping back limbs fade as one shape
            // and do not show darker seams.
            back.Opacity = 0.82;
            Add(back, Skin, Limb(backArm, backElbow, 8.0, 6.5, 1.15));
            Add(back, Skin, Limb(backElbow, backWrist, 6.5, 5.0, 1.10));
            Add(back, Skin, new EllipseGeometry(backWrist, 3.6, 3.4));
            Add(back, Skin, Limb(hip + Perp(up) * -3, backKnee, Foot, 7.5, 1.12));
            Add(back, Skin, Limb(backKnee, backAnkle, 7.5, 5.0, 1.14));
            Add(back, Fur, FootWrap(backAnkle, p.BackLeg + p.BackKnee));
            g.Children.Add(back);

            // This is added after the faded group, so a back-hand tool is fully opaque, covers the
            // back arm, and is hidden by the front leg and body.
            if (p.ToolInBackHand) DrawTool(g, p.Tool, backWrist, p.BackArm + p.BackElbow + p.ToolAngle);

            // Front leg
            Add(g, Skin, Limb(hip + Perp(up) * 3, frontKnee, 10.5, 7.5, 1.12));
            Add(g, Skin, Limb(frontKnee, fronAnkle, 7.5, 5.0, 1.14));
            Add(g, Fur, FootWrap(fronAnkle, p.FrontLeg + p.FrontKnee));

            // Body
            Vector side = Perp(up);
            // The outline is given in torso axes (up, side), so the body leans along with Lean.
            Add(g, Skin, Blob(new[]
            {
                hip + up * -2 + side * -8,
                hip + up * Foot + side * -7.5,
                hip + up * Shin + side * -9,
                hip + up * (Shin + 10) + side * -8.5,
                hip + up * 35 + side * -2,
                hip + up * 35 + side * 4,
                hip + up * 30 + side * 10.5,
                hip + up * 20 + side * 9.5,
                hip + up * 8 + side * 9,
                hip + up * -2 + side * 8
            }));

            // Fur wrap with a ragged hem.
            List<Point> belly = new List<Point>
            {
                hip + up * (Shin + 9) + side * -9,
                hip + up * (Shin + 12) + side * -4,
                hip + up * (Shin + 4) + side * 3,
                hip + up * 20 + side * 10.2
            };
            // The hem points alternate between about 6 and 11 px below the hip while stepping
            // across from side 11.5 to -10, which gives a zigzag edge.
            foreach (var s in new[] { new { a = -6.0, c = 11.5 }, new { a = -11.0, c = 9.0 },
                new { a = -6.5, c = 5.5 }, new { a = -12.5, c = 2.5 }, new { a = -7.0, c = -1.0 },
                new { a = -12.0, c = -4.5 }, new { a = -6.5, c = -7.0 }, new { a = -10.5, c = -10.0 } })
                belly.Add(hip + up * s.a + side * s.c);
            // These two points lead back up the left side toward the first belly point and close
            // the loop.
            belly.Add(hip + up * 6 + side * -10.2);
            belly.Add(hip + up * 20 + side * -10);
            Add(g, Fur, Blob(belly));

            // Darker fur marks.
            Add(g, FurMark, new EllipseGeometry(hip + up * Shin + side * -4, 2.0, 1.4));
            Add(g, FurMark, new EllipseGeometry(hip + up * 12 + side * 3, 1.7, 1.2));
            Add(g, FurMark, new EllipseGeometry(hip + up * 2 + side * -5, 1.6, 1.1));
            Add(g, FurMark, new EllipseGeometry(hip + up * -4 + side * 4, 1.4, 1.0));
            // A thin band across the fur wrap, 9.5 px to each side of the torso axis.
            Add(g, FurMark, Limb(hip + up * 9.5 + side * -9.5, hip + up * 8 + side * 9.5, 1.8, 1.8, 1.0));

            // Thick head of hair.
            Vector hu = headUp;
            Vector hs = Perp(hu);
            // Converts head-local coordinates (along the head axis, across it) to frame pixels, so
            // the hair and face turn with Lean + Head.
            Point F(double along, double across) { return head + hu * along + hs * across; }
            Add(g, Hair, Blob(new[]
            {
                F(7, -10), F(11.5, -5), F(12, 1), F(9.5, 5.5), F(7.5, 4), F(7, 0),
                F(3, -3.5), F(-2, -6.5), F(-7, -8), F(-13, -11), F(-17, -8.5), F(-11, -12.5),
                F(-4, -13.5), F(2, -13)
            }));
            // Face.
            Add(g, Skin, Blob(new[] { F(7.5, -6), F(8.5, 1), F(5.5, 7), F(3.5, 8.8), F(1, 9.6),
                F(-1.5, 8), F(-4, 7.5), F(-7.5, 4), F(-8, -2), F(-5, -6.5), F(1, -8) }));
            Add(g, Hair, Poly(true, F(4.8, 1.5), F(5.4, 9.2), F(3.6, 9.6), F(3.2, 2.5)));
            Add(g, FurMark, new EllipseGeometry(F(2.6, 4.2), 1.1, 1.1));
            // Locks hanging down behind the neck.
            Add(g, Hair, Blob(new[] { F(0.5, 2), F(-0.5, 8), F(-3.5, 10.5), F(-8.5, 10),
                F(-13, 8), F(-19, 5.5), F(-15, 3), F(-18.5, 0), F(-12, -1.5), F(-6, -3.5),
                F(-2, -2.5) }));
            Add(g, Skin, Poly(true, F(-1.6, 5), F(-1.2, 8.6), F(-2.6, 8.4)));

            // Tool in the front hand.
            if (!p.ToolInBackHand) DrawTool(g, p.Tool, frontWrist, p.FrontArm + p.FrontElbow + p.ToolAngle);

            // Front arm last, so it falls over the body and the tool.
            Add(g, Skin, Limb(frontArm, frontElbow, 8.5, 6.8, 1.18));
            Add(g, Skin, Limb(frontElbow, frontWrist, 6.8, 5.2, 1.12));
            Add(g, Skin, new EllipseGeometry(frontWrist, 3.8, 3.6));
            // A small hair tuft covering 15% to 35% of the way down the upper arm.
            Add(g, Hair, Limb(frontArm + (frontElbow - frontArm) * 0.15,
                frontArm + (frontElbow - frontArm) * 0.35, 2.2, 1.6, 1.0)); // sleeve of hair
        }

        /// <summary>
        /// The foot always points toward +x before any mirroring. It tilts by half the shin angle,
        /// clamped to ±35 degrees.
        /// </summary>
        static Geometry FootWrap(Point ankle, double shinAngle)
        {
            Vector d = new Vector(1, 0);
            // A shin at 40 degrees tilts the foot 20 degrees, while a shin at 90 degrees would
            // give 45 and is held to 35.
            double a = Math.Max(-35, Math.Min(35, shinAngle * 0.5));
            double r = a * Math.PI / 180;
            d = new Vector(Math.Cos(r), Math.Sin(r));
            // The toe is one foot length ahead and 1.5 px lower, and the heel is 2.5 px behind and
            // 2.5 px lower.
            Point toe = ankle + d * Foot + new Vector(0, 1.5);
            Point heel = ankle + d * -2.5 + new Vector(0, 2.5);
            return Blob(new[] { heel, ankle + new Vector(-2, -2), ankle + new Vector(3, -2.5),
                toe + new Vector(0, -2.2), toe + new Vector(1.6, 0.6), toe + new Vector(-2, 2.4),
                heel + new Vector(1, 0.6) });
        }

        /// <summary>
        /// d points along the tool and n across it. None, and any value without a case, draws
        /// nothing.
        /// </summary>
        static void DrawTool(DrawingGroup g, CaveTool tool, Point hand, double angle)
        {
            Vector d = Dir(angle);
            Vector n = Perp(d);
            switch (tool)
            {
                case CaveTool.Club:
                    // The handle starts 4 px behind the hand and ends at a knobbed head 30 px
                    // along.
                    Point tip = hand + d * 30;
                    Add(g, Wood, Limb(hand - d * 4, tip, 3.2, 6.5, 1.0));
                    Add(g, Wood, Blob(new[] { tip + n * 5 + d * -2, tip + n * 6.5 + d * 4,
                        tip + n * 2 + d * 8.5, tip - n * 3 + d * 7.5, tip - n * 6 + d * 2,
                        tip - n * 4.5 + d * -3, tip + d * -4.5 }));
                    Add(g, FurMark, new EllipseGeometry(tip + d * 2 + n * 1.5, 1.2, 1.2));
                    break;

                case CaveTool.Spear:
                    // The butt extends behind the hand, so the shaft runs through the grip and out
                    // both ways.
                    Point butt = hand - d * Shin;
                    Point head2 = hand + d * 30;
                    Add(g, Wood, Limb(butt, head2, 2.2, 2.2, 1.0));
                    // A stone point beyond the shaft end, and behind it a fur binding that
                    // overlaps the shaft.
                    Add(g, Rock, Poly(true, head2 - n * 3.2, head2 + d * 11, head2 + n * 3.2, head2 + d * 2));
                    Add(g, Fur, Poly(true, head2 - d * 1.5 + n * 2.5, head2 - d * 5 + n * 1.0,
                        head2 - d * 5 - n * 1.0, head2 - d * 1.5 - n * 2.5));
                    break;

                // A rounded rock wrapped around the hand, sitting mostly forward along d.
                case CaveTool.Stone:
                    Add(g, Rock, Blob(new[] { hand + n * 4 + d * 1, hand + n * 5 + d * 6,
                        hand + n * 1 + d * 9, hand - n * 4 + d * 7, hand - n * 5 + d * 2,
                        hand - n * 2 + d * -2 }));
                    break;

                case CaveTool.Slab:
                    // Held upright in front of him, with scratched marks.
                    Point slab = hand + d * 6;
                    // Only the slab's position follows the arm. Its shape uses fixed screen axes,
                    // so it stays upright whatever the angle.
                    Vector slabUp = new Vector(0, -1);
                    Vector slabOut = new Vector(1, 0);
                    Add(g, Rock, Blob(new[] { slab + slabOut * -9 + slabUp * -6,
                        slab + slabOut * 10 + slabUp * -7, slab + slabOut * 12 + slabUp * 14,
                        slab + slabOut * 2 + slabUp * 17, slab + slabOut * -10 + slabUp * 15 }));
                    GeometryGroup scratch = new GeometryGroup();
                    // Three scratches spaced 4.5 px apart, each starting at -5 and ending at 6, 4
                    // and 2, so their lengths are 11, 9 and 7.
                    for (int i = 0; i < 3; i++)
                        scratch.Children.Add(Limb(slab + slabOut * -5 + slabUp * (2 + i * 4.5),
                            slab + slabOut * (6 - i * 2) + slabUp * (2 + i * 4.5), 1.1, 1.1, 1.0));
                    scratch.Freeze();
                    Add(g, FurMark, scratch);
                    break;

                case CaveTool.Brush:
                    // A thin handle with a hair tip from 13 to 21 px along.
                    Add(g, Wood, Limb(hand - d * 3, hand + d * 14, 1.8, 1.8, 1.0));
                    Add(g, Hair, Blob(new[] { hand + d * 13 + n * 2, hand + d * 19 + n * 1.5,
                        hand + d * 21, hand + d * 19 - n * 1.5, hand + d * 13 - n * 2 }));
                    break;

                case CaveTool.Torch:
                    // The shaft ends 18 px along, and the flame rises from that end, leaning
                    // toward +n.
                    Point shaft = hand + d * UpperArm;
                    Add(g, Wood, Limb(hand - d * 4, shaft, 2.6, 3.2, 1.0));
                    Add(g, Flame, Blob(new[] { shaft + n * 4, shaft + d * 6 + n * 3,
                        shaft + d * 14 + n * 0.5, shaft + d * 9 - n * 2, shaft + d * 11 - n * 4, shaft - n * 4 }));
                    break;
            }
        }
    }
}
