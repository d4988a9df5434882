/*
 * Builds a browser for saved SSH hosts in code rather than markup: a toolbar, a search box,
 * recent-connection chips, group cards and host cards, all read from an AnyScpStore. Every state
 * change (search text, selected group, connecting or exploring host, error) sets a field and calls
 * Rebuild, which discards and regenerates the whole tree from the store. The view never opens
 * sessions itself. Clicks and menu items raise ConnectRequested, ExplorerRequested or
 * TmuxRequested, and the owner reports progress back through SetConnecting and SetExploring.
 * Edits, duplicates and deletions go to the store and are followed by a Rebuild, and the card
 * grids lay themselves out again on each size change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Services.Api;
using ZalraDex.Stores;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// The view keeps no per-card state. Each card closure captures the SavedHost or HostGroup it was
/// built from, so handlers act on the objects read during the latest Rebuild.
/// </summary>
public sealed class AnyScpHostListView : UserControl
{
    /// <summary>
    /// Eight hex colour strings. ColorForHost picks one of them by hash for hosts that have no
    /// stored Color. Adding or reordering entries changes the colour that existing hosts get.
    /// </summary>
    private static readonly string[] ColorOptions =
    {
        "#ef4444", "#f97316", "#eab308", "#22c55e", "#06b6d4", "#3b82f6", "#8b5cf6", "#ec4899",
    };

    /// <summary>
    /// The brushes are shared static instances reused by every rebuilt element. That keeps each
    /// Rebuild from allocating a fresh brush for the common colours.
    /// </summary>
    private static readonly Brush Slate300Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 203, 213, 225));
    private static readonly Brush Slate400Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 148, 163, 184));
    private static readonly Brush Slate500Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139));
    private static readonly Brush Slate700Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 51, 65, 85));
    private static readonly Brush Blue500Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 59, 130, 246));
    private static readonly Brush Blue600Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 37, 99, 235));
    private static readonly Brush Sky50Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 249, 255));
    private static readonly Brush WhiteBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
    private static readonly Brush Red50Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 254, 242, 242));
    private static readonly Brush Red700Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 185, 28, 28));
    private static readonly Brush TransparentBrush = new SolidColorBrush(Colors.Transparent);

    /// <summary>
    /// The source of hosts, groups and lookups. This view mutates it directly for duplicate and
    /// delete, and passes it to the dialogs for create and edit.
    /// </summary>
    private readonly AnyScpStore _store;
    /// <summary>
    /// The single panel that Rebuild empties and refills. Everything visible below the scroll
    /// viewer hangs from it.
    /// </summary>
    private readonly StackPanel _contentHost = new StackPanel { Spacing = 0 };
    /// <summary>
    /// The untrimmed search text as typed. It survives Rebuild so the recreated TextBox can be
    /// seeded with it, and FilteredHosts trims it before matching.
    /// </summary>
    private string _keyword = "";
    /// <summary>
    /// Set by a keystroke just before Rebuild. The next TextBox created then reclaims focus,
    /// because the old one was discarded along with the tree.
    /// </summary>
    private bool _restoreSearchFocus;
    /// <summary>
    /// A null value shows all hosts. Otherwise the host list is limited to that group, the subtitle
    /// changes and an "all hosts" button appears.
    /// </summary>
    private string? _selectedGroupId;
    /// <summary>
    /// Only one host can be marked as connecting at a time. Any non-null value also disables the
    /// connect and Tmux menu items for every host.
    /// </summary>
    private string? _connectingHostId;
    private string? _exploringHostId;
    private string? _error;
    /// <summary>
    /// Replaced wholesale by SetContainers. GetHostContainer scans it to decide whether a host maps
    /// to a stopped container.
    /// </summary>
    private List<ContainerOption> _containers = new();

    /// <summary>
    /// These events are raised with the host that was clicked or chosen. Subscribers decide how to
    /// connect, open files or list Tmux sessions.
    /// </summary>
    public event Action<SavedHost>? ConnectRequested;
    public event Action<SavedHost>? ExplorerRequested;
    public event Action<SavedHost>? TmuxRequested;

    public AnyScpHostListView(AnyScpStore store)
    {
        _store = store;

        var scrollViewer = new ScrollViewer();
        // The centred 1060-wide grid with 28 of horizontal padding on each side leaves about 1004
        // for content. That width feeds the column count in PopulateGrid.
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        grid.Children.Add(new Grid
        {
            Width = 1060,
            Padding = new Thickness(28, 24, 28, 24),
            Children = { _contentHost },
        });
        scrollViewer.Content = grid;
        Content = scrollViewer;
        // The first Refresh builds the initial tree, so the control shows content before any
        // caller acts on it.
        Refresh();
    }

    public void Refresh()
    {
        // Refresh only resets the error and redraws from current store state. It does not reload
        // the store.
        _error = null;
        Rebuild();
    }

    public void SetConnecting(string? hostId, bool connecting)
    {
        // When connecting is false the field is cleared whatever hostId is passed. For example,
        // SetConnecting("b", false) also ends the spinner for host "a".
        _connectingHostId = connecting ? hostId : null;
        Rebuild();
    }

    public void SetExploring(string? hostId, bool exploring)
    {
        // Follows the same rule as SetConnecting: a false flag clears the exploring host
        // regardless of the id given.
        _exploringHostId = exploring ? hostId : null;
        Rebuild();
    }

    public void ShowError(string message)
    {
        _error = message;
        Rebuild();
    }

    public void ClearError()
    {
        _error = null;
        Rebuild();
    }

    /// <summary>
    /// Rebuild builds the sections in a fixed order: toolbar, search box, recent chips, groups,
    /// hosts, then an error banner at the bottom. Because all children are cleared first, any
    /// element reference from an earlier build, including the search TextBox, is dead afterwards.
    /// </summary>
    private void Rebuild()
    {
        _contentHost.Children.Clear();

        var hosts = FilteredHosts();
        // Groups are shown by SortOrder. This ordering applies only to the group cards, not to the
        // hosts inside them.
        var groups = _store.State.Groups.OrderBy(g => g.SortOrder).ToList();
        // When FindGroup yields no group, the subtitle and host section header fall back to their
        // default text. The "all hosts" button still depends on _selectedGroupId itself.
        var selectedGroup = _store.FindGroup(_selectedGroupId);

        // Toolbar: heading + actions
        var toolbar = new Grid { Margin = new Thickness(0, 0, 0, 20) };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel { Spacing = 4 };
        titleStack.Children.Add(new TextBlock
        {
            Text = "主机",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = Slate700Brush,
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = selectedGroup is null ? "管理已保存的 SSH 主机，右键卡片可打开更多操作。" : $"正在查看「{selectedGroup.Name}」分组",
            FontSize = 14,
            Foreground = Slate500Brush,
        });
        toolbar.AddColumnChild(0, titleStack);

        var toolbarActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // The "all hosts" button appears only while a group filter is active. Clicking it clears
        // the filter and redraws.
        if (_selectedGroupId is not null)
        {
            toolbarActions.Children.Add(OutlinedButton("\uE72B", "全部主机", () =>
            {
                _selectedGroupId = null;
                Rebuild();
            }));
        }

        // The refresh button goes through Refresh rather than Rebuild, so it also clears any error
        // banner.
        toolbarActions.Children.Add(OutlinedButton("\uE72C", "刷新", Refresh));
        toolbarActions.Children.Add(OutlinedButton("\uE8F4", "新增分组", () => ShowGroupDialog(null)));
        toolbarActions.Children.Add(PrimaryButton("\uE710", "新增主机", () => ShowHostDialog(null)));
        toolbar.AddColumnChild(1, toolbarActions);

        _contentHost.Children.Add(toolbar);

        // Search box
        var searchBox = new Border
        {
            Height = 40,
            CornerRadius = new CornerRadius(8),
            BorderBrush = Slate300Brush,
            BorderThickness = new Thickness(1),
            Background = WhiteBrush,
            Margin = new Thickness(0, 0, 0, 24),
        };

        var searchInner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Padding = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        searchInner.Children.Add(new FontIcon { Glyph = "\uE721", FontSize = 15, Foreground = Slate400Brush });
        searchInner.Children.Add(CreateSearchBox());
        searchBox.Child = searchInner;

        _contentHost.Children.Add(searchBox);

        // Recent connections
        var recent = _store.State.Hosts
            .Where(h => h.LastConnectedAt is not null)
            .OrderByDescending(h => h.LastConnectedAt)
            .Take(5)
            .ToList();

        // The recent chips come from every host in the store, ignoring the group filter and search
        // text. They show at most five, newest first, and only hosts that have a LastConnectedAt.
        if (recent.Count > 0)
        {
            var recentSection = new StackPanel { Margin = new Thickness(0, 24, 0, 0), Spacing = 10 };
            recentSection.Children.Add(SectionHeader("最近连接", null));
            var recentList = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var host in recent)
            {
                recentList.Children.Add(BuildRecentChip(host));
            }

            recentSection.Children.Add(recentList);
            _contentHost.Children.Add(recentSection);
        }

        // Groups section: title + count
        if (groups.Count > 0)
        {
            var sectionStack = new StackPanel { Margin = new Thickness(0, 24, 0, 0), Spacing = 10 };
            sectionStack.Children.Add(SectionHeader("分组", $"{groups.Count} 个"));
            // Group cards get a 210 minimum width in the responsive grid, and host cards below get
            // 230. At the 1004 content width that gives 4 columns for both.
            sectionStack.Children.Add(BuildResponsiveGrid(210, groups.Select(BuildGroupCard).ToList()));
            _contentHost.Children.Add(sectionStack);
        }

        var hostSection = new StackPanel { Margin = new Thickness(0, 24, 0, 0), Spacing = 10 };
        hostSection.Children.Add(SectionHeader(selectedGroup?.Name ?? "已保存主机", $"{hosts.Count} 台"));

        // The empty-state panel appears whenever filtering leaves nothing. Its text depends only
        // on whether a group is selected, so a search that matches nothing shows the ungrouped
        // wording.
        if (hosts.Count == 0)
        {
            hostSection.Children.Add(new Border
            {
                MinHeight = 176,
                CornerRadius = new CornerRadius(12),
                BorderBrush = Slate300Brush,
                BorderThickness = new Thickness(1),
                Background = WhiteBrush,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = _selectedGroupId is null ? "还没有保存的主机" : "这个分组里还没有主机",
                            Foreground = Slate500Brush,
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        PrimaryButton("\uE710", "新增主机", () => ShowHostDialog(null)),
                    },
                },
            });
        }
        else
        {
            hostSection.Children.Add(BuildResponsiveGrid(230, hosts.Select(BuildHostCard).ToList()));
        }

        _contentHost.Children.Add(hostSection);

        // The error banner is drawn after the host section, so it stays visible until Refresh or
        // ClearError resets _error.
        if (_error is not null)
        {
            _contentHost.Children.Add(new Border
            {
                Margin = new Thickness(0, 16, 0, 0),
                CornerRadius = new CornerRadius(8),
                Background = Red50Brush,
                Padding = new Thickness(12, 8, 12, 8),
                Child = new TextBlock { Text = _error, Foreground = Red700Brush, TextWrapping = TextWrapping.Wrap },
            });
        }
    }

    /// <summary>
    /// Each Rebuild creates a new TextBox. Typing therefore replaces the box the user is typing
    /// into, and the focus flag below hands focus over to the replacement.
    /// </summary>
    private TextBox CreateSearchBox()
    {
        var box = new TextBox
        {
            PlaceholderText = "搜索主机、账号、备注或分组",
            BorderThickness = new Thickness(0),
            Background = null,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 14,
            Text = _keyword,
        };

        // The flag is consumed here so that only the box built right after a keystroke takes
        // focus. Focus is deferred to Loaded because the box is not in the visual tree yet, and
        // the caret is moved to the end of the restored text.
        if (_restoreSearchFocus)
        {
            _restoreSearchFocus = false;
            box.Loaded += (_, _) =>
            {
                box.Focus(FocusState.Programmatic);
                box.SelectionStart = box.Text.Length;
            };
        }

        // Every real edit stores the text, requests focus restoration and triggers a full Rebuild.
        // The host list is therefore re-filtered on each keystroke.
        box.TextChanged += (_, _) =>
        {
            // This guard ignores change events whose text already equals the stored keyword, such
            // as one raised for the seeded initial value. Only an actual edit rebuilds.
            if (box.Text == _keyword)
            {
                return;
            }

            _keyword = box.Text;
            _restoreSearchFocus = true;
            Rebuild();
        };

        return box;
    }

    /// <summary>
    /// The title sits in a star column and the optional trailing count sits in an auto column, so
    /// the count is pushed to the right edge. A null trailing value leaves that column empty.
    /// </summary>
    private static StackPanel SectionHeader(string title, string? trailing)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.AddColumnChild(0, new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = Slate500Brush,
        }, verticalAlignment: VerticalAlignment.Stretch);

        if (trailing is not null)
        {
            grid.AddColumnChild(1, new TextBlock
            {
                Text = trailing,
                FontSize = 13,
                Foreground = Slate500Brush,
            }, verticalAlignment: VerticalAlignment.Stretch);
        }

        return new StackPanel { Children = { grid } };
    }

    /// <summary>
    /// A chip click always raises ConnectRequested. The tooltip shows the user@host:port form also
    /// used on host cards.
    /// </summary>
    private FrameworkElement BuildRecentChip(SavedHost host)
    {
        var button = new Button
        {
            Height = 32,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(8),
            BorderBrush = Slate300Brush,
            BorderThickness = new Thickness(1),
            Background = WhiteBrush,
            Foreground = Slate700Brush,
            FontSize = 13,
            Content = BuildChipContent(host, host.Id == _connectingHostId),
        };

        ToolTipService.SetToolTip(button, $"{host.Username}@{host.Host}:{host.Port}");
        button.Click += (_, _) => RequestConnect(host);
        return button;
    }

    /// <summary>
    /// A connecting host shows a spinner and the connecting label. Other hosts show a 6-pixel dot
    /// in the host colour and the RecentLabel time, which is empty for never-connected hosts.
    /// </summary>
    private StackPanel BuildChipContent(SavedHost host, bool connecting)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        if (connecting)
        {
            stack.Children.Add(new ProgressRing { Width = 12, Height = 12, IsActive = true });
        }
        else
        {
            stack.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(ParseColor(host.Color ?? ColorForHost(host.Host))),
            });
        }

        stack.Children.Add(new TextBlock
        {
            Text = host.DisplayName,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        stack.Children.Add(new TextBlock
        {
            Text = connecting ? "连接中" : RecentLabel(host),
            Foreground = Slate400Brush,
            VerticalAlignment = VerticalAlignment.Center,
        });

        return stack;
    }

    /// <summary>
    /// A group card acts as a toggle. Clicking the selected group clears the filter, clicking
    /// another selects it, and right-clicking opens the group menu at the pointer.
    /// </summary>
    private FrameworkElement BuildGroupCard(HostGroup group)
    {
        // The selection state is captured when the card is built. That is enough because every
        // click triggers a Rebuild that creates fresh cards.
        var selected = _selectedGroupId == group.Id;
        var color = ParseColor(group.Color);

        // The icon tile uses the group colour at alpha 32 for a faint background, with the glyph
        // drawn in the same colour at full strength.
        var card = new Button
        {
            // Width is set by the grid column; don't force Width here.
            MinHeight = 92,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderBrush = selected ? Blue500Brush : Slate300Brush,
            BorderThickness = new Thickness(1),
            Background = selected ? Sky50Brush : WhiteBrush,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new Border
                    {
                        Width = 32,
                        Height = 32,
                        CornerRadius = new CornerRadius(8),
                        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(32, color.R, color.G, color.B)),
                        Child = new FontIcon
                        {
                            Glyph = AnyScpGroupDialog.IconGlyph(group.Icon),
                            FontSize = 15,
                            Foreground = new SolidColorBrush(color),
                        },
                    },
                    new TextBlock
                    {
                        Text = group.Name,
                        FontWeight = FontWeights.Bold,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = Slate700Brush,
                    },
                    new TextBlock
                    {
                        Text = $"{CountHostsInGroup(group.Id)} 台主机",
                        FontSize = 12,
                        Foreground = Slate500Brush,
                    },
                },
            },
        };

        card.Click += (_, _) =>
        {
            _selectedGroupId = selected ? null : group.Id;
            Rebuild();
        };

        // Right-click opens the group menu
        card.RightTapped += (_, e) =>
        {
            ShowGroupMenu(card, e.GetPosition(card), group);
        };

        return card;
    }

    private FrameworkElement BuildHostCard(SavedHost host)
    {
        // The accent is the stored host colour, or a hash-picked colour when none is set. The card
        // and its chip therefore show the same colour.
        var connecting = host.Id == _connectingHostId;
        var accent = ParseColor(host.Color ?? ColorForHost(host.Host));

        // Width is set by the grid column; don't force Width here.
        var card = new Button
        {
            MinHeight = 126,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderBrush = Slate300Brush,
            BorderThickness = new Thickness(1),
            Background = WhiteBrush,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };

        var moreButton = new Button
        {
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14, Foreground = Slate400Brush },
        };

        ToolTipService.SetToolTip(moreButton, "更多操作");
        // The tap is marked handled before the menu opens, keeping it from being treated further
        // by the enclosing card. Point (0, 28) anchors the menu at the bottom edge of the 28-high
        // button.
        moreButton.Tapped += (_, e) =>
        {
            e.Handled = true;
            ShowHostMenu(moreButton, new Windows.Foundation.Point(0, 28), host);
        };

        // Metadata chips (auth type + group)
        var metaChips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Only the exact value "privateKey" gets the key label. Any other AuthType, including
        // null, is labelled as password.
        metaChips.Children.Add(new TextBlock
        {
            Text = host.AuthType == "privateKey" ? "密钥" : "密码",
            FontSize = 12,
            Foreground = Slate500Brush,
        });

        var group = _store.FindGroup(host.GroupId);
        if (group is not null)
        {
            metaChips.Children.Add(new TextBlock
            {
                Text = group.Name,
                FontSize = 12,
                Foreground = Slate500Brush,
            });
        }

        // The time chip is skipped for never-connected hosts rather than shown with the empty
        // label that RecentLabel would return.
        if (host.LastConnectedAt is not null)
        {
            metaChips.Children.Add(new TextBlock
            {
                Text = RecentLabel(host),
                FontSize = 12,
                Foreground = Slate500Brush,
            });
        }

        var cardStack = new StackPanel { Spacing = 4 };

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.AddColumnChild(0, new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 32,
            Height = 32,
            Fill = new SolidColorBrush(accent),
        });
        headerGrid.AddColumnChild(1, moreButton);

        cardStack.Children.Add(headerGrid);
        cardStack.Children.Add(new TextBlock
        {
            Text = host.DisplayName,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Slate700Brush,
        });
        cardStack.Children.Add(new TextBlock
        {
            Text = $"{host.Username}@{host.Host}:{host.Port}",
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Slate500Brush,
        });
        cardStack.Children.Add(metaChips);

        if (!string.IsNullOrWhiteSpace(host.Notes))
        {
            cardStack.Children.Add(new TextBlock
            {
                Text = host.Notes,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Slate500Brush,
            });
        }

        card.Content = cardStack;
        card.Click += (_, _) => RequestConnect(host);
        card.RightTapped += (_, e) => ShowHostMenu(card, e.GetPosition(card), host);

        // When not connecting, the bare card is returned. When connecting, the card is layered
        // under a semi-transparent white Border (alpha 191) holding a spinner, and both are placed
        // in a Grid so the overlay covers the card exactly.
        if (!connecting)
        {
            return card;
        }

        // Connecting overlay (covers the card while SSH is connecting)
        return new Grid
        {
            MinHeight = 126,
            Children =
            {
                card,
                new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(191, 255, 255, 255)),
                    Child = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new ProgressRing { Width = 16, Height = 16, IsActive = true },
                            new TextBlock { Text = "连接中", FontWeight = FontWeights.Bold, Foreground = Slate700Brush },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// The menu items are recomputed each time the menu opens, so their enabled state reflects the
    /// current connecting and exploring fields and container list.
    /// </summary>
    private void ShowHostMenu(FrameworkElement target, Windows.Foundation.Point position, SavedHost host)
    {
        var flyout = new MenuFlyout();

        var connectItem = new MenuFlyoutItem { Text = "打开终端" };
        // The connect item is disabled while any host is connecting, or when this host maps to a
        // container whose IsRunning is false.
        connectItem.IsEnabled = !IsHostConnectDisabled(host);
        connectItem.Click += (_, _) => RequestConnect(host);
        flyout.Items.Add(connectItem);

        var explorerItem = new MenuFlyoutItem { Text = "打开文件管理" };
        explorerItem.IsEnabled = !IsHostExplorerDisabled(host);
        // File management depends on _exploringHostId rather than _connectingHostId. An explorer
        // can therefore be requested while a terminal connection is in progress.
        explorerItem.Click += (_, _) => ExplorerRequested?.Invoke(host);
        flyout.Items.Add(explorerItem);

        var tmuxItem = new MenuFlyoutItem { Text = "管理 Tmux 会话" };
        tmuxItem.IsEnabled = !IsHostConnectDisabled(host);
        tmuxItem.Click += (_, _) => TmuxRequested?.Invoke(host);
        flyout.Items.Add(tmuxItem);

        var editItem = new MenuFlyoutItem { Text = "编辑" };
        editItem.Click += (_, _) => ShowHostDialog(host);
        flyout.Items.Add(editItem);

        var duplicateItem = new MenuFlyoutItem { Text = "复制为新主机" };
        // The returned tasks are discarded. Duplicate and delete run on their own, and the delete
        // path waits on its confirmation dialog.
        duplicateItem.Click += (_, _) => _ = DuplicateHostAsync(host);
        flyout.Items.Add(duplicateItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var deleteItem = new MenuFlyoutItem
        {
            Text = "删除",
            Foreground = Red600Brush,
        };
        deleteItem.Click += (_, _) => _ = DeleteHostAsync(host);
        flyout.Items.Add(deleteItem);

        // The position is relative to the target. Right-clicks pass the pointer position, and the
        // more button passes its bottom-left corner.
        flyout.ShowAt(target, position);
    }

    /// <summary>
    /// "View group" always selects the group, unlike a card click which toggles it. Deleting asks
    /// for confirmation first in DeleteGroupAsync.
    /// </summary>
    private void ShowGroupMenu(FrameworkElement target, Windows.Foundation.Point position, HostGroup group)
    {
        var flyout = new MenuFlyout();

        var viewItem = new MenuFlyoutItem { Text = "查看分组" };
        viewItem.Click += (_, _) =>
        {
            _selectedGroupId = group.Id;
            Rebuild();
        };
        flyout.Items.Add(viewItem);

        var deleteItem = new MenuFlyoutItem
        {
            Text = "删除分组",
            Foreground = Red600Brush,
        };
        deleteItem.Click += (_, _) => _ = DeleteGroupAsync(group);
        flyout.Items.Add(deleteItem);

        flyout.ShowAt(target, position);
    }

    /// <summary>
    /// All connect paths funnel through here: card click, chip click, menu item and dialog. With no
    /// subscriber nothing happens.
    /// </summary>
    private void RequestConnect(SavedHost host) => ConnectRequested?.Invoke(host);

    /// <summary>
    /// The sequence is copied into a list so later lookups do not re-enumerate the caller's source.
    /// No Rebuild is triggered, so the new list only affects menus opened afterwards.
    /// </summary>
    public void SetContainers(IEnumerable<ContainerOption> containers)
    {
        _containers = containers.ToList();
    }

    public ContainerOption? FindHostContainer(SavedHost host) => GetHostContainer(host);

    private ContainerOption? GetHostContainer(SavedHost host)
    {
        // A blank host address never matches any container, which keeps empty container hosts from
        // pairing with empty host entries.
        var hostValue = host.Host.Trim();
        if (hostValue.Length == 0)
        {
            return null;
        }

        var username = host.Username.Trim();
        return _containers.FirstOrDefault(container =>
            !string.IsNullOrEmpty(container.Host)
            && container.Host.Trim() == hostValue
            && (username.Length == 0 || string.IsNullOrEmpty(container.SshUsername) || container.SshUsername.Trim() == username));
    }

    private bool IsHostConnectDisabled(SavedHost host)
    {
        // A host with no matching container is never disabled by this rule. Only a matched
        // container whose IsRunning is false blocks it.
        return _connectingHostId is { }
               || GetHostContainer(host) is { IsRunning: false };
    }

    private bool IsHostExplorerDisabled(SavedHost host)
    {
        return _exploringHostId is { }
               || GetHostContainer(host) is { IsRunning: false };
    }

    /// <summary>
    /// The copy gets a new GUID id and a label with a suffix appended. Its connection history is
    /// reset, so LastConnectedAt is null and ConnectionCount is 0, which sorts it with
    /// never-connected hosts. CreatedAt and UpdatedAt are set to the local time of duplication.
    /// </summary>
    private async Task DuplicateHostAsync(SavedHost source)
    {
        var now = DateTime.Now;
        var dup = new SavedHost
        {
            Id = Guid.NewGuid().ToString(),
            Label = source.DisplayName + " 副本",
            Host = source.Host,
            Port = source.Port,
            Username = source.Username,
            AuthType = source.AuthType,
            GroupId = source.GroupId,
            KeyPath = source.KeyPath,
            Color = source.Color,
            Notes = source.Notes,
            Environment = source.Environment,
            OsType = source.OsType,
            StartupCommand = source.StartupCommand,
            ProxyJump = source.ProxyJump,
            KeepAliveInterval = source.KeepAliveInterval,
            DefaultShell = source.DefaultShell,
            FontSize = source.FontSize,
            LastConnectedAt = null,
            ConnectionCount = 0,
            DnetGroupId = source.DnetGroupId,
            DnetGroupName = source.DnetGroupName,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // UpsertHost receives an id that no existing host has, so the copy is added rather than
        // overwriting the source.
        _store.UpsertHost(dup);
        Rebuild();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Passing null for editing creates a new host. The current group filter is handed in as the
    /// default group, and the optional draft pre-fills the fields.
    /// </summary>
    public void ShowHostDialog(SavedHost? editing, AnyScpHostDraft? draft = null)
    {
        // The dialog also receives the connected groups loaded by EdgeContextFiles at open time,
        // so it sees that list as it was when opened.
        var dialog = new AnyScpHostDialog(_store, editing, _selectedGroupId, draft, EdgeContextFiles.LoadConnectedGroups());
        dialog.Saved += (_, _) => Rebuild();
        // When saving and connecting from the dialog, the list is redrawn first so the new or
        // changed host is visible, and then the connect request is raised.
        dialog.ConnectRequested += (host, _) =>
        {
            Rebuild();
            RequestConnect(host);
        };
        // The dialog reports only an id. It is looked up in current store state, so an id no
        // longer present does nothing, and a found host still goes through the confirmation
        // prompt.
        dialog.DeleteRequested += hostId =>
        {
            var host = _store.State.Hosts.FirstOrDefault(h => h.Id == hostId);
            if (host is not null)
            {
                _ = DeleteHostAsync(host);
            }
        };
        dialog.Panel.Show();
    }

    /// <summary>
    /// After a group is saved it becomes the selected filter, so the view switches to that group's
    /// (possibly empty) host list.
    /// </summary>
    private void ShowGroupDialog(HostGroup? editing)
    {
        var dialog = new AnyScpGroupDialog(_store, editing);
        dialog.Saved += group =>
        {
            _selectedGroupId = group.Id;
            Rebuild();
        };
        dialog.Panel.Show();
    }

    private async Task DeleteHostAsync(SavedHost host)
    {
        // ContentDialog needs the XamlRoot of this control to know where to show. DefaultButton is
        // Close, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            Title = "删除主机",
            Content = new TextBlock
            {
                Text = $"确认删除「{host.DisplayName}」？已保存的凭据将一并删除。",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };

        var result = await dialog.ShowAsync();
        // Any result other than the primary button, including closing the dialog, leaves the store
        // untouched.
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        _store.DeleteHost(host.Id);
        Rebuild();
    }

    private async Task DeleteGroupAsync(HostGroup group)
    {
        var dialog = new ContentDialog
        {
            Title = "删除分组",
            Content = new TextBlock
            {
                Text = CountHostsInGroup(group.Id) > 0
                    ? $"This group contains {CountHostsInGroup(group.Id)} hosts. Delete it and move hosts to ungrouped?"
                    : "Delete this group?",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "确认",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // The selection is cleared before the store delete so the following Rebuild does not
        // filter by a group that no longer exists.
        if (_selectedGroupId == group.Id)
        {
            _selectedGroupId = null;
        }

        _store.DeleteGroup(group.Id);
        Rebuild();
    }

    /// <summary>
    /// Filtering first narrows by selected group, then by the trimmed keyword. The keyword is
    /// matched case-insensitively against display name, address, username, notes and group name,
    /// and matching any one field is enough. A blank keyword skips text filtering.
    /// </summary>
    private List<SavedHost> FilteredHosts()
    {
        IEnumerable<SavedHost> hosts = _store.State.Hosts;
        if (_selectedGroupId is not null)
        {
            hosts = hosts.Where(h => h.GroupId == _selectedGroupId);
        }

        var keyword = _keyword.Trim();
        if (keyword.Length > 0)
        {
            // The group name is resolved per host during matching, so searching for a group's name
            // returns all its hosts even when no other field matches.
            hosts = hosts.Where(h =>
            {
                var groupName = _store.FindGroup(h.GroupId)?.Name ?? "";
                return h.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                       || h.Host.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                       || h.Username.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                       || (h.Notes?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false)
                       || groupName.Contains(keyword, StringComparison.OrdinalIgnoreCase);
            });
        }

        // Most recently connected hosts come first. Null LastConnectedAt values compare lowest, so
        // never-connected hosts sort last, and ties are broken by oldest CreatedAt.
        return hosts
            .OrderByDescending(h => h.LastConnectedAt)
            .ThenBy(h => h.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// This counts over all hosts in the store, ignoring search and group filter, so a group card's
    /// count stays the same while searching.
    /// </summary>
    private int CountHostsInGroup(string groupId) =>
        _store.State.Hosts.Count(h => h.GroupId == groupId);

    /// <summary>
    /// This is a deterministic string hash: hash = hash*31 + char, wrapping in uint. For example,
    /// "ab" gives 97, then 97*31+98 = 3105, and 3105 % 8 = 1 selects the second colour. A null or
    /// empty value hashes the literal "host" instead.
    /// </summary>
    private static string ColorForHost(string value)
    {
        // unchecked lets the multiply-add overflow wrap silently rather than throw, which the hash
        // relies on for long strings.
        unchecked
        {
            uint hash = 0;
            foreach (var ch in string.IsNullOrEmpty(value) ? "host" : value)
            {
                hash = (hash * 31) + ch;
            }

            return ColorOptions[hash % (uint)ColorOptions.Length];
        }
    }

    /// <summary>
    /// This returns an empty string for never-connected hosts. Otherwise it formats the local
    /// month/day and 24-hour time without a year.
    /// </summary>
    private static string RecentLabel(SavedHost host)
    {
        var time = host.LastConnectedAt ?? default;
        return host.LastConnectedAt is null ? "" : time.ToString("MM/dd HH:mm");
    }

    /// <summary>
    /// This accepts an optional leading '#'. With 8 hex digits the first two are alpha. Otherwise
    /// the first six digits are read as RGB with alpha 255, so "#3b82f6" gives 59, 130, 246.
    /// </summary>
    private static Windows.UI.Color ParseColor(string hex)
    {
        // A null input becomes an empty string. The slicing below then throws and falls through to
        // the fixed fallback colour.
        var trimmed = hex?.TrimStart('#') ?? "";
        byte alpha = 255;
        Windows.UI.Color color;
        try
        {
            if (trimmed.Length == 8)
            {
                alpha = Convert.ToByte(trimmed[..2], 16);
                trimmed = trimmed[2..];
            }

            // Strings shorter than six digits, or containing non-hex characters, throw here.
            // Longer strings that are not exactly eight digits use only their first six.
            color = Windows.UI.Color.FromArgb(
                alpha,
                Convert.ToByte(trimmed[..2], 16),
                Convert.ToByte(trimmed.Substring(2, 2), 16),
                Convert.ToByte(trimmed.Substring(4, 2), 16));
        }
        catch
        {
            // Any parse failure yields one fixed opaque colour, so a bad stored colour never stops
            // a card from rendering.
            color = Windows.UI.Color.FromArgb(255, 99, 102, 241);
        }

        return color;
    }

    /// <summary>
    /// OutlinedButton and PrimaryButton differ only in styling: white with a border versus a blue
    /// fill with white content. Both wrap onClick in a Click handler that ignores the event
    /// arguments.
    /// </summary>
    private static Button OutlinedButton(string glyph, string label, Action onClick)
    {
        var button = new Button
        {
            Height = 32,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(8),
            BorderBrush = Slate300Brush,
            BorderThickness = new Thickness(1),
            Background = WhiteBrush,
            FontSize = 13,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new FontIcon { Glyph = glyph, FontSize = 13, Foreground = Slate500Brush },
                    new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = Slate700Brush },
                },
            },
        };

        button.Click += (_, _) => onClick();
        return button;
    }

    private static Button PrimaryButton(string glyph, string label, Action onClick)
    {
        var button = new Button
        {
            Height = 32,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(8),
            Background = Blue600Brush,
            BorderThickness = new Thickness(0),
            FontSize = 13,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new FontIcon { Glyph = glyph, FontSize = 13, Foreground = WhiteBrush },
                    new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = WhiteBrush },
                },
            },
        };

        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Red600Brush is used for the destructive delete items in the host and group menus.
    /// </summary>
    private static readonly Brush Red600Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 38, 38));

    /// <summary>
    /// Hosts cards in a grid that picks N equal columns from the provided item list,
    /// adjusting to the available width.
    /// </summary>
    private Grid BuildResponsiveGrid(double minItemWidth, List<FrameworkElement> cards)
    {
        // The grid starts with no children. Cards only appear once SizeChanged reports a width,
        // and every later resize rebuilds the rows and columns from the same captured card list.
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };

        // Rebuild columns when the grid's size changes
        grid.SizeChanged += (_, e) => PopulateGrid(grid, e.NewSize.Width, cards, minItemWidth);

        return grid;
    }

    /// <summary>
    /// Each call clears all children and definitions before re-placing the cards. A zero width or
    /// an empty list leaves the grid empty.
    /// </summary>
    private void PopulateGrid(Grid grid, double width, List<FrameworkElement> cards, double minItemWidth)
    {
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        if (width <= 0 || cards.Count == 0)
        {
            return;
        }

        // Each card counts as its minimum width plus its 12 right margin, with 12 added to the
        // width. For example, width 1004 and minimum 230 give floor(1016 / 242) = 4 columns. At
        // least one column is always used, however narrow the grid.
        var columns = Math.Max(1, (int)Math.Floor((width + 12) / (minItemWidth + 12)));
        // Row count is rounded up, so 9 cards in 4 columns need 3 rows, the last holding a single
        // card.
        var rows = (int)Math.Ceiling(cards.Count / (double)columns);

        for (var c = 0; c < columns; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var row = 0; row < rows; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (var i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            // A XAML element can belong to only one panel. A card still attached to another panel
            // is detached before it is added here.
            var parent = card.Parent as Panel;
            parent?.Children.Remove(card);
            // Cards fill row by row: index i goes to row i / columns and column i % columns. With
            // 4 columns, card 5 lands in row 1, column 1.
            Grid.SetRow(card, i / columns);
            Grid.SetColumn(card, i % columns);
            // Every card gets the same right and bottom margin, which is the 12 gap the column
            // formula allows for.
            card.Margin = new Thickness(0, 0, 12, 12);
            grid.Children.Add(card);
        }
    }
}
