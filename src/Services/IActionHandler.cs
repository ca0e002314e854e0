using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitAI.Models;

namespace RevitAI.Services
{
    /// <summary>
    /// Contract for all drafting action handlers.
    /// </summary>
    internal interface IActionHandler
    {
        /// <summary>The action type string this handler is registered under (e.g. "create_text").</summary>
        string Type { get; }

        /// <summary>
        /// Validate required fields. Append any problems to <paramref name="errors"/>.
        /// <paramref name="index"/> is the 0-based position in the actions list, used for error context.
        /// </summary>
        void Validate(DraftingAction action, int index, List<string> errors);

        /// <summary>Execute the action against the active Revit document.</summary>
        void Execute(DraftingAction action, Document doc);
    }
}
