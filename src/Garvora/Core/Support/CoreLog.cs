namespace Garvora.Core.Support;

/// <summary>How serious a log line is.</summary>
public enum CoreLogLevel
{
    Info,
    Warn,
    Error,
}

/// <summary>A sink for the app's log lines (a file, the console, nothing).</summary>
public interface ICoreLog
{
    void Write(CoreLogLevel level, string category, string message, Exception? error = null);
}

/// <summary>The short forms the app writes its log lines with.</summary>
public static class CoreLogExtensions
{
    public static void Info(this ICoreLog log, string category, string message) =>
        log.Write(CoreLogLevel.Info, category, message);

    public static void Warn(this ICoreLog log, string category, string message, Exception? error = null) =>
        log.Write(CoreLogLevel.Warn, category, message, error);

    public static void Error(this ICoreLog log, string category, string message, Exception? error = null) =>
        log.Write(CoreLogLevel.Error, category, message, error);
}
