using RevitAI.Services;

namespace RevitAI;

/// <summary>
/// Add-in wide state shared by the commands. The manifest registers the commands directly, so there
/// is no ribbon and no startup hook: the logger is made on first use.
/// </summary>
internal static class App
{
    private static readonly Lazy<FileLogger> SharedLogger = new Lazy<FileLogger>(() => new FileLogger(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitAI", "RevitAI.log")));

    /// <summary>The one logger, writing RevitAI.log in the user's own application data folder.</summary>
    public static FileLogger Logger => SharedLogger.Value;
}
