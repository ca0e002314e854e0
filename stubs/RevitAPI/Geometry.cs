// Stand-in for Revit's geometry API (Autodesk.Revit.DB): points, lines, boxes, transforms and the
// box solids that walls, roofs and stairs are made of here. Only the members RevitAI calls.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>A point or vector in feet.</summary>
public class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ BasisZ => new XYZ(0, 0, 1);
    public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public XYZ Normalize() => this * (1.0 / GetLength());
    public override string ToString() => $"({X:F2}, {Y:F2}, {Z:F2})";
}

/// <summary>A point in a face's own parameter space.</summary>
public class UV
{
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
    public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
    public static UV operator *(UV a, double s) => new UV(a.U * s, a.V * s);
}

/// <summary>An orthonormal frame: origin and three basis vectors.</summary>
public class Transform
{
    public XYZ Origin { get; set; } = new XYZ(0, 0, 0);
    public XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
    public XYZ BasisY { get; set; } = new XYZ(0, 1, 0);
    public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);
    public static Transform Identity => new Transform();

    public XYZ OfPoint(XYZ p) => Origin + BasisX * p.X + BasisY * p.Y + BasisZ * p.Z;

    /// <summary>The transposed basis, which inverts an orthonormal frame.</summary>
    public Transform Inverse
    {
        get
        {
            Transform t = new Transform
            {
                BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
            };
            t.Origin = t.OfPoint(Origin) * -1.0;
            return t;
        }
    }
}

/// <summary>A box given by its corners in the coordinates of <see cref="Transform"/>.</summary>
public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = new XYZ(0, 0, 0);
    public XYZ Max { get; set; } = new XYZ(0, 0, 0);
    public Transform Transform { get; set; } = Transform.Identity;

    /// <summary>The axis-aligned box around the given points.</summary>
    internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points) => new BoundingBoxXYZ
    {
        Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
        Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
    };
}

public class BoundingBoxUV
{
    public BoundingBoxUV(UV min, UV max) { Min = min; Max = max; }
    public UV Min { get; }
    public UV Max { get; }
}

public abstract class GeometryObject { }

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
}

/// <summary>A bounded straight segment.</summary>
public class Line : Curve
{
    private readonly XYZ _start, _end;
    private Line(XYZ start, XYZ end) { _start = start; _end = end; }

    public static Line CreateBound(XYZ start, XYZ end)
    {
        if ((end - start).GetLength() < 1e-9) throw new ArgumentException("The line is too short.");
        return new Line(start, end);
    }

    public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
    public XYZ Direction => (_end - _start).Normalize();
    public double Length => (_end - _start).GetLength();
}

/// <summary>Kept for the silhouette code, which only the switched-off window strings reach.</summary>
public class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> _curves = new List<Curve>();
    public void Append(Curve curve) => _curves.Add(curve);
    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Face : GeometryObject
{
    public Reference Reference { get; internal set; }
}

/// <summary>A rectangle: Origin plus u along XVector and v along YVector, u and v from 0 to the sizes.</summary>
public class PlanarFace : Face
{
    internal PlanarFace(XYZ origin, XYZ xVector, double width, XYZ yVector, double height, XYZ normal)
    {
        Origin = origin; XVector = xVector; YVector = yVector; Width = width; Height = height; FaceNormal = normal;
    }

    internal XYZ XVector { get; }
    internal XYZ YVector { get; }
    internal double Width { get; }
    internal double Height { get; }
    public XYZ Origin { get; }
    public XYZ FaceNormal { get; }
    public double Area => Width * Height;
    public BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(new UV(0, 0), new UV(Width, Height));
    public XYZ Evaluate(UV uv) => Origin + XVector * uv.U + YVector * uv.V;

    public IList<CurveLoop> GetEdgesAsCurveLoops() =>
        throw new NotSupportedException("The stand-in has no face edges: only the switched-off window strings use them.");
}

public class FaceArray : IEnumerable<Face>
{
    private readonly List<Face> _faces;
    internal FaceArray(List<Face> faces) { _faces = faces; }
    public int Size => _faces.Count;
    public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A box solid: corner O and three perpendicular edges U, V, W (U x V along W). Its six faces look
/// out, in the order -U, +U, -V, +V, -W, +W.
/// </summary>
public class Solid : GeometryObject
{
    private readonly XYZ _o, _u, _v, _w;
    private readonly double _lu, _lv, _lw;

    internal Solid(XYZ corner, XYZ u, XYZ v, XYZ w)
    {
        _o = corner; _lu = u.GetLength(); _lv = v.GetLength(); _lw = w.GetLength();
        _u = u.Normalize(); _v = v.Normalize(); _w = w.Normalize();
        XYZ uEnd = corner + u, vEnd = corner + v, wEnd = corner + w;
        Faces = new FaceArray(new List<Face>
        {
            new PlanarFace(corner, _w, _lw, _v, _lv, _u * -1.0), new PlanarFace(uEnd, _v, _lv, _w, _lw, _u),
            new PlanarFace(corner, _u, _lu, _w, _lw, _v * -1.0), new PlanarFace(vEnd, _w, _lw, _u, _lu, _v),
            new PlanarFace(corner, _v, _lv, _u, _lu, _w * -1.0), new PlanarFace(wEnd, _u, _lu, _v, _lv, _w),
        });
    }

    internal static Solid Box(BoundingBoxXYZ b) => new Solid(b.Min,
        new XYZ(b.Max.X - b.Min.X, 0, 0), new XYZ(0, b.Max.Y - b.Min.Y, 0), new XYZ(0, 0, b.Max.Z - b.Min.Z));

    public FaceArray Faces { get; }
    public double Volume => _lu * _lv * _lw;

    /// <summary>Clips the curve's segment to the box: one segment when it passes through, else none.</summary>
    public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
    {
        XYZ a = curve.GetEndPoint(0) - _o, d = curve.GetEndPoint(1) - curve.GetEndPoint(0);
        double t0 = 0.0, t1 = 1.0;
        foreach ((XYZ axis, double length) in new[] { (_u, _lu), (_v, _lv), (_w, _lw) })
        {
            double p = a.DotProduct(axis), q = d.DotProduct(axis);
            if (Math.Abs(q) < 1e-12)
            {
                if (p < 0 || p > length) t1 = -1.0;
                continue;
            }
            double ta = -p / q, tb = (length - p) / q;
            t0 = Math.Max(t0, Math.Min(ta, tb));
            t1 = Math.Min(t1, Math.Max(ta, tb));
        }
        return new SolidCurveIntersection(t1 > t0 ? 1 : 0);
    }
}

public class SolidCurveIntersectionOptions { }

public class SolidCurveIntersection
{
    internal SolidCurveIntersection(int count) { SegmentCount = count; }
    public int SegmentCount { get; }
}

public class GeometryElement : IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;
    internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum ViewDetailLevel { Coarse, Medium, Fine }

public class Options
{
    public bool ComputeReferences { get; set; }
    public ViewDetailLevel DetailLevel { get; set; }
}

public enum BooleanOperationsType { Union, Difference, Intersect }

/// <summary>Solid creation and booleans: only the switched-off window strings reach these.</summary>
public static class GeometryCreationUtilities
{
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ direction, double distance) =>
        throw new NotSupportedException("The stand-in makes no extrusions: only the switched-off window strings use them.");
}

public static class BooleanOperationsUtils
{
    public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType type) =>
        throw new NotSupportedException("The stand-in has no solid booleans: only the switched-off window strings use them.");
}
