// Stand-in for Rhino's API (RhinoCommon): text dots, texts and dimensions.
// Text extents are estimated from a monospace model: a character is TextHeight wide when it is a full-width (CJK)
// character, 0.6 x TextHeight otherwise; lines are 1.6 x TextHeight apart.
namespace Rhino.Geometry
{
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public Point3d Point { get; set; }
        public string Text { get; set; }
        public string SecondaryText { get; set; }
        internal int FontHeight { get; set; } = 14;
        internal string FontFace { get; set; } = "Arial";
        public override bool IsValid => Point.IsValid && !string.IsNullOrEmpty(Text);
        internal override IEnumerable<Point3d> Points() { yield return Point; }
        internal override void ApplyTransform(Transform xf) => Point = xf * Point;
        protected override GeometryBase DuplicateCore() => new TextDot(Text, Point) { SecondaryText = SecondaryText, FontHeight = FontHeight, FontFace = FontFace };
    }

    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public double TextHeight { get; set; } = 1.0;
        public Guid DimensionStyleId { get; set; }
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        internal string TextOverride;
        public virtual string PlainText { get => TextOverride ?? ""; set => TextOverride = value; }
        public override bool IsValid => Plane.IsValid;
        /// <summary>Corners of the text box in plane coordinates, anchored at 'at' with the justification.</summary>
        internal IEnumerable<Point3d> TextBox(Point2d at)
        {
            var lines = (PlainText ?? "").Split('\n');
            double w = lines.Max(l => l.Sum(ch => ch > 0x2E80 ? 1.0 : 0.6)) * TextHeight, h = TextHeight * (1 + 1.6 * (lines.Length - 1));
            int j = (int)Justification;
            double x = (j & 2) != 0 ? -w / 2 : (j & 4) != 0 ? -w : 0;
            double y = (j & 131072) != 0 ? -h / 2 : (j & 262144) != 0 ? -h : 0;
            foreach (var (dx, dy) in new[] { (0.0, 0.0), (w, 0.0), (w, h), (0.0, h) }) yield return Plane.PointAt(at.X + x + dx, at.Y + y + dy);
        }
        internal override void ApplyTransform(Transform xf)
        {
            var p = Plane; if (p.Transform(xf)) Plane = p;
            var s = (xf * Plane.XAxis).Length; if (s > 0 && Math.Abs(s - 1) > 1e-12) TextHeight *= s;
        }
    }

    public class TextEntity : AnnotationBase
    {
        public TextEntity() { }
        /// <summary>
        /// The wrapped, rectWidth and rotationRadians arguments are ignored in this stub, so the
        /// text is neither wrapped nor rotated in its plane; Rhino's version wraps the text to
        /// rectWidth when wrapped is true and rotates it by rotationRadians.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, Rhino.DocObjects.DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians) =>
            new TextEntity { PlainText = text, Plane = plane, TextHeight = style?.TextHeight ?? 1.0, DimensionStyleId = style?.Id ?? Guid.Empty };
        internal override IEnumerable<Point3d> Points() => TextBox(new Point2d(0, 0));
        protected override GeometryBase DuplicateCore() => new TextEntity { Plane = Plane, TextHeight = TextHeight, DimensionStyleId = DimensionStyleId, Justification = Justification, TextOverride = TextOverride };
    }

    public abstract class Dimension : AnnotationBase
    {
        internal abstract double NumericValue { get; }
        /// <summary>
        /// With no override, this stub shows the measurement with at most two decimals whatever the
        /// dimension style says, so 12.50 shows as 12.5 and 3.333 as 3.33; Rhino formats it by the
        /// style's units, precision and other settings.
        /// </summary>
        public override string PlainText { get => TextOverride ?? NumericValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); set => TextOverride = value; }
    }

    /// <summary>Points are 2d coordinates in Plane; the measured value is the distance between the extension points along the plane's X axis.</summary>
    public class LinearDimension : Dimension
    {
        internal LinearDimension() { }
        public LinearDimension(Plane dimensionPlane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
        {
            Plane = dimensionPlane; ExtensionLine1End = extensionLine1End; ExtensionLine2End = extensionLine2End; DimensionLinePoint = pointOnDimensionLine;
            Aligned = true;
        }
        public static LinearDimension Create(AnnotationType dimType, Rhino.DocObjects.DimensionStyle dimStyle, Plane plane, Vector3d horizontal,
            Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint, double rotationInPlane)
        {
            if (!plane.IsValid || !defpoint1.IsValid || !defpoint2.IsValid || !dimlinepoint.IsValid) return null;
            if (dimType == AnnotationType.Aligned)
            {
                var x = defpoint2 - defpoint1; x -= plane.Normal * (x * plane.Normal);
                if (!x.Unitize()) return null;
                plane = new Plane(plane.Origin, x, Vector3d.CrossProduct(plane.Normal, x));
            }
            else if (horizontal.IsValid && !horizontal.IsTiny(1e-12))
            {
                var x = horizontal - plane.Normal * (horizontal * plane.Normal);
                if (x.Unitize()) plane = new Plane(plane.Origin, x, Vector3d.CrossProduct(plane.Normal, x));
            }
            if (rotationInPlane != 0) plane.Transform(Geometry.Transform.Rotation(rotationInPlane, plane.Normal, plane.Origin));
            Point2d uv(Point3d p) { plane.ClosestParameter(p, out var u, out var v); return new Point2d(u, v); }
            return new LinearDimension(plane, uv(defpoint1), uv(defpoint2), uv(dimlinepoint))
            {
                Aligned = dimType == AnnotationType.Aligned,
                TextHeight = dimStyle?.TextHeight ?? 1.0,
                DimensionStyleId = dimStyle?.Id ?? Guid.Empty
            };
        }
        internal bool Aligned;
        internal Point2d ExtensionLine1End { get; set; }
        internal Point2d ExtensionLine2End { get; set; }
        internal Point2d DimensionLinePoint { get; set; }
        internal Point3d Arrowhead1End => Plane.PointAt(ExtensionLine1End.X, DimensionLinePoint.Y);
        internal Point3d Arrowhead2End => Plane.PointAt(ExtensionLine2End.X, DimensionLinePoint.Y);
        internal override double NumericValue => Math.Abs(ExtensionLine2End.X - ExtensionLine1End.X);
        internal override IEnumerable<Point3d> Points()
        {
            yield return Plane.PointAt(ExtensionLine1End.X, ExtensionLine1End.Y);
            yield return Plane.PointAt(ExtensionLine2End.X, ExtensionLine2End.Y);
            yield return Arrowhead1End; yield return Arrowhead2End;
            var mid = new Point2d((ExtensionLine1End.X + ExtensionLine2End.X) / 2, DimensionLinePoint.Y);
            foreach (var p in TextBox(mid)) yield return p;
        }
        protected override GeometryBase DuplicateCore() => new LinearDimension(Plane, ExtensionLine1End, ExtensionLine2End, DimensionLinePoint)
        { Aligned = Aligned, TextHeight = TextHeight, DimensionStyleId = DimensionStyleId, Justification = Justification, TextOverride = TextOverride };
    }

    /// <summary>Measures the arc's angle (degrees); the dimension arc runs at radius + offset.</summary>
    public class AngularDimension : Dimension
    {
        public AngularDimension(Arc arc, double offset) { Arc = arc; Offset = offset; Plane = arc.Plane; }
        internal Arc Arc;
        internal double Offset;
        internal override double NumericValue => Arc.Angle * 180.0 / Math.PI;
        public override bool IsValid => Arc.IsValid;
        internal override IEnumerable<Point3d> Points()
        {
            var a = new Arc(Arc.Plane, Arc.Radius + Offset, Arc.Angle);
            for (int i = 0; i <= 16; i++) yield return a.PointAt(a.Angle * i / 16);
            yield return Arc.StartPoint; yield return Arc.EndPoint;
        }
        internal override void ApplyTransform(Transform xf)
        {
            var s = Arc.StartPoint; var m = Arc.MidPoint; var e = Arc.EndPoint; var k = (xf * Arc.Plane.XAxis).Length;
            var na = new Arc(xf * s, xf * m, xf * e);
            if (na.IsValid) { Arc = na; Offset *= k; }
            base.ApplyTransform(xf); Plane = Arc.Plane;
        }
        protected override GeometryBase DuplicateCore() => new AngularDimension(Arc, Offset) { TextHeight = TextHeight, DimensionStyleId = DimensionStyleId, Justification = Justification, TextOverride = TextOverride };
    }
}
