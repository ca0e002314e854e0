// Stand-in for Revit the program: the start. Reads RevitAI.addin beside it, opens the model file,
// and runs each command named by its Text in turn on that model, as Revit would when the user clicks
// it. After each it prints the Result, the message, and what the command added to the model or hid
// in its views; the dialogs are printed as they are shown.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitStandIn;

// Commands run in argument order on one shared document, so each sees what the earlier ones added.
// A Text not registered in RevitAI.addin exits with 2 after the earlier commands have already run.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: RevitHost <model.json> <command Text from RevitAI.addin>...");
    return 2;
}

UIDocument uiDocument = ModelFile.Open(args[0]);
Document doc = uiDocument.Document;
XElement manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "RevitAI.addin")).Root!;
foreach (string text in args.Skip(1))
{
    XElement addIn = manifest.Elements("AddIn").FirstOrDefault(a => (string)a.Element("Text") == text);
    if (addIn == null)
    {
        Console.Error.WriteLine($"RevitAI.addin registers no command with the Text '{text}'.");
        return 2;
    }
    Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, (string)addIn.Element("Assembly")!));
    Run((IExternalCommand)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName")!, true)!)!);
}
return 0;

void Run(IExternalCommand command)
{
    HashSet<ElementId> before = new HashSet<ElementId>(new FilteredElementCollector(doc).ToElementIds());
    Dictionary<ElementId, ICollection<ElementId>> hiddenBefore = Views().ToDictionary(v => v.Id, v => v.HiddenElementIds);

    string message = "";
    // Revit shows the message only when a command returns Failed, and it rolls back the changes of
    // a Failed or Cancelled command; here the message prints for any result and nothing is undone.
    Result result = command.Execute(new ExternalCommandData(new UIApplication(uiDocument)), ref message, new ElementSet());
    Console.WriteLine($"Result: {result}");
    if (message.Length > 0) Console.WriteLine($"Message: {message}");
    foreach (Element element in new FilteredElementCollector(doc).Where(e => !before.Contains(e.Id)))
        Console.WriteLine("Added " + Describe(element));
    foreach (View view in Views())
    {
        List<Element> hidden = view.HiddenElementIds.Except(hiddenBefore.GetValueOrDefault(view.Id, new List<ElementId>()))
            .Select(doc.GetElement).Where(e => e != null).ToList();
        if (hidden.Count > 0)
            Console.WriteLine($"Hidden in '{view.Name}': " +
                              string.Join(", ", hidden.GroupBy(e => e.Category?.Name).Select(g => $"{g.Count()} {g.Key}")));
    }
}

IEnumerable<View> Views() => new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>();

string Describe(Element e)
{
    string owner = doc.GetElement(e.OwnerViewId)?.Name;
    BoundingBoxXYZ box = e.get_BoundingBox(null);
    List<double> offsets = (e as Dimension)?.Offsets.OrderBy(o => o).ToList();
    return e switch
    {
        ViewSheet sheet => $"sheet '{sheet.Name}'",
        View view => $"view '{view.Name}' ({view.ViewType}, scale {view.Scale}, crop " +
                     (view.CropBoxActive ? $"{view.CropBox.Min} to {view.CropBox.Max})" : "off)"),
        Viewport port => $"viewport: '{doc.GetElement(port.ViewId).Name}' on sheet '{doc.GetElement(port.SheetId).Name}' at {port.GetBoxCenter()}",
        Dimension d => $"dimension in '{owner}' along {box.Min} to {box.Max}: " + (d.Value is double value
            ? $"{value:F4} ft"
            : $"{d.References.Size} references, segments " + string.Join(" + ",
                offsets.Zip(offsets.Skip(1), (a, b) => $"{b - a:F4}")) + " ft"),
        ReferencePlane => $"reference plane from {box.Min} to {box.Max}",
        TextNote note => $"text note in '{owner}': '{note.Text}' at {note.Coord}",
        _ => $"{e.Category?.Name ?? e.GetType().Name} {e.Id}" + (owner == null ? "" : $" in '{owner}'"),
    };
}
