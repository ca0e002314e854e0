using Autodesk.Revit.DB;
using RevitAI.Models;

namespace RevitAI.Services;

/// <summary>
/// Checks and applies Claude's actions through the handler registered for each action type.
/// </summary>
internal sealed class RevitActionExecutor
{
    private readonly FileLogger _logger;
    private readonly Dictionary<string, IActionHandler> _handlers;

    public RevitActionExecutor(FileLogger logger)
    {
        _logger = logger;
        _handlers = new IActionHandler[] { new CreateTextHandler() }.ToDictionary(handler => handler.Type);
    }

    /// <summary>
    /// Checks every action, so the user sees all the problems at once, not only the first.
    /// </summary>
    /// <exception cref="ActionValidationException">Any action failed; one error per line.</exception>
    public void Validate(DraftingAction[] actions)
    {
        List<string> errors = new List<string>();
        for (int i = 0; i < actions.Length; i++)
        {
            if (actions[i].Type != null && _handlers.TryGetValue(actions[i].Type, out IActionHandler handler))
                handler.Validate(actions[i], i, errors);
            else
                errors.Add($"Action {i}: unknown type '{actions[i].Type}'.");
        }
        if (errors.Count > 0)
            throw new ActionValidationException(string.Join(Environment.NewLine, errors));
        _logger.Info($"Validated {actions.Length} action(s).");
    }

    /// <summary>Applies the validated actions in one transaction, so a failure leaves none of them.</summary>
    public void Execute(DraftingAction[] actions, Document doc)
    {
        using Transaction transaction = new Transaction(doc, "AI Drafting");
        transaction.Start();
        try
        {
            foreach (DraftingAction action in actions)
                _handlers[action.Type].Execute(action, doc);
            transaction.Commit();
            _logger.Info($"Applied {actions.Length} action(s).");
        }
        catch
        {
            transaction.RollBack();
            throw;
        }
    }
}
