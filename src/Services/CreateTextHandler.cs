/*
 * Validates and applies create_text actions. Validate adds one error line, tagged with the
 * action's index, for each missing field. Execute places the note in the active view at (X, Y, 0)
 * with the default text note type and reads X and Y with .Value, so it relies on Validate having
 * passed.
 */
using Autodesk.Revit.DB;
using RevitAI.Models;

namespace RevitAI.Services;

/// <summary>Places a text note in the active view: "create_text" with text, x and y (feet).</summary>
internal sealed class CreateTextHandler : IActionHandler
{
    public string Type => "create_text";

    public void Validate(DraftingAction action, int index, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(action.Text))
            errors.Add($"Action {index} (create_text): text is missing or blank.");
        if (action.X == null || action.Y == null)
            errors.Add($"Action {index} (create_text): x and y are both required.");
    }

    public void Execute(DraftingAction action, Document doc)
    {
        TextNote.Create(doc, doc.ActiveView.Id, new XYZ(action.X!.Value, action.Y!.Value, 0), action.Text,
            doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));
    }
}
