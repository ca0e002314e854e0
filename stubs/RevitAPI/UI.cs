// Stand-in for Revit's UI API (RevitAPIUI: Autodesk.Revit.UI, .UI.Selection) and command attributes
// (Autodesk.Revit.Attributes). Only the members RevitAI calls; dialogs go to the console.
namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Imitates Revit's command attributes, selection, documents and task dialogs, and writes
    /// dialogs to the console instead of showing them.
    /// </summary>
    public enum TransactionMode { Automatic, Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public class Selection
    {
        private readonly List<ElementId> _ids;
        internal Selection(List<ElementId> ids) { _ids = ids; }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIDocument
    {
        internal UIDocument(Document document, List<ElementId> selection)
        {
            Document = document;
            Selection = new Selection.Selection(selection);
        }

        public Document Document { get; }
        public View ActiveView => Document.ActiveView;
        public Selection.Selection Selection { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument) { ActiveUIDocument = activeUIDocument; }
        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>Writes each dialog to the console and keeps it for the caller to read.</summary>
    public static class TaskDialog
    {
        public static List<(string Title, string Text)> Shown { get; } = new List<(string Title, string Text)>();

        /// <summary>
        /// Unlike Revit, which shows a modal dialog and returns a TaskDialogResult, this stub
        /// prints the text, records it in Shown and returns nothing.
        /// </summary>
        public static void Show(string title, string mainInstruction)
        {
            Shown.Add((title, mainInstruction));
            Console.WriteLine($"[Dialog] {title}\n{mainInstruction}\n");
        }
    }
}
