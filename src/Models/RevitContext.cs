using System.Text.Json.Serialization;

namespace RevitAI.Models;

/// <summary>
/// A serializable snapshot of the Revit state needed to build the Claude prompt.
/// All types here are plain C# — no Revit API reference is stored, which keeps
/// serialization straightforward and the object cheap to log.
/// </summary>
public record RevitContext(
    [property: JsonPropertyName("activeView")]       ViewSnapshot ActiveView,
    [property: JsonPropertyName("selectedElements")] ElementSnapshot[] SelectedElements,
    [property: JsonPropertyName("documentInfo")]     DocumentInfo DocumentInfo);

/// <summary>
/// Snapshot of the active view sent in the prompt. The four crop bounds are all null or all set, so
/// the prompt can fall back to the origin as the task asks.
/// </summary>
public record ViewSnapshot(
    [property: JsonPropertyName("viewType")]  string ViewType,
    [property: JsonPropertyName("scale")]     int Scale,
    [property: JsonPropertyName("name")]      string Name,
    /// <summary>World-space X of the crop region's minimum corner. Null if no crop region exists.</summary>
    [property: JsonPropertyName("cropMinX")]  double? CropBoundsMinX,
    /// <summary>World-space Y of the crop region's minimum corner. Null if no crop region exists.</summary>
    [property: JsonPropertyName("cropMinY")]  double? CropBoundsMinY,
    /// <summary>World-space X of the crop region's maximum corner. Null if no crop region exists.</summary>
    [property: JsonPropertyName("cropMaxX")]  double? CropBoundsMaxX,
    /// <summary>World-space Y of the crop region's maximum corner. Null if no crop region exists.</summary>
    [property: JsonPropertyName("cropMaxY")]  double? CropBoundsMaxY);

/// <summary>
/// One selected element. Parameters are flattened to name/value strings so the snapshot stays
/// serializable without holding Revit API objects.
/// </summary>
public record ElementSnapshot(
    [property: JsonPropertyName("elementId")]  long ElementId,
    [property: JsonPropertyName("category")]   string Category,
    [property: JsonPropertyName("parameters")] Dictionary<string, string> Parameters);

/// <summary>
/// Project-level details sent alongside the view and selection.
/// </summary>
public record DocumentInfo(
    [property: JsonPropertyName("projectName")] string ProjectName,
    [property: JsonPropertyName("units")]       string Units);
