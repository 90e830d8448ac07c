using Garvora.Core.Support;

namespace BrareTec;

/// <summary>Business error log to a local file.</summary>
public sealed class FileLog(string path) : ICoreLog
{
    private readonly string _path = path;
    private readonly Lock _lock = new();

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        string line = $"{DateTimeOffset.Now:O} {level} [{category}] {message}{(error is null ? "" : " — " + error.GetType().Name + ": " + error.Message)}{Environment.NewLine}";
        lock (_lock)
        {
            try { File.AppendAllText(_path, line); }
            catch (IOException) { /* logging is not allowed to throw */ }
        }
    }
}
