/*
 * Renders the side panel for one selected network node (`Props.Current`), either as a details view
 * or as a full topology view, chosen by `Props.ShowTopology`. The details view stacks a header, an
 * optional column of address rows and a tab strip whose Path, billing and "more" tabs each build
 * their own key/value rows. Tab and collapse state are held in component hooks, and the selected
 * tab is reset whenever the node identity changes. Closing and switching views go through the
 * `OnClose` and `OnTopologyChanged` callbacks on the props. Leftover JSON fields in `node.Extra`
 * are flattened to text and listed unless their key is in `ExcludeKeys`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Theming;
using FactoriesUI = Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.DnetList;

// Relative IP Details 面板。
internal sealed class RelativeIPDetails : Component<RelativeIPDetailsProps>
{
    // 这些字段不进入详情行。
    private static readonly HashSet<string> ExcludeKeys = new(StringComparer.Ordinal)
    {
        "diff", "isConnectAttrId", "lancty", "status", "isOnline", "sockaddr", "createdBy",
        "featureobjId", "connetStatus", "nodeDesc", "statusName", "statusId", "appVersion",
        "edgeVersion", "expireTime", "billingStatus", "now", "ipinfo", "ipdata", "ipdataParsed",
        "heartTime", "isConnect", "nodeName", "os", "nodeRole", "MAC", "memo", "iptable",
        "ContentStatus", "id", "pubKey", "linkGroup", "linkStatus", "link", "Port", "port", "ip", "ipAddress",
    };

    /// <summary>
    /// Used as the background of clickable borders and of the underline of unselected tabs.
    /// </summary>
    private const string Transparent = "#00FFFFFF";

    /// <summary>
    /// Expression-bodied properties rather than fields, so every access re-runs the colour lookup
    /// during a render instead of keeping one value from type initialisation.
    /// </summary>
    private static string Slate400 => ZalraDex.Theming.Col.Tt("#94A3B8");
    private static string Slate500 => ZalraDex.Theming.Col.Tt("#64748B");
    private static string Slate700 => ZalraDex.Theming.Col.Tt("#334155");
    private static string Slate800 => ZalraDex.Theming.Col.Tt("#1E293B");
    private static string Slate900 => ZalraDex.Theming.Col.Tt("#0F172A");
    private static string Sky100 => ZalraDex.Theming.Col.Of("#E0F2FE");
    private static string Sky600 => ZalraDex.Theming.Col.Tt("#0284C7");
    private static string Sky800 => ZalraDex.Theming.Col.Tt("#075985");
    private static string Gray100 => ZalraDex.Theming.Col.Of("#F3F4F6");
    private static string Gray200 => ZalraDex.Theming.Col.Of("#E5E7EB");
    private static string Gray500 => ZalraDex.Theming.Col.Tt("#6B7280");
    private static string Blue50 => ZalraDex.Theming.Col.Of("#EFF6FF");
    private static string Blue600 => ZalraDex.Theming.Col.Tt("#2563EB");
    private static string Sky50T => ZalraDex.Theming.Col.Of("#B3F0F9FF");
    private static string Gray50T => ZalraDex.Theming.Col.Of("#CCF9FAFB");
    private static string TopoBg => ZalraDex.Theming.Col.Of("#FAFAFA");

    // el-tag 配色。
    private static string TagInfoBg => ZalraDex.Theming.Col.Of("#E0F2FE");
    /// <summary>
    /// Each severity used by `TagEl` has one background/foreground pair; any unknown severity falls
    /// back to the secondary pair.
    /// </summary>
    private static string TagInfoFg => ZalraDex.Theming.Col.Tt("#075985");
    private static string TagSuccessBg => ZalraDex.Theming.Col.Of("#DCFCE7");
    private static string TagSuccessFg => ZalraDex.Theming.Col.Tt("#15803D");
    private static string TagWarnBg => ZalraDex.Theming.Col.Of("#FEF3C7");
    private static string TagWarnFg => ZalraDex.Theming.Col.Tt("#B45309");
    private static string TagDangerBg => ZalraDex.Theming.Col.Of("#FEE2E2");
    private static string TagDangerFg => ZalraDex.Theming.Col.Tt("#B91C1C");
    private static string TagSecondaryBg => ZalraDex.Theming.Col.Of("#F1F5F9");
    private static string TagSecondaryFg => ZalraDex.Theming.Col.Tt("#64748B");
    private static string TagContrastBg => ZalraDex.Theming.Col.Of("#1E293B");
    private static string TagContrastFg => ZalraDex.Theming.Col.Tt("#F8FAFC");

    /// <summary>
    /// Prefixes the key with the panel's namespace, so `T("isp")` looks up `relativeIPDetails.isp`.
    /// </summary>
    private static string T(string key) => I18n.T($"relativeIPDetails.{key}");

    /// <summary>
    /// All hooks run before the `ShowTopology` branch, so each render calls them in the same order
    /// whichever panel is returned.
    /// </summary>
    public override Element Render()
    {
        // 主题色为静态令牌，需显式订阅 ThemeService 以便换色后重绘。
        var (_, setThemeTick) = this.UseState(0);
        this.UseEffect(() =>
        {
            // The returned lambda is the effect's cleanup, which detaches the same local handler
            // it attached.
            ThemeService.Changed += OnThemeChanged;
            return () => ThemeService.Changed -= OnThemeChanged;
            // Local function declared after the return is still in scope for both the subscribe
            // and unsubscribe lines.
            void OnThemeChanged() => setThemeTick(ThemeService.Version);
        });

        var (collapsed, setCollapsed) = this.UseState(false);
        // The initial tab comes from the node's data: Path when it has a nexthop, otherwise
        // billing or the extra-details tab.
        var (tab, setTab) = this.UseState(ResolveDefaultTab(Props.Current));
        // 切换节点时重置 tab。
        this.UseEffect(() => setTab(ResolveDefaultTab(Props.Current)), Props.Current.Mac ?? "", Props.Current.Id ?? (object)0L, Props.Current.IpAddress ?? "");

        // `collapsed` and `tab` survive while the topology view is shown, so returning to details
        // restores the previous tab and collapse state.
        return Props.ShowTopology ? TopologyPanel() : DetailsPanel(collapsed, setCollapsed, tab, setTab);
    }

    /// <summary>
    /// Builds the header (title plus collapse and close buttons), a divider, the optional details
    /// column and the tab area, in that order.
    /// </summary>
    private Element DetailsPanel(bool collapsed, Action<bool> setCollapsed, string tab, Action<string> setTab)
    {
        var node = Props.Current;
        // The title prefers the trimmed memo; otherwise it shows the last up to six characters of
        // the id text, e.g. id "1234567890" gives "567890" and "abc" gives "abc"; an empty id
        // gives "--".
        var memoOrId = string.IsNullOrWhiteSpace(node.Memo)
            ? (node.IdText.Length > 0 ? node.IdText[Math.Max(0, node.IdText.Length - Math.Min(6, node.IdText.Length))..] : "--")
            : node.Memo.Trim();

        var children = new List<Element>
        {
            FactoriesUI.Grid(
                [GridSize.Star(1), GridSize.Auto],
                [GridSize.Auto],
                FactoriesUI.TextBlock(memoOrId).TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis).FontSize(16).Bold().Foreground(Slate900).MaxLines(1).VAlign(VerticalAlignment.Center).Margin(16, 0, 0, 0).Grid(0, 0),
                FactoriesUI.HStack(4,
                    IconButton(collapsed ? "\uE70D" : "\uE70E", 13, () => setCollapsed(!collapsed)),
                    IconButton("\uE711", 13, Props.OnClose)).Padding(0, 8, 12, 0).Grid(0, 1)),
            FactoriesUI.Border(FactoriesUI.Empty()).Height(1).Background(Gray200).Margin(14, 2, 14, 0),
        };

        // Collapsing hides only the address rows; the tabs stay visible.
        if (!collapsed)
        {
            children.Add(DetailsColumn());
        }

        children.Add(TabsArea(node, tab, setTab));

        return FactoriesUI.VStack(0, children.ToArray()).Background(ZalraDex.Theming.Col.Of("#FFFFFF"));
    }

    /// <summary>
    /// Each row value degrades to "--" when its sources are blank, and `CopyValue` turns that
    /// sentinel into plain text without a copy button.
    /// </summary>
    private Element DetailsColumn()
    {
        var node = Props.Current;
        // Parsed once here and shared by location, ISP and physical IP.
        var ipData = DnetListRows.ParseIpData(node.Ipdata);

        // Location/ISP 取 ipdata；PhysIP 优先取 ipdata，回退 ipinfo。
        var location = JoinLocation(ipData);
        var isp = NullIfEmpty(ipData?.Isp) ?? "--";
        // `FirstNonEmpty` returns the first non-blank candidate untrimmed, so ipdata wins over
        // ipinfo whenever it has any non-whitespace text.
        var physIp = FirstNonEmpty(ipData?.Ip, IpinfoTextOf(node)) ?? "--";
        var ip = NullIfEmpty(node.Ip);
        var port = NullIfEmpty(PortTextOf(node));
        var internetIp = ip == null ? "--" : (port == null ? ip : $"{ip}:{port}");
        var realIp = NullIfEmpty(node.Sockaddr) ?? "--";
        var mac = FirstNonEmpty(node.Mac, node.MacLower) ?? "--";

        var rows = new List<Element>
        {
            DetailRow("\uE81D", T("location"), TruncValue(location, location == "--" ? null : location)),
            DetailRow("\uE945", T("isp"), TruncValue(isp, isp == "--" ? null : isp)),
            DetailRow("\uE774", T("physIp"), CopyValue(physIp)),
            DetailRow("\uE701", T("internetIP"), CopyValue(internetIp)),
            DetailRow("\uE713", T("udpPort"), PlainValue("--")),
            DetailRow("\uE774", T("realIP"), CopyValue(realIp)),
            DetailRow("\uE8EC", T("mac"), CopyValue(mac)),
            DetailRow("\uE9D2", T("os"), OsValue(node)),
            DetailRow("\uE77B", T("owner"), OwnerValue(node)),
            DetailRow("\uE823", T("lastTime"), PlainValue(DnetListRows.FormatLastOnlineText(node))),
        };

        // The subnet row and the button that opens the topology view appear only together, when
        // the node has a subnet.
        if (!string.IsNullOrEmpty(node.Subnet))
        {
            rows.Add(DetailRow("\uE81C", T("subnetIp"), CopyValue(node.Subnet!)));
            rows.Add(ExpandTopologyButton());
        }

        return FactoriesUI.VStack(4, rows.ToArray()).Padding(16, 0, 14, 0);
    }

    /// <summary>
    /// Tab keys are "0" for Path, "billing" and "1" for additional details; the Path tab is
    /// inserted first so it leads the strip.
    /// </summary>
    private Element TabsArea(GroupNode node, string tab, Action<string> setTab)
    {
        // Linked 节点多一个 Path tab。
        var tabs = new List<(string Key, string Label)>
        {
            ("billing", T("billingTab")),
            ("1", T("additionalDetails")),
        };

        if (!string.IsNullOrEmpty(node.Nexthop))
        {
            tabs.Insert(0, ("0", T("pathTab")));
        }

        // Guards against a stale stored tab, e.g. "0" kept after the node's nexthop disappears, by
        // falling back to the computed default for this render without changing state.
        var current = tabs.Any(x => x.Key == tab) ? tab : ResolveDefaultTab(node);

        // Two rows: the tab strip with its divider at auto height, and a scroll viewer taking the
        // remaining space for the tab content.
        return FactoriesUI.Grid(
            [GridSize.Star(1)],
            [GridSize.Auto, GridSize.Star(1)],
            FactoriesUI.VStack(0,
                FactoriesUI.HStack(0, tabs.Select(x => TabItem(x.Key, x.Label, current, setTab)).ToArray()),
                FactoriesUI.Border(FactoriesUI.Empty()).Height(1).Background(Gray200)).Grid(0, 0),
            VScroll.Viewer(TabContent(node, current)).Grid(1, 0)).Padding(0, 8, 0, 12);
    }

    /// <summary>
    /// Any key other than "0" or "billing", including "1", shows the additional-details panel.
    /// </summary>
    private Element TabContent(GroupNode node, string tab) => tab switch
    {
        "0" => PathPanel(node),
        "billing" => BillingPanel(node),
        _ => MorePanel(node, Props.UserIp),
    };

    /// <summary>
    /// The selected tab is drawn in the accent colour, semibold, with a 2-pixel underline;
    /// unselected tabs keep the same underline height in transparent colour so the strip does not
    /// shift when selection changes.
    /// </summary>
    private static Element TabItem(string key, string label, string current, Action<string> setTab)
    {
        var selected = key == current;
        var text = FactoriesUI.TextBlock(label).FontSize(13).Foreground(selected ? Sky600 : Slate500).MaxLines(1)
            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);
        if (selected)
        {
            text = text.SemiBold();
        }

        return FactoriesUI.Border(
            FactoriesUI.Grid(
                [GridSize.Star(1)],
                [GridSize.Star(1), GridSize.Auto],
                text.Grid(0, 0),
                FactoriesUI.Border(FactoriesUI.Empty()).Height(2).Background(selected ? Sky600 : Transparent).Grid(1, 0)))
            .Height(38)
            .Padding(16, 0, 16, 0)
            .OnPointerPressed((_, e) =>
            {
                // Marks the press handled so it does not reach handlers on enclosing elements.
                e.Handled = true;
                setTab(key);
            });
    }

    /// <summary>
    /// Rows are added conditionally, so the panel can contain just the link row when the node has
    /// no nexthop and no latency values.
    /// </summary>
    private static Element PathPanel(GroupNode node)
    {
        var rows = new List<Element>();
        // Status is checked first: an empty status shows "--" even if `IsP2p` is set.
        if (string.IsNullOrEmpty(node.Status))
        {
            rows.Add(KVRow(T("link"), PlainValue("--")));
        }
        else if (node.IsP2p)
        {
            rows.Add(KVRow(T("link"), TagEl(T("direct"), "success", "\uE8AB")));
        }
        else
        {
            // The relay tag carries a tooltip built by `DnetListRows.GetNextHopInfo`.
            rows.Add(KVRow(T("link"), TagEl(T("relay"), "info", "\uE701", DnetListRows.GetNextHopInfo(node))));
        }

        if (!string.IsNullOrEmpty(node.Nexthop))
        {
            rows.Add(KVRow("Nexthop IP", FactoriesUI.HStack(8,
                OsIcon(OsKindOf(node.NexthopOs), 16, Sky800),
                TagEl(node.Nexthop!, "info"))));
            rows.Add(KVRow("Nexthop Type", NexthopTypeTag(node)));
        }

        // Zero doubles as "no value": a missing, non-numeric or exactly zero `localToRelay` hides
        // this row.
        var latency = LocalToRelayValue(node);
        if (latency != 0d)
        {
            rows.Add(KVRow("MyNode - Relay", PlainValue(FormatMs(latency))));
        }

        // Same rule for relay-to-target: exactly zero hides the row.
        if (node.RelayToTargetValue != 0d)
        {
            rows.Add(KVRow("Relay - Target", PlainValue(FormatMs(node.RelayToTargetValue))));
        }

        return FactoriesUI.VStack(4, rows.ToArray()).Padding(16, 6, 14, 6);
    }

    /// <summary>
    /// Matching is on the trimmed, upper-cased type, so " gateway " maps to the fixed "GateWay"
    /// label; unknown types show the trimmed text in its original case.
    /// </summary>
    private static Element NexthopTypeTag(GroupNode node)
    {
        var raw = (node.NexthopType ?? string.Empty).Trim();
        return raw.ToUpperInvariant() switch
        {
            "OVC" => TagEl(T("roleOvc"), "success"),
            "OVR" => TagEl(T("roleOvr"), "warn"),
            "GATEWAY" => TagEl("GateWay", "contrast"),
            "CLIENT" => TagEl(T("roleClient"), "info"),
            "" => TagEl("--", "secondary"),
            _ => TagEl(raw, "secondary"),
        };
    }

    // 权益信息：当前为{status}，{days}，到期时间 {time}；Tag 颜色按剩余天数与权益状态区分。
    private static Element BillingPanel(GroupNode node)
    {
        // When the node carries no `Now` value the reference time is the current UTC clock.
        var expire = GroupNode.UnixSeconds(node.ExpireTime);
        var remaining = GroupNode.UnixSeconds(node.Now) ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Days are rounded up: 90000 seconds left gives 1.04, shown as 2 days; exactly 86400 gives
        // 1; anything up to zero, e.g. -100 seconds giving 0, counts as expired.
        int? daysRemaining = expire == null ? null : (int)Math.Ceiling((expire.Value - remaining) / 86400.0);

        var statusText = BillingStatusText(node.BillingStatus);
        var statusSeverity = BillingStatusSeverity(node.BillingStatus);
        var daysText = daysRemaining is { } d ? (d <= 0 ? "已到期" : $"剩余 {d} 天") : "未设置";
        // Severity by days left: no expiry is secondary, 0 or less is danger, 1 to 3 is warn, 4 or
        // more is success.
        var daysSeverity = daysRemaining is not { } days ? "secondary" : (days <= 0 ? "danger" : (days <= 3 ? "warn" : "success"));
        // Converted to local time but formatted with the invariant culture, so the pattern's
        // separators do not vary with the user's locale.
        var expireText = expire is { } s
            ? DateTimeOffset.FromUnixTimeSeconds(s).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
            : "--";

        // 无到期时间时使用单独的文案。
        var currentInfo = expire == null
            ? "当前为" + statusText + "，暂无权益到期时间。"
            : $"当前为{statusText}，{daysText}，到期时间 {expireText}。";

        // Summary card: an icon tile, the title with the status tag, and the wrapped sentence
        // built above.
        var infoCard = FactoriesUI.Border(
            FactoriesUI.HStack(10,
                FactoriesUI.Border(VIcon.Glyph("\uE783", 14, Sky600).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                    .Width(28).Height(28).CornerRadius(7).Background(ZalraDex.Theming.Col.Of("#FFFFFF")).VAlign(VerticalAlignment.Top),
                FactoriesUI.Grid(
                    [GridSize.Star(1)],
                    [GridSize.Auto],
                    FactoriesUI.VStack(2,
                        FactoriesUI.HStack(6,
                            FactoriesUI.TextBlock(T("nodeBilling")).FontSize(12).Bold().Foreground(Slate800),
                            TagEl(statusText, statusSeverity)),
                        FactoriesUI.TextBlock(currentInfo).FontSize(11).Foreground(Slate500).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap)))))
            .Padding(10)
            .CornerRadius(8)
            .Background(Sky50T)
            .BorderBrush(Sky100)
            .BorderThickness(1);

        // The status tag appears both in the card header and in the billing-type row, with the
        // same text and colour.
        return FactoriesUI.VStack(6,
            infoCard,
            KVRow(T("remainingBilling"), TagEl(daysText, daysSeverity)),
            KVRow(T("billingType"), TagEl(statusText, statusSeverity)),
            KVRow(T("expireTime"), expireText == "--" ? PlainValue("--") : FactoriesUI.HStack(6, PlainValue(expireText), CopyButton(expireText)))).Padding(16, 6, 14, 6);
    }

    /// <summary>
    /// Upper-cases before matching, so an unrecognised status is shown upper-cased, e.g. "pending"
    /// becomes "PENDING".
    /// </summary>
    private static string BillingStatusText(string? status) => (status ?? string.Empty).ToUpperInvariant() switch
    {
        "ACTIVE" => "付费权益",
        "TRIAL" => "试用权益",
        "EXPIRED" => "已过期",
        "NONE" => "未开通",
        "INACTIVE" => "未生效",
        "" => "未知",
        var s => s,
    };

    /// <summary>
    /// Unknown statuses and the empty string both fall to "info", while `BillingStatusText` labels
    /// the empty string separately.
    /// </summary>
    private static string BillingStatusSeverity(string? status) => (status ?? string.Empty).ToUpperInvariant() switch
    {
        "ACTIVE" => "success",
        "TRIAL" => "info",
        "EXPIRED" => "danger",
        "NONE" or "INACTIVE" => "secondary",
        _ => "info",
    };

    /// <summary>
    /// Fixed rows come first in a set order; the version rows appear only when their strings are
    /// non-empty, then every non-excluded extra field follows.
    /// </summary>
    private static Element MorePanel(GroupNode node, string userIp)
    {
        var featureobjId = string.IsNullOrEmpty(node.FeatureobjIdText) ? "--" : node.FeatureobjIdText;
        var nodeName = NullIfEmpty(node.NodeName);
        var rows = new List<Element>
        {
            KVRow(T("connectionStatus"), string.Equals(node.ConnetStatus, "online", StringComparison.OrdinalIgnoreCase) ? TagEl(T("connected"), "success") : TagEl(T("disconnected"), "secondary")),
        };
        if (!string.IsNullOrEmpty(node.AppVersion))
        {
            rows.Add(KVRow("AppVersion", TagEl(node.AppVersion!, "info")));
        }
        if (!string.IsNullOrEmpty(node.EdgeVersion))
        {
            rows.Add(KVRow("EdgeVersion", TagEl(node.EdgeVersion!, "info")));
        }
        rows.Add(KVRow(T("latency"), LatencyValue(node, userIp)));
        rows.Add(KVRow(T("status"), StatusValue(node)));
        rows.Add(KVRow(T("link"), LinkValue(node)));
        rows.Add(KVRow(T("nodeId"), PlainValue(featureobjId)));
        // A present node name gets the middle-truncated value with tooltip and copy button.
        rows.Add(KVRow(T("nodeName"), nodeName == null ? PlainValue("--") : DetailRowValue(nodeName)));

        // extra 中未被排除的字段逐行渲染。
        foreach (var (key, value) in DetailEntries(node))
        {
            // Values that flatten to null, such as undefined kinds, are shown as "--".
            var raw = DetailRawText(value) ?? "--";
            // Keys are shown with the first letter upper-cased, e.g. "region" becomes "Region".
            rows.Add(KVRow(Capitalize(key), DetailRowValue(raw)));
        }

        return FactoriesUI.VStack(4, rows.ToArray()).Padding(16, 6, 14, 6);
    }

    /// <summary>
    /// A node whose address equals the user's own address (ordinal comparison) is shown as "0 ms"
    /// before any latency data is consulted.
    /// </summary>
    private static Element LatencyValue(GroupNode node, string userIp)
    {
        if (!string.IsNullOrEmpty(node.IpAddress) && !string.IsNullOrEmpty(userIp) && string.Equals(node.IpAddress, userIp, StringComparison.Ordinal))
        {
            return TagEl("0 ms", "success");
        }
        // Missing latency data is detected by `DnetListRows.IsLanctyMissing`, and then shows n/a
        // instead of a number.
        if (DnetListRows.IsLanctyMissing(node))
        {
            return TagEl(T("na"), "secondary");
        }
        var value = node.LanctyValue ?? 0d;
        // Thresholds: 49 is success, 50 to 149.x is warn, 150 and above is danger.
        return TagEl(FormatMs(value), value < 50 ? "success" : (value < 150 ? "warn" : "danger"));
    }

    /// <summary>
    /// Checks run in order: a PROCESSING substring first, then the exact added and deleted names,
    /// then a numeric status id of 0, then the raw name or "--".
    /// </summary>
    private static Element StatusValue(GroupNode node)
    {
        var statusName = node.StatusName ?? string.Empty;
        if (statusName.Contains("PROCESSING", StringComparison.OrdinalIgnoreCase))
        {
            return FactoriesUI.HStack(6,
                FactoriesUI.ProgressRing().Width(12).Height(12).VAlign(VerticalAlignment.Center),
                FactoriesUI.TextBlock(ProcessingText(statusName)).FontSize(12).SemiBold().Foreground(Sky600).MaxLines(1).VAlign(VerticalAlignment.Center));
        }
        if (string.Equals(statusName, "BRIVIVIO_ADDED", StringComparison.Ordinal))
        {
            return TagEl(T("added"), "success");
        }
        if (string.Equals(statusName, "BRIVIVIO_DELETED", StringComparison.Ordinal))
        {
            return TagEl(T("deleted"), "danger");
        }
        // `NumOrNull` gives null for non-numbers and non-finite values, so only a real numeric 0
        // matches.
        if (NumOrNull(node.StatusId) == 0)
        {
            return TagEl(T("permanent"), "info");
        }
        return statusName.Length > 0 ? TagEl(statusName, "info") : PlainValue("--");
    }

    /// <summary>
    /// Returns null when the node is neither P2P nor relay; `KVRow` then draws the label alone with
    /// no value column.
    /// </summary>
    private static Element? LinkValue(GroupNode node)
    {
        if (node.IsP2p)
        {
            return TagEl(T("direct"), "secondary");
        }
        return string.Equals(node.Status, "relay", StringComparison.OrdinalIgnoreCase)
            ? TagEl(T("relay"), "secondary")
            : null;
    }

    /// <summary>
    /// Exact names only; any other processing status is shown as its raw name.
    /// </summary>
    private static string ProcessingText(string statusName) => statusName switch
    {
        "BRIVIVIO_ADD_GROUP_PROCESSING" => "Joining...",
        "BRIVIVIO_ADD_NODE_PROCESSING" => "Add Processing",
        "BRIVIVIO_DELETE_GROUP_PROCESSING" => "Removing...",
        "BRIVIVIO_DELETE_NODE_PROCESSING" => "Delete Processing",
        var s => s,
    };

    /// <summary>
    /// The back button in the header returns to details through `OnTopologyChanged(false)`; the
    /// body hands the node and user IP to `NetworkTopology.Build`.
    /// </summary>
    private Element TopologyPanel()
    {
        var node = Props.Current;
        // Without a subnet the header shows this fixed literal instead.
        var subnet = NullIfEmpty(node.Subnet) ?? "192.168.21.0/24";

        return FactoriesUI.Grid(
            [GridSize.Star(1)],
            [GridSize.Auto, GridSize.Star(1)],
            FactoriesUI.Grid(
                [GridSize.Star(1)],
                [GridSize.Auto, GridSize.Auto],
                FactoriesUI.HStack(12,
                    FactoriesUI.Border(VIcon.Glyph("\uE76B", 18, Gray500).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                        .Width(30).Height(30).CornerRadius(6).Background(Transparent)
                        .OnPointerPressed((_, e) =>
                        {
                            e.Handled = true;
                            Props.OnTopologyChanged(false);
                        }),
                    FactoriesUI.VStack(2,
                        FactoriesUI.TextBlock(T("topologyTitle")).FontSize(14).SemiBold().Foreground(Slate800).MaxLines(1),
                        FactoriesUI.TextBlock(subnet).FontSize(12).FontFamily("Consolas").Foreground(Gray500).MaxLines(1)))
                    .Padding(16, 12, 16, 12)
                    .Grid(0, 0),
                FactoriesUI.Border(FactoriesUI.Empty()).Height(1).Background(Gray100).Grid(1, 0)),
            FactoriesUI.Grid([GridSize.Star(1)], [GridSize.Star(1)], NetworkTopology.Build(node, Props.UserIp)).Background(TopoBg).Padding(16).Grid(1, 0))
            .Background(ZalraDex.Theming.Col.Of("#FFFFFF"));
    }

    /// <summary>
    /// The label column is fixed at 190 pixels so values line up across all detail rows.
    /// </summary>
    private static Element DetailRow(string glyph, string label, Element value)
    {
        return FactoriesUI.Grid(
            [GridSize.Px(190), GridSize.Star(1)],
            [GridSize.Auto],
            FactoriesUI.HStack(6,
                VIcon.Glyph(glyph, 14, "#1E88E5"),
                FactoriesUI.TextBlock(label).FontSize(12).Foreground(ZalraDex.Theming.Col.Tt("#1E88E5")).MaxLines(1)).Grid(0, 0),
            FactoriesUI.HStack(0, value).Grid(0, 1)).Padding(0, 8, 0, 8);
    }

    /// <summary>
    /// With a value the label takes the star column and the value sits right-aligned in an auto
    /// column; without one a single-column grid holds just the label.
    /// </summary>
    private static Element KVRow(string label, Element? value)
    {
        return value == null
            ? FactoriesUI.Grid(
                [GridSize.Star(1)],
                [GridSize.Auto],
                FactoriesUI.TextBlock(label).FontSize(12).Foreground(Gray500).MaxLines(1))
            : FactoriesUI.Grid(
                 [GridSize.Star(1), GridSize.Auto],
                 [GridSize.Auto],
                 FactoriesUI.TextBlock(label).FontSize(12).Foreground(Gray500).MaxLines(1),
                 value.Grid(0, 1));
    }

    private static Element PlainValue(string text) => FactoriesUI.TextBlock(text).FontSize(12).Foreground(Slate700).MaxLines(1).TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis);

    // 长文本截断并附带悬停完整值。
    private static Element TruncValue(string text, string? tooltip)
    {
        // Capped at 200 pixels wide and one line, with an ellipsis when trimmed; the tooltip
        // carries the full text.
        var value = FactoriesUI.TextBlock(text)
            .FontSize(12)
            .Foreground(Slate700)
            .MaxLines(1)
            .MaxWidth(200)
            .TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis);
        return string.IsNullOrEmpty(tooltip) ? value : value.ToolTip(tooltip!, PlacementMode.Top);
    }

    /// <summary>
    /// "--" is the shared empty sentinel; only real values get a copy button.
    /// </summary>
    private static Element CopyValue(string text)
    {
        return text == "--"
            ? PlainValue(text)
            : FactoriesUI.HStack(6, FactoriesUI.TextBlock(text).FontSize(12).Foreground(Slate700).MaxLines(1), CopyButton(text));
    }

    /// <summary>
    /// The visible text is middle-truncated, while both the tooltip and the copied text use the
    /// full raw value.
    /// </summary>
    private static Element DetailRowValue(string raw) => FactoriesUI.HStack(6,
        FactoriesUI.TextBlock(TruncateMiddle(raw)).ToolTip(raw, PlacementMode.Top).FontSize(12).Foreground(Slate700).MaxLines(1).TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis),
        CopyButton(raw));

    private static Element OsValue(GroupNode node)
    {
        // A blank OS string is displayed as "linux" and picks the linux icon.
        var os = string.IsNullOrWhiteSpace(node.Os) ? "linux" : node.Os!.Trim();
        return FactoriesUI.HStack(5, OsIcon(OsKindOf(os), 13, Sky800), FactoriesUI.TextBlock(os).FontSize(12).Foreground(Slate700).MaxLines(1));
    }

    private static Element OwnerValue(GroupNode node)
    {
        return string.IsNullOrEmpty(node.CreatedBy)
            ? PlainValue("--")
            : TagEl(node.CreatedBy!, "warn", "\uE77B");
    }

    /// <summary>
    /// Opens the topology view through `OnTopologyChanged(true)`; it is only added when the node
    /// has a subnet.
    /// </summary>
    private Element ExpandTopologyButton()
    {
        return FactoriesUI.VStack(0,
            FactoriesUI.Border(FactoriesUI.Empty()).Height(1).Background(Gray100),
            FactoriesUI.Border(
                FactoriesUI.HStack(6,
                    FactoriesUI.TextBlock(T("expandTopology")).FontSize(12).SemiBold().Foreground(Blue600),
                    VIcon.Glyph("\uE76C", 14, Blue600)).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                .Padding(0, 8, 0, 8)
                .CornerRadius(8)
                .Background(Blue50)
                .Margin(0, 8, 0, 0)
                .OnPointerPressed((_, e) =>
                {
                    e.Handled = true;
                    Props.OnTopologyChanged(true);
                })).Padding(0, 8, 0, 0);
    }

    /// <summary>
    /// A 24-pixel square hit area with a transparent background, so the whole square receives
    /// presses, not just the glyph.
    /// </summary>
    private static Element IconButton(string glyph, double size, Action onClick)
    {
        return FactoriesUI.Border(VIcon.Glyph(glyph, size, Slate500).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
            .Width(24)
            .Height(24)
            .CornerRadius(4)
            .Background(Transparent)
            .OnPointerPressed((_, e) =>
            {
                e.Handled = true;
                onClick();
            });
    }

    /// <summary>
    /// Copies the exact string it was built with through `DnetUi.CopyText`.
    /// </summary>
    private static Element CopyButton(string text)
    {
        return FactoriesUI.Border(VIcon.Glyph("\uE8C8", 10, Slate400).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
            .Width(18)
            .Height(18)
            .CornerRadius(4)
            .Background(Transparent)
            .OnPointerPressed((_, e) =>
            {
                e.Handled = true;
                DnetUi.CopyText(text);
            });
    }

    /// <summary>
    /// `value ?? string.Empty` keeps a null label from reaching the text block; an empty tooltip is
    /// treated like none.
    /// </summary>
    private static Element TagEl(string value, string severity, string? glyph = null, string? tooltip = null)
    {
        var (bg, fg) = severity switch
        {
            "info" => (TagInfoBg, TagInfoFg),
            "success" => (TagSuccessBg, TagSuccessFg),
            "warn" => (TagWarnBg, TagWarnFg),
            "danger" => (TagDangerBg, TagDangerFg),
            "contrast" => (TagContrastBg, TagContrastFg),
            _ => (TagSecondaryBg, TagSecondaryFg),
        };

        Element label = glyph == null
            ? FactoriesUI.TextBlock(value ?? string.Empty).FontSize(11).SemiBold().Foreground(fg)
            : FactoriesUI.HStack(4, VIcon.Glyph(glyph, 9, fg), FactoriesUI.TextBlock(value ?? string.Empty).FontSize(11).SemiBold().Foreground(fg));

        var tag = FactoriesUI.Border(label).Background(bg).CornerRadius(4).Padding(5, 1, 5, 1);
        return string.IsNullOrEmpty(tooltip) ? tag : tag.ToolTip(tooltip!, PlacementMode.Top);
    }

    // 按系统类型映射 SVG 图标。
    private static Element OsIcon(string kind, double size, string? color)
    {
        // Any kind not listed, including the "cloud" returned by `OsKindOf`, uses the cloud icon.
        var icon = kind switch
        {
            "windows" => "uil--windows",
            "macos" => "qlementine-icons--mac-24",
            "linux" => "uim--linux",
            "router" => "material-symbols--router",
            "all" => "pi--desktop",
            _ => "material-symbols--cloud",
        };

        // A null colour falls back to a fixed grey.
        return VIcon.Svg(icon, size, color ?? "#9CA3AF");
    }

    /// <summary>
    /// The Path tab wins whenever a nexthop exists; otherwise any expiry time or billing status
    /// selects billing, and only a node with neither opens the extra-details tab.
    /// </summary>
    private static string ResolveDefaultTab(GroupNode node)
    {
        if (string.IsNullOrEmpty(node.Nexthop))
        {
            return (node.ExpireTime.HasValue || !string.IsNullOrEmpty(node.BillingStatus)) ? "billing" : "1";
        }

        return "0";
    }

    private static string JoinLocation(DnetIpData? ipdata)
    {
        // Blank parts are skipped and the rest trimmed, so parts "  A ", null and "B" give "A B";
        // all blank gives "--".
        var location = string.Join(" ", new[] { ipdata?.Info1, ipdata?.Info2, ipdata?.Info3 }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim()));
        return location.Length > 0 ? location : "--";
    }

    /// <summary>
    /// Lower-cased substring tests in a fixed order, and the first match wins, e.g. "Ubuntu Linux"
    /// gives "linux" and an unmatched or null value gives "cloud".
    /// </summary>
    private static string OsKindOf(string? os)
    {
        var v = (os ?? string.Empty).ToLowerInvariant();
        if (v.Contains("win"))
        {
            return "windows";
        }
        if (v.Contains("mac") || v.Contains("osx"))
        {
            return "macos";
        }
        if (v.Contains("linux"))
        {
            return "linux";
        }
        if (v.Contains("router"))
        {
            return "router";
        }
        return "cloud";
    }

    private static double LocalToRelayValue(GroupNode node)
    {
        // Only a JSON number under `localToRelay` counts; a missing key, a null `Extra` or a
        // string value all give 0.
        return node.Extra != null && node.Extra.TryGetValue("localToRelay", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDouble() : 0d;
    }

    /// <summary>
    /// Uses the current culture's default formatting of the double, e.g. 12.5 becomes "12.5 ms"
    /// under an English culture.
    /// </summary>
    private static string FormatMs(double value) => $"{value} ms";

    private static double? NumOrNull(System.Text.Json.JsonElement? element)
    {
        // The number must be finite, otherwise null is returned.
        return element is { ValueKind: System.Text.Json.JsonValueKind.Number } && double.IsFinite(element.Value.GetDouble())
            ? element.Value.GetDouble()
            : null;
    }

    /// <summary>
    /// The ipinfo string must parse as a JSON object with a string `text` property; any other shape
    /// gives null.
    /// </summary>
    private static string? IpinfoTextOf(GroupNode node)
    {
        if (string.IsNullOrWhiteSpace(node.Ipinf))
        {
            return null;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(node.Ipinf!);
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("text", out var text)
                && text.ValueKind == System.Text.Json.JsonValueKind.String
                    ? text.GetString()
                    : null;
        }
        catch
        {
            // Malformed JSON from `JsonDocument.Parse` lands here and is treated as no value.
            return null;
        }
    }

    private static string? PortTextOf(GroupNode node)
    {
        if (node.Port is not { } element)
        {
            return null;
        }

        // A string port is returned as is; a numeric port uses its raw JSON text, e.g. 8080 gives
        // "8080".
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => element.GetString(),
            System.Text.Json.JsonValueKind.Number => element.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Whitespace-only counts as empty; otherwise the value is returned trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Strings longer than 12 characters keep 6 characters at each end, e.g. "abcdefghijklm" (13)
    /// becomes "abcdef...hijklm"; 12 or fewer are unchanged.
    /// </summary>
    private static string TruncateMiddle(string text) => text.Length > 12
        ? $"{text[..6]}...{text[^6..]}"
        : text;

    private static string Capitalize(string text) => text.Length == 0
        ? text
        : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// A lazy iterator over `Extra` in its own order, skipping keys in `ExcludeKeys` (ordinal,
    /// case-sensitive) and JSON null or undefined values.
    /// </summary>
    private static IEnumerable<(string Key, System.Text.Json.JsonElement Value)> DetailEntries(GroupNode node)
    {
        if (node.Extra == null)
        {
            yield break;
        }

        foreach (var (key, value) in node.Extra)
        {
            if (ExcludeKeys.Contains(key))
            {
                continue;
            }

            // Null entries are dropped here so they add no row, rather than showing as "--".
            if (value.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
            {
                continue;
            }

            yield return (key, value);
        }
    }

    // 标量原样、null 为 null、对象/数组递归化简。
    private static string? DetailRawText(System.Text.Json.JsonElement value) => value.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Object => ObjectEntries(value),
        System.Text.Json.JsonValueKind.Array => ArrayEntries(value),
        System.Text.Json.JsonValueKind.String => value.GetString(),
        System.Text.Json.JsonValueKind.Number => value.GetRawText(),
        System.Text.Json.JsonValueKind.True => "true",
        System.Text.Json.JsonValueKind.False => "false",
        _ => null,
    };

    /// <summary>
    /// Each property becomes "name: value", joined with a full-width comma; properties that flatten
    /// to null or empty are skipped, so {"a":1,"b":null} gives "a: 1" and {} gives "--".
    /// </summary>
    private static string? ObjectEntries(System.Text.Json.JsonElement value)
    {
        var parts = new List<string>();
        foreach (var property in value.EnumerateObject())
        {
            // Recursion through `DetailRawText` flattens nested objects and arrays with the same
            // rules.
            var part = DetailRawText(property.Value);
            if (!string.IsNullOrEmpty(part))
            {
                parts.Add($"{property.Name}: {part}");
            }
        }

        return parts.Count > 0 ? string.Join("，", parts) : "--";
    }

    /// <summary>
    /// Items are flattened and joined with a full-width comma, e.g. [1,"x"] gives "1，x"; an empty
    /// array or one of nulls gives "--".
    /// </summary>
    private static string? ArrayEntries(System.Text.Json.JsonElement value)
    {
        var parts = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            var part = DetailRawText(item);
            if (!string.IsNullOrEmpty(part))
            {
                parts.Add(part);
            }
        }

        return parts.Count > 0 ? string.Join("，", parts) : "--";
    }
}
