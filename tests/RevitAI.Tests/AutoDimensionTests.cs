/*
 * Runs DimensionPlanCommand on the sample house, changed per test by editing its JSON before it
 * loads. The checks cover the overall dimensions, jog strings, the new view, sheet and viewport,
 * and the elements hidden in views. Most tests call the static RunDimensioning on the active view,
 * which returns a DimResult with counts and a summary and shows no dialog. Overall dimensions are
 * picked out as the ones with a single Value, meaning those with two references.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAI.Commands;
using Xunit;
using static RevitAI.Tests.SampleModel;

namespace RevitAI.Tests;

public class AutoDimensionTests
{
    /// <summary>The callout category that the command hides, named by its number as a model file names it.</summary>
    private const BuiltInCategory Callouts = (BuiltInCategory)(-2000278);

    [Fact]
    public void DimensionsTheHouseOnANewViewAndSheet()
    {
        UIDocument ui = Open();
        Document doc = ui.Document;

        // Going through Execute is what shows the "Auto Dimension" dialog that is checked next.
        Assert.Equal(Result.Succeeded, Run(new DimensionPlanCommand(), ui));

        Assert.Equal("Auto Dimension", TaskDialog.Shown.Single().Title);
        ViewPlan view = All<ViewPlan>(doc).Single(v => v.Name == "Level 1 - Dimensions AI");
        Assert.Equal("Level 1 Dimensions AI", All<ViewSheet>(doc).Single().Name);
        // The house is 40.5 by 34.5 ft outside; the overall strings stop at the core, 3/4 in in from each end.
        Assert.Equal(new[] { 40.375, 34.375 }, Overalls(doc).Select(d => Math.Round(d.Value!.Value, 6)));
        Viewport viewport = All<Viewport>(doc).Single();
        Assert.Equal(view.Id, viewport.ViewId);
        Assert.Equal((1.75, 1.25), (viewport.GetBoxCenter().X, viewport.GetBoxCenter().Y));
        // The view's own callout marker must be among the elements hidden in that view.
        Element marker = new FilteredElementCollector(doc).Single(e => e.OwnerViewId == view.Id && e.Category.BuiltInCategory == Callouts);
        Assert.Contains(marker.Id, view.HiddenElementIds);
    }

    [Theory]
    [InlineData("3D view", Result.Cancelled, "not a floor plan")]
    [InlineData("no walls", Result.Cancelled, "No axis-aligned exterior walls")]
    [InlineData("angled walls only", Result.Cancelled, "No axis-aligned exterior walls")]
    [InlineData("extents under 1 ft", Result.Failed, "The building extents look wrong")]
    public void StopsBeforeChangingTheModel(string model, Result expected, string summary)
    {
        UIDocument ui = Open(m =>
        {
            if (model == "3D view")
            {
                m["activeView"] = "{3D}";
                return;
            }
            // Clearing the other elements and the selection leaves only the walls to decide the
            // outcome.
            m["elements"] = new JsonArray();
            m["selection"] = new JsonArray();
            m["walls"] = model switch
            {
                "no walls" => new JsonArray(),
                "angled walls only" => Outline((0, 10), (10, 20), (20, 10), (10, 0)),
                _ => Outline((0, 0), (0, 0.4), (0.4, 0.4), (0.4, 0)),
            };
        });
        // Counting every element before and after the run proves that nothing was added, even on
        // Failed.
        int count = new FilteredElementCollector(ui.Document).Count();

        DimensionPlanCommand.DimResult result = RunDimensioning(ui);

        Assert.Equal(expected, result.RevitResult);
        Assert.Contains(summary, result.Summary);
        Assert.Equal(count, new FilteredElementCollector(ui.Document).Count());
    }

    /// <summary>
    /// With 0.5 ft walls the layers are 0.0625, 0.375 core and 0.0625, and the overall is 40.375
    /// measured on reference planes: the 40.5 outside less 0.0625 of finish at each end. With 0.75
    /// ft walls on the same centrelines the overall is 40.75 measured on the walls' own references.
    /// </summary>
    [Theory]
    [InlineData(0.5, 40.375, true)]
    [InlineData(0.75, 40.75, false)]
    public void OverallsMeasurePastTheFinishOnlyOnWallsUnder9Inches(double wallWidth, double expected, bool onPlanes)
    {
        UIDocument ui = Open(m =>
        {
            // The core is wallWidth - 0.125, so the three layers add up to the wall width.
            m["wallTypes"]![0]!["layers"] = JsonNode.Parse(
                $"[{{\"width\":0.0625}},{{\"width\":{wallWidth - 0.125},\"core\":true}},{{\"width\":0.0625}}]");
            // Only the first six walls are changed; the seventh keeps its width.
            foreach (JsonNode wall in m["walls"]!.AsArray().Take(6)) wall!["width"] = wallWidth;
        });

        RunDimensioning(ui);

        Dimension width = Overalls(ui.Document)[0];
        Assert.Equal(expected, width.Value!.Value, 6);
        Assert.All(width.References, r => Assert.Equal(onPlanes, ui.Document.GetElement(r.ElementId) is ReferencePlane));
    }

    [Theory]
    [InlineData(4.0, 2)]
    [InlineData(0.15, 0)]
    public void JogsDeeperThan2AndAHalfInchesGetStringsButOpeningsDoNot(double jogDepth, int jogStrings)
    {
        // The top right of the outline steps out by jogDepth at x = 24; the door (bottom) and the
        // window (right) cut their walls but are not jogs.
        UIDocument ui = Open(m =>
        {
            JsonArray walls = m["walls"]!.AsArray();
            walls[2]!["end"] = new JsonArray(24, 30 + jogDepth);
            walls[3]!["start"] = new JsonArray(24, 30 + jogDepth);
            walls[3]!["end"] = new JsonArray(40, 30 + jogDepth);
            walls[4]!["start"] = new JsonArray(40, 30 + jogDepth);
        });

        // Raising the top right by 4 ft gives two jog strings. 0.15 ft is 1.8 in, under 2.5 in, so
        // it gives none.
        Assert.Equal(jogStrings, RunDimensioning(ui).Jog);
    }

    [Fact]
    public void AnAngledWallRunningPastTheLastStraightFaceLeavesThatOverallOut()
    {
        // Take(2) drops the closing wall, leaving two angled walls that poke out from x = 40 to x
        // = 43.
        UIDocument ui = Open(m => Append(m["walls"], Outline((40, 6), (43, 9), (40, 12)).Take(2).ToArray()));

        DimensionPlanCommand.DimResult result = RunDimensioning(ui);

        Assert.Equal(1, result.Overall);
        Assert.Contains("Width was NOT dimensioned: the right side", result.Summary);
        // The one overall left is the 34.375 depth; the width string was dropped.
        Assert.Equal(34.375, Overalls(ui.Document).Single().Value!.Value, 6);
    }

    /// <summary>
    /// 44.1875 runs from the overall's left end at -0.1875 to the stair's far end at x = 44. A roof
    /// ending at 40.5 leaves the plain 40.375. A base of 250 gives the same width as a base of 0.
    /// </summary>
    [Theory]
    [InlineData(41.0, 0.0, 44.1875)]
    [InlineData(40.5, 0.0, 40.375)]
    [InlineData(41.0, 250.0, 44.1875)]
    public void AProjectingStairWidensTheOverallOnlyWhenMostlyUnderARoof(double roofEndX, double elevationBase, double expectedWidth)
    {
        // The stair runs 3.75 ft past the right wall; a roof to x = 41 covers 12 of its 36 samples.
        // Roofs are found in model space whatever base the levels' elevations are read from.
        UIDocument ui = Open(m =>
        {
            m["elevationBase"] = elevationBase;
            Append(m["elements"],
                JsonNode.Parse("{\"category\":\"OST_Stairs\",\"min\":[40.25,10,0],\"max\":[44,14,8]}"),
                JsonNode.Parse($"{{\"category\":\"OST_Roofs\",\"min\":[-1,-1,10],\"max\":[{roofEndX},35,12]}}"));
        });

        RunDimensioning(ui);

        Assert.Equal(expectedWidth, Overalls(ui.Document)[0].Value!.Value, 6);
    }

    [Fact]
    public void WallsOnOtherStoreysAreLeftOut()
    {
        UIDocument ui = Open(m =>
        {
            // Rooms on the levels above and below bound this storey; a larger outline stands on each.
            Append(m["levels"], JsonNode.Parse("{\"name\":\"Level 2\",\"elevation\":10}"),
                JsonNode.Parse("{\"name\":\"Basement\",\"elevation\":-10}"));
            foreach (string level in new[] { "Level 1", "Level 2", "Basement" })
                Append(m["elements"], JsonNode.Parse($"{{\"category\":\"OST_Rooms\",\"level\":\"{level}\"}}"));
            foreach (string level in new[] { "Level 2", "Basement" })
                foreach (JsonNode wall in Outline((-5, -5), (-5, 40), (45, 40), (45, -5)))
                {
                    // Outline always writes Level 1, so each copy is moved to the other storey
                    // here.
                    wall!["level"] = level;
                    Append(m["walls"], wall);
                }
        });

        RunDimensioning(ui);

        // The overalls match the plain house, so the larger outlines on Level 2 and Basement were
        // ignored.
        Assert.Equal(new[] { 40.375, 34.375 }, Overalls(ui.Document).Select(d => Math.Round(d.Value!.Value, 6)));
    }

    [Fact]
    public void ASecondRunGetsItsOwnViewAndHidesAllToolPlanesElsewhere()
    {
        UIDocument ui = Open();
        Document doc = ui.Document;
        RunDimensioning(ui);

        DimensionPlanCommand.DimResult second = RunDimensioning(ui);

        // A second run on the same level gets " (2)" added to the view name instead of reusing the
        // first view.
        Assert.Equal("Level 1 - Dimensions AI (2)", second.ViewName);
        List<ElementId> planes = All<ReferencePlane>(doc).Select(p => p.Id).ToList();
        // Every reference plane from both runs must be hidden in the other views.
        foreach (View other in All<View>(doc).Where(v => v.Name == "Level 1" || v.Name == "{3D}"))
            Assert.Empty(planes.Except(other.HiddenElementIds));
        View secondView = All<View>(doc).Single(v => v.Name == second.ViewName);
        IEnumerable<ElementId> dimensioned = All<Dimension>(doc).Where(d => d.OwnerViewId == secondView.Id)
            .SelectMany(d => d.References).Select(r => r.ElementId);
        // Planes may be hidden in the second view, but none that its own dimensions reference.
        Assert.Empty(dimensioned.Intersect(secondView.HiddenElementIds));
    }

    /// <summary>
    /// Calls the static entry point on the active view, so there is no dialog and the DimResult is
    /// returned.
    /// </summary>
    private static DimensionPlanCommand.DimResult RunDimensioning(UIDocument ui) =>
        DimensionPlanCommand.RunDimensioning(ui.Document, ui.Document.ActiveView, App.Logger);

    /// <summary>The two-reference dimensions, width then depth.</summary>
    private static List<Dimension> Overalls(Document doc) => All<Dimension>(doc).Where(d => d.Value != null).ToList();
}
