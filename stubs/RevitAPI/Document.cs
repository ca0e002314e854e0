// Stand-in for Revit's model database (Autodesk.Revit.DB): the document, element ids, elements,
// categories, transactions and the element collector. Only the members RevitAI calls.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    public ElementId(long value) { Value = value; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public long Value { get; }
    public static ElementId InvalidElementId => new ElementId(-1L);
    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// The stand-in's own values, none equal to a number that RevitAI casts; a model file may name any
/// other category by its number.
/// </summary>
public enum BuiltInCategory
{
    INVALID = -1,
    OST_Walls = -1100, OST_Doors, OST_Windows, OST_Stairs, OST_Roofs, OST_Rooms, OST_Topography, OST_Site,
    OST_Mass, OST_RvtLinks, OST_Cameras, OST_GenericAnnotation, OST_TitleBlocks, OST_CLines, OST_Dimensions,
    OST_TextNotes, OST_Viewports,
}

public enum CategoryType { Model, Annotation }

public class Category
{
    internal Category(BuiltInCategory category, CategoryType type, string name = null)
    {
        BuiltInCategory = category;
        CategoryType = type;
        Name = name ?? (Enum.IsDefined(category) ? category.ToString().Replace("OST_", "") : $"Category {(int)category}");
    }

    public BuiltInCategory BuiltInCategory { get; }
    public CategoryType CategoryType { get; }
    public string Name { get; }
    public ElementId Id => new ElementId(BuiltInCategory);
}

public enum DisplayUnit { IMPERIAL, METRIC }

public enum ElementTypeGroup { TextNoteType }

/// <summary>
/// An open model. Changing it needs a started <see cref="Transaction"/>; rolling one back removes
/// what was created since it started.
/// </summary>
public class Document
{
    private readonly List<Element> _elements = new List<Element>();
    private long _nextId = 1;

    internal Document(string title, DisplayUnit units)
    {
        Title = title;
        DisplayUnitSystem = units;
        Create = new Creation.Document(this);
    }

    public string Title { get; }
    public DisplayUnit DisplayUnitSystem { get; }
    public View ActiveView { get; internal set; }
    public Creation.Document Create { get; }
    internal Transaction OpenTransaction { get; set; }
    internal IReadOnlyList<Element> Elements => _elements;

    public Element GetElement(ElementId id) => _elements.FirstOrDefault(e => e.Id == id);

    /// <summary>Nothing is cached here, so there is nothing to bring up to date.</summary>
    public void Regenerate() { }

    /// <summary>
    /// Ignores the group and returns the first TextNoteType element, or InvalidElementId when there
    /// is none; Revit returns the type set as the document's default for that group.
    /// </summary>
    public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
        _elements.OfType<TextNoteType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;

    /// <summary>
    /// Revit reports a change outside a transaction with its own
    /// ModificationOutsideTransactionException; this stub throws a plain InvalidOperationException.
    /// </summary>
    internal void RequireTransaction()
    {
        if (OpenTransaction == null)
            throw new InvalidOperationException("The model cannot be changed outside a started transaction.");
    }

    internal T Add<T>(T element) where T : Element
    {
        RequireTransaction();
        element.Document = this;
        element.Id = new ElementId(_nextId++);
        _elements.Add(element);
        return element;
    }

    internal void RemoveFrom(int count) => _elements.RemoveRange(count, _elements.Count - count);
}

public class Transaction : IDisposable
{
    private readonly Document _document;
    private int _mark;
    private bool _started;

    public Transaction(Document document, string name) { _document = document; }

    public void Start()
    {
        if (_document.OpenTransaction != null) throw new InvalidOperationException("Another transaction is open.");
        _document.OpenTransaction = this;
        _mark = _document.Elements.Count;
        _started = true;
    }

    public void Commit() => End();

    /// <summary>
    /// Rolling back only drops the elements added since Start; changes to existing elements, such
    /// as a new Name, stay, whereas Revit restores everything the transaction changed.
    /// </summary>
    public void RollBack()
    {
        End();
        _document.RemoveFrom(_mark);
    }

    public bool HasStarted() => _started;

    /// <summary>A transaction left open is rolled back, as Revit does.</summary>
    public void Dispose()
    {
        if (_document.OpenTransaction == this) RollBack();
    }

