/*
 * Creates each shared service and store once, as static get-only properties set during type
 * initialisation. C# runs these initialisers in textual order, so an entry can only take ones
 * declared above it: Api reads Settings and Vault, AuthApi, Home and EdgeUpdate take Api, and
 * Session takes AuthApi, Users, Vault and MachineId. Moving a line below something it depends on
 * would hand it a null. UiDispatcher is the one lazy member and is resolved on first read instead.
 */
using ZalraDex.Localization;
using ZalraDex.Services;
using ZalraDex.Services.AnyScp;
using ZalraDex.Services.Api;
using ZalraDex.Services.Logging;
using ZalraDex.Services.Storage;
using ZalraDex.Stores;

namespace ZalraDex.App;

/// <summary>Composition root: every shared service, built once in dependency order.</summary>
public static class Services
{
    public static LogService Log { get; } = new();
    public static SettingsStore Settings { get; } = new();
    public static ToastStore Toasts { get; } = new();
    public static ConfirmStore Confirm { get; } = new();
    public static UIStateStore UIState { get; } = new();
    public static PageCacheStore PageCache { get; } = new();
    public static VaultService Vault { get; } = new();
    /// <summary>
    /// The base URL is read from Settings once, here. The API key and language are passed as a
    /// method group and a lambda, so ApiClient receives delegates to call rather than their current
    /// values.
    /// </summary>
    public static ApiClient Api { get; } = new(Settings.Current.ApiBaseUrl, Vault.GetApiKey, () => I18n.Language);
    public static AuthApi AuthApi { get; } = new(Api);
    public static UserStore Users { get; } = new();
    public static MachineIdService MachineId { get; } = new();
    public static HomeApi Home { get; } = new(Api);
    public static ContainerApi Containers { get; } = new();
    public static EdgeUpdateApi EdgeUpdate { get; } = new(Api);

    public static EdgeRuntimeStore EdgeRuntime { get; } = new();
    public static ConnectionStore Connections { get; } = new();
    public static PollingStore Polling { get; } = new();
    public static NetworkQualityStore NetworkQuality { get; } = new();
    public static VpnWarningStore VpnWarning { get; } = new();
    public static HeartbeatService Heartbeat { get; } = new(Api);
    public static ZalraDex.Services.Edge.NodeListPollerService NodeListPoller { get; } = new(Polling);
    public static BrivivioWsService Ws { get; } = new(Log);
    public static SessionStore Session { get; } = new(AuthApi, Users, Vault, MachineId);
    public static ZalraDex.Services.Diagnostics.EdgeMonitorService EdgeMonitor { get; } = new();
    public static ZalraDex.Services.Edge.GroupConnectionService GroupConnection { get; } = new();
    public static ZalraDex.Services.Diagnostics.NetworkQualityWatcher NetworkQualityWatcher { get; } = new();
    public static EdgeRestartStore EdgeRestart { get; } = new();
    public static NetworkRecoveryStore NetworkRecovery { get; } = new();

    public static EventLogService EventLog { get; } = new();
    public static ZalraDex.Services.Diagnostics.MemoryMonitorService MemoryMonitor { get; } = new();

    private static Microsoft.UI.Dispatching.DispatcherQueue? _uiDispatcher;
    /// <summary>The UI thread's queue, taken by the first caller on that thread (null where WinUI does not run).</summary>
    public static Microsoft.UI.Dispatching.DispatcherQueue? UiDispatcher => _uiDispatcher ??= UiThreadQueue();
    /// <summary>
    /// The ??= caches only a non-null queue. A first read from a thread without a queue, or off
    /// Windows, leaves the field null, and a later read tries again.
    /// </summary>
    private static Microsoft.UI.Dispatching.DispatcherQueue? UiThreadQueue() =>
        OperatingSystem.IsWindows() ? Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread() : null;

    public static AnyScpStore AnyScpStore { get; } = new();
    public static SshSessionService Ssh { get; } = new();
    public static SftpSessionService Sftp { get; } = new();

    /// <summary>
    /// BillingApi and UpdateApi are built inline and are reachable only through their stores.
    /// </summary>
    public static BillingStore Billing { get; } = new(new BillingApi(Api));

    public static UpdateStore Updates { get; } = new(new UpdateApi());
    public static ZalraDex.Services.Platform.WindowService Window { get; } = new();
}
