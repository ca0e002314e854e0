using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAI.Models;

namespace RevitAI.Services;

/// <summary>
/// Snapshots the active view, the selection and the document into a <see cref="RevitContext"/>, so
/// the prompt holds plain values and no Revit API objects.
/// </summary>
internal sealed class RevitContextBuilder
{
    /// <summary>
    /// Larger selections make the prompt too long to send, so they are refused before any API call.
    /// </summary>
    public const int MaxSelectedElements = 50;

    private readonly FileLogger _logger;

    public RevitContextBuilder(FileLogger logger)
    {
        _logger = logger;
    }

    /// <exception cref="ContextTooLargeException">More than <see cref="MaxSelectedElements"/> elements are selected.</exception>
    public RevitContext Build(Document doc, UIDocument uiDocument)
    {
        ICollection<ElementId> selectedIds = uiDocument.Selection.GetElementIds();
        if (selectedIds.Count > MaxSelectedElements)
        {
            throw new ContextTooLargeException(
                $"{selectedIds.Count} elements are selected, but AI Drafting can send at most {MaxSelectedElements}. " +
                "Select fewer elements and run it again.");
        }

        ElementSnapshot[] elements = selectedIds
            .Select(doc.GetElement)
            .Where(element => element != null)
            .Select(Snapshot)
            .ToArray();

        RevitContext context = new RevitContext(
            SnapshotView(doc.ActiveView),
            elements,
            new DocumentInfo(doc.Title, doc.DisplayUnitSystem.ToString()));
        _logger.Info($"Context built: view '{context.ActiveView.Name}', {elements.Length} selected element(s).");
        return context;
    }

    private static ViewSnapshot SnapshotView(View view)
    {
        if (!view.CropBoxActive)
            return new ViewSnapshot(view.ViewType.ToString(), view.Scale, view.Name, null, null, null, null);

        // The crop box is held in its own coordinates, so its corners go through its transform to
        // give model X and Y.
        BoundingBoxXYZ crop = view.CropBox;
        XYZ[] corners =
        {
            crop.Transform.OfPoint(new XYZ(crop.Min.X, crop.Min.Y, crop.Min.Z)),
            crop.Transform.OfPoint(new XYZ(crop.Max.X, crop.Min.Y, crop.Min.Z)),
            crop.Transform.OfPoint(new XYZ(crop.Max.X, crop.Max.Y, crop.Min.Z)),
            crop.Transform.OfPoint(new XYZ(crop.Min.X, crop.Max.Y, crop.Min.Z)),
        };
        return new ViewSnapshot(view.ViewType.ToString(), view.Scale, view.Name,
            corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
    }

    private static ElementSnapshot Snapshot(Element element)
    {
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        foreach (Parameter parameter in element.Parameters)
        {
            // Numbers read best as Revit formats them; text parameters have no value string.
            parameters[parameter.Definition.Name] = parameter.AsValueString() ?? parameter.AsString();
        }
        return new ElementSnapshot(element.Id.Value, element.Category?.Name, parameters);
    }
}
