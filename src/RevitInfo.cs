using System;

namespace RevitAI;

/// <summary>
/// Centralised Revit target version constants.
/// Change these values once to re-target RevitAI to a different Revit release.
/// </summary>
internal static class RevitInfo
{
    /// <summary>
    /// Plain string, not a number, so it can be embedded in text directly.
    /// </summary>
    public const string Version = "2025";
}