    private void End()
    {
        if (_document.OpenTransaction != this) throw new InvalidOperationException("The transaction is not open.");
        _document.OpenTransaction = null;
    }
}

public class Element
{
    private string _name = "";

    public Document Document { get; internal set; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Category Category { get; internal set; }
    public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
    /// <summary>The view a view-specific element belongs to; invalid for model elements.</summary>
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    internal BoundingBoxXYZ Box { get; set; }
    internal List<Parameter> ParameterList { get; set; } = new List<Parameter>();

    public virtual string Name
    {
        get => _name;
        set { Document?.RequireTransaction(); _name = value; }
    }

    public virtual Location Location => null;
    public ParameterSet Parameters => new ParameterSet(ParameterList);

    /// <summary>
    /// The view argument is ignored and a copy of the stored box is returned; in Revit, passing a
    /// view gives the box as that view shows it.
    /// </summary>
    public virtual BoundingBoxXYZ get_BoundingBox(View view) =>
        Box == null ? null : new BoundingBoxXYZ { Min = Box.Min, Max = Box.Max };

    /// <summary>The element's box as its solid.</summary>
    public virtual GeometryElement get_Geometry(Options options) =>
        Box == null ? null : new GeometryElement(new[] { Solid.Box(Box) });

    public bool CanBeHidden(View view) => view.Holds(this);

    internal Element Copy() => (Element)MemberwiseClone();
}

public class ElementType : Element { }

public class Definition
{
    internal Definition(string name) { Name = name; }
    public string Name { get; }
}

/// <summary>A text value (read with AsString) or a number (read with AsValueString).</summary>
public class Parameter
{
    private readonly string _text, _valueString;

    internal Parameter(string name, string text, string valueString)
    {
        Definition = new Definition(name);
        _text = text;
        _valueString = valueString;
    }

    public Definition Definition { get; }
    public string AsString() => _text;
    public string AsValueString() => _valueString;
}

public class ParameterSet : IEnumerable<Parameter>
{
    private readonly List<Parameter> _parameters;
    internal ParameterSet(List<Parameter> parameters) { _parameters = parameters; }
    public IEnumerator<Parameter> GetEnumerator() => _parameters.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A planar reference: a wall face or a reference plane, with the plane it stands for.</summary>
public class Reference
{
    internal Reference(ElementId elementId, XYZ origin, XYZ normal, GeometryObject target)
    {
        ElementId = elementId; PlaneOrigin = origin; PlaneNormal = normal; Target = target;
    }

    public ElementId ElementId { get; }
    internal XYZ PlaneOrigin { get; }
    internal XYZ PlaneNormal { get; }
    internal GeometryObject Target { get; }
}

public class ReferenceArray : IEnumerable<Reference>
{
    private readonly List<Reference> _references = new List<Reference>();
    public void Append(Reference reference) => _references.Add(reference);
    public int Size => _references.Count;
    public IEnumerator<Reference> GetEnumerator() => _references.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class ElementFilter
{
    internal abstract bool Passes(Element element);
}

public class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<BuiltInCategory> _categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<BuiltInCategory>(categories); }
    internal override bool Passes(Element element) => element.Category != null && _categories.Contains(element.Category.BuiltInCategory);
}

/// <summary>
/// The whole model, or what a view holds: the model elements and that view's own elements, less
/// those hidden in it. Each filter narrows the list taken when the collector was made.
/// </summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _items;

    public FilteredElementCollector(Document document) { _items = document.Elements.ToList(); }

    public FilteredElementCollector(Document document, ElementId viewId)
    {
        View view = (View)document.GetElement(viewId);
        _items = document.Elements.Where(view.Shows).ToList();
    }

    public FilteredElementCollector OfClass(Type type) => Narrow(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Narrow(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Narrow(filter.Passes);
    public FilteredElementCollector WhereElementIsElementType() => Narrow(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Narrow(e => !(e is ElementType));
    public Element FirstElement() => _items.FirstOrDefault();
    public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
    public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
    public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private FilteredElementCollector Narrow(Func<Element, bool> keep)
    {
        _items = _items.Where(keep).ToList();
        return this;
    }
}

/// <summary>
/// An empty class here; Revit's ElementSet is a collection of elements with members to add, test
/// and iterate them.
/// </summary>
public class ElementSet { }
