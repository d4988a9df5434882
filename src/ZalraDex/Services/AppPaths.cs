/*
 * Names the per-user data folder under local application data and the files kept in it, each
 * joined onto Root. Root's folder is created when the static property is initialized; the log
 * subfolder is only a path and is not created here.
 */
namespace ZalraDex.Services;

/// <summary>The per-user data folder and the files the program keeps in it.</summary>
public static class AppPaths
{
    public static string Root { get; } = EnsureDir(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivivioNew"));
    public static string LogsDir => Path.Combine(Root, "log");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string NodeSelectionFile => Path.Combine(Root, "node-selection.json");
    public static string AnyScpFile => Path.Combine(Root, "anyscp.json");
    public static string TmuxPrefsFile => Path.Combine(Root, "tmux-prefs.json");
    public static string KnownHostsFile => Path.Combine(Root, "anyscp-known-hosts.json");

    /// <summary>
    /// Returns its argument so that creating the folder can sit inside an initializer.
    /// </summary>
    public static string EnsureDir(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
