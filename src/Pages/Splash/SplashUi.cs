/*
 * Immutable splash-screen state holding the task rows, progress, the current phase and flags for
 * overall pass, Edge updating and adapter installing; Initial builds the starting state.
 */
using ZalraDex.Localization;
using System.Collections.Immutable;
namespace ZalraDex.Pages.Splash;

internal sealed record SplashUi(
    SplashTask[] Tasks,
    double Progress,
    SplashPhase Phase,
    bool AllPassed,
    bool EdgeUpdating = false,
    string AdapterState = "unknown",
    bool InstallingAdapter = false
)
{
    public static SplashUi Initial()
    {
        // Six Pending tasks in fixed order, from admin privilege to Edge version, with labels from
        // I18n.T and empty detail and running text.
        SplashTask[] tasks = new SplashTask[]
        {
            new("adminPrivilege", I18n.T("splash.task.admin"), CheckStatus.Pending, string.Empty, string.Empty),
            new("cloudPlatform", I18n.T("splash.task.cloud"), CheckStatus.Pending, string.Empty, string.Empty),
            new("ovcStatus", I18n.T("splash.task.ovc"), CheckStatus.Pending, string.Empty, string.Empty),
            new("virtualadapter", I18n.T("splash.task.adapter"), CheckStatus.Pending, string.Empty, string.Empty),
            new("edgePath", I18n.T("splash.task.edgePath"), CheckStatus.Pending, string.Empty, string.Empty),
            new("edgeVersion", I18n.T("splash.task.edgeVersion"), CheckStatus.Pending, string.Empty, string.Empty),
        };

        // Starts at zero progress in Confirming with AllPassed false; other flags keep defaults.
        return new SplashUi(tasks, 0, SplashPhase.Confirming, false);
    }
}
