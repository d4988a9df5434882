/*
 * Routes edge log calls to the application's LogService, looking up App.Services.Log on every call
 * instead of holding a reference.
 */
using ZalraDex.Services.Logging;

namespace ZalraDex.Services.Edge;

/// <summary>edge 子系统日志入口，转发到应用日志服务。</summary>
internal static class Log
{
    private static LogService Svc => ZalraDex.App.Services.Log;

    public static void Debug(string message) => Svc.Debug(message);
    public static void Info(string message) => Svc.Info(message);
    public static void Warn(string message) => Svc.Warn(message);
    public static void Error(Exception ex, string message) => Svc.Error(ex, message);
}
