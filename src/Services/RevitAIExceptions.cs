namespace RevitAI.Services;

/// <summary>The Claude API could not be used: no key, no answer, an error status or an unreadable reply.</summary>
public sealed class ClaudeApiException : Exception
{
    public ClaudeApiException(string message) : base(message) { }

    public ClaudeApiException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Claude's actions failed validation; the message holds one error per line.</summary>
public sealed class ActionValidationException : Exception
{
    public ActionValidationException(string message) : base(message) { }
}

/// <summary>The selection is too large to send; the message is shown to the user as it is.</summary>
public sealed class ContextTooLargeException : Exception
{
    public ContextTooLargeException(string message) : base(message) { }
}
