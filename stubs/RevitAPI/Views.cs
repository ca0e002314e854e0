// Stand-in for Revit's views (Autodesk.Revit.DB): plans and other views, sheets and viewports, with
// their crop, hidden elements and categories. Only the members RevitAI calls.
namespace Autodesk.Revit.DB;

/// <summary>
/// Imitates Revit's views, sheets and viewports, and keeps each view's hidden elements, hidden
/// categories and overrides in memory.
/// </summary>
public enum ViewType { FloorPlan, CeilingPlan, EngineeringPlan, AreaPlan, ThreeD, Section, Elevation, DrawingSheet, Schedule }

public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }

public class View : Element
{
    private HashSet<ElementId> _hidden = new HashSet<ElementId>();
    private HashSet<ElementId> _hiddenCategories = new HashSet<ElementId>();
    private Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
    private BoundingBoxXYZ _cropBox = new BoundingBoxXYZ();
    private bool _cropBoxActive, _cropBoxVisible = true;

    public ViewType ViewType { get; internal set; }
    public int Scale { get; internal set; } = 100;
    /// <summary>
    /// This is always false in this stub, while Revit reports whether the view is a template.
    /// </summary>
    public bool IsTemplate => false;
    /// <summary>Stand-in only: the elements hidden in this view one by one.</summary>
    public ICollection<ElementId> HiddenElementIds => _hidden.ToList();

    /// <summary>View names are unique among views; sheets are named freely.</summary>
    public override string Name
    {
        get => base.Name;
        set
        {
            if (!(this is ViewSheet) && Document != null && Document.Elements.OfType<View>()
                    .Any(v => v != this && !(v is ViewSheet) && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"The name '{value}' is already in use.");
            base.Name = value;
        }
    }

    public BoundingBoxXYZ CropBox
    {
        get => new BoundingBoxXYZ { Min = _cropBox.Min, Max = _cropBox.Max, Transform = _cropBox.Transform };
        set { Document?.RequireTransaction(); _cropBox = value; }
    }

    public bool CropBoxActive
    {
        get => _cropBoxActive;
        set { Document?.RequireTransaction(); _cropBoxActive = value; }
    }

    public bool CropBoxVisible
    {
        get => _cropBoxVisible;
        set { Document?.RequireTransaction(); _cropBoxVisible = value; }
    }

    /// <summary>Copies the view, named "&lt;name&gt; Copy n", and with detailing its own elements too.</summary>
    public ElementId Duplicate(ViewDuplicateOption option)
    {
        // Unlike Revit, this stub checks for no open transaction, and AsDependent gives an
        // ordinary independent copy rather than a dependent view.
        View copy = (View)Copy();
        copy._hidden = new HashSet<ElementId>(_hidden);
        copy._hiddenCategories = new HashSet<ElementId>(_hiddenCategories);
        copy._overrides = new Dictionary<ElementId, OverrideGraphicSettings>(_overrides);
        int n = 1;
        while (Document.Elements.OfType<View>().Any(v => v.Name == $"{Name} Copy {n}")) n++;
        copy.Document = null;
        copy.Name = $"{Name} Copy {n}";
        Document.Add(copy);
        if (option == ViewDuplicateOption.WithDetailing)
            foreach (Element own in Document.Elements.Where(e => e.OwnerViewId == Id).ToList())
            {
                Element ownCopy = own.Copy();
                ownCopy.OwnerViewId = copy.Id;
                Document.Add(ownCopy);
            }
        return copy.Id;
    }

    public void HideElements(ICollection<ElementId> elementIds)
    {
        Document.RequireTransaction();
        _hidden.UnionWith(elementIds);
    }

    public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId);

    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        Document.RequireTransaction();
        if (hide) _hiddenCategories.Add(categoryId);
        else _hiddenCategories.Remove(categoryId);
    }

    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
    {
        Document.RequireTransaction();
        _overrides[elementId] = overrideGraphicSettings;
    }

    /// <summary>The element is drawn in this view: a model element (not on a sheet) or one of its own.</summary>
    internal bool Holds(Element element) =>
        !(element is View || element is ElementType || element is Level) &&
        (element.OwnerViewId == Id || (element.OwnerViewId == ElementId.InvalidElementId && !(this is ViewSheet)));

    internal bool Shows(Element element) =>
        Holds(element) && !_hidden.Contains(element.Id) &&
        !(element.Category != null && _hiddenCategories.Contains(element.Category.Id));
}

public class ViewPlan : View
{
    public Level GenLevel => Document?.GetElement(LevelId) as Level;
}

public class ViewSchedule : View { }

public class ViewSheet : View
{
    /// <summary>A new sheet with an instance of the title block type, its box from the origin to its size.</summary>
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        // Revit needs an open transaction to create a sheet, but this stub checks none.
        ViewSheet sheet = document.Add(new ViewSheet { ViewType = ViewType.DrawingSheet });
        sheet.Name = "Unnamed";
        if (document.GetElement(titleBlockTypeId) is FamilySymbol type)
            document.Add(new FamilyInstance
            {
                Category = type.Category, OwnerViewId = sheet.Id, Name = type.Name,
                Box = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(type.Width, type.Height, 0) },
            });
        return sheet;
    }
}

public class Viewport : Element
{
    private XYZ _center;
    public ElementId SheetId { get; private set; }
    public ElementId ViewId { get; private set; }
    public XYZ GetBoxCenter() => _center;

    /// <summary>False for a sheet, or a view already on a sheet.</summary>
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view && !(view is ViewSheet) &&
        !document.Elements.OfType<Viewport>().Any(p => p.ViewId == viewId);

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        // Schedules pass this check here, whereas Revit refuses them as viewports and places them
        // through schedule sheet instances; no open transaction is checked either.
        if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new ArgumentException("The view cannot be placed on this sheet.");
        return document.Add(new Viewport
        {
            SheetId = viewSheetId, ViewId = viewId, _center = point, OwnerViewId = viewSheetId,
            Category = new Category(BuiltInCategory.OST_Viewports, CategoryType.Annotation),
        });
    }
}
