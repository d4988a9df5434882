namespace ZalraDex.Services.Edge;

/// <summary>Engine log level (AppSettings.EdgeLogLevel): trace adds one -v, debug two and the debug.log file.</summary>
public static class EdgeLog
{
    public static EdgeLogLevel Saved =>
        Enum.TryParse<EdgeLogLevel>(App.Services.Settings.Current.EdgeLogLevel, true, out var level) ? level : EdgeLogLevel.Normal;

    public static IEnumerable<string> ConfLines(EdgeLogLevel level) => level switch
    {
        EdgeLogLevel.Trace => ["-v"],
        EdgeLogLevel.Debug => ["-v", "-v"],
        _ => [],
    };

    public static bool EnableFileLog(EdgeLogLevel level) => level == EdgeLogLevel.Debug;
}
