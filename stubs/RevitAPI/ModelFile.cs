// Stand-in for Revit opening a model: reads the JSON model file that stubs/RevitHost and the tests open.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitStandIn;

/// <summary>
/// Opens a model file (JSON). Keys: project, units (IMPERIAL or METRIC); levels (name, elevation from
/// the project origin); elevationBase (how far below the project origin Level.Elevation is measured from);
/// wallTypes (name, function, layers from the exterior in: width, core); walls (start and end [x, y]
/// on the level, width, level, type, height, parameters); elements (category: a BuiltInCategory name
/// or number; min and max [x, y, z]; level; view, for an element that a view owns; wall, for a door or
/// window that it hosts; categoryName; parameters); titleBlock (name, width, height); views (name,
/// type, scale, level, crop with min and max [x, y]); activeView; selection (indices into walls).
/// A parameter given as text is read with AsString, one given as a number with AsValueString.
/// </summary>
public static class ModelFile
{
    public static UIDocument Open(string path) => Load(File.ReadAllText(path));

    public static UIDocument Load(string json)
    {
        JsonNode model = JsonNode.Parse(json);
        Document doc = new Document((string)model["project"] ?? "Untitled", Enum.Parse<DisplayUnit>((string)model["units"] ?? "IMPERIAL"));
        using Transaction transaction = new Transaction(doc, "Open");
        transaction.Start();

        Dictionary<string, Level> levels = new Dictionary<string, Level>();
        double elevationBase = (double?)model["elevationBase"] ?? 0.0;
        foreach (JsonNode l in Items(model, "levels"))
            levels[(string)l["name"]] = doc.Add(new Level { Name = (string)l["name"], ProjectElevation = (double)l["elevation"], ElevationBase = elevationBase });
        Level LevelOf(JsonNode node) => node["level"] == null ? null : levels[(string)node["level"]];

        Dictionary<string, WallType> wallTypes = new Dictionary<string, WallType>();
        foreach (JsonNode t in Items(model, "wallTypes"))
            wallTypes[(string)t["name"]] = doc.Add(new WallType
            {
                Name = (string)t["name"],
                Function = Enum.Parse<WallFunction>((string)t["function"] ?? "Exterior"),
                Category = new Category(BuiltInCategory.OST_Walls, CategoryType.Model),
                Structure = new CompoundStructure(Items(t, "layers")
                    .Select(x => new CompoundStructureLayer { Width = (double)x["width"], IsCore = (bool?)x["core"] ?? false }).ToList()),
            });

        List<Wall> walls = new List<Wall>();
        foreach (JsonNode w in Items(model, "walls"))
        {
            Level level = LevelOf(w);
            walls.Add(doc.Add(new Wall
            {
                Line = Line.CreateBound(Point(w["start"], level.ProjectElevation), Point(w["end"], level.ProjectElevation)),
                Width = (double)w["width"], Height = (double?)w["height"] ?? 10.0, LevelId = level.Id,
                WallType = wallTypes[(string)w["type"]], ParameterList = Parameters(w),
                Category = new Category(BuiltInCategory.OST_Walls, CategoryType.Model),
            }));
        }

        doc.Add(new TextNoteType { Name = "Text", Category = new Category(BuiltInCategory.OST_TextNotes, CategoryType.Annotation) });
        if (model["titleBlock"] is JsonNode tb)
            doc.Add(new FamilySymbol
            {
                Name = (string)tb["name"], Width = (double)tb["width"], Height = (double)tb["height"],
                Category = new Category(BuiltInCategory.OST_TitleBlocks, CategoryType.Annotation),
            });

        Dictionary<string, View> views = new Dictionary<string, View>();
        foreach (JsonNode v in Items(model, "views"))
        {
            ViewType type = Enum.Parse<ViewType>((string)v["type"]);
            View view = type is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan
                ? new ViewPlan() : new View();
            view.ViewType = type;
            view.Scale = (int?)v["scale"] ?? 100;
            view.LevelId = LevelOf(v)?.Id ?? ElementId.InvalidElementId;
            view.Name = (string)v["name"];
            views[view.Name] = doc.Add(view);
            if (v["crop"] is JsonNode crop)
            {
                view.CropBox = new BoundingBoxXYZ { Min = Point(crop["min"], 0), Max = Point(crop["max"], 0) };
                view.CropBoxActive = true;
            }
        }

        foreach (JsonNode e in Items(model, "elements"))
        {
            JsonNode c = e["category"];
            BuiltInCategory category = c.GetValueKind() == JsonValueKind.String
                ? Enum.Parse<BuiltInCategory>((string)c) : (BuiltInCategory)(int)c;
            View owner = e["view"] == null ? null : views[(string)e["view"]];
            Element element = e["wall"] == null ? new Element() : new FamilyInstance { Host = walls[(int)e["wall"]] };
            element.Category = new Category(category, owner == null ? CategoryType.Model : CategoryType.Annotation, (string)e["categoryName"]);
            element.OwnerViewId = owner?.Id ?? ElementId.InvalidElementId;
            element.LevelId = LevelOf(e)?.Id ?? ElementId.InvalidElementId;
            element.ParameterList = Parameters(e);
            if (e["min"] != null) element.Box = new BoundingBoxXYZ { Min = Point(e["min"], 0), Max = Point(e["max"], 0) };
            doc.Add(element);
        }

        doc.ActiveView = views[(string)model["activeView"]];
        List<ElementId> selection = Items(model, "selection").Select(i => walls[(int)i].Id).ToList();
        transaction.Commit();
        return new UIDocument(doc, selection);
    }

    private static IEnumerable<JsonNode> Items(JsonNode node, string name) =>
        node[name]?.AsArray() ?? Enumerable.Empty<JsonNode>();

    private static XYZ Point(JsonNode p, double z) =>
        new XYZ((double)p[0], (double)p[1], p.AsArray().Count > 2 ? (double)p[2] : z);

    private static List<Parameter> Parameters(JsonNode node) =>
        node["parameters"]?.AsObject().Select(kv => kv.Value.GetValueKind() == JsonValueKind.String
            ? new Parameter(kv.Key, (string)kv.Value, null)
            : new Parameter(kv.Key, null, ((double)kv.Value).ToString(CultureInfo.InvariantCulture))).ToList()
        ?? new List<Parameter>();
}
