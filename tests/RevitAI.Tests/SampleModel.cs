using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;

// Commands share TaskDialog.Shown and the process environment, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RevitAI.Tests;

/// <summary>Opens the sample house, or a variant of it, and runs commands on it as the host does.</summary>
internal static class SampleModel
{
    public static UIDocument Open(Action<JsonNode> change = null)
    {
        JsonNode model = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "house.json")));
        change?.Invoke(model);
        return ModelFile.Load(model.ToJsonString());
    }

    /// <summary>Exterior walls of the house's type from each corner to the next, closing the loop.</summary>
    public static JsonArray Outline(params (double X, double Y)[] corners) => new JsonArray(corners
        .Select((c, i) => (JsonNode)new JsonObject
        {
            ["start"] = new JsonArray(c.X, c.Y),
            ["end"] = new JsonArray(corners[(i + 1) % corners.Length].X, corners[(i + 1) % corners.Length].Y),
            ["width"] = 0.5, ["level"] = "Level 1", ["type"] = "Exterior - Siding on Wood Stud",
        })
        .ToArray());

    /// <summary>Appends copies of the items to a model's array.</summary>
    public static void Append(JsonNode array, params JsonNode[] items)
    {
        foreach (JsonNode item in items) array.AsArray().Add(item.DeepClone());
    }

    public static Result Run(IExternalCommand command, UIDocument uiDocument)
    {
        TaskDialog.Shown.Clear();
        string message = "";
        return command.Execute(new ExternalCommandData(new UIApplication(uiDocument)), ref message, new ElementSet());
    }

    public static List<T> All<T>(Document doc) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
}
