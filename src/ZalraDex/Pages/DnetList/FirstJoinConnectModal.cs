/*
 * Drives a two-step modal that first runs the host's join callback and then, automatically or on
 * request, runs the connect callback in a bounded retry loop, rendering each step from a handful
 * of mutable fields. The async flows RunJoinAsync, RunConnectWithRetryAsync and
 * CloseAfterDelayAsync change _phase and the counters, then call Refresh. Refresh bumps a state
 * value so Render rebuilds the memoised subtree from those fields. Cancellation is shared through
 * _aborted and _cts: HandleCancel and the unmount cleanup set both. Each flow checks _aborted
 * after its awaits because SleepAsync swallows the cancellation exception. Header, Body and Footer
 * each read the same _phase, so the stepper, the content card and the buttons change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Theming;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// First-join / IP-pool-full modal.
///
/// <para>
/// Phase machine: idle → joining → joined → connecting → retrying →
/// connected | failed | cancelled, with up-to-5 connection retries.
/// </para>
///
/// <para>
/// The retry / cancel loop runs on plain async continuations because it is
/// pure UI state machinery with no domain side effects.
/// </para>
/// </summary>
internal sealed class FirstJoinConnectModal : Component<FirstJoinConnectModalProps>
{
    /// <summary>
    /// The first connect call counts as attempt 1, so five calls of OnConnect have at most four
    /// waits between them.
    /// </summary>
    private const int MaxAttempts = 5;
    /// <summary>
    /// Milliseconds to wait after a failed attempt, indexed by attempt - 1 and converted to whole
    /// seconds for the countdown: after attempt 1 the wait is 1 s, after attempt 4 it is 5 s.
    /// </summary>
    private static readonly int[] RetryDelays = { 1000, 2000, 3000, 5000, 8000 };

    /// <summary>
    /// Prefixes each short key with the modal's namespace; calls that pass format arguments use
    /// I18n.T with the full key instead.
    /// </summary>
    private static string T(string key) => I18n.T("firstJoinConnect." + key);

    // phase: idle | joining | joined | connecting | retrying | connected | failed | cancelled
    private string _phase = "idle";
    /// <summary>
    /// Attempt number of the running connect call, from 1 to MaxAttempts; shown in the retry chip.
    /// </summary>
    private int _retryCount;
    /// <summary>
    /// Seconds left before the next attempt; zero hides the countdown line in StepTwoBody.
    /// </summary>
    private int _nextRetryIn;
    /// <summary>
    /// Message of the last exception from OnJoin or OnConnect, shown in FailCard and cleared by a
    /// manual retry.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// Seeded from Props.AutoConnect on mount and toggled by AutoConnectCard; RunJoinAsync reads it
    /// only after OnJoin returns.
    /// </summary>
    private bool _autoConnectChecked = true;
    /// <summary>
    /// Set by cancel or unmount; each async flow re-checks it after its awaits and stops there, at
    /// most marking the phase as cancelled.
    /// </summary>
    private bool _aborted;
    /// <summary>
    /// Keeps RunConnectWithRetryAsync from running a second loop at the same time, for example
    /// after a double click on Connect now.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Records that OnJoin succeeded, so a later 'failed' phase can be told apart as a connect
    /// failure rather than a join failure.
    /// </summary>
    private bool _joined;
    /// <summary>
    /// Cancels pending SleepAsync delays; replaced on manual retry because a cancelled source
    /// cannot be reset.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Increasing counter fed to the tick state, so each refresh sets a value different from the
    /// previous one.
    /// </summary>
    private int _tickSeq;
    /// <summary>
    /// Setter captured during the latest Render; null before the first render, when Refresh does
    /// nothing.
    /// </summary>
    private Action? _refresh;

    private bool IsJoining => _phase == "joining";
    /// <summary>
    /// Phase 'failed' counts as step one done only when _joined is set; this decides both the fail
    /// text and whether a manual retry reruns the join or only the connect.
    /// </summary>
    private bool IsStepOneDone => _phase == "joined" || _phase == "connecting" || _phase == "retrying"
        || _phase == "connected" || (_phase == "failed" && _joined) || _phase == "cancelled";
    private bool IsConnecting => _phase == "connecting" || _phase == "retrying";
    private bool IsConnected => _phase == "connected";
    private bool IsFailed => _phase == "failed";

    /// <summary>
    /// 'failed' maps to step 2 even after a failed join, so both kinds of failure go through
    /// StepTwoBody and its FailCard; idle, joining and joined stay on step 1.
    /// </summary>
    private int CurrentStep => _phase is "connecting" or "retrying" or "connected" or "failed" or "cancelled" ? 2 : 1;

    public override Element Render()
    {
        // tick holds the latest _tickSeq value and is only read as a memo dependency below.
        var (tick, setTick) = UseState(0);
        // A state-setter capture keeps the refresh cheap-to-call from any
        // callback (a re-render of the modal subtree).
        _refresh = () => setTick(Interlocked.Increment(ref _tickSeq));

        // Empty dependency array: the effect runs once on mount and its cleanup once on unmount.
        UseEffect(() =>
        {
            // Because of the empty dependencies, later changes to Props.AutoConnect do not
            // overwrite the user's toggle.
            _autoConnectChecked = Props.AutoConnect;
            // Unmount cleanup marks the flows aborted and cancels pending delays, so a join or
            // connect still in flight goes on neither to another attempt nor to OnClose.
            return () => { _aborted = true; _cts.Cancel(); };
        }, Array.Empty<object>());

        // Rebuilds the card only when tick or the theme version changes; all other state lives in
        // fields, so a field change shows only after Refresh.
        return Factories.Memo(ctx =>
        {
            ReactiveHooks.UseI18n(ctx);
            // Mask puts a full-size backdrop in the same grid cell under the card; pressing the
            // backdrop marks the event handled and runs HandleCancel, so clicking outside the card
            // cancels and closes.
            return Mask(JoinCard());
        }, new object[] { tick, ThemeService.Version });
    }

    /// <summary>
    /// Called after each field change the user must see; with no captured setter it does nothing.
    /// </summary>
    private void Refresh() => _refresh?.Invoke();

    /// <summary>
    /// Step 1: run <see cref="FirstJoinConnectModalProps.OnJoin"/> and, when
    /// the "auto-connect" checkbox is on, immediately roll into the
    /// connect-with-retry phase.
    /// </summary>
    private async Task RunJoinAsync()
    {
        // Starts only from idle, so repeated clicks on the confirm button during a join are
        // ignored; a manual retry resets the phase to idle first.
        if (_phase != "idle") return;
        _phase = "joining";
        Refresh();
        try
        {
            await Props.OnJoin();
            // If the modal was cancelled or unmounted while OnJoin ran, the result is dropped
            // without changing the phase.
            if (_aborted) return;
            _joined = true;
            _phase = "joined";
            Refresh();

            // With auto-connect off, the flow ends in 'joined' and the footer offers Done and
            // Connect now instead.
            if (_autoConnectChecked && !_aborted)
            {
                // The pause keeps the 'switching' spinner of StepOneBody on screen before step 2
                // starts; a cancel ends it early and the check below stops the flow.
                await SleepAsync(500);
                if (!_aborted) await RunConnectWithRetryAsync();
            }
        }
        catch (Exception ex)
        {
            if (_aborted) return;
            // A join failure leaves _joined false, so the fail card uses the join text and a
            // manual retry runs the join again.
            _lastError = ex.Message;
            _phase = "failed";
            Refresh();
        }
    }

    /// <summary>
    /// Step 2 of the flow, and the entry point for "retry connection" after a
    /// failure. Retries <see cref="FirstJoinConnectModalProps.OnConnect"/> up
    /// to <see cref="MaxAttempts"/> times with growing back-off.
    /// </summary>
    private async Task RunConnectWithRetryAsync()
    {
        // A second call while a loop is running returns at once; the flag is cleared in finally on
        // every exit.
        if (_connecting) return;
        _connecting = true;
        try
        {
            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Checked before each attempt, so a cancel during a countdown does not start
                // another OnConnect call.
                if (_aborted) { _phase = "cancelled"; Refresh(); return; }
                _retryCount = attempt;
                // Attempt 1 shows 'connecting' and later attempts show 'retrying', which adds the
                // attempt chip in StepTwoBody.
                _phase = attempt == 1 ? "connecting" : "retrying";
                Refresh();

                try
                {
                    await Props.OnConnect();
                    // A success that arrives after cancel is ignored, so OnClose is not called
                    // again after HandleCancel has closed the modal.
                    if (_aborted) return;
                    _phase = "connected";
                    Refresh();
                    // Fire-and-forget: the success card stays visible for the delay, then the
                    // modal closes itself unless it was cancelled meanwhile.
                    _ = CloseAfterDelayAsync();
                    return;
                }
                catch (Exception ex)
                {
                    _lastError = ex.Message;
                    // An exception after a cancel ends the loop as cancelled instead of counting
                    // as a failed attempt.
                    if (_aborted) { _phase = "cancelled"; Refresh(); return; }
                    // There is no wait after the last attempt; the loop falls through to the
                    // failed state.
                    if (attempt < MaxAttempts)
                    {
                        _phase = "retrying";
                        Refresh();
                        // Integer division of the table value: after attempt 2 the entry is 2000,
                        // which gives a 2-second countdown that shows 2 and then 1.
                        var delaySeconds = RetryDelays[attempt - 1] / 1000;
                        // Counting down one second per step keeps the countdown text live; the
                        // loop stops early once _aborted is set, because SleepAsync returns on
                        // cancel instead of throwing.
                        for (var s = delaySeconds; s > 0 && !_aborted; s--)
                        {
                            _nextRetryIn = s;
                            Refresh();
                            await SleepAsync(1000);
                        }
                        // Clearing the countdown hides its line before the next attempt starts.
                        _nextRetryIn = 0;
                        Refresh();
                    }
                }
            }
            if (_aborted) { _phase = "cancelled"; Refresh(); return; }
            // All MaxAttempts calls threw: the fail card reports the attempt count and the footer
            // offers Retry.
            _phase = "failed";
            Refresh();
        }
        finally
        {
            _connecting = false;
        }
    }

    /// <summary>
    /// Nothing awaits this; it uses the shared token, so a cancel cuts the delay short and the
    /// _aborted check then skips OnClose.
    /// </summary>
    private async Task CloseAfterDelayAsync()
    {
        await SleepAsync(1200);
        if (!_aborted) Props.OnClose();
    }

    /// <summary>
    /// Swallows the cancellation so callers never get an exception from a cancel; they must check
    /// _aborted after awaiting it.
    /// </summary>
    private async Task SleepAsync(int ms)
    {
        try { await Task.Delay(ms, _cts.Token); }
        catch (OperationCanceledException) { /* cancelled */ }
    }

    private void HandleCancel()
    {
        // The flag is set before the token is cancelled, so any delay woken by the cancel already
        // sees _aborted.
        _aborted = true;
        _cts.Cancel();
        _phase = "cancelled";
        _nextRetryIn = 0;
        Refresh();
        // OnCancel is optional and runs before OnClose; the footer cancel buttons and the backdrop
        // use this path, while the header close button calls OnClose alone.
        Props.OnCancel?.Invoke();
        Props.OnClose();
    }

    private void HandleManualRetry()
    {
        _aborted = false;
        // The old source may already be cancelled, and a cancelled source cannot be reset, so a
        // new one is created before any flow starts.
        _cts = new CancellationTokenSource();
        _lastError = null;
        // IsStepOneDone picks the restart point: after a connect failure only the retry loop runs
        // again; after a join failure the phase goes back to idle, which RunJoinAsync requires.
        if (IsStepOneDone) _ = RunConnectWithRetryAsync();
        else { _phase = "idle"; _ = RunJoinAsync(); }
    }

    // ---- layout --------------------------------------------------------
    private Element Mask(Element card) =>
        Factories.Grid(
            new[] { GridSize.Star() },
            new[] { GridSize.Star() },
            Factories.Grid(new[] { GridSize.Star() }, new[] { GridSize.Star() })
                .Background(Col.Of("#8C020617"))
                .AutomationName("first-join-mask")
                .OnPointerPressed((_, e) => { e.Handled = true; HandleCancel(); }),
            card);

    /// <summary>
    /// Fixed 400-pixel card centred over the backdrop; the header's line loop uses the same 400 as
    /// its bound.
    /// </summary>
    private Element JoinCard() =>
        Factories.Border(
                Factories.VStack(0,
                    Header(),
                    Body(),
                    Footer()))
            .Width(400)
            .Background(Col.Of("#FFFFFF"))
            .CornerRadius(12)
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            .AutomationName("first-join-modal");

    // ---- header --------------------------------------------------------
    private Element Header()
    {
        // Decorative dot grid behind the title bar.
        var dcols = new List<GridSize>();
        var dcells = new List<Element>();
        // Adds a 22-pixel column for each x from 22 up to 396, 18 in all, each holding a 1-pixel
        // vertical line at its left edge; a star column takes the rest.
        for (var x = 22; x < 400; x += 22)
        {
            dcols.Add(GridSize.Px(22));
            dcells.Add(Factories.Border(Factories.Empty())
                .Width(1)
                .Background(Col.Of("#09FFFFFF"))
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Stretch));
        }
        dcols.Add(GridSize.Star());
        var drows = new List<GridSize>();
        var drows2 = new List<Element>();
        // Rows work the same way within 100 pixels: y = 22, 44, 66 and 88 give four 22-pixel rows
        // with a 1-pixel line along each top, plus a star row.
        for (var y = 22; y < 100; y += 22)
        {
            drows.Add(GridSize.Px(22));
            drows2.Add(Factories.Border(Factories.Empty())
                .Height(1)
                .Background(Col.Of("#09FFFFFF"))
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Stretch)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Top));
        }
        drows.Add(GridSize.Star());
        var columnSizes = dcols.ToArray();
        var rowSizes = drows.ToArray();
        var gridChildren = new List<Element>();
        // Each vertical line spans every row and each horizontal line spans every column, so the
        // lines cross into a lattice behind the title.
        gridChildren.AddRange(dcells.Select((e, i) => e.Grid(0, i, drows.Count, 1)));
        gridChildren.AddRange(drows2.Select((e, j) => e.Grid(j, 0, 1, dcols.Count)));

        var dots = Factories.Grid(columnSizes, rowSizes, gridChildren.ToArray());

        // Title row: icon and title take the star column, and the close button sits in the auto
        // column; the button is left out while connecting or retrying, so then only the footer
        // cancel or the backdrop leaves.
        var content = Factories.Grid(
            new[] { GridSize.Star(), GridSize.Auto },
            new[] { GridSize.Auto },
            Factories.HStack(6,
                    Factories.Border(
                            VIcon.Glyph("\uE945", 14, "#FFFFFF")
                                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center))
                        .Width(30)
                        .Height(30)
                        .CornerRadius(6)
                        .Background(Col.Of("#1FFFFFFF"))
                        .BorderBrush(Col.Of("#33FFFFFF"))
                        .BorderThickness(1)
                        .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
                    Factories.TextBlock(T("title"))
                        .FontSize(15)
                        .Bold()
                        .Foreground(Col.Tt("#FFFFFF"))
                        .MaxLines(1)
                        .TextTrimming(TextTrimming.CharacterEllipsis)
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center))
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
            Factories.When(!IsConnecting, () => CloseButton())
                .Grid(0, 1, 1, 1));

        // Lattice and content share one grid cell, so the content draws over the lattice; the
        // stepper sits 12 pixels below the title.
        return Factories.Border(Factories.Grid(
                new[] { GridSize.Star() },
                new[] { GridSize.Star() },
                dots.Grid(0, 0, 1, 1),
                Factories.VStack(0,
                        content,
                        Stepper().Margin(0, 12, 0, 0))
                    .Grid(0, 0, 1, 1)))
            .Background(Col.Of("#075985"))
            .BorderBrush(Col.Of("#4D0C4A6E"))
            .BorderThickness(0, 0, 0, 1)
            .Padding(16, 12, 16, 12);
    }

    /// <summary>
    /// Calls Props.OnClose directly rather than HandleCancel, so OnCancel is not raised; the
    /// resource set keeps the button transparent with a light hover and press tint.
    /// </summary>
    private Element CloseButton() =>
        Factories.Button(
                Factories.TextBlock("\uE711").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                    .FontSize(12).Foreground(Col.Tt("#E0F2FE"))
                    .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                    .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
                Props.OnClose)
            .Width(28)
            .Height(28)
            .Padding(0)
            .CornerRadius(6)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#1AFFFFFF"))
                .Set("ButtonBackgroundPressed", Col.Of("#33FFFFFF"))
                .Set("ButtonForeground", Col.Tt("#E0F2FE"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))
            .AutomationName("first-join-close");

    /// <summary>
    /// Step two's label is dimmed only while its state is 'locked', that is in idle, joining and
    /// joined; the connector fills once step 2 is current.
    /// </summary>
    private Element Stepper() =>
        Factories.HStack(0,
            StepBadge(StepOneState, "1", T("stepper.join"), labelBright: true),
            Connector(connected: CurrentStep == 2),
            StepBadge(StepTwoState, "2", T("stepper.connect"), labelBright: StepTwoState != "locked"));

    /// <summary>
    /// Idle and joining both show step one as active; each phase that passes IsStepOneDone shows it
    /// complete, and a failed join falls back to active.
    /// </summary>
    private string StepOneState => _phase == "joining" ? "active" : (IsStepOneDone ? "complete" : "active");
    /// <summary>
    /// 'cancelled' maps to 'idle', which StepBadge draws with the same dim colours as 'locked'.
    /// </summary>
    private string StepTwoState => _phase switch
    {
        "connected" => "complete",
        "connecting" or "retrying" or "failed" => "active",
        "cancelled" => "idle",
        _ => "locked",
    };

    private static Element StepBadge(string state, string index, string label, bool labelBright)
    {
        // Any state other than active or complete, such as idle or locked, gets the dim default
        // colours.
        var (border, bg, fg) = state switch
        {
            "active" => ("#FFFFFF", "#FFFFFF", "#075985"),
            "complete" => ("#34D399", "#34D399", "#FFFFFF"),
            _ => ("#4DFFFFFF", "#1AFFFFFF", "#80FFFFFF")
        };
        // A complete step swaps its number for a check glyph.
        Element inner = state == "complete"
            ? VIcon.Glyph("\uE73E", 10, "#FFFFFF")
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            : Factories.TextBlock(index).FontSize(11).Bold().Foreground(Col.Tt(fg))
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center);

        return Factories.HStack(6,
            Factories.Border(inner)
                .Width(24)
                .Height(24)
                .CornerRadius(12)
                .BorderThickness(2)
                .Background(Col.Of(bg))
                .BorderBrush(Col.Of(border))
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
            Factories.TextBlock(label).FontSize(11).SemiBold()
                .Foreground(labelBright ? "#F0F9FF" : "#80FFFFFF")
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center));
    }

    /// <summary>
    /// A 40-pixel track with a white fill that is either the full 40 pixels or zero, with no
    /// partial progress.
    /// </summary>
    private static Element Connector(bool connected) =>
        Factories.Border(
                Factories.Border(Factories.Empty())
                    .Width(connected ? 40 : 0)
                    .Height(2)
                    .Background(Col.Of("#FFFFFF"))
                    .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left))
            .Width(40)
            .Height(2)
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            .CornerRadius(1)
            .Background(Col.Of("#33FFFFFF"))
            .Margin(5, 0, 5, 0);

    // ---- body ----------------------------------------------------------
    private Element Body() =>
        Factories.Border(Factories.VStack(0, CurrentStep == 1 ? StepOneBody() : StepTwoBody()))
            .MinHeight(180)
            .Background(Col.Of("#FBFCFD"))
            .Padding(18, 14, 18, 14);

    private Element StepOneBody()
    {
        // Only reached in idle, joining and joined, since CurrentStep is 1 just for those phases.
        if (_phase == "joined")
        {
            // With auto-connect on, 'joined' lasts only the short pause in RunJoinAsync, so a
            // spinner is shown instead of a success card.
            if (_autoConnectChecked)
            {
                return Factories.HStack(10,
                    Factories.Component<SpinnerRing, SpinnerRingProps>(new SpinnerRingProps()).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(T("step1.switching")).FontSize(13).FontWeight(FontWeights.Medium)
                        .Foreground(Col.Tt("#475569"))
                        .VAlign(VerticalAlignment.Center)
                        .TextWrapping(TextWrapping.Wrap));
            }
            return SuccessCard(T("step1.joinedTitle"), T("step1.joinedHint"));
        }

        // The group name badge is left out when the prop is null or empty.
        var hasGroupName = !string.IsNullOrEmpty(Props.GroupName);
        return Factories.VStack(0,
            Factories.TextBlock(T("step1.askTitle")).FontSize(14).Bold().Foreground(Col.Tt("#1E293B")),
            Factories.TextBlock(T("step1.desc")).FontSize(13)
                .Foreground(Col.Tt("#64748B"))
                .TextWrapping(TextWrapping.Wrap)
                .Margin(0, 4, 0, 0),
            Factories.When(hasGroupName, () =>
                Factories.Border(
                        Factories.TextBlock(Props.GroupName).FontSize(13).Bold().Foreground(Col.Tt("#0369A1")))
                    .Background(Col.Of("#F0F9FF"))
                    .CornerRadius(6)
                    .Padding(8, 3, 8, 3)
                    .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left)
                    .Margin(0, 6, 0, 0)),
            AutoConnectCard(IsJoining).Margin(0, 10, 0, 0));
    }

    /// <summary>
    /// locked is true while joining, so the choice can't change between the start of the join and
    /// the moment RunJoinAsync reads it.
    /// </summary>
    private Element AutoConnectCard(bool locked)
    {
        var card = Factories.Border(
                Factories.Grid(
                        new[] { GridSize.Auto, GridSize.Star() },
                        new[] { GridSize.Auto },
                        CheckBox16(_autoConnectChecked).Margin(0, 2, 10, 0).Grid(0, 0, 1, 1),
                        Factories.VStack(1,
                                Factories.TextBlock(T("step1.autoConnect")).FontSize(13).SemiBold()
                                    .Foreground(Col.Tt("#334155")),
                                Factories.TextBlock(T("step1.autoConnectDesc")).FontSize(12)
                                    .Foreground(Col.Tt("#64748B"))
                                    .TextWrapping(TextWrapping.Wrap))
                            .Grid(0, 1, 1, 1))
                    .Padding(10))
            .Background(Col.Of("#FFFFFF"))
            .BorderBrush(Col.Of(_autoConnectChecked ? "#7DD3FC" : "#E2E8F0"))
            .BorderThickness(1)
            .CornerRadius(8);

        // A locked card has no press handler and is only dimmed.
        if (locked) return card.Opacity(0.6);
        return card.OnPointerPressed((_, e) =>
        {
            e.Handled = true;
            // The checkbox glyph and the card border colour are both read from this field, so one
            // refresh updates both.
            _autoConnectChecked = !_autoConnectChecked;
            Refresh();
        });
    }

    /// <summary>
    /// The unchecked state uses an empty text block, so the border keeps its 16-pixel size with no
    /// glyph.
    /// </summary>
    private static Element CheckBox16(bool isChecked) =>
        Factories.Border(isChecked
                ? VIcon.Glyph("\uE73E", 10, "#FFFFFF")
                    .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                    .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                : Factories.TextBlock(""))
            .Width(16)
            .Height(16)
            .CornerRadius(3)
            .BorderThickness(1)
            .Background(Col.Of(isChecked ? "#0284C7" : "#FFFFFF"))
            .BorderBrush(Col.Of(isChecked ? "#0284C7" : "#CBD5E1"))
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left)
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Top);

    /// <summary>
    /// Shared by the joined state of step one and the connected state of step two.
    /// </summary>
    private static Element SuccessCard(string title, string desc) =>
        Factories.HStack(10,
                Factories.Border(
                        VIcon.Glyph("\uE73E", 12, "#FFFFFF")
                            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center))
                    .Width(30)
                    .Height(30)
                    .CornerRadius(15)
                    .Background(Col.Of("#10B981"))
                    .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                    .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
                Factories.VStack(1,
                    Factories.TextBlock(title).FontSize(14).Bold().Foreground(Col.Tt("#065F46")),
                    Factories.TextBlock(desc).FontSize(12)
                        .Foreground(Col.Tt("#047857"))
                        .TextWrapping(TextWrapping.Wrap)))
            .Background(Col.Of("#ECFDF5"))
            .BorderBrush(Col.Of("#A7F3D0"))
            .BorderThickness(1)
            .CornerRadius(8)
            .Padding(10);

    /// <summary>
    /// Connected and failed replace the progress view entirely; the failed case covers join
    /// failures too, because CurrentStep sends every failed phase here.
    /// </summary>
    private Element StepTwoBody()
    {
        if (IsConnected)
        {
            return SuccessCard(T("success.title"), T("success.desc"));
        }

        if (IsFailed) return FailCard();

        // The estimate chip passes a fixed 15 as its seconds argument, whatever the attempt or
        // delay.
        var statusRow = new List<Element>
        {
            Factories.HStack(5,
                    Factories.TextBlock("\uE823").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .FontSize(11).Foreground(Col.Tt("#0369A1")).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(I18n.T("firstJoinConnect.step2.estSeconds", 15))
                        .FontSize(12).FontWeight(FontWeights.Medium).Foreground(Col.Tt("#0369A1")).VAlign(VerticalAlignment.Center))
                .Background(Col.Of("#E0F2FE")).CornerRadius(16).Padding(10, 4, 10, 4),
        };
        // The attempt chip appears once the first attempt has failed, since 'retrying' is set
        // during countdowns and for later attempts; while waiting after the first failure it shows
        // 1 of 5.
        if (_phase == "retrying" && _retryCount > 0)
        {
            statusRow.Add(Factories.HStack(5,
                    Factories.TextBlock("\uE72C").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .FontSize(11).Foreground(Col.Tt("#B45309")).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(I18n.T("firstJoinConnect.step2.retryHint", _retryCount, MaxAttempts))
                        .FontSize(12).FontWeight(FontWeights.Medium).Foreground(Col.Tt("#B45309")).VAlign(VerticalAlignment.Center))
                .Background(Col.Of("#FEF3C7")).CornerRadius(16).Padding(10, 4, 10, 4));
        }

        var details = new List<Element>
        {
            Factories.HStack(10,
                Factories.Component<SpinnerRing, SpinnerRingProps>(new SpinnerRingProps()).VAlign(VerticalAlignment.Center).Margin(0, 3, 0, 0),
                Factories.VStack(0,
                    Factories.TextBlock(T("step2.connecting")).FontSize(14).Bold().Foreground(Col.Tt("#1E293B")),
                    Factories.TextBlock(T("step2.desc")).FontSize(12)
                        .Foreground(Col.Tt("#64748B"))
                        .TextWrapping(TextWrapping.Wrap)
                        .Margin(0, 4, 0, 0),
                    Factories.HStack(6, statusRow.ToArray()).Margin(0, 8, 0, 0)))
        };
        // The countdown line shows only while RunConnectWithRetryAsync is counting, because
        // _nextRetryIn is reset to zero before each attempt and on cancel.
        if (_nextRetryIn > 0)
        {
            details.Add(Factories.TextBlock(I18n.T("firstJoinConnect.step2.waitRetry", _nextRetryIn))
                .FontSize(12).Foreground(Col.Tt("#D97706")).Margin(10, 6, 0, 0));
        }
        return Factories.VStack(0, details.ToArray());
    }

    private Element FailCard()
    {
        // IsStepOneDone separates the two failures: a connect failure's text gets MaxAttempts as
        // its argument, while a join failure uses its own text.
        var desc = IsStepOneDone
            ? I18n.T("firstJoinConnect.fail.desc", MaxAttempts)
            : T("fail.joinDesc");
        var rows = new List<Element>
        {
            Factories.HStack(6,
                Factories.TextBlock("\uE7BA").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                    .FontSize(14).Foreground(Col.Tt("#E11D48")).VAlign(VerticalAlignment.Center),
                Factories.TextBlock(T("fail.title")).FontSize(14).Bold().Foreground(Col.Tt("#9F1239"))
                    .VAlign(VerticalAlignment.Center)),
            Factories.TextBlock(desc).FontSize(12)
                .Foreground(Col.Tt("#BE123C"))
                .TextWrapping(TextWrapping.Wrap)
                .Margin(0, 4, 0, 0),
        };
        // The raw exception message is added only when one was recorded; a manual retry clears it.
        if (!string.IsNullOrEmpty(_lastError))
        {
            rows.Add(Factories.TextBlock(_lastError!).FontSize(12).FontFamily("Consolas")
                .Foreground(Col.Tt("#FB7185"))
                .TextWrapping(TextWrapping.Wrap)
                .Margin(0, 4, 0, 0));
        }

        return Factories.Border(Factories.VStack(3, rows.ToArray()))
            .Background(Col.Of("#FFF1F2"))
            .BorderBrush(Col.Of("#FECDD3"))
            .BorderThickness(1)
            .CornerRadius(8)
            .Padding(10);
    }

    // ---- footer --------------------------------------------------------
    private Element Footer()
    {
        Element[] rows;
        // Buttons per phase; 'cancelled' falls to the default and leaves the footer empty.
        switch (_phase)
        {
            case "idle":
            case "joining":
                // While joining, Cancel is disabled and the confirm button is in its loading
                // (disabled) state, so the join can't be abandoned or started twice from the
                // footer.
                rows = new[]
                {
                    Outlined(T("btn.cancel"), null, HandleCancel, enabled: !IsJoining),
                    TonalBtn(T("btn.confirmJoin"), "\uE8AC", () => { _ = RunJoinAsync(); }, loading: IsJoining),
                };
                break;
            case "joined":
                // With auto-connect on, the footer stays empty for the short pause before step 2.
                if (_autoConnectChecked)
                {
                    // Auto-connect pending — nothing for the user to press.
                    rows = Array.Empty<Element>();
                }
                else
                {
                    // Without auto-connect, Done closes through OnClose and Connect now starts the
                    // retry loop.
                    rows = new[]
                    {
                        Outlined(T("btn.done"), null, Props.OnClose),
                        TonalBtn(T("btn.connectNow"), "\uE945", () => { _ = RunConnectWithRetryAsync(); }),
                    };
                }
                break;
            case "connecting":
            case "retrying":
                // During attempts and countdowns the only button is Cancel, which aborts the loop.
                rows = new[] { Outlined(T("btn.cancel"), "\uE711", HandleCancel) };
                break;
            case "failed":
                // Retry goes through HandleManualRetry, which resets the abort state and chooses
                // between rerunning the join and rerunning the connect.
                rows = new[]
                {
                    Outlined(T("btn.cancel"), "\uE711", HandleCancel),
                    TonalBtn(T("btn.retry"), "\uE72C", HandleManualRetry),
                };
                break;
            case "connected":
                // No buttons here, since CloseAfterDelayAsync closes the modal on its own.
                rows = new[]
                {
                    Factories.TextBlock(T("success.closing")).FontSize(11).Foreground(Col.Tt("#94A3B8")),
                };
                break;
            default:
                rows = Array.Empty<Element>();
                break;
        }

        return Factories.Border(Factories.HStack(8, rows.ToArray()).HAlign(HorizontalAlignment.Right))
            .Background(Col.Of("#FFFFFF"))
            .BorderBrush(Col.Of("#F1F5F9"))
            .BorderThickness(0, 1, 0, 0)
            .Padding(18, 10, 18, 10);
    }

    private static Element Outlined(string label, string? glyph, Action onClick, bool enabled = true)
    {
        Element content = glyph == null
            ? Factories.TextBlock(label).FontSize(12)
            : Factories.HStack(5,
                Factories.TextBlock(glyph).FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                    .FontSize(12).VAlign(VerticalAlignment.Center),
                Factories.TextBlock(label).FontSize(12).VAlign(VerticalAlignment.Center));

        // When disabled, the click goes to an empty action and the button is both dimmed and
        // disabled.
        return Factories.Button(content, enabled ? onClick : () => { })
            .Height(28)
            .Padding(10, 0, 10, 0)
            .CornerRadius(6)
            .ApplyIf(!enabled, e => e.Opacity(0.6).IsEnabled(false))
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
                .Set("ButtonBackgroundPressed", Col.Of("#E2E8F0"))
                .Set("ButtonForeground", Col.Tt("#475569"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#334155"))
                .Set("ButtonForegroundPressed", Col.Tt("#0F172A"))
                .Set("ButtonBorderBrush", Col.Of("#CBD5E1"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#CBD5E1"))
                .Set("ButtonBorderBrushPressed", Col.Of("#CBD5E1")));
    }

    /// <summary>
    /// loading is passed on as IsEnabled = false.
    /// </summary>
    private static Element TonalBtn(string label, string glyph, Action onClick, bool loading = false) =>
        ZalraDex.Components.VButton.Tonal(label, onClick, new VButtonOptions(
            Icon: glyph,
            Height: 28,
            FontSize: 12,
            IsEnabled: !loading));
}
