namespace ZalraDex.Theming;

public static class AppTheme
{
    public static string AppVersion { get; } =
        typeof(AppTheme).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
