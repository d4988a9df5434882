/*
 * Runs the SSH workspace: a navigation bar with a host-list button, terminal and SFTP explorer tab
 * buttons, and a main grid that stacks the host list and one persistent container per tab,
 * switched only by Visibility. Host list events start connect flows that resolve credentials, read
 * tmux sessions over a short-lived PTY-less SSH session, then open one or more terminal tabs whose
 * panes are keyed by SSH session id. SSH output and status events are queued onto the dispatcher
 * captured on Loaded and routed to the pane with the matching session id. The tmux management
 * dialog shares the source mode, source session id and cached session list, which CloseTmuxDialog
 * resets together. Shutdown unhooks the SSH events and closes every SSH and SFTP session.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Services.Api;
using ZalraDex.Services.AnyScp;
using ZalraDex.Stores;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// Owns every open terminal and explorer tab; _activeTabId decides which container is visible, and
/// the tab lists' order drives both the nav strip and the fallback tab picked after a close.
/// </summary>
public sealed class AnyScpShell : UserControl
{
    /// <summary>
    /// Shown when ConnectHostAsync is called while _connectingHostId is still set by an earlier
    /// call that has not reached its finally block.
    /// </summary>
    private const string ConnectBusyMessage = "A host is already connecting. Please wait for it to finish.";
    private readonly AnyScpStore _store;
    private readonly SshSessionService _ssh;
    private readonly SftpSessionService _sftp;
    private readonly AnyScpHostListView _hostList;
    /// <summary>
    /// Terminal tabs in creation order; a tab's Id is the SSH session id of its first pane, and
    /// CloseTab and CloseExplorerTab fall back to the last entry here before looking at explorer
    /// tabs.
    /// </summary>
    private readonly List<AnyScpTab> _tabs = [];
    // sessionId -> pane（终端标签页内的分屏会话）。
    private readonly Dictionary<string, AnyScpTerminalPane> _panes = [];
    // tabId -> 该标签页终端区 Border（包含其分屏布局）。
    private readonly Dictionary<string, Border> _tabContainers = [];
    /// <summary>
    /// Explorer tabs in creation order, each keyed by the SFTP session id returned from OpenAsync;
    /// at most one per host, because OpenExplorerAsync activates an existing tab instead of opening
    /// a second.
    /// </summary>
    private readonly List<AnyScpExplorerTab> _explorerTabs = [];
    /// <summary>
    /// Maps an explorer tab id to its Border in _mainArea so ShowTabContent can toggle it and
    /// CloseExplorerTab can remove it.
    /// </summary>
    private readonly Dictionary<string, Border> _explorerContainers = [];
    private readonly StackPanel _tabStrip;
    private readonly Border _hostsTabButtonBorder;
    private readonly TextBlock _hostsTabText;
    private readonly Grid _mainArea;
    private readonly Button _tmuxNavButton;
    private readonly Button _vcodeNavButton;
    /// <summary>
    /// Null means the host list is shown; otherwise it holds either a terminal tab id or an
    /// explorer tab id, which share one id space in MergedTabIds.
    /// </summary>
    private string? _activeTabId;
    /// <summary>
    /// Stays null until Loaded fires; every TryEnqueue goes through ?., so SSH output, status and
    /// focus requests arriving before Loaded are dropped rather than queued.
    /// </summary>
    private DispatcherQueue? _dispatcherQueue;
    private bool _disposed;
    /// <summary>
    /// Remembers the last clipboard draft that opened the host dialog, so the same copied text does
    /// not reopen the dialog on every window activation.
    /// </summary>
    private string _lastClipboardDraftSignature = "";
    // 正在连接的主机 id 守卫（防止并发双击重复连接）。
    private string? _connectingHostId;
    /// <summary>
    /// Holds a host id while OpenExplorerAsync awaits credentials and the SFTP connect; any second
    /// explorer request during that time is refused with an error.
    /// </summary>
    private string? _exploringHostId;
    /// <summary>
    /// The tmux dialog currently shown, or null; WireTmuxDialog's Dismissed handler compares
    /// against this field to ignore events from a dialog that was already replaced.
    /// </summary>
    private AnyScpTmuxManageDialog? _tmuxDialog;
    /// <summary>
    /// Host the tmux dialog was opened for; FocusOpenTmuxSession, SyncOpenTmuxSessionName and
    /// CloseOpenTmuxSessionTabs use it before falling back to the active terminal tab's host.
    /// </summary>
    private SavedHost? _tmuxDialogHost;
    // "terminal"（活动 SSH 终端）或 "host"（主机页内的无 PTY 管理会话）。
    private string _tmuxSourceMode = "terminal";
    /// <summary>
    /// In "host" mode this is the hidden PTY-less session opened for the dialog; in "terminal" mode
    /// it stays empty and GetTmuxSourceSessionId falls back to the active terminal session.
    /// </summary>
    private string _tmuxSourceSessionId = "";
    /// <summary>
    /// Latest list read from the source session; EnsureNewTmuxSessionNameAvailable and
    /// AnyScpTmux.ResolveName check names against it.
    /// </summary>
    private List<TmuxSessionInfo> _tmuxSessions = new();
    /// <summary>
    /// Set for the whole await in OpenNamedTmuxSessionAsync so a second click on a session does not
    /// open a duplicate tab while the first connect is pending.
    /// </summary>
    private bool _tmuxOpening;

    public AnyScpShell()
    {
        // Services come from the app-wide container; Shutdown later disconnects all SSH and SFTP
        // sessions on these same instances.
        _store = App.Services.AnyScpStore;
        _ssh = App.Services.Ssh;
        _sftp = App.Services.Sftp;
        _hostList = new AnyScpHostListView(_store);
        // Each handler starts an async flow and discards the Task; the connect, explorer and tmux
        // methods catch their own exceptions and report them through _hostList or the dialog.
        _hostList.ConnectRequested += host => _ = ConnectHostAsync(host);
        _hostList.ExplorerRequested += host => _ = OpenExplorerAsync(host);
        _hostList.TmuxRequested += host => _ = OpenHostTmuxDialogAsync(host);
        // These subscriptions are the only path from SSH session data into panes and are removed
        // in Shutdown.
        _ssh.OutputReceived += OnSshOutput;
        _ssh.StatusChanged += OnSshStatus;

        (_hostsTabButtonBorder, _hostsTabText) = BuildHostsTabButton();
        _tabStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The tmux button is hidden by RefreshNavTabs unless a terminal tab is active, because
        // OpenTmuxDialogAsync needs an active terminal session as its source.
        _tmuxNavButton = BuildNavActionButton("\uE81C", "Tmux 会话", "管理当前服务器的 Tmux 会话");
        AutomationProperties.SetAutomationId(_tmuxNavButton, "nav-tmux-button");
        _tmuxNavButton.Click += (_, _) => OpenTmuxDialogAsync();
        _vcodeNavButton = BuildNavActionButton("\uE943", "vcode 命令", "查看 vcode 常用命令");
        AutomationProperties.SetAutomationId(_vcodeNavButton, "nav-vcode-button");
        _vcodeNavButton.Click += (_, _) => ShowVcodeDialog();

        // 导航栏：[连接列表][标签]  ----  [Tmux 会话]
        var navContent = new Grid { Padding = new Thickness(8, 0, 8, 0) };
        // Three columns: the auto-sized left column holds the host button and tab strip, the star
        // column absorbs spare width, and the auto-sized right column keeps the action buttons
        // against the right edge.
        navContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        navContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        navContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        navContent.AddColumnChild(0, new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children = { _hostsTabButtonBorder, _tabStrip }
        }, VerticalAlignment.Stretch);
        navContent.AddColumnChild(2, new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children = { _tmuxNavButton, _vcodeNavButton }
        }, VerticalAlignment.Stretch);

        // The host list wrapper and every tab container share this grid's single cell; only
        // Visibility decides which one is on top and visible.
        _mainArea = new Grid { Background = PageBgBrush };
        _mainArea.Children.Add(WrapHostsList());

        // 全窗口最上层，承载审批浮层
        var overlayRoot = new Grid();
        // Spanning both root rows lets the overlay cover the nav bar as well as the main area;
        // being added last in the root grid puts it above both.
        Grid.SetRowSpan(overlayRoot, 2);
        AnyScpOverlay.Root = overlayRoot;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(AsRow(new Border
        {
            Height = 48,
            Background = NavBgBrush,
            BorderBrush = Slate200Brush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = navContent
        }, 0));
        root.Children.Add(AsRow(_mainArea, 1));
        root.Children.Add(overlayRoot);
        Content = root;
        // With no active tab yet, this paints the host button as active and hides the tmux button.
        RefreshNavTabs();

        // The dispatcher queue is captured here, so SSH events only reach panes after load;
        // container loading is started without awaiting, and the clipboard check waits 300 ms and
        // rechecks _disposed in case Shutdown ran meanwhile.
        Loaded += async (_, _) =>
        {
            _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            _ = LoadContainersAsync();
            await Task.Delay(300);
            if (!_disposed) await TryImportClipboardHostAsync();
        };
    }

    // 容器缓存只用于判断容器主机是否可连接。
    private async Task LoadContainersAsync()
    {
        try
        {
            // Groups are flattened into one item list for the host list; the second tuple element
            // from LoadAsync is not used, and any failure leaves the host list without container
            // data.
            var (groups, _) = await App.Services.Containers.LoadAsync(App.Services.Users.State.Username);
            if (!_disposed) _hostList.SetContainers(groups.SelectMany(g => g.Items));
        }
        catch { }
    }

    /// <summary>
    /// _disposed is set first so delayed callbacks from Loaded and OnWindowActivated see it after
    /// their delays and skip the clipboard import.
    /// </summary>
    public void Shutdown()
    {
        _disposed = true;
        _ssh.OutputReceived -= OnSshOutput;
        _ssh.StatusChanged -= OnSshStatus;
        _ssh.DisconnectAll();
        _sftp.CloseAll();
    }

    /// <summary>
    /// A pending draft is consumed synchronously and opens the host dialog at once; the clipboard
    /// is read 120 ms later on the dispatcher, and its signature check keeps it from reopening the
    /// same draft.
    /// </summary>
    internal void OnWindowActivated()
    {
        if (_disposed) return;
        var draft = AnyScpImportService.TryConsumePendingDraft();
        if (draft is not null) OpenHostDraft(draft);
        _dispatcherQueue?.TryEnqueue(async () =>
        {
            await Task.Delay(120);
            if (!_disposed) await TryImportClipboardHostAsync();
        });
    }

    private void OpenHostDraft(AnyScpHostDraft draft)
    {
        _hostList.ShowHostDialog(null, draft);
    }

    /// <summary>
    /// Reads text from the clipboard, parses it as a host draft and opens the host dialog only when
    /// the draft's signature differs from the last one; non-text content, unparseable text or any
    /// exception leave the stored signature unchanged and do nothing.
    /// </summary>
    private async Task TryImportClipboardHostAsync()
    {
        try
        {
            var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                return;
            var text = await content.GetTextAsync();
            var draft = AnyScpImportService.ParseDraft(text);
            if (draft is null) return;
            var signature = draft.Signature();
            // Example: copying one host block and switching windows twice gives the same signature
            // both times, so only the first activation opens the dialog; copying a different host
            // opens it again.
            if (signature == _lastClipboardDraftSignature) return;
            _lastClipboardDraftSignature = signature;
            OpenHostDraft(draft);
        }
        catch { }
    }

    /// <summary>
    /// The pane is looked up inside the queued callback rather than before it, so output for a pane
    /// closed between the event and the dispatch is discarded instead of written to a removed
    /// terminal.
    /// </summary>
    private void OnSshOutput(string sessionId, byte[] data)
    {
        _dispatcherQueue?.TryEnqueue(() =>
        {
            if (_panes.TryGetValue(sessionId, out var pane))
                pane.Terminal.WriteOutput(data);
        });
    }

    /// <summary>
    /// Same deferred lookup as OnSshOutput: status for a session without a registered pane is
    /// ignored.
    /// </summary>
    private void OnSshStatus(string sessionId, string status, string message)
    {
        _dispatcherQueue?.TryEnqueue(() =>
        {
            if (_panes.TryGetValue(sessionId, out var pane))
                pane.UpdateStatus(status, message);
        });
    }

    private Border WrapHostsList() => new()
    {
        Background = PageBgBrush,
        Child = _hostList
    };

    /// <summary>
    /// Shared static brushes used across all builders, so rebuilding tab buttons on each
    /// RefreshNavTabs does not allocate new brushes.
    /// </summary>
    private static readonly Brush NavBgBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
    private static readonly Brush PageBgBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 250, 252));
    private static readonly Brush Slate200Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240));
    private static readonly Brush Slate400Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 148, 163, 184));
    private static readonly Brush Slate500Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139));
    private static readonly Brush Slate600Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 71, 85, 105));
    private static readonly Brush Sky50Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 249, 255));
    private static readonly Brush Sky200Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 186, 230, 253));
    private static readonly Brush Sky300Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 125, 211, 252));
    private static readonly Brush Sky600Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 2, 132, 199));
    private static readonly Brush Sky800Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 7, 89, 133));
    private static readonly Brush WhiteBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
    private static readonly Brush Red600Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 38, 38));
    private static readonly Brush SplitHandleHover = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1F, 0x25, 0x63, 0xEB));
    private static readonly Brush TransparentBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Returns both the border and its text block so RefreshNavTabs can restyle the persistent host
    /// button without rebuilding it; tapping it goes through ShowHostsView.
    /// </summary>
    private (Border Border, TextBlock ButtonText) BuildHostsTabButton()
    {
        var text = new TextBlock
        {
            Text = "连接列表",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new FontIcon { Glyph = "\uE774", FontSize = 14, Foreground = Slate500Brush },
                text
            }
        };
        var border = new Border
        {
            Width = 144,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 0, 10, 0),
            Child = content
        };
        ToolTipService.SetToolTip(border, "连接列表");
        border.Tapped += (_, _) => ShowHostsView();
        return (border, text);
    }

    /// <summary>
    /// Clearing the active id makes RefreshNavTabs highlight the host button and ShowTabContent
    /// collapse every tab container.
    /// </summary>
    private void ShowHostsView()
    {
        _activeTabId = null;
        RefreshNavTabs();
        ShowTabContent();
    }

    /// <summary>
    /// Works for terminal and explorer ids alike; focus is only forwarded when the id belongs to a
    /// terminal tab, since explorer tabs have no pane.
    /// </summary>
    private void ActivateTab(string tabId)
    {
        _activeTabId = tabId;
        RefreshNavTabs();
        ShowTabContent();

        // 切换后把键盘焦点送进活跃会话的终端。
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is not null)
            FocusPane(tab.ActiveSessionId);
    }

    /// <summary>
    /// Rebuilds every tab button from scratch on each call, terminal tabs first and explorer tabs
    /// after, which is the same order MergedTabIds uses for the context menu's left and right
    /// ranges.
    /// </summary>
    private void RefreshNavTabs()
    {
        var hostsActive = _activeTabId is null;
        _hostsTabButtonBorder.BorderBrush = hostsActive ? Sky200Brush : Slate200Brush;
        _hostsTabButtonBorder.Background = hostsActive ? Sky50Brush : TransparentBrush;
        _hostsTabText.Foreground = hostsActive ? Sky800Brush : Slate500Brush;
        // Tmux 会话管理只能从终端页进入；连接列表页（或仅剩文件标签）时隐藏，避免误操作。
        _tmuxNavButton.Visibility = ActiveTerminalTab is null ? Visibility.Collapsed : Visibility.Visible;

        _tabStrip.Children.Clear();
        foreach (var tab in _tabs)
            _tabStrip.Children.Add(BuildTabButton(tab));
        foreach (var tab in _explorerTabs)
            _tabStrip.Children.Add(BuildExplorerTabButton(tab));
    }

    // 导航栏最右侧的图标+文字操作按钮（Tmux 会话 / vcode 命令）。
    private Button BuildNavActionButton(string glyph, string text, string tooltip)
    {
        // Icon and bold label side by side; the caller passes the glyph and text so the tmux and
        // vcode buttons share one look.
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new FontIcon { Glyph = glyph, FontSize = 14, Foreground = Slate600Brush },
                new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center }
            }
        };
        var button = new Button
        {
            Height = 32,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Slate200Brush,
            Background = WhiteBrush,
            Padding = new Thickness(10, 0, 10, 0),
            Content = content,
            UseSystemFocusVisuals = false
        };
        // Overriding these theme resource keys on the button itself changes its hover and pressed
        // look without affecting other buttons.
        button.Resources["ButtonBackgroundPointerOver"] = Sky50Brush;
        button.Resources["ButtonBorderBrushPointerOver"] = Sky300Brush;
        button.Resources["ButtonBackgroundPressed"] = Sky50Brush;
        button.Resources["ButtonBorderBrushPressed"] = Sky300Brush;
        ToolTipService.SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Builds one terminal tab button; the visible text follows the active pane's tmux session via
    /// GetTerminalTabTitle, while the tooltip shows tab.Title.
    /// </summary>
    private Border BuildTabButton(AnyScpTab tab)
    {
        var active = tab.Id == _activeTabId;
        var title = GetTerminalTabTitle(tab);
        var text = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        var closeButton = new Button
        {
            Width = 16,
            Height = 16,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE711", FontSize = 10, Foreground = Slate400Brush }
        };
        ToolTipService.SetToolTip(closeButton, "关闭终端");
        // Marking the tap handled stops it from bubbling to the border's Tapped handler, which
        // would otherwise call ActivateTab on the tab that was just closed.
        closeButton.Tapped += (_, e) =>
        {
            e.Handled = true;
            CloseTab(tab.Id);
        };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new FontIcon { Glyph = "\uE7F4", FontSize = 14, Foreground = active ? Sky800Brush : Slate500Brush },
                text,
                closeButton
            }
        };
        var border = new Border
        {
            Width = 224,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 0, 10, 0),
            BorderBrush = active ? Sky200Brush : Slate200Brush,
            Background = active ? Sky50Brush : TransparentBrush,
            Child = content
        };
        ToolTipService.SetToolTip(border, tab.Title);
        border.Tapped += (_, _) => ActivateTab(tab.Id);
        return border;
    }

    /// <summary>
    /// Same layout as a terminal tab button, but closing goes through CloseExplorerTab and the
    /// border also gets the close-tabs context menu.
    /// </summary>
    private Border BuildExplorerTabButton(AnyScpExplorerTab tab)
    {
        var active = tab.Id == _activeTabId;
        var text = new TextBlock
        {
            Text = tab.Title,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        var closeButton = new Button
        {
            Width = 16,
            Height = 16,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE711", FontSize = 10, Foreground = Slate400Brush }
        };
        ToolTipService.SetToolTip(closeButton, "关闭文件管理");
        closeButton.Tapped += (_, e) =>
        {
            e.Handled = true;
            CloseExplorerTab(tab.Id);
        };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new FontIcon { Glyph = "\uE8B7", FontSize = 14, Foreground = active ? Sky800Brush : Slate500Brush },
                text,
                closeButton
            }
        };
        var border = new Border
        {
            Width = 224,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 0, 10, 0),
            BorderBrush = active ? Sky200Brush : Slate200Brush,
            Background = active ? Sky50Brush : TransparentBrush,
            Child = content,
        };
        ToolTipService.SetToolTip(border, tab.Title);
        border.ContextFlyout = BuildTabContextMenu(tab.Id);
        border.Tapped += (_, _) => ActivateTab(tab.Id);
        return border;
    }

    /// <summary>
    /// Terminal tab ids followed by explorer tab ids; the context menu and bulk close commands all
    /// index into this order.
    /// </summary>
    private IEnumerable<string> MergedTabIds() =>
        _tabs.Select(t => t.Id).Concat(_explorerTabs.Select(t => t.Id));

    // 右键菜单：关闭当前 / 左侧 / 右侧 / 其他 / 全部 标签。
    private MenuFlyout BuildTabContextMenu(string tabId)
    {
        // The menu is built when the button is built, so index and enablement reflect the tabs at
        // that RefreshNavTabs call; every add or close rebuilds buttons and menus. Example: ids
        // [t1, t2, e1] and tabId e1 (index 2) disable "right" because 2 >= 3 - 1, while "left"
        // stays enabled.
        var ids = MergedTabIds().ToList();
        var index = ids.IndexOf(tabId);

        return new MenuFlyout
        {
            Items =
            {
                TabMenuItem("关闭当前标签", "\uE711", danger: true, disabled: false, () => CloseAnyTab(tabId)),
                TabMenuItem("关闭左侧标签", "\uE76B", danger: false, disabled: index <= 0, () => CloseTabsSide(tabId, "left")),
                TabMenuItem("关闭右侧标签", "\uE76C", danger: false, disabled: index < 0 || index >= ids.Count - 1, () => CloseTabsSide(tabId, "right")),
                TabMenuItem("关闭其他标签", "\uE8C8", danger: false, disabled: ids.Count <= 1, () => CloseTabsSide(tabId, "others")),
                TabMenuItem("关闭全部标签", "\uE74D", danger: true, disabled: ids.Count == 0, CloseAllTabs)
            }
        };
    }

    /// <summary>
    /// danger picks the red brush for both icon and text; disabled maps to IsEnabled so a menu
    /// entry with nothing to close cannot be clicked.
    /// </summary>
    private MenuFlyoutItem TabMenuItem(string text, string glyph, bool danger, bool disabled, Action onClick)
    {
        var item = new MenuFlyoutItem
        {
            Text = text,
            IsEnabled = !disabled,
            Icon = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = danger ? Red600Brush : Slate500Brush },
            Foreground = danger ? Red600Brush : Slate600Brush
        };
        item.Click += (_, _) => onClick();
        return item;
    }

    // 关闭单个标签（终端或文件）。
    private void CloseAnyTab(string tabId)
    {
        // A terminal id is recognized by membership in _tabs; any other id, including one already
        // closed, goes to CloseExplorerTab, which returns when it finds nothing.
        if (_tabs.Any(t => t.Id == tabId)) CloseTab(tabId);
        else CloseExplorerTab(tabId);
    }

    // 关闭某一侧 / 其他标签（side: left / right / others）。
    private void CloseTabsSide(string tabId, string side)
    {
        // Example: ids [t1, t2, e1] with tabId t2 (index 1): "left" closes [t1], "right" closes
        // [e1], "others" closes both; an unknown side yields an empty set and an id not found
        // returns early.
        var ids = MergedTabIds().ToList();
        var index = ids.IndexOf(tabId);
        if (index == -1) return;

        IEnumerable<string> targets = side switch
        {
            "left" => ids.Take(index),
            "right" => ids.Skip(index + 1),
            "others" => ids.Where(id => id != tabId),
            _ => []
        };
        // ToList 防止关闭过程中枚举被修改。
        foreach (var id in targets.ToList())
            CloseAnyTab(id);
    }

    private void CloseAllTabs()
    {
        // The snapshot is required because CloseAnyTab removes entries from the lists MergedTabIds
        // reads from.
        foreach (var tabId in MergedTabIds().ToList())
            CloseAnyTab(tabId);
    }

    // 每个终端标签的内容容器：通过 Visibility 切换显示，标签切换不会重建视觉树。
    private Border WrapTerminalArea(AnyScpTab tab) => new()
    {
        Padding = new Thickness(10),
        DataContext = tab
    };

    // 为终端标签创建持久内容容器并放入主区域（可见性由 ShowTabContent 切换）。
    private void EnsureTabContainer(AnyScpTab tab)
    {
        // Idempotent: repeated rebuilds of the same tab reuse its one container instead of
        // stacking more Borders in _mainArea.
        if (_tabContainers.ContainsKey(tab.Id))
            return;
        var container = WrapTerminalArea(tab);
        _tabContainers[tab.Id] = container;
        _mainArea.Children.Add(container);
    }

    // 内容区通过 Visibility 切换，切换不重建视觉树。
    private void ShowTabContent()
    {
        // Only one element ends up visible: the host list when no tab is active, otherwise the
        // single container whose key equals _activeTabId.
        _hostList.Visibility = _activeTabId is null ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (tabId, container) in _tabContainers)
            container.Visibility = tabId == _activeTabId ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (tabId, container) in _explorerContainers)
            container.Visibility = tabId == _activeTabId ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces only the container's child with a freshly built layout tree; the panes themselves
    /// are reused, so terminal state survives splits and closes.
    /// </summary>
    private void RebuildTerminalArea(AnyScpTab tab)
    {
        EnsureTabContainer(tab);
        _tabContainers[tab.Id].Child = BuildLayout(tab.Layout, tab);
        ShowTabContent();
    }

    /// <summary>
    /// Recursively turns the layout tree into controls: leaves return the existing pane from
    /// _panes, and each split node becomes a new three-cell Grid with a resize handle in the middle
    /// cell. A leaf whose session id has no pane makes the dictionary lookup throw.
    /// </summary>
    private FrameworkElement BuildLayout(AnyScpLayoutNode node, AnyScpTab tab)
    {
        switch (node)
        {
            case AnyScpPaneNode leaf:
                var pane = _panes[leaf.SessionId];
                // A pane can have only one parent; after a split or close it is still inside the
                // previous layout's grid, so it must be detached before the new grid can take it.
                Detach(pane);
                pane.SetActive(tab.ActiveSessionId == leaf.SessionId);
                return pane;
            case AnyScpSplitNode split:
                // Only the exact string "horizontal" gives side-by-side columns; any other
                // direction value is laid out as stacked rows.
                var horizontal = split.Direction == "horizontal";
                var grid = new Grid();
                // The handle is 8 pixels across but sits in a 2-pixel track, so the area that
                // reacts to the pointer is wider than the visible gap.
                var handle = new Grid
                {
                    Width = horizontal ? 8 : double.NaN,
                    Height = horizontal ? double.NaN : 8,
                    HorizontalAlignment = horizontal ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
                    VerticalAlignment = horizontal ? VerticalAlignment.Stretch : VerticalAlignment.Center
                };
                var handleBorder = new Border
                {
                    Background = TransparentBrush,
                    CornerRadius = new CornerRadius(2)
                };
                handleBorder.PointerEntered += (_, _) => handleBorder.Background = SplitHandleHover;
                handleBorder.PointerExited += (_, _) => handleBorder.Background = TransparentBrush;
                handle.Children.Add(handleBorder);
                AttachResizeHandler(handleBorder, split, grid);
                // 两个 Star 子区域（比例跟随 split.Ratio），中间为 2px 的拆分柄。
                if (horizontal)
                {
                    // Example: Ratio 0.3 gives star widths 0.3 and 0.7, so the width left after
                    // the 2-pixel track is split 3:7 between the first and second child.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(split.Ratio, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - split.Ratio, GridUnitType.Star) });
                    AddColumn(grid, BuildLayout(split.First, tab), 0);
                    AddColumn(grid, handle, 1);
                    AddColumn(grid, BuildLayout(split.Second, tab), 2);
                }
                else
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(split.Ratio, GridUnitType.Star) });
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2) });
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1 - split.Ratio, GridUnitType.Star) });
                    AddRow(grid, BuildLayout(split.First, tab), 0);
                    AddRow(grid, handle, 1);
                    AddRow(grid, BuildLayout(split.Second, tab), 2);
                }
                return grid;
            default:
                throw new ArgumentOutOfRangeException(nameof(node));
        }
    }

    /// <summary>
    /// Dragging works by capturing the pointer on press, recomputing the ratio from the pointer's
    /// position within this split's grid on each move, and notifying affected terminals once on
    /// release.
    /// </summary>
    private void AttachResizeHandler(FrameworkElement handle, AnyScpSplitNode split, Grid grid)
    {
        bool horizontal = split.Direction == "horizontal";

        handle.PointerPressed += (_, e) =>
        {
            handle.CapturePointer(e.Pointer);
            e.Handled = true;
        };

        handle.PointerMoved += (_, e) =>
        {
            // Moves without a capture, such as plain hovering, are ignored so the split only
            // changes during an active drag.
            if (handle.PointerCaptures.Count == 0) return;
            var position = e.GetCurrentPoint(grid).Position;
            var size = horizontal ? grid.ActualWidth : grid.ActualHeight;
            // Below 40 pixels along the split axis the grid is too small for a meaningful ratio,
            // so moves are ignored.
            if (size < 40) return;

            // Example: a 1000-pixel-wide horizontal grid with the pointer at X = 100 gives 0.1,
            // clamped to 0.15; at X = 600 it gives 0.6, so columns become 0.6 and 0.4 star.
            var ratio = horizontal ? position.X / size : position.Y / size;
            // The ratio is stored on the layout node itself, so the next BuildLayout for this tab
            // rebuilds with the dragged proportions.
            split.Ratio = Math.Clamp(ratio, 0.15, 0.85);
            if (horizontal)
            {
                grid.ColumnDefinitions[0].Width = new GridLength(split.Ratio, GridUnitType.Star);
                grid.ColumnDefinitions[2].Width = new GridLength(1 - split.Ratio, GridUnitType.Star);
            }
            else
            {
                grid.RowDefinitions[0].Height = new GridLength(split.Ratio, GridUnitType.Star);
                grid.RowDefinitions[2].Height = new GridLength(1 - split.Ratio, GridUnitType.Star);
            }
        };

        // Terminals below this split are told about their new size only on release, once per drag
        // rather than on every move.
        handle.PointerReleased += (_, e) =>
        {
            handle.ReleasePointerCapture(e.Pointer);
            foreach (var sessionId in AnyScpLayout.CollectSessionIds(split))
            {
                if (_panes.TryGetValue(sessionId, out var pane))
                    pane.Terminal.NotifyContainerResized();
            }
        };
    }

    /// <summary>
    /// Registers a pane under its session id and wires it to the tab it was created for; detail is
    /// empty when the tab's host is no longer in the store.
    /// </summary>
    private AnyScpTerminalPane CreatePane(AnyScpTab tab, string sessionId)
    {
        var host = _store.State.Hosts.FirstOrDefault(h => h.Id == tab.HostId);
        var detail = host is null ? "" : $"{host.Username}@{host.Host}:{host.Port}";
        var pane = new AnyScpTerminalPane(sessionId, tab.Title, detail);
        _panes[sessionId] = pane;

        // Clicking into a pane makes it the tab's active session, which also changes the tab title
        // shown when panes map to different tmux sessions.
        pane.ActivateRequested += sid =>
        {
            tab.ActiveSessionId = sid;
            RefreshPaneActiveStates(tab);
            RefreshNavTabs();
        };
        pane.SplitHorizontalRequested += source => _ = SplitPaneAsync(tab.Id, source, "horizontal");
        pane.SplitVerticalRequested += source => _ = SplitPaneAsync(tab.Id, source, "vertical");
        pane.CloseRequested += source => ClosePane(tab.Id, source);
        pane.ContextMenuRequested += (source, point) =>
        {
            if (_panes.TryGetValue(source, out var p)) p.Terminal.ShowContextMenu(point);
        };

        // The captured sessionId routes keystrokes and terminal size changes back to the same SSH
        // session that feeds this pane's output.
        pane.Terminal.InputReceived += data => _ssh.SendInput(sessionId, data);
        pane.Terminal.PtyResized += (cols, rows) => _ssh.ResizePty(sessionId, cols, rows);
        return pane;
    }

    /// <summary>
    /// Walks the sessions actually present in the layout, so a stale id without a pane is skipped,
    /// then moves focus to the active one.
    /// </summary>
    private void RefreshPaneActiveStates(AnyScpTab tab)
    {
        foreach (var sessionId in AnyScpLayout.CollectSessionIds(tab.Layout))
        {
            if (!_panes.TryGetValue(sessionId, out var pane)) continue;
            var active = sessionId == tab.ActiveSessionId;
            pane.SetActive(active);
        }
        FocusPane(tab.ActiveSessionId);
    }

    // 把键盘焦点送进指定会话的终端。
    // 延迟到当前事件处理完成之后再设置焦点。
    private void FocusPane(string sessionId)
    {
        // Unknown ids are ignored, which is what happens for explorer tabs and for panes removed
        // before the call.
        if (!_panes.TryGetValue(sessionId, out var pane)) return;
        _dispatcherQueue?.TryEnqueue(() => pane.Terminal.FocusTerminal());
    }

    /// <summary>
    /// Asks the SSH service for a new session next to the source, replaces the source leaf with a
    /// 50/50 split holding the source and the new session, makes the new pane active and rebuilds;
    /// failures are shown in the host list and leave the layout untouched.
    /// </summary>
    private async Task SplitPaneAsync(string tabId, string sourceSessionId, string direction)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is null) return;

        try
        {
            var newId = await _ssh.SplitSessionAsync(sourceSessionId, direction);
            // Example: a tab whose layout is Pane(A), split vertically, becomes Split{vertical,
            // 0.5, First: Pane(A), Second: Pane(B)} with B active.
            tab.Layout = AnyScpLayout.ReplacePane(tab.Layout, sourceSessionId, new AnyScpSplitNode
            {
                Direction = direction,
                Ratio = 0.5,
                First = new AnyScpPaneNode { SessionId = sourceSessionId },
                Second = new AnyScpPaneNode { SessionId = newId }
            });
            tab.ActiveSessionId = newId;
            // The pane must be registered before the rebuild, because BuildLayout looks every
            // leaf's session id up in _panes.
            CreatePane(tab, newId);
            RebuildTerminalArea(tab);
        }
        catch (Exception ex)
        {
            _hostList.ShowError($"分屏失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Disconnects and forgets one session, then removes its leaf; when RemovePane returns null the
    /// layout is empty and the whole tab is closed, otherwise the active session moves to the first
    /// remaining one if the closed pane was active.
    /// </summary>
    private void ClosePane(string tabId, string sessionId)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        // Ignores ids not present in this tab's layout, so a stale close request cannot disconnect
        // a session owned by another tab.
        if (tab is null || !AnyScpLayout.ContainsSession(tab.Layout, sessionId)) return;

        _ssh.Disconnect(sessionId);
        _panes.Remove(sessionId);
        var newLayout = AnyScpLayout.RemovePane(tab.Layout, sessionId);

        if (newLayout is null)
        {
            CloseTab(tabId);
            return;
        }

        tab.Layout = newLayout;
        if (tab.ActiveSessionId == sessionId)
            tab.ActiveSessionId = AnyScpLayout.FirstSessionId(newLayout)!;
        RebuildTerminalArea(tab);
    }

    // 打开终端标签页
    private void OpenTerminalTab(SavedHost host, string sessionId, string? tmuxSessionName = null)
    {
        // Without an explicit name the tab is tied to the host's base tmux session name.
        var resolvedTmuxName = tmuxSessionName ?? AnyScpTmux.BaseName(host);
        // The tab id equals the first session id; the title falls back to user@host:port only when
        // both the label and the host text are blank, otherwise the host's DisplayName is used.
        var tab = new AnyScpTab
        {
            Id = sessionId,
            Title = string.IsNullOrWhiteSpace(host.Label) && string.IsNullOrWhiteSpace(host.Host)
                ? $"{host.Username}@{host.Host}:{host.Port}"
                : host.DisplayName,
            HostId = host.Id,
            Host = host.Host,
            HostModel = host,
            Layout = new AnyScpPaneNode { SessionId = sessionId },
            ActiveSessionId = sessionId,
            ZoomedSessionId = null,
            TmuxSessionName = resolvedTmuxName,
        };
        // Every pane's session id is mapped to its tmux session name; GetTerminalTabTitle,
        // FocusOpenTmuxSession and the rename and delete sync rely on this map.
        tab.TmuxSessionsBySessionId[sessionId] = resolvedTmuxName;
        _tabs.Add(tab);
        _activeTabId = tab.Id;
        CreatePane(tab, sessionId);
        RebuildTerminalArea(tab);

        RefreshNavTabs();
    }

    /// <summary>
    /// Disconnects every session in the tab's layout, removes the tab and its container, then
    /// activates the last terminal tab, else the last explorer tab, else the host list. Example:
    /// closing t2 with tabs [t1, t2] and explorer [e1] activates t1.
    /// </summary>
    private void CloseTab(string tabId)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is null) return;

        // 断开本标签页的所有会话。
        foreach (var sid in AnyScpLayout.CollectSessionIds(tab.Layout))
        {
            _ssh.Disconnect(sid);
            _panes.Remove(sid);
        }

        _tabs.Remove(tab);
        if (_tabContainers.Remove(tabId, out var container))
            _mainArea.Children.Remove(container);
        _activeTabId = _tabs.Count > 0 ? _tabs[^1].Id
            : _explorerTabs.Count > 0 ? _explorerTabs[^1].Id : null;

        RefreshNavTabs();
        ShowTabContent();
    }

    /// <summary>
    /// Reuses an existing explorer tab for the host, refuses stopped containers and concurrent
    /// opens, then resolves credentials, opens an SFTP session and records the connection;
    /// _exploringHostId and the row's exploring state are cleared in finally on every path past the
    /// guard.
    /// </summary>
    private async Task OpenExplorerAsync(SavedHost host)
    {
        var existing = _explorerTabs.FirstOrDefault(t => t.HostId == host.Id);
        if (existing is not null)
        {
            ActivateTab(existing.Id);
            return;
        }

        if (_hostList.FindHostContainer(host) is { IsRunning: false } stoppedContainer)
        {
            _hostList.ShowError($"Container {ContainerTarget(stoppedContainer, host)} is stopped and cannot open file manager.");
            return;
        }

        if (_exploringHostId is not null)
        {
            _hostList.ShowError("File manager is opening. Please wait for the current connection to finish.");
            return;
        }

        // Set before the first await so a second request arriving during the credential prompt or
        // connect sees the guard.
        _exploringHostId = host.Id;
        _hostList.SetExploring(host.Id, true);
        try
        {
            _hostList.ClearError();
            var (password, keyPassphrase) = await ResolveCredentialsAsync(host);
            var sessionId = await _sftp.OpenAsync(host, password, keyPassphrase);
            OpenExplorerTab(host, sessionId);
            _store.RecordConnection(host.Id);
            _hostList.Refresh();
        }
        catch (ConnectCancelledException)
        {
            // 用户取消不属于错误。
        }
        catch (Exception ex)
        {
            _hostList.ShowError($"Failed to open file manager: {GetConnectErrorMessage(ex, host)}");
        }
        finally
        {
            _exploringHostId = null;
            _hostList.SetExploring(host.Id, false);
        }
    }

    /// <summary>
    /// The tab id and the explorer's session are both the SFTP session id; the container is created
    /// collapsed and made visible by ShowTabContent, then the explorer starts loading without being
    /// awaited.
    /// </summary>
    private void OpenExplorerTab(SavedHost host, string sessionId)
    {
        var explorer = new AnyScpExplorer(sessionId, host.DisplayName + " 文件(SFTP)");
        explorer.ErrorOccurred += message => _hostList.ShowError(message);

        var tab = new AnyScpExplorerTab
        {
            Id = sessionId,
            Title = host.DisplayName + " 文件(SFTP)",
            HostId = host.Id,
            Explorer = explorer
        };
        _explorerTabs.Add(tab);

        var container = new Border
        {
            Child = explorer,
            Padding = new Thickness(10),
            Visibility = Visibility.Collapsed
        };
        _explorerContainers[tab.Id] = container;
        _mainArea.Children.Add(container);

        _activeTabId = tab.Id;
        RefreshNavTabs();
        ShowTabContent();
        _ = explorer.InitializeAsync();
    }

    /// <summary>
    /// Closes the SFTP session before removing the tab, then picks the next active tab with the
    /// same fallback order as CloseTab.
    /// </summary>
    private void CloseExplorerTab(string tabId)
    {
        var tab = _explorerTabs.FirstOrDefault(t => t.Id == tabId);
        if (tab is null) return;

        _sftp.Close(tab.Id);
        _explorerTabs.Remove(tab);
        if (_explorerContainers.Remove(tabId, out var container))
            _mainArea.Children.Remove(container);

        _activeTabId = _tabs.Count > 0 ? _tabs[^1].Id
            : _explorerTabs.Count > 0 ? _explorerTabs[^1].Id : null;

        RefreshNavTabs();
        ShowTabContent();
    }

    /// <summary>
    /// Password hosts use the stored password or prompt for one; a cancelled prompt throws
    /// ConnectCancelledException up to the caller, and a failed save is ignored. Private-key hosts
    /// get a null password and the stored key passphrase, so each tuple carries only one credential
    /// kind.
    /// </summary>
    private async Task<(string? Password, string? KeyPassphrase)> ResolveCredentialsAsync(SavedHost host)
    {
        string? password = null;
        if (host.AuthType != "privateKey")
        {
            password = _store.GetPassword(host.Id);
            if (string.IsNullOrEmpty(password))
            {
                password = await PromptPasswordAsync(host);
                if (password is null)
                    throw new ConnectCancelledException();
                try { _store.SavePassword(host.Id, password); } catch { }
            }
        }
        var keyPassphrase = host.AuthType == "privateKey" ? _store.GetKeyPassphrase(host.Id) : null;
        return (password, keyPassphrase);
    }

    /// <summary>
    /// A stopped container is rejected before the busy guard, so that error shows even while
    /// another connect is running; the source group check happens inside try so finally still
    /// clears the guard and the row's connecting state.
    /// </summary>
    private async Task ConnectHostAsync(SavedHost host)
    {
        if (_hostList.FindHostContainer(host) is { IsRunning: false } stoppedContainer)
        {
            _hostList.ShowError($"Container {ContainerTarget(stoppedContainer, host)} is stopped and cannot connect.");
            return;
        }

        // 防止并发双击重复连接同一主机（也防止其他连接在飞时再开新连接）。
        if (_connectingHostId is not null)
        {
            _hostList.ShowError(ConnectBusyMessage);
            return;
        }
        _connectingHostId = host.Id;
        _hostList.SetConnecting(host.Id, true);
        _hostList.ClearError();

        try
        {
            if (SourceGroupConnectionMessage(host) is { } sourceMessage)
            {
                _hostList.ShowError(sourceMessage);
                return;
            }

            // True means the user dismissed the tmux chooser, so the connection is neither
            // recorded nor refreshed in the list.
            if (await ConnectHostTerminalAsync(host)) return;

            _store.RecordConnection(host.Id);
            _hostList.Refresh();
        }
        catch (ConnectCancelledException)
        {
            // 用户主动取消输入密码等操作，不属于连接失败，无需报错。
        }
        catch (Exception ex)
        {
            _hostList.ShowError($"Connection failed: {GetConnectErrorMessage(ex, host)}");
        }
        finally
        {
            _connectingHostId = null;
            _hostList.SetConnecting(host.Id, false);
        }
    }

    /// <summary>
    /// Returns true only when the user cancels the tmux chooser; otherwise at least one terminal
    /// tab has been opened or focused.
    /// </summary>
    private async Task<bool> ConnectHostTerminalAsync(SavedHost host)
    {
        var (password, keyPassphrase) = await ResolveCredentialsAsync(host);
        if (await ConnectHostAllTmuxSessionsAsync(host, password, keyPassphrase)) return false;

        var choice = await ChooseHostTmuxSessionBeforeConnectAsync(host, password, keyPassphrase);
        if (choice is null) return true;
        await OpenHostTerminalWithTmuxChoiceAsync(host, choice, password, keyPassphrase);
        return false;
    }

    /// <summary>
    /// Opens a tab for every existing tmux session unless a "default" or "session" preference is
    /// saved. Example: sessions [base] or [] return false; [base, x] opens two tabs with the first
    /// active; [x] opens one tab for x. When this returns false,
    /// ChooseHostTmuxSessionBeforeConnectAsync reads the list again over a new session.
    /// </summary>
    private async Task<bool> ConnectHostAllTmuxSessionsAsync(SavedHost host, string? password, string? keyPassphrase)
    {
        var preference = TmuxPreferenceStore.Get(host);
        if (preference?.Mode is "default" or "session") return false;

        var sessions = await ReadHostTmuxSessionsForConnectAsync(host, password, keyPassphrase);
        var defaultName = AnyScpTmux.BaseName(host);
        if (sessions.Count <= 1 && (sessions.Count != 1 || AnyScpTmux.SameName(sessions[0].Name, defaultName, host)))
            return false;

        for (var index = 0; index < sessions.Count; index++)
        {
            var session = sessions[index];
            // Sessions already shown in a tab are focused instead of reopened; activate is tied to
            // index 0, so if the first session was already open no newly added tab is activated
            // here.
            if (FocusOpenTmuxSession(session.Name, host))
                continue;

            AddTmuxHostTerminalTab(
                await _ssh.ConnectAsync(host, password, keyPassphrase, session.Name),
                host,
                session.Name,
                activate: index == 0);
        }
        return true;
    }

    /// <summary>
    /// Lists tmux sessions over a temporary PTY-less session and disconnects it in finally, so the
    /// listing connection does not outlive the call even when listing throws.
    /// </summary>
    private async Task<List<TmuxSessionInfo>> ReadHostTmuxSessionsForConnectAsync(
        SavedHost host, string? password, string? keyPassphrase)
    {
        var sessionId = await _ssh.ConnectNoPtyAsync(host, password, keyPassphrase);
        try { return await _ssh.ListTmuxSessionsAsync(sessionId); }
        finally { if (sessionId.Length > 0) _ssh.Disconnect(sessionId); }
    }

    /// <summary>
    /// Resolves which tmux session a single connect should attach to: a "default" preference skips
    /// the listing, no sessions or only the base-named one picks the default, a remembered session
    /// still present is reused, and otherwise the user chooses in a dialog whose null result means
    /// cancel.
    /// </summary>
    private async Task<TmuxConnectChoice?> ChooseHostTmuxSessionBeforeConnectAsync(
        SavedHost host, string? password, string? keyPassphrase)
    {
        var preference = TmuxPreferenceStore.Get(host);
        if (preference?.Mode == "default")
            return new TmuxConnectChoice("default", AnyScpTmux.BaseName(host));

        var sessions = await ReadHostTmuxSessionsForConnectAsync(host, password, keyPassphrase);
        var defaultName = AnyScpTmux.BaseName(host);
        if (sessions.Count == 0 || (sessions.Count == 1 && AnyScpTmux.SameName(sessions[0].Name, defaultName, host)))
            return new TmuxConnectChoice("default", defaultName);

        if (GetRememberedTmuxConnectChoice(host, sessions) is { } remembered)
            return remembered;

        return await new AnyScpTmuxConnectDialog(host, sessions).ShowAsync();
    }

    /// <summary>
    /// A remembered "session" preference only applies while that session still exists on the
    /// server; if it was removed, null is returned and the caller shows the chooser.
    /// </summary>
    private static TmuxConnectChoice? GetRememberedTmuxConnectChoice(
        SavedHost host, List<TmuxSessionInfo> sessions)
    {
        var preference = TmuxPreferenceStore.Get(host);
        if (preference is null) return null;
        if (preference.Mode == "default")
            return new TmuxConnectChoice("default", AnyScpTmux.BaseName(host));
        if (preference.Mode == "session")
        {
            var match = sessions.FirstOrDefault(item =>
                AnyScpTmux.SameName(item.Name, preference.SessionName!, host));
            if (match is not null) return new TmuxConnectChoice("session", match.Name);
        }
        return null;
    }

    /// <summary>
    /// "session" choices open a tab titled by the tmux name through AddTmuxHostTerminalTab; any
    /// other mode attaches to the host's base name through OpenTerminalTab, titled by the host.
    /// Both first try to focus an already open tab for that name.
    /// </summary>
    private async Task OpenHostTerminalWithTmuxChoiceAsync(
        SavedHost host, TmuxConnectChoice choice, string? password, string? keyPassphrase)
    {
        if (choice.Mode == "session")
        {
            if (FocusOpenTmuxSession(choice.SessionName, host)) return;
            AddTmuxHostTerminalTab(
                await _ssh.ConnectAsync(host, password, keyPassphrase, choice.SessionName),
                host,
                choice.SessionName,
                activate: true);
            return;
        }

        var defaultName = AnyScpTmux.BaseName(host);
        if (FocusOpenTmuxSession(defaultName, host)) return;
        var sessionId = await _ssh.ConnectAsync(host, password, keyPassphrase, defaultName);
        OpenTerminalTab(host, sessionId, defaultName);
    }

    /// <summary>
    /// Known timeout and connection-failure texts are matched case-insensitively for two phrases
    /// and exactly for the other two, then replaced with a hint naming the host by label, host name
    /// or "this host"; any other message passes through unchanged.
    /// </summary>
    private static string GetConnectErrorMessage(Exception exception, SavedHost host)
    {
        var message = exception.Message;
        var normalized = message.ToLowerInvariant();
        if (normalized.Contains("connection failed")
            || message.Contains("由于连接方在一段时间后没有正确答复", StringComparison.Ordinal)
            || message.Contains("connected host failed to respond", StringComparison.Ordinal)
            || normalized.Contains("connection attempt failed"))
        {
            var targetName = host.Label is { Length: > 0 } label
                ? label
                : host.Host is { Length: > 0 } hostName ? hostName : "this host";
            return $"Unable to connect to {targetName}. Please connect to the related BRIVIVIO group first, then open SSH again.";
        }
        return message;
    }

    // 源主机对应组网未连接时直接阻止连接。
    private static string? SourceGroupConnectionMessage(SavedHost host)
    {
        // Hosts without a group id connect freely; otherwise the id must appear in the connected
        // group list under an ordinal, case-sensitive comparison, and the message names the group
        // by its name or, when that is empty, by its id.
        if (host.DnetGroupId is not { Length: > 0 } groupId) return null;
        var connected = EdgeContextFiles.LoadConnectedGroups();
        if (connected.Contains(groupId, StringComparer.Ordinal)) return null;
        var groupName = host.DnetGroupName is { Length: > 0 } name ? name : groupId;
        return $"Source group {groupName} is not connected. Connect the group first.";
    }

    // 取容器的显示名称，用于错误提示。
    private static string ContainerTarget(ContainerOption container, SavedHost host) =>
        container.DisplayName is { Length: > 0 } name ? name
        : container.Name is { Length: > 0 } raw ? raw
        : host.Label is { Length: > 0 } label ? label : host.Host;

    /// <summary>
    /// Returns null when the dialog is dismissed or the box is left empty, which
    /// ResolveCredentialsAsync turns into a cancel; XamlRoot ties the ContentDialog to this
    /// control's window.
    /// </summary>
    private async Task<string?> PromptPasswordAsync(SavedHost host)
    {
        var passwordBox = new PasswordBox { PlaceholderText = "输入 SSH 密码" };
        var dialog = new ContentDialog
        {
            Title = $"连接 {host.DisplayName}",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"{host.Username}@{host.Host}:{host.Port} 未保存密码，请输入：",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Slate500Brush
                    },
                    passwordBox
                }
            },
            PrimaryButtonText = "连接",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary && passwordBox.Password.Length > 0
            ? passwordBox.Password
            : null;
    }

    /// <summary>
    /// Null on the host list and whenever an explorer tab is active, since explorer ids are not in
    /// _tabs.
    /// </summary>
    private AnyScpTab? ActiveTerminalTab =>
        _activeTabId is null ? null : _tabs.FirstOrDefault(t => t.Id == _activeTabId);

    // 当前激活终端标签下的 SSH 会话 id，没有则返回空串。
    private string? GetActiveSshSessionId()
    {
        // Falls back to the layout's first session when the active id is empty; callers test the
        // result's length rather than null.
        var tab = ActiveTerminalTab;
        if (tab is null) return "";
        return tab.ActiveSessionId.Length > 0 ? tab.ActiveSessionId : AnyScpLayout.FirstSessionId(tab.Layout) ?? "";
    }

    /// <summary>
    /// Title resolution order: the tmux name mapped to the given or active session, then the tab's
    /// own tmux name, then tab.Title. Example: a tab whose active pane maps to "logs" shows the
    /// display name for "logs" even if the tab was opened for another session.
    /// </summary>
    private static string? GetTerminalTabTitle(AnyScpTab? tab, string? activeSessionId = null)
    {
        if (tab is null) return null;
        var sessionId = activeSessionId ?? tab.ActiveSessionId;
        var sessionName = sessionId is { Length: > 0 } needle
            && tab.TmuxSessionsBySessionId.TryGetValue(needle, out var name) && name.Length > 0
            ? name : tab.TmuxSessionName ?? "";
        return sessionName.Length == 0 ? tab.Title : AnyScpTmux.DisplayName(sessionName, tab.HostModel);
    }

    /// <summary>
    /// Saved ids win when both sides have one; hosts without ids match on host, port and username
    /// together.
    /// </summary>
    private static bool SameHost(SavedHost? left, SavedHost? right)
    {
        if (left is null || right is null) return false;
        if (left.Id.Length > 0 && right.Id.Length > 0) return left.Id == right.Id;
        return left.Host == right.Host && left.Port == right.Port && left.Username == right.Username;
    }

    /// <summary>
    /// Used for host-level connects; activate is false for all but the first tab when
    /// ConnectHostAllTmuxSessionsAsync opens several sessions at once.
    /// </summary>
    private void AddTmuxHostTerminalTab(string sessionId, SavedHost host, string tmuxSessionName, bool activate = true)
    {
        var tab = new AnyScpTab
        {
            Id = sessionId,
            Title = AnyScpTmux.DisplayName(tmuxSessionName, host),
            HostId = host.Id,
            Host = host.Host,
            HostModel = host,
            Layout = new AnyScpPaneNode { SessionId = sessionId },
            ActiveSessionId = sessionId,
            ZoomedSessionId = null,
            TmuxSessionName = tmuxSessionName,
        };
        tab.TmuxSessionsBySessionId[sessionId] = tmuxSessionName;
        _tabs.Add(tab);
        if (activate)
            _activeTabId = tab.Id;
        CreatePane(tab, sessionId);
        RebuildTerminalArea(tab);
        RefreshNavTabs();
    }

    /// <summary>
    /// Opens a tab for a tmux session created through an existing terminal's session, copying host
    /// identity from that source tab, and activates it.
    /// </summary>
    private void AddTmuxTerminalTab(string sessionId, AnyScpTab sourceTab, string tmuxSessionName)
    {
        var tab = new AnyScpTab
        {
            Id = sessionId,
            Title = AnyScpTmux.DisplayName(tmuxSessionName, sourceTab.HostModel),
            HostId = sourceTab.HostId,
            Host = sourceTab.Host,
            HostModel = sourceTab.HostModel,
            Layout = new AnyScpPaneNode { SessionId = sessionId },
            ActiveSessionId = sessionId,
            ZoomedSessionId = null,
            TmuxSessionName = tmuxSessionName,
        };
        tab.TmuxSessionsBySessionId[sessionId] = tmuxSessionName;
        _tabs.Add(tab);
        _activeTabId = tab.Id;
        CreatePane(tab, sessionId);
        RebuildTerminalArea(tab);
        RefreshNavTabs();
    }

    /// <summary>
    /// Looks for an open tab on the same host whose session map, or whose own tmux name, matches
    /// the sanitized name; the first match in _tabs order gets that session made active, its title
    /// refreshed and its tab activated, and the tmux dialog is closed.
    /// </summary>
    private bool FocusOpenTmuxSession(string name, SavedHost? host = null)
    {
        host ??= _tmuxDialogHost ?? ActiveTerminalTab?.HostModel;
        if (host is null || string.IsNullOrWhiteSpace(name)) return false;
        var targetName = AnyScpTmux.SanitizeName(name);
        foreach (var tab in _tabs)
        {
            if (!SameHost(tab.HostModel, host)) continue;
            // FirstOrDefault on the map yields a default pair with a null Key when nothing
            // matches, which falls through to the tab-level name mapped to the tab id, or "" to
            // skip the tab.
            var sessionId = tab.TmuxSessionsBySessionId.FirstOrDefault(pair =>
                AnyScpTmux.SameName(pair.Value, targetName, host)).Key
                ?? (AnyScpTmux.SameName(tab.TmuxSessionName, targetName, host) ? tab.Id : "");
            if (sessionId.Length == 0) continue;
            tab.ActiveSessionId = sessionId;
            tab.Title = GetTerminalTabTitle(tab, sessionId)!;
            ActivateTab(tab.Id);
            CloseTmuxDialog();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Host-mode dialogs use their hidden session; terminal-mode dialogs use the active terminal's
    /// session, which is empty on the host list.
    /// </summary>
    private string GetTmuxSourceSessionId() =>
        _tmuxSourceSessionId.Length > 0 ? _tmuxSourceSessionId : GetActiveSshSessionId()!;

    private static string TmuxDialogSubtitle(SavedHost host)
    {
        var targetName = host.Label is { Length: > 0 } label ? label : host.Host;
        return string.IsNullOrEmpty(targetName)
            ? "恢复、重命名或删除服务器上的终端现场"
            : $"管理 {targetName} 上的 Tmux 会话，点击会话即可切换";
    }

    /// <summary>
    /// Closing any previous dialog first also disconnects its hidden session and resets mode,
    /// source id and cached list before the new dialog is stored.
    /// </summary>
    private void ShowTmuxDialog(SavedHost host)
    {
        CloseTmuxDialog();
        _tmuxDialogHost = host;
        var dialog = new AnyScpTmuxManageDialog(host, TmuxDialogSubtitle(host));
        WireTmuxDialog(dialog);
        dialog.SetNewName(AnyScpTmux.BaseName(host) + "-work");
        dialog.SetLoading(true);
        _tmuxDialog = dialog;
        dialog.Panel.Show();
    }

    /// <summary>
    /// The field is cleared before the panel closes, so if closing raises Dismissed, the
    /// ReferenceEquals check in WireTmuxDialog fails and this method is not re-entered.
    /// </summary>
    private void CloseTmuxDialog()
    {
        var dialog = _tmuxDialog;
        _tmuxDialog = null;
        // 隐藏的管理会话不属于 UI，关闭对话框时清理，避免悬挂的 SSH 连接。
        CleanupHostTmuxManagementSession();
        dialog?.Panel.Close();
        _tmuxDialogHost = null;
        _tmuxSourceMode = "terminal";
        _tmuxSourceSessionId = "";
        _tmuxSessions = new List<TmuxSessionInfo>();
    }

    private void WireTmuxDialog(AnyScpTmuxManageDialog dialog)
    {
        // Every dialog action starts a fire-and-forget task; each task catches its own errors and
        // reports them in the dialog.
        dialog.OpenRequested += name => _ = OpenNamedTmuxSessionAsync(name);
        dialog.RefreshRequested += () => _ = LoadTmuxSessionsAsync();
        dialog.RenameRequested += (oldName, newValue) => _ = RenameTmuxSessionAsync(oldName, newValue);
        dialog.DeleteRequested += name => _ = DeleteTmuxSessionAsync(name);
        // 只在当前对话框关闭时清理状态。
        dialog.Dismissed += () =>
        {
            if (!ReferenceEquals(_tmuxDialog, dialog)) return;
            CloseTmuxDialog();
        };
    }

    // 由主机页发起的 tmux 管理会话是隐藏的 SSH 会话；关闭对话框时必须断开，否则悬空。
    private void CleanupHostTmuxManagementSession()
    {
        // Only host-mode sessions are disconnected; in terminal mode the source is a visible
        // terminal that must stay open, but the id is cleared in both modes.
        var wasHost = _tmuxSourceMode == "host" && _tmuxSourceSessionId.Length > 0;
        var id = _tmuxSourceSessionId;
        _tmuxSourceSessionId = "";
        if (wasHost) _ssh.Disconnect(id);
    }

    /// <summary>
    /// Opens the dialog against the active terminal's host and marks the current tmux session;
    /// source mode and cached list are reset before listing through the active session.
    /// </summary>
    private async Task OpenTmuxDialogAsync()
    {
        var tab = ActiveTerminalTab;
        if (tab is null) return;
        CleanupHostTmuxManagementSession();
        ShowTmuxDialog(tab.HostModel);
        _tmuxDialog?.SetCurrentSessionName(tab.TmuxSessionsBySessionId.GetValueOrDefault(tab.ActiveSessionId) ?? tab.TmuxSessionName ?? "");
        _tmuxSourceMode = "terminal";
        _tmuxSourceSessionId = "";
        _tmuxSessions = new List<TmuxSessionInfo>();
        await LoadTmuxSessionsAsync();
    }

    // 主机页入口：无 PTY 连接主机的 tmux server，会话切换建在真 ssh 终端。
    private async Task OpenHostTmuxDialogAsync(SavedHost host)
    {
        // Hosts without an id are ignored; otherwise a new hidden PTY-less session is opened for
        // listing, a cancelled credential prompt closes the dialog and other failures show an
        // empty list with the error.
        if (host.Id.Length == 0) return;
        // 已有同一主机的管理弹框时不重复读取。
        if (_tmuxDialog is not null
            && _tmuxDialogHost?.Id == host.Id
            && _tmuxSourceMode == "host") return;
        CleanupHostTmuxManagementSession();
        ShowTmuxDialog(host);
        _tmuxSourceMode = "host";
        _tmuxSourceSessionId = "";
        _tmuxSessions = new List<TmuxSessionInfo>();
        try
        {
            var (password, keyPassphrase) = await ResolveCredentialsAsync(host);
            var sessionId = await _ssh.ConnectNoPtyAsync(host, password, keyPassphrase);
            // Stored right after connecting, before listing, so that even if listing fails the
            // session is still disconnected when the dialog closes.
            _tmuxSourceSessionId = sessionId;
            var sessions = await _ssh.ListTmuxSessionsAsync(sessionId);
            _tmuxSessions = sessions;
            _tmuxDialog?.SetSessions(sessions);
            EnsureNewTmuxSessionNameAvailable(host);
            _tmuxDialog?.SetLoading(false);
        }
        catch (ConnectCancelledException) { CloseTmuxDialog(); }
        catch (Exception ex)
        {
            _tmuxSessions = new List<TmuxSessionInfo>();
            _tmuxDialog?.SetSessions(Array.Empty<TmuxSessionInfo>());
            _tmuxDialog?.SetError($"读取主机 Tmux 会话失败：{ex.Message}");
            _tmuxDialog?.SetLoading(false);
        }
    }

    /// <summary>
    /// Does nothing, not even toggling the loading state, when there is no source session; on
    /// failure the cached list is cleared so name checks do not use stale sessions.
    /// </summary>
    private async Task LoadTmuxSessionsAsync()
    {
        var sourceSessionId = GetTmuxSourceSessionId();
        if (sourceSessionId.Length == 0) return;

        _tmuxDialog?.SetLoading(true);
        _tmuxDialog?.SetError(null);
        try
        {
            var sessions = await _ssh.ListTmuxSessionsAsync(sourceSessionId);
            _tmuxSessions = sessions;
            _tmuxDialog?.SetSessions(sessions);
            EnsureNewTmuxSessionNameAvailable();
            _tmuxDialog?.SetLoading(false);
        }
        catch (Exception ex)
        {
            _tmuxSessions = new List<TmuxSessionInfo>();
            _tmuxDialog?.SetSessions(Array.Empty<TmuxSessionInfo>());
            _tmuxDialog?.SetError($"Failed to read Tmux sessions: {ex.Message}");
            _tmuxDialog?.SetLoading(false);
        }
    }

    /// <summary>
    /// Keeps the suggested new-session name unique. Example: with "base-work" already on the
    /// server, SetNewName receives AnyScpTmux.NextAvailableName's alternative; an empty field is
    /// treated as base name plus "-work".
    /// </summary>
    private void EnsureNewTmuxSessionNameAvailable(SavedHost? host = null)
    {
        host ??= _tmuxDialogHost;
        if (_tmuxDialog is null || host is null) return;
        var requestedName = _tmuxDialog.CurrentNewName;
        if (requestedName.Length == 0)
            requestedName = AnyScpTmux.BaseName(host) + "-work";
        if (_tmuxSessions.Any(session => AnyScpTmux.SameName(session.Name, requestedName, host)))
            _tmuxDialog.SetNewName(AnyScpTmux.NextAvailableName(requestedName, _tmuxSessions, host));
    }

    /// <summary>
    /// Resolves the clicked or typed name, focuses an already open tab if there is one, otherwise
    /// opens a new tab; the dialog closes only after a successful open, and the opening flag and
    /// loading state reset in finally on every path past the guard.
    /// </summary>
    private async Task OpenNamedTmuxSessionAsync(string name)
    {
        if (_tmuxOpening) return;
        var sourceTab = ActiveTerminalTab;
        var host = _tmuxDialogHost ?? sourceTab?.HostModel;
        if (host is null) return;

        var safeName = AnyScpTmux.ResolveName(name, host, _tmuxSessions);
        var sourceSessionId = GetTmuxSourceSessionId();
        if (sourceSessionId.Length == 0 || safeName.Length == 0) return;
        if (FocusOpenTmuxSession(safeName, host)) return;

        _tmuxOpening = true;
        _tmuxDialog?.SetLoading(true);
        _tmuxDialog?.SetError(null);
        try
        {
            // Host mode opens a full PTY SSH connection attached to the named session and records
            // it like a normal connect; terminal mode asks the source session to start or attach
            // it with the host's default shell.
            if (_tmuxSourceMode == "host" && host.Id.Length > 0)
            {
                var (password, keyPassphrase) = await ResolveCredentialsAsync(host);
                var sessionId = await _ssh.ConnectAsync(host, password, keyPassphrase, safeName);
                AddTmuxHostTerminalTab(sessionId, host, safeName);
                _store.RecordConnection(host.Id);
                _hostList.Refresh();
            }
            else
            {
                // Returning from inside try still runs finally, so the opening flag and loading
                // state are reset.
                if (sourceTab is null) return;
                var sessionId = await _ssh.OpenTmuxSessionAsync(sourceSessionId, safeName, host.DefaultShell);
                AddTmuxTerminalTab(sessionId, sourceTab, safeName);
            }
            CloseTmuxDialog();
        }
        catch (ConnectCancelledException) { }
        catch (Exception ex) { _tmuxDialog?.SetError($"Failed to open Tmux session: {ex.Message}"); }
        finally
        {
            _tmuxOpening = false;
            _tmuxDialog?.SetLoading(false);
        }
    }

    /// <summary>
    /// Empty, unchanged or unresolvable renames just end editing; a successful rename updates open
    /// tabs first and then reloads the list.
    /// </summary>
    private async Task RenameTmuxSessionAsync(string oldName, string newValue)
    {
        var sourceSessionId = GetTmuxSourceSessionId();
        var safeNewName = AnyScpTmux.SanitizeName(newValue);
        var host = _tmuxDialogHost ?? ActiveTerminalTab?.HostModel;
        if (host is null || sourceSessionId.Length == 0 || safeNewName.Length == 0 || safeNewName == oldName)
        {
            _tmuxDialog?.EndRename();
            return;
        }

        _tmuxDialog?.SetActionSessionName(oldName);
        _tmuxDialog?.SetError(null);
        try
        {
            await _ssh.RenameTmuxSessionAsync(sourceSessionId, oldName, safeNewName);
            SyncOpenTmuxSessionName(oldName, safeNewName, host);
            _tmuxDialog?.EndRename();
            await LoadTmuxSessionsAsync();
        }
        catch (Exception ex) { _tmuxDialog?.SetError($"重命名 Tmux 会话失败：{ex.Message}"); }
        finally { _tmuxDialog?.SetActionSessionName(null); }
    }

    /// <summary>
    /// Rewrites every session-map entry equal to the old name, then retitles the tab when its own
    /// tmux name was the old one or its map now holds the new one. Example: a tab mapping s1 to "a"
    /// renamed to "b" maps s1 to "b" and is retitled.
    /// </summary>
    private void SyncOpenTmuxSessionName(string oldName, string nextName, SavedHost? host = null)
    {
        host ??= _tmuxDialogHost ?? ActiveTerminalTab?.HostModel;
        if (host is null) return;
        foreach (var tab in _tabs)
        {
            if (!SameHost(tab.HostModel, host)) continue;
            foreach (var key in tab.TmuxSessionsBySessionId.Keys.ToList())
            {
                if (tab.TmuxSessionsBySessionId[key] == oldName)
                    tab.TmuxSessionsBySessionId[key] = nextName;
            }
            if (tab.TmuxSessionName != oldName && !tab.TmuxSessionsBySessionId.Values.Contains(nextName))
                continue;
            if (tab.TmuxSessionName == oldName) tab.TmuxSessionName = nextName;
            tab.Title = GetTerminalTabTitle(tab)!;
        }
        RefreshNavTabs();
    }

    // 强制结束远端会话后，将当前已查看该会话的终端标签页一起关闭。
    private void CloseOpenTmuxSessionTabs(string name, SavedHost? host = null)
    {
        // Targets are gathered before closing because ClosePane can remove whole tabs from _tabs.
        host ??= _tmuxDialogHost ?? ActiveTerminalTab?.HostModel;
        if (host is null) return;

        var targets = new List<(string TabId, string SessionId)>();
        foreach (var tab in _tabs.ToList())
        {
            if (!SameHost(tab.HostModel, host)) continue;
            var sessionIds = tab.TmuxSessionsBySessionId
                .Where(pair => pair.Value == name)
                .Select(pair => pair.Key)
                .ToList();
            // Mapped sessions are closed pane by pane; a tab matching only by its own tmux name is
            // closed through its first pane id, which equals the tab id.
            if (sessionIds.Count > 0)
                targets.AddRange(sessionIds.Select(sessionId => (tab.Id, sessionId)));
            else if (tab.TmuxSessionName == name)
                targets.Add((tab.Id, tab.Id));
        }

        foreach (var (tabId, sessionId) in targets)
            ClosePane(tabId, sessionId);
    }

    /// <summary>
    /// Kills the session remotely, reloads the list, then closes tabs viewing it; the deleted name
    /// is compared as-is, without the sanitizing used for opening.
    /// </summary>
    private async Task DeleteTmuxSessionAsync(string name)
    {
        var sourceSessionId = GetTmuxSourceSessionId();
        if (sourceSessionId.Length == 0 || name.Length == 0) return;

        _tmuxDialog?.SetActionSessionName(name);
        _tmuxDialog?.SetError(null);
        try
        {
            await _ssh.DeleteTmuxSessionAsync(sourceSessionId, name);
            _tmuxDialog?.EndRename();
            await LoadTmuxSessionsAsync();
            CloseOpenTmuxSessionTabs(name);
        }
        catch (Exception ex) { _tmuxDialog?.SetError($"删除 Tmux 会话失败：{ex.Message}"); }
        finally { _tmuxDialog?.SetActionSessionName(null); }
    }

    /// <summary>
    /// Each click creates a new vcode dialog; it closes itself when it raises CloseRequested.
    /// </summary>
    private void ShowVcodeDialog()
    {
        var dialog = new AnyScpVcodeDialog();
        dialog.CloseRequested += () => dialog.Close();
        dialog.Show();
    }

    /// <summary>
    /// Removes an element from a Panel, Border or ContentControl parent so it can be reparented; a
    /// parent of any other kind is left untouched.
    /// </summary>
    private static void Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel p:
                p.Children.Remove(element);
                break;
            case Border { Child: var c } when c == element:
                ((Border)element.Parent).Child = null;
                break;
            case ContentControl { Content: var def } when def == element:
                ((ContentControl)element.Parent).Content = null;
                break;
        }
    }

    /// <summary>
    /// Sets the attached Grid.Row and returns the same element so it can be added inline.
    /// </summary>
    private static FrameworkElement AsRow(FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        return element;
    }

    /// <summary>
    /// Column placement and insertion in one step; BuildLayout uses it for horizontal splits.
    /// </summary>
    private static void AddColumn(Grid grid, FrameworkElement child, int column)
    {
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>
    /// Row placement and insertion in one step; BuildLayout uses it for vertical splits.
    /// </summary>
    private static void AddRow(Grid grid, FrameworkElement child, int row)
    {
        Grid.SetRow(child, row);
        grid.Children.Add(child);
    }

    /// <summary>用于沿调用栈抛出的连接取消哨兵异常。</summary>
    private sealed class ConnectCancelledException : Exception;
}
