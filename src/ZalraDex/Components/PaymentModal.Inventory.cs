/*
 * Builds two bordered panels of the payment modal: an inventory of redeem codes with filter chips
 * and a day selector, and a list of rechargeable devices, plus the card for each device. Both
 * panels read lists such as codes, filteredCodes and devices together with loading flags and error
 * strings from s. Each panel picks one body from a fixed order of cases: loading, error, empty, no
 * match and the list. Apart from OnDaysFilterSelected, which maps a dropdown index to a day count,
 * chips, buttons, the radio and the card hand their actions to delegates on gav,
 * PaymentModal.aav.fvn and the per-row aba object. Each body sits in a scroll viewer in the
 * star-sized last grid row, so the header and toolbar stay in place while the list scrolls.
 */
using Microsoft.UI.Xaml;
using ZalraDex.Models;
using ZalraDex.Stores;
using ZalraDex.Theming;

namespace ZalraDex.Components;

/// <summary>
/// 购买与充值大面板
/// </summary>
internal sealed partial class PaymentModal : global::Microsoft.UI.Reactor.Core.Component
{
    private sealed partial class aax
    {
        /// <summary>
        /// Builds the redeem-code inventory card: a header with a refresh button, a filter toolbar
        /// shown only when there are codes, and a scrolling body. The body comes from the first
        /// case that matches, in this order: loading with no codes, an error with no codes, no
        /// codes at all, codes the filter excludes, and the filtered list. The loading and error
        /// cases also require codes.Count == 0. A reload or a failed reload therefore keeps showing
        /// codes that are already loaded instead of swapping them for a skeleton or an error.
        /// </summary>
        internal global::Microsoft.UI.Reactor.Core.Element InventoryPanel()
        {
            // A square 30 by 30 icon button with zero padding and a corner radius of 8.
            // PaymentModal.aav.fvn.fyd is passed with the icon, and PaymentModal.aav.fvn.fye
            // supplies the resources. The button is built on every call, including when the panel
            // shows no toolbar.
            global::Microsoft.UI.Reactor.Core.ButtonElement RefreshBtn =
                global::Microsoft.UI.Reactor.ElementExtensions.Resources<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                    global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                        global::Microsoft.UI.Reactor.ElementExtensions.Padding<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                            global::Microsoft.UI.Reactor.ElementExtensions.Height<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                                global::Microsoft.UI.Reactor.ElementExtensions.Width<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                                    global::Microsoft.UI.Reactor.Factories.Button(
                                        ZalraDex.Components.VIcon.ButtonIcon("\ue72c", 14d), PaymentModal.aav.fvn.fyd),
                                    30d),
                                30d),
                            0d),
                        8d),
                    PaymentModal.aav.fvn.fye
                );

            // Stays null when there are no codes, which drops the toolbar row from the grid below.
            // Both the rows array and the body's row index depend on this null check.
            global::Microsoft.UI.Reactor.Core.Element? Toolbar = null;
            // With no codes there is nothing to filter, so the chips and the day selector appear
            // only once at least one code exists, whatever the filter values are.
            if (codes.Count > 0)
            {
                // A chip is marked selected only when gav.codeFilter equals one of "all", "unused"
                // or "used". Any other value, including null, leaves all three chips unselected.
                global::System.Boolean IsAll = gav.codeFilter == "all";
                global::System.Boolean IsUnused = gav.codeFilter == "unused";
                global::System.Boolean IsUsed = gav.codeFilter == "used";
                // The used count is derived, not counted. With 10 codes and 7 unused, the third
                // chip reads 3. The result matches reality only while unusedCodes is a subset of
                // codes.
                global::System.Int32 UsedCount = codes.Count - unusedCodes.Count;
                // Each chip gets a label with its count in parentheses, its selected flag and its
                // own handler: gav.gan, gav.gao or gav.gap. The counts are computed each time this
                // method runs, so they follow the lists with no separate bookkeeping.
                global::Microsoft.UI.Reactor.Core.Element[] FilterChips = new global::Microsoft.UI.Reactor.Core.Element[]
                {
                    ZalraDex.Components.PaymentModal.bcz("全部 (" + codes.Count + ")", IsAll, gav.gan),
                    ZalraDex.Components.PaymentModal.bcz("未使用 (" + unusedCodes.Count + ")", IsUnused, gav.gao),
                    ZalraDex.Components.PaymentModal.bcz("已使用 (" + UsedCount + ")", IsUsed, gav.gap)
                };
                // A one-row grid. The chips sit in the star column and take whatever width is
                // left, and the day selector sits in the auto column with an 8-unit gap on its
                // left. VSelectOptions receives dayItems, the current daySelectedIndex,
                // OnDaysFilterSelected as the callback, the sizes 26 and 104, and the key
                // "days-filter". The whole toolbar gets padding of 12 and 10.
                Toolbar = global::Microsoft.UI.Reactor.ElementExtensions.Padding<global::Microsoft.UI.Reactor.Core.GridElement>(
                    global::Microsoft.UI.Reactor.Factories.Grid(
                        new global::Microsoft.UI.Reactor.GridSize[] { global::Microsoft.UI.Reactor.GridSize.Star(1d), global::Microsoft.UI.Reactor.GridSize.Auto },
                        new global::Microsoft.UI.Reactor.GridSize[] { global::Microsoft.UI.Reactor.GridSize.Auto },
                        new global::Microsoft.UI.Reactor.Core.Element[]
                        {
                            global::Microsoft.UI.Reactor.GridExtensions.Grid<global::Microsoft.UI.Reactor.Core.StackElement>(
                                global::Microsoft.UI.Reactor.Factories.HStack(8d, FilterChips), 0, 0, 1, 1),
                            global::Microsoft.UI.Reactor.ElementExtensions.Margin<global::Microsoft.UI.Reactor.Core.Element>(
                                global::Microsoft.UI.Reactor.GridExtensions.Grid<global::Microsoft.UI.Reactor.Core.Element>(
                                    ZalraDex.Components.VSelect.Element(
                                        new ZalraDex.Components.VSelectOptions(
                                            dayItems.ToArray(), daySelectedIndex, OnDaysFilterSelected, 26d, 104d, "days-filter")),
                                    0, 1, 1, 1),
                                8d, 0d, 0d, 0d)
                        }),
                    12d, 10d);
            }

            // Every branch of the chain below assigns this, so exactly one state is shown.
            global::Microsoft.UI.Reactor.Core.Element Body;
            // The skeleton appears only while loading with nothing loaded yet. A refresh with
            // codes present falls through to the list.
            if (s.RedeemCodesLoading && codes.Count == 0)
            {
                // Four identical placeholder bars, each 56 high with radius 8 and a gap of 8,
                // stand in for rows until the first load completes.
                Body = global::Microsoft.UI.Reactor.Factories.VStack(8d, new global::Microsoft.UI.Reactor.Core.Element[]
                {
                    global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                        global::Microsoft.UI.Reactor.ElementExtensions.Background(
                            global::Microsoft.UI.Reactor.ElementExtensions.Height(
                                global::Microsoft.UI.Reactor.Factories.Border(
                                    global::Microsoft.UI.Reactor.Factories.Empty()), 56d), ZalraDex.Theming.Col.Of("#F1F5F9")), 8d),
                    global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                        global::Microsoft.UI.Reactor.ElementExtensions.Background(
                            global::Microsoft.UI.Reactor.ElementExtensions.Height(
                                global::Microsoft.UI.Reactor.Factories.Border(
                                    global::Microsoft.UI.Reactor.Factories.Empty()), 56d), ZalraDex.Theming.Col.Of("#F1F5F9")), 8d),
                    global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                        global::Microsoft.UI.Reactor.ElementExtensions.Background(
                            global::Microsoft.UI.Reactor.ElementExtensions.Height(
                                global::Microsoft.UI.Reactor.Factories.Border(
                                    global::Microsoft.UI.Reactor.Factories.Empty()), 56d), ZalraDex.Theming.Col.Of("#F1F5F9")), 8d),
                    global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                        global::Microsoft.UI.Reactor.ElementExtensions.Background(
                            global::Microsoft.UI.Reactor.ElementExtensions.Height(
                                global::Microsoft.UI.Reactor.Factories.Border(
                                    global::Microsoft.UI.Reactor.Factories.Empty()), 56d), ZalraDex.Theming.Col.Of("#F1F5F9")), 8d)
                });
            }
            else if (s.RedeemCodesError.Length > 0 && codes.Count == 0)
            {
                // Error state: a centred glyph, the wrapped error text at size 11, and a retry
                // button that is given PaymentModal.aav.fvn.fyf. The branch test reads
                // RedeemCodesError.Length, so the error string must be non-null; an empty string
                // means no error.
                Body = global::Microsoft.UI.Reactor.Factories.VStack(10d, new global::Microsoft.UI.Reactor.Core.Element[]
                {
                    global::Microsoft.UI.Reactor.ElementExtensions.HAlign(
                        ZalraDex.Components.VIcon.Glyph("\ue7ba", 22d, Rose500), HorizontalAlignment.Center),
                    global::Microsoft.UI.Reactor.ElementExtensions.TextWrapping(
                        global::Microsoft.UI.Reactor.ElementExtensions.HAlign(
                            global::Microsoft.UI.Reactor.ElementExtensions.Foreground(
                                global::Microsoft.UI.Reactor.ElementExtensions.FontSize(
                                    global::Microsoft.UI.Reactor.Factories.TextBlock(s.RedeemCodesError), 11d),
                                ZalraDex.Theming.Col.Tt("#64748B")),
                            HorizontalAlignment.Center),
                        TextWrapping.Wrap),
                    global::Microsoft.UI.Reactor.ElementExtensions.HAlign<global::Microsoft.UI.Reactor.Core.Element>(
                        ZalraDex.Components.VButton.Default("重试", PaymentModal.aav.fvn.fyf, default),
                        HorizontalAlignment.Center)
                });
            }
            else if (codes.Count == 0)
            {
                // Reached when the inventory is empty and neither loading nor failed. Shows an
                // icon and a hint pointing the user to buy on the left, centred vertically in the
                // scroll area.
                Body = global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                    global::Microsoft.UI.Reactor.Factories.VStack(8d, new global::Microsoft.UI.Reactor.Core.Element[]
                    {
                        global::Microsoft.UI.Reactor.ElementExtensions.HAlign(
                            ZalraDex.Components.VIcon.Glyph("\ue7bf", 20d, ZalraDex.Theming.Col.Tt("#CBD5E1")),
                            HorizontalAlignment.Center),
                        global::Microsoft.UI.Reactor.ElementExtensions.HAlign(
                            global::Microsoft.UI.Reactor.ElementExtensions.Foreground(
                                global::Microsoft.UI.Reactor.ElementExtensions.FontSize(
                                    global::Microsoft.UI.Reactor.Factories.TextBlock("暂无兑换码，去左侧购买吧"), 11d),
                                ZalraDex.Theming.Col.Tt("#94A3B8")),
                            HorizontalAlignment.Center)
                    }),
                    VerticalAlignment.Center);
            }
            else if (filteredCodes.Count == 0)
            {
                // Reached when codes is non-empty but filteredCodes is empty. Instead of a blank
                // panel it shows a "no matching codes" note and a button labelled as clearing the
                // filter, which is given gav.gaq.
                Body = global::Microsoft.UI.Reactor.Factories.VStack(10d, new global::Microsoft.UI.Reactor.Core.Element[]
                {
                    global::Microsoft.UI.Reactor.ElementExtensions.HAlign(
                        global::Microsoft.UI.Reactor.ElementExtensions.Foreground(
                            global::Microsoft.UI.Reactor.ElementExtensions.FontSize(
                                global::Microsoft.UI.Reactor.Factories.TextBlock("没有匹配的兑换码"), 11d),
                            ZalraDex.Theming.Col.Tt("#94A3B8")),
                        HorizontalAlignment.Center),
                    global::Microsoft.UI.Reactor.ElementExtensions.HAlign<global::Microsoft.UI.Reactor.Core.Element>(
                        ZalraDex.Components.VButton.Default("清除筛选", gav.gaq, default),
                        HorizontalAlignment.Center)
                });
            }
            else
            {
                // List state: gav.gar turns each entry of filteredCodes into a row element,
                // keeping their order. Rows are 6 apart, with 8 padding around the stack.
                Body = global::Microsoft.UI.Reactor.ElementExtensions.Padding(
                    global::Microsoft.UI.Reactor.Factories.VStack(
                        6d, System.Linq.Enumerable.ToArray<global::Microsoft.UI.Reactor.Core.Element>(
                            System.Linq.Enumerable.Select<global::ZalraDex.Models.RedeemCode, global::Microsoft.UI.Reactor.Core.Element>(
                                filteredCodes, gav.gar))),
                    8d);
            }

            // The row definitions must match the children placed below. The header is always in
            // row 0, the toolbar in row 1 when present, and the body in the final star row so it
            // takes the remaining height and scrolls. With a toolbar the rows are Auto, Auto, Star
            // and the body is in row 2; without one they are Auto, Star and the body is in row 1.
            global::Microsoft.UI.Reactor.GridSize[] rows = Toolbar == null
                ? (new[] { global::Microsoft.UI.Reactor.GridSize.Auto, global::Microsoft.UI.Reactor.GridSize.Star(1d) })
                : (new[] { global::Microsoft.UI.Reactor.GridSize.Auto, global::Microsoft.UI.Reactor.GridSize.Auto, global::Microsoft.UI.Reactor.GridSize.Star(1d) });

            // The card shell has one star column, a white background, a light border of width 1
            // and a radius of 12. The header comes from PaymentModal.bda, with the title, a hint
            // that clicking an unused code fills it in on the right, and RefreshBtn. The child
            // array holds null in the toolbar slot when there is no toolbar. The body's row index
            // uses the same Toolbar null test as the rows array, so the two always agree.
            return global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                global::Microsoft.UI.Reactor.ElementExtensions.BorderThickness(
                    global::Microsoft.UI.Reactor.ElementExtensions.BorderBrush(
                        global::Microsoft.UI.Reactor.ElementExtensions.Background(
                            global::Microsoft.UI.Reactor.Factories.Border(
                                global::Microsoft.UI.Reactor.Factories.Grid(
                                    new[] { global::Microsoft.UI.Reactor.GridSize.Star(1d) }, rows,
                                    new global::Microsoft.UI.Reactor.Core.Element?[]
                                    {
                                        global::Microsoft.UI.Reactor.GridExtensions.Grid<global::Microsoft.UI.Reactor.Core.Element>(
                                            PaymentModal.bda("兑换码库存", "点击未使用兑换码可自动回填到右侧", RefreshBtn), 0, 0, 1, 1),
                                        Toolbar != null ? global::Microsoft.UI.Reactor.GridExtensions.Grid<global::Microsoft.UI.Reactor.Core.Element>(Toolbar, 1, 0, 1, 1) : null,
                                        global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                            global::Microsoft.UI.Reactor.Factories.Border(ZalraDex.Components.VScroll.Viewer(Body)),
                                            Toolbar == null ? 1 : 2, 0, 1, 1),
                                    })),
                            ZalraDex.Theming.Col.Of("#FFFFFF")),
                        ZalraDex.Theming.Col.Of("#E2E8F0")),
                    1d),
                12d);
        }

        /// <summary>
        /// Maps the dropdown index to a day count and passes it to gav.fzc._setDaysFilter. Index 0
        /// is the leading "all" item and becomes 0. Any other index shifts down by one into
        /// dayOptions, so dayItems needs exactly one more entry than dayOptions, in the same order.
        /// Example: with dayOptions {7, 30}, index 2 sends dayOptions[1], which is 30. A negative
        /// index or one past the end fails in the indexer.
        /// </summary>
        internal void OnDaysFilterSelected(global::System.Int32 i)
        {
            /// 0 = 全部，其余为具体天数
            gav.fzc._setDaysFilter.Invoke(
                i == 0
                    ? 0
                    : dayOptions[i - 1]
            );
        }

        /// <summary>
        /// Builds the recharge-device card: a header with the device count and a refresh button,
        /// over a scrolling body. The body lists the devices or shows a single message. Unlike the
        /// inventory panel, a non-empty device list is shown whatever the loading and error flags
        /// say. With no devices, the message shows loading first, then the error, then an empty
        /// hint.
        /// </summary>
        internal global::Microsoft.UI.Reactor.Core.Element DevicePanel()
        {
            global::System.Boolean Loading = s.RechargeDevicesLoading;
            // This relies on RechargeDevicesError being non-null; an empty string means no error.
            global::System.Boolean Errored = s.RechargeDevicesError.Length > 0;
            // The loading title appears only while loading with no devices. During a reload with 3
            // devices already present, the title still reads the device-list text with 3.
            global::System.String Title = Loading && devices.Count == 0
                ? "正在加载设备..."
                : "我的设备列表（" + devices.Count + "）";

            // The header comes from PaymentModal.bda with an empty subtitle. The button is 28
            // high, with padding of 8 on the left and right and a radius of 8. It shows a 12-size
            // icon beside a size-11 refresh label, is given gav.gas and takes resources from
            // PaymentModal.aav.fvn.fyh. The inventory panel's RefreshBtn differs: it is an
            // icon-only 30 by 30 square.
            global::Microsoft.UI.Reactor.Core.Element Header = PaymentModal.bda(
                Title,
                global::System.String.Empty,
                global::Microsoft.UI.Reactor.ElementExtensions.Resources<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                    global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                        global::Microsoft.UI.Reactor.ElementExtensions.Padding<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                            global::Microsoft.UI.Reactor.ElementExtensions.Height<global::Microsoft.UI.Reactor.Core.ButtonElement>(
                                global::Microsoft.UI.Reactor.Factories.Button(
                                    global::Microsoft.UI.Reactor.Factories.HStack(
                                        4d, new global::Microsoft.UI.Reactor.Core.Element[]
                                        {
                                            ZalraDex.Components.VIcon.ButtonIcon("\ue72c", 12d),
                                            global::Microsoft.UI.Reactor.ElementExtensions.FontSize(
                                                global::Microsoft.UI.Reactor.Factories.TextBlock("刷新"), 11d)
                                        }),
                                    gav.gas),
                                28d),
                            8d, 0d, 8d, 0d),
                        8d),
                    PaymentModal.aav.fvn.fyh));

            // Exactly one of the two branches below assigns this.
            global::Microsoft.UI.Reactor.Core.Element Body;
            // Any device present takes precedence over the loading and error flags, so previously
            // loaded rows stay visible during a refresh.
            if (devices.Count > 0)
            {
                // BuildDeviceRow turns each device into a row, keeping list order. Rows are 4
                // apart, with 8 padding around the stack.
                Body = global::Microsoft.UI.Reactor.ElementExtensions.Padding(
                    global::Microsoft.UI.Reactor.Factories.VStack(
                        4d, System.Linq.Enumerable.ToArray<global::Microsoft.UI.Reactor.Core.Element>(
                            System.Linq.Enumerable.Select<global::ZalraDex.Models.RechargeDevice, global::Microsoft.UI.Reactor.Core.Element>(
                                devices, BuildDeviceRow))),
                    8d);
            }
            else
            {
                // Shown only for an empty list. When both the loading flag and an error string are
                // set, the loading text wins. The text is size 11, centred both ways and wrapped,
                // with a margin of 12 and 0.
                Body = global::Microsoft.UI.Reactor.ElementExtensions.Margin(
                    global::Microsoft.UI.Reactor.ElementExtensions.TextWrapping(
                        global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                            global::Microsoft.UI.Reactor.ElementExtensions.HAlign(
                                global::Microsoft.UI.Reactor.ElementExtensions.Foreground(
                                    global::Microsoft.UI.Reactor.ElementExtensions.FontSize(
                                        global::Microsoft.UI.Reactor.Factories.TextBlock(
                                            Loading ? "正在加载设备..." : Errored ? s.RechargeDevicesError : "暂无可充值设备"), 11d),
                                    ZalraDex.Theming.Col.Tt("#94A3B8")),
                                HorizontalAlignment.Center),
                            VerticalAlignment.Center),
                        TextWrapping.Wrap),
                    12d, 0d);
            }

            // The same card shell as the inventory panel, but with a fixed two-row grid: the
            // header in auto row 0 and the scrolling body in star row 1.
            return global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                global::Microsoft.UI.Reactor.ElementExtensions.BorderThickness(
                    global::Microsoft.UI.Reactor.ElementExtensions.BorderBrush(
                        global::Microsoft.UI.Reactor.ElementExtensions.Background(
                            global::Microsoft.UI.Reactor.Factories.Border(
                                global::Microsoft.UI.Reactor.Factories.Grid(
                                    new[] { global::Microsoft.UI.Reactor.GridSize.Star(1d) },
                                    new[] { global::Microsoft.UI.Reactor.GridSize.Auto, global::Microsoft.UI.Reactor.GridSize.Star(1d) },
                                    new global::Microsoft.UI.Reactor.Core.Element[]
                                    {
                                        global::Microsoft.UI.Reactor.GridExtensions.Grid(Header, 0, 0, 1, 1),
                                        global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                            global::Microsoft.UI.Reactor.Factories.Border(ZalraDex.Components.VScroll.Viewer(Body)),
                                            1, 0, 1, 1)
                                    })),
                            ZalraDex.Theming.Col.Of("#FFFFFF")),
                        ZalraDex.Theming.Col.Of("#E2E8F0")),
                    1d),
                12d);
        }

        /// <summary>
        /// Builds one device card and, below it, the element from row.gcd when the device is
        /// selected. A new aba object is created on each call. The members handed to the radio, the
        /// card's pointer handler and the When builders therefore belong to an object holding this
        /// call's device, not one shared by all rows.
        /// </summary>
        internal global::Microsoft.UI.Reactor.Core.Element BuildDeviceRow(global::ZalraDex.Models.RechargeDevice d)
        {
            // gbz and d are assigned before any element is built, so the object already holds this
            // instance and the device when row.gca, row.gcb, row.gcc and row.gcd are handed out
            // below.
            aba row = new aba();
            row.gbz = this;
            // The card reads every device field it uses through row.d: Name, ClientId,
            // DeviceStatus, RemainingSeconds, and IsCurrent. IsCurrent alone decides whether
            // PaymentModal.aav.fvn.fyi appears beside the name.
            row.d = d;
            // A row is selected when its Id equals s.SelectedDeviceId, so at most one row is
            // selected as long as Ids are unique. IsSelected also picks the card's background and
            // border brush. The border thickness stays 1 either way, so selecting a row changes
            // only colours and does not shift the layout.
            global::System.Boolean IsSelected = row.d.Id == s.SelectedDeviceId;
            // PaymentModal.bcu turns RemainingSeconds into a tuple, and only Item1 is read here.
            // An empty Item1 hides the element that row.gcb builds on the client-id line.
            row.remaining = ZalraDex.Components.PaymentModal.bcu(
                row.d.RemainingSeconds
            );
            // A four-column grid: the radio (width 32, left-aligned) and a 36 by 36 icon tile take
            // two auto columns, the name and client id share the star column, and the status from
            // PaymentModal.bct takes the last auto column. The text column is star-sized and each
            // line is trimmed to one line with an ellipsis. A long name or client id therefore
            // shortens rather than pushing the status off the card. The radio has an empty label,
            // the group "payment-devices" and row.gca as its handler. row.gcc handles presses
            // anywhere on the card.
            global::Microsoft.UI.Reactor.Core.BorderElement DeviceCard =
                global::Microsoft.UI.Reactor.ElementExtensions.OnPointerPressed(
                    global::Microsoft.UI.Reactor.ElementExtensions.Padding(
                        global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                            global::Microsoft.UI.Reactor.ElementExtensions.BorderThickness(
                                global::Microsoft.UI.Reactor.ElementExtensions.BorderBrush(
                                    global::Microsoft.UI.Reactor.ElementExtensions.Background(
                                        global::Microsoft.UI.Reactor.Factories.Border(
                                            global::Microsoft.UI.Reactor.Factories.Grid(
                                                new[]
                                                {
                                                    global::Microsoft.UI.Reactor.GridSize.Auto,
                                                    global::Microsoft.UI.Reactor.GridSize.Auto,
                                                    global::Microsoft.UI.Reactor.GridSize.Star(1d),
                                                    global::Microsoft.UI.Reactor.GridSize.Auto
                                                },
                                                new[] { global::Microsoft.UI.Reactor.GridSize.Star(1d) },
                                                new global::Microsoft.UI.Reactor.Core.Element[]
                                                {
                                                    global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                                        global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                            global::Microsoft.UI.Reactor.ElementExtensions.HAlign(
                                                                global::Microsoft.UI.Reactor.ElementExtensions.MinWidth(
                                                                    global::Microsoft.UI.Reactor.ElementExtensions.Width(
                                                                        ZalraDex.Components.VRadio.Element(
                                                                            new ZalraDex.Components.VRadioOptions(
                                                                                "", IsSelected, row.gca, "payment-devices")),
                                                                        32d),
                                                                    0d),
                                                                HorizontalAlignment.Left),
                                                            VerticalAlignment.Center),
                                                        0, 0, 1, 1),
                                                    global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                                        global::Microsoft.UI.Reactor.ElementExtensions.Margin(
                                                            global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                                global::Microsoft.UI.Reactor.ElementExtensions.CornerRadius(
                                                                    global::Microsoft.UI.Reactor.ElementExtensions.Background(
                                                                        global::Microsoft.UI.Reactor.ElementExtensions.Height(
                                                                            global::Microsoft.UI.Reactor.ElementExtensions.Width(
                                                                                global::Microsoft.UI.Reactor.Factories.Border(
                                                                                    global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                                                        global::Microsoft.UI.Reactor.ElementExtensions.HAlign(
                                                                                            ZalraDex.Components.VIcon.Glyph(
                                                                                                "\ue7f8", 16d, ZalraDex.Theming.Col.Tt("#64748B")),
                                                                                            HorizontalAlignment.Center),
                                                                                        VerticalAlignment.Center)),
                                                                                36d),
                                                                            36d),
                                                                        ZalraDex.Theming.Col.Of("#F1F5F9")),
                                                                    8d),
                                                                VerticalAlignment.Center),
                                                            10d, 0d, 0d, 0d),
                                                        0, 1, 1, 1),
                                                    global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                                        global::Microsoft.UI.Reactor.ElementExtensions.Margin(
                                                            global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                                global::Microsoft.UI.Reactor.Factories.VStack(
                                                                    2d, new global::Microsoft.UI.Reactor.Core.Element[]
                                                                    {
                                                                        global::Microsoft.UI.Reactor.Factories.Grid(
                                                                            new[]
                                                                            {
                                                                                global::Microsoft.UI.Reactor.GridSize.Star(1d),
                                                                                global::Microsoft.UI.Reactor.GridSize.Auto
                                                                            },
                                                                            new[] { global::Microsoft.UI.Reactor.GridSize.Auto },
                                                                            new global::Microsoft.UI.Reactor.Core.Element[]
                                                                            {
                                                                                global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                                                                    global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                                                        global::Microsoft.UI.Reactor.ElementExtensions.MaxLines(
                                                                                            global::Microsoft.UI.Reactor.ElementExtensions.TextTrimming(
                                                                                                global::Microsoft.UI.Reactor.ElementExtensions.Foreground(
                                                                                                    global::Microsoft.UI.Reactor.ElementExtensions.FontWeight(
                                                                                                        global::Microsoft.UI.Reactor.ElementExtensions.FontSize(
                                                                                                            global::Microsoft.UI.Reactor.Factories.TextBlock(row.d.Name), 12d),
                                                                                                        Microsoft.UI.Text.FontWeights.SemiBold),
                                                                                                    ZalraDex.Theming.Col.Tt("#1E293B")),
                                                                                                TextTrimming.CharacterEllipsis),
                                                                                            1),
                                                                                        VerticalAlignment.Center),
                                                                                    0, 0, 1, 1),
                                                                                global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                                                                    global::Microsoft.UI.Reactor.ElementExtensions.Margin(
                                                                                        global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                                                            global::Microsoft.UI.Reactor.Factories.When(
                                                                                                row.d.IsCurrent, PaymentModal.aav.fvn.fyi),
                                                                                            VerticalAlignment.Center),
                                                                                        6d, 0d, 0d, 0d),
                                                                                    0, 1, 1, 1)
                                                                            }),
                                                                        global::Microsoft.UI.Reactor.Factories.Grid(
                                                                            new[]
                                                                            {
                                                                                global::Microsoft.UI.Reactor.GridSize.Star(1d),
                                                                                global::Microsoft.UI.Reactor.GridSize.Auto
                                                                            },
                                                                            new[] { global::Microsoft.UI.Reactor.GridSize.Auto },
                                                                            new global::Microsoft.UI.Reactor.Core.Element[]
                                                                            {
                                                                                global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                                                                    global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                                                        global::Microsoft.UI.Reactor.ElementExtensions.MaxLines(
                                                                                            global::Microsoft.UI.Reactor.ElementExtensions.TextTrimming(
                                                                                                global::Microsoft.UI.Reactor.ElementExtensions.Foreground(
                                                                                                    global::Microsoft.UI.Reactor.ElementExtensions.FontSize(
                                                                                                        global::Microsoft.UI.Reactor.ElementExtensions.FontFamily(
                                                                                                            global::Microsoft.UI.Reactor.Factories.TextBlock(row.d.ClientId),
                                                                                                            PaymentModal.MonoFont),
                                                                                                        10.5),
                                                                                                    ZalraDex.Theming.Col.Tt("#64748B")),
                                                                                                TextTrimming.CharacterEllipsis),
                                                                                            1),
                                                                                        VerticalAlignment.Center),
                                                                                    0, 0, 1, 1),
                                                                                global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                                                                    global::Microsoft.UI.Reactor.ElementExtensions.Margin(
                                                                                        global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                                                            global::Microsoft.UI.Reactor.Factories.When(
                                                                                                row.remaining.Item1.Length > 0, row.gcb),
                                                                                            VerticalAlignment.Center),
                                                                                        8d, 0d, 0d, 0d),
                                                                                    0, 1, 1, 1)
                                                                            })
                                                                    }),
                                                                VerticalAlignment.Center),
                                                            10d, 0d, 0d, 0d),
                                                        0, 2, 1, 1),
                                                    global::Microsoft.UI.Reactor.GridExtensions.Grid(
                                                        global::Microsoft.UI.Reactor.ElementExtensions.Margin(
                                                            global::Microsoft.UI.Reactor.ElementExtensions.VAlign(
                                                                ZalraDex.Components.PaymentModal.bct(row.d.DeviceStatus),
                                                                VerticalAlignment.Center),
                                                            8d, 0d, 0d, 0d),
                                                        0, 3, 1, 1)
                                                })),
                                        IsSelected ? ZalraDex.Theming.Col.Of("#F2F9FE") : "#00FFFFFF"),
                                    IsSelected ? PaymentModal.Sky200 : "#00FFFFFF"),
                                1d),
                            10d),
                        10d, 8d),
                    row.gcc);

            // Zero spacing keeps the element from row.gcd flush under the card. When produces it
            // only for the selected row, so at most one device shows it while Ids are unique.
            return global::Microsoft.UI.Reactor.Factories.VStack(
                0d,
                new global::Microsoft.UI.Reactor.Core.Element[]
                {
                    DeviceCard,
                    global::Microsoft.UI.Reactor.Factories.When(IsSelected, row.gcd)
                }
            );
        }
    }
}
