using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClaudeApi;
using RevitAI.Commands;
using RevitAI.Models;
using RevitAI.Services;
using Xunit;
using static RevitAI.Tests.SampleModel;

namespace RevitAI.Tests;

/// <summary>AI Drafting against the Claude API stand-in, started in-process on a free loopback port.</summary>
public sealed class AiDraftingTests : IDisposable
{
    private readonly string _url = $"http://127.0.0.1:{FreePort()}/";
    private readonly ClaudeApiStandIn _server;

    public AiDraftingTests()
    {
        _server = new ClaudeApiStandIn(_url);
        // These are process-wide settings, which is why SampleModel turns off parallel test runs.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _url);
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test-key");
    }

    public void Dispose()
    {
        _server.Dispose();
        // Clearing both keeps a later test from reaching this test's server, which has been
        // disposed by then.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", null);
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
    }

    [Fact]
    public void PlacesTheViewNameAtTheCropsLowerLeftCorner()
    {
        UIDocument ui = Open();

        Assert.Equal(Result.Succeeded, Run(new AutoDraftCommand(), ui));

        TextNote note = All<TextNote>(ui.Document).Single();
        // The sample view's crop has its lower-left corner at (-10, -10), and the note holding the
        // view's name is placed there in the active view.
        Assert.Equal(("Level 1", -10.0, -10.0), (note.Text, note.Coord.X, note.Coord.Y));
        Assert.Equal(ui.Document.ActiveView.Id, note.OwnerViewId);
    }

    [Fact]
    public void PlacesTheNoteAtTheOriginWithoutACrop()
    {
        // With the first view's crop removed, the note falls back to (0, 0).
        UIDocument ui = Open(m => m["views"]![0]!.AsObject().Remove("crop"));

        Assert.Equal(Result.Succeeded, Run(new AutoDraftCommand(), ui));

        TextNote note = All<TextNote>(ui.Document).Single();
        Assert.Equal((0.0, 0.0), (note.Coord.X, note.Coord.Y));
    }

    [Theory]
    [InlineData("no key", "AI Drafting — API Error", "ANTHROPIC_API_KEY is not set")]
    [InlineData("no server", "AI Drafting — API Error", "could not be reached")]
    [InlineData("error status", "AI Drafting — API Error", "404")]
    [InlineData("selection over the cap", "AI Drafting — Selection Too Large", "51 elements are selected")]
    public void FailsWithADialogAndAddsNothing(string failure, string title, string text)
    {
        // A key made only of a space counts as not set, the same as a missing key.
        if (failure == "no key") Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", " ");
        // A fresh free port has nothing listening on it, so this gives a connection failure rather
        // than an HTTP status.
        if (failure == "no server") Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{FreePort()}");
        if (failure == "error status") Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _url + "elsewhere");
        UIDocument ui = Open(m =>
        {
            if (failure != "selection over the cap") return;
            // Select 51 walls: the house's 7 and 44 short partitions.
            for (int i = 0; i < 44; i++) Append(m["walls"], m["walls"]![6]!);
            // Indices 0 to 50 pick all 51 walls.
            m["selection"] = new JsonArray(Enumerable.Range(0, 51).Select(i => (JsonNode)i).ToArray());
        });

        Assert.Equal(Result.Failed, Run(new AutoDraftCommand(), ui));

        // Run clears TaskDialog.Shown first, so Single() proves that this run showed exactly one
        // dialog.
        Assert.Equal(title, TaskDialog.Shown.Single().Title);
        Assert.Contains(text, TaskDialog.Shown.Single().Text);
        Assert.Empty(All<TextNote>(ui.Document));
        if (failure == "selection over the cap") Assert.Equal(0, _server.RequestCount);
    }

    [Fact]
    public void ValidationReportsEveryBadAction()
    {
        DraftingAction[] actions =
        {
            new DraftingAction("create_text", "Kept", 1, 2),
            new DraftingAction("delete_wall", null, null, null),
            new DraftingAction("create_text", " ", 1, 2),
            new DraftingAction("create_text", "No position", null, 2),
        };

        ActionValidationException error = Assert.Throws<ActionValidationException>(
            () => new RevitActionExecutor(App.Logger).Validate(actions));

        // Actions are numbered from zero, so the valid first action is Action 0 and gets no line.
        // One line for each bad action, joined by Environment.NewLine, shows that Validate
        // collects every error instead of stopping at the first.
        Assert.Collection(error.Message.Split(Environment.NewLine),
            line => Assert.StartsWith("Action 1: unknown type 'delete_wall'", line),
            line => Assert.StartsWith("Action 2 (create_text): text", line),
            line => Assert.StartsWith("Action 3 (create_text): x and y", line));
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port. The listener is stopped so that
        // port can be bound again.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
