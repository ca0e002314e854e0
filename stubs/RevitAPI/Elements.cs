// Stand-in for Revit's element classes (Autodesk.Revit.DB): levels, walls and their types, family
// instances, text notes, reference planes and dimensions, plus doc.Create (Autodesk.Revit.Creation).
// Only the members RevitAI calls.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        /// <summary>Measured from the level type's elevation base, which lies ElevationBase below the project origin.</summary>
        public double Elevation => ProjectElevation + ElevationBase;
        /// <summary>Measured from the project origin, as geometry is.</summary>
        public double ProjectElevation { get; internal set; }
        internal double ElevationBase { get; set; }
    }

    public enum WallFunction { Interior, Exterior, Foundation, Retaining, Soffit, CoreShaft }

    public class CompoundStructureLayer
    {
        public double Width { get; internal set; }
        internal bool IsCore { get; set; }
    }

    /// <summary>The layers of a wall type, listed from the exterior to the interior.</summary>
    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;
        internal CompoundStructure(List<CompoundStructureLayer> layers) { _layers = layers; }
        public IList<CompoundStructureLayer> GetLayers() => _layers;
        public int GetFirstCoreLayerIndex() => _layers.FindIndex(l => l.IsCore);
    }

    public class WallType : ElementType
    {
        internal CompoundStructure Structure { get; set; }
        public WallFunction Function { get; internal set; }
        public CompoundStructure GetCompoundStructure() => Structure;
    }

    public abstract class Location { }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public class HostObject : Element { }

    public enum ShellLayerType { Exterior, Interior }

    /// <summary>
    /// A straight wall: the box around its location line, cut into pieces where its doors and windows
    /// stand. The exterior side lies left of start to end.
    /// </summary>
    public class Wall : HostObject
    {
        internal Line Line { get; set; }
        internal double Height { get; set; } = 10.0;
        public double Width { get; internal set; }
        public WallType WallType { get; internal set; }
        public override Location Location => new LocationCurve(Line);
        internal XYZ Exterior => new XYZ(-Line.Direction.Y, Line.Direction.X, 0);

        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls,
            bool includeSharedEmbeddedInserts) =>
            Document.Elements.OfType<FamilyInstance>().Where(f => f.Host == this).Select(f => f.Id).ToList();

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.Target;

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            XYZ half = Exterior * (Width / 2), start = Line.GetEndPoint(0), end = Line.GetEndPoint(1);
            return BoundingBoxXYZ.Around(new[] { start + half, start - half, end - half, end + half + XYZ.BasisZ * Height });
        }

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(Pieces());

        /// <summary>The box pieces between the openings, each face with its reference.</summary>
        internal List<Solid> Pieces()
        {
            XYZ start = Line.GetEndPoint(0);
            IEnumerable<(double from, double to)> cuts = FindInserts(true, false, true, true)
                .Select(id => Document.GetElement(id).Box)
                .Select(b => new[] { b.Min, b.Max, new XYZ(b.Min.X, b.Max.Y, 0), new XYZ(b.Max.X, b.Min.Y, 0) }
                    .Select(p => (p - start).DotProduct(Line.Direction)).ToList())
                .Select(along => (along.Min(), along.Max()))
                .OrderBy(c => c.Item1);
            List<Solid> pieces = new List<Solid>();
            double at = 0.0;
            foreach ((double from, double to) in cuts)
            {
                if (from > at) pieces.Add(Piece(at, from));
                at = Math.Max(at, to);
            }
            if (at < Line.Length) pieces.Add(Piece(at, Line.Length));
            foreach (Face face in pieces.SelectMany(p => p.Faces))
                face.Reference = new Reference(Id, ((PlanarFace)face).Origin, ((PlanarFace)face).FaceNormal, face);
            return pieces;
        }

        private Solid Piece(double from, double to) =>
            new Solid(Line.GetEndPoint(0) + Line.Direction * from - Exterior * (Width / 2),
                Line.Direction * (to - from), Exterior * Width, XYZ.BasisZ * Height);
    }

    public static class HostObjectUtils
    {
        /// <summary>The face of each wall piece on the given side: +V (exterior) or -V (interior).</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
            ((Wall)hostObject).Pieces().Select(p => p.Faces.ElementAt(side == ShellLayerType.Exterior ? 3 : 2).Reference).ToList();
    }

    /// <summary>A family type; for a title block, the size of its sheet.</summary>
    public class FamilySymbol : ElementType
    {
        internal double Width { get; set; }
        internal double Height { get; set; }
    }

    public enum FamilyInstanceReferenceType { CenterLeftRight, CenterFrontBack }

    /// <summary>A door, window or title block: a box, and for doors and windows the wall that hosts it.</summary>
    public class FamilyInstance : Element
    {
        public Element Host { get; internal set; }
        public override Location Location => new LocationPoint((Box.Min + Box.Max) * 0.5);

        public XYZ FacingOrientation =>
            throw new NotSupportedException("The stand-in has no facing: only the switched-off window strings use it.");

        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) =>
            throw new NotSupportedException("The stand-in has no family references: only the switched-off window strings use them.");
    }

    public class TextNoteType : ElementType { }

    public class TextNote : Element
    {
        public string Text { get; private set; }
        public XYZ Coord { get; private set; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (!(document.GetElement(viewId) is View)) throw new ArgumentException("The view does not exist.");
            if (!(document.GetElement(typeId) is TextNoteType)) throw new ArgumentException("The text note type does not exist.");
            if (string.IsNullOrEmpty(text)) throw new ArgumentException("The text is empty.");
            return document.Add(new TextNote
            {
                Text = text, Coord = position, OwnerViewId = viewId,
                Category = new Category(BuiltInCategory.OST_TextNotes, CategoryType.Annotation),
                Box = new BoundingBoxXYZ { Min = position, Max = position },
            });
        }
    }

    /// <summary>The plane through a line and a cut vector.</summary>
    public class ReferencePlane : Element
    {
        internal XYZ BubbleEnd { get; set; }
        internal XYZ FreeEnd { get; set; }
        internal XYZ Normal { get; set; }
        public Reference GetReference() => new Reference(Id, BubbleEnd, Normal, null);
    }

    public class Dimension : Element
    {
        /// <summary>The distance between the two planes; null for more than two references.</summary>
        public double? Value { get; internal set; }
        public ReferenceArray References { get; internal set; }
        /// <summary>Stand-in only: where each reference's plane crosses the line, measured from its start.</summary>
        public IList<double> Offsets { get; internal set; }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class OverrideGraphicSettings
    {
        internal Color ProjectionLineColor { get; private set; }
        internal ElementId ProjectionLinePatternId { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color)
        {
            ProjectionLineColor = color;
            return this;
        }

        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId patternId)
        {
            ProjectionLinePatternId = patternId;
            return this;
        }
    }

    public class LinePatternElement : Element
    {
        /// <summary>The solid pattern is built in, not an element, so its id is a fixed negative one.</summary>
        public static ElementId GetSolidPatternId() => new ElementId(-3L);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The creation methods reached through doc.Create.</summary>
    public class Document
    {
        private readonly DB.Document _document;
        internal Document(DB.Document document) { _document = document; }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            XYZ normal = (freeEnd - bubbleEnd).CrossProduct(cutVec);
            if (normal.GetLength() < 1e-9) throw new ArgumentException("The cut vector runs along the line.");
            return _document.Add(new ReferencePlane
            {
                BubbleEnd = bubbleEnd, FreeEnd = freeEnd, Normal = normal.Normalize(),
                Category = new Category(BuiltInCategory.OST_CLines, CategoryType.Annotation),
                Box = BoundingBoxXYZ.Around(new[] { bubbleEnd, freeEnd }),
            });
        }

        /// <summary>
        /// Needs two or more planar references whose normals run along the line; the value is the
        /// distance between the two planes when there are two.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            if (references.Size < 2) throw new ArgumentException("A dimension needs two or more references.");
            XYZ direction = line.Direction, start = line.GetEndPoint(0);
            List<double> offsets = new List<double>();
            foreach (Reference reference in references)
            {
                if (reference?.PlaneNormal == null || Math.Abs(Math.Abs(reference.PlaneNormal.DotProduct(direction)) - 1.0) > 1e-6)
                    throw new ArgumentException("Each reference must be a plane square to the dimension line.");
                offsets.Add((reference.PlaneOrigin - start).DotProduct(direction));
            }
            ReferenceArray kept = new ReferenceArray();
            foreach (Reference reference in references) kept.Append(reference);
            return _document.Add(new Dimension
            {
                OwnerViewId = view.Id, References = kept, Offsets = offsets,
                Value = offsets.Count == 2 ? Math.Abs(offsets[1] - offsets[0]) : null,
                Category = new Category(BuiltInCategory.OST_Dimensions, CategoryType.Annotation),
                Box = BoundingBoxXYZ.Around(new[] { start, line.GetEndPoint(1) }),
            });
        }
    }
}
