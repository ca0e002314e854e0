namespace RevitAI.Services;

/// <summary>
/// Appends one timestamped line per call to a log file. Errors carry the exception's full text, so
/// the log holds the stack traces that the dialogs leave out.
/// </summary>
public sealed class FileLogger
{
    private readonly string _path;
    private readonly object _gate = new object();

    public FileLogger(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message) => Write("ERROR", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        // Two commands can log at once, so appends are serialised.
        lock (_gate)
        {
            File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
    }
}
