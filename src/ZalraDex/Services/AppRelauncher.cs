using System.Diagnostics;

namespace ZalraDex.Services;

/// <summary>Starts a new instance of the program with the same arguments; the caller then exits this one.</summary>
public static class AppRelauncher
{
    public static bool Relaunch()
    {
        try
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1)) psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            return p != null;
        }
        catch (Exception ex)
        {
            App.Services.Log.Error(ex, "[relaunch] 启动新实例失败");
            return false;
        }
    }
}
