using System.Text.Json.Serialization;

namespace RevitAI.Models;

/// <summary>
/// One drafting action returned by Claude. Type selects the handler; the other fields are read by
/// the handler for that type, so each is optional here and checked during validation.
/// </summary>
public record DraftingAction(
    [property: JsonPropertyName("type")] string Type,
    /// <summary>Text of a create_text note.</summary>
    [property: JsonPropertyName("text")] string Text,
    /// <summary>Model X of a create_text note, in feet.</summary>
    [property: JsonPropertyName("x")]    double? X,
    /// <summary>Model Y of a create_text note, in feet.</summary>
    [property: JsonPropertyName("y")]    double? Y);
