using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAI.Models;
using RevitAI.Services;

namespace RevitAI.Commands;

/// <summary>
/// Entry point for the AI Drafting plugin. Revit instantiates this class directly
/// based on the CommandClassName key in the .addin manifest — no constructor
/// injection is possible, so all collaborators are constructed inline.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class AutoDraftCommand : IExternalCommand
{
    // The task intent is hardcoded because the plugin has no UI for
    // collecting user goals.
    private const string TaskIntent =
        "Place a single text note containing the active view's name near the lower-left corner of the " +
        "view's crop region. If no crop region is available, place it at the origin (0,0).";

    /// <summary>
    /// Runs once per command invocation. Every failure is caught, shown in a dialog and logged, so
    /// Revit always receives Failed rather than an unhandled exception.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIDocument uiDocument = commandData.Application.ActiveUIDocument;
        Document revitDocument = uiDocument.Document;
        FileLogger logger = App.Logger;

        try
        {
            // Built before any network call, so a too-large selection is rejected without
            // contacting the API.
            RevitContext context = new RevitContextBuilder(logger).Build(revitDocument, uiDocument);

            // .GetAwaiter().GetResult() is required here because IExternalCommand.Execute
            // is synchronous — Revit does not support async entry points on command classes.
            DraftingAction[] actions = new ClaudeService(logger)
                .GetDraftingActionsAsync(context, TaskIntent)
                .GetAwaiter()
                .GetResult();

            RevitActionExecutor executor = new RevitActionExecutor(logger);
            // Validation covers every action before any is applied, so a bad action leaves the
            // model untouched.
            executor.Validate(actions);               // pre-pass: no doc access, no transaction needed
            executor.Execute(actions, revitDocument); // transacts internally

            return Result.Succeeded;
        }
        catch (ClaudeApiException claudeEx)
        {
            // The dialog is shown before logging, so the user still sees the error if the logger
            // throws.
            TaskDialog.Show("AI Drafting — API Error", claudeEx.Message + "\n\nEnsure ANTHROPIC_API_KEY is set in your Windows environment variables and restart Revit.");
            logger.Error("Claude API failure", claudeEx);
            return Result.Failed;
        }
        catch (ActionValidationException validationEx)
        {
            TaskDialog.Show("AI Drafting — Validation Error", "Claude returned actions that failed validation:\n\n" + validationEx.Message);
            logger.Error("Pre-execution validation failure", validationEx);
            return Result.Failed;
        }
        catch (ContextTooLargeException sizeEx)
        {
            // The exception message is shown as-is, so it must already be worded for the user.
            TaskDialog.Show("AI Drafting — Selection Too Large", sizeEx.Message);
            logger.Error("Context size exceeded", sizeEx);
            return Result.Failed;
        }
        catch (Exception ex)
        {
            // Catch-all must stay last; any earlier placement would swallow the typed handlers
            // above.
            TaskDialog.Show(
                "AI Drafting — Unexpected Error",
                "An unexpected error occurred:\n\n" + ex.Message + "\n\nSee RevitAI.log for full details.");
            logger.Error("Unexpected failure in AutoDraftCommand", ex);
            return Result.Failed;
        }
    }
}
