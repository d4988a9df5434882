/*
 * closed set of navigation targets as nested records. parameterless routes expose a shared
 * Instance; the others carry their arguments. Page maps each route to its hosting page, and
 * RequiresAuth marks routes other than Login and Splash.
 */
namespace ZalraDex.Router;

/// <summary>typed route.</summary>
public abstract record AppRoute
{
    public sealed record Splash : AppRoute { public static readonly Splash Instance = new(); }
    public sealed record Login : AppRoute { public static readonly Login Instance = new(); }
    public sealed record Home : AppRoute { public static readonly Home Instance = new(); }
    public sealed record MyDevices : AppRoute { public static readonly MyDevices Instance = new(); }
    /// <summary>
    /// record value equality makes two DnetList routes equal when all three strings match.
    /// </summary>
    public sealed record DnetList(string GroupId, string GroupName, string GroupHash) : AppRoute;
    public sealed record SettingsPage(int PageIndex) : AppRoute;
    public sealed record About : AppRoute { public static readonly About Instance = new(); }
    public sealed record CheckUpdates : AppRoute { public static readonly CheckUpdates Instance = new(); }

    /// <summary>
    /// settings, about and update checks fold into the home page, so new SettingsPage(2).Page
    /// yields AppPage.Home.
    /// </summary>
    public AppPage Page => this switch
    {
        Splash => AppPage.Splash,
        Login => AppPage.Login,
        Home => AppPage.Home,
        MyDevices => AppPage.MyDevices,
        DnetList => AppPage.DnetList,
        SettingsPage => AppPage.Home,
        About => AppPage.Home,
        CheckUpdates => AppPage.Home,
        _ => throw new ArgumentOutOfRangeException(nameof(AppRoute), this, null),
    };

    /// <summary>routes that require authentication.</summary>
    public bool RequiresAuth => this is not Login and not Splash;
}
