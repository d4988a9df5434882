/*
 * Shows a choice between opening or creating the host's default tmux session and attaching to one
 * of the listed existing sessions, and hands the pick back through a task. The constructor builds
 * the body and footer into an AnyScpDialogPanel, and ShowAsync shows it and returns a task that
 * Resolve completes. Each option card hooks its own Paint routine to the private UpdateSelected
 * event, so a click on any card repaints all of them against the shared _selectedName field.
 * Confirm turns the selection into a mode and session name, may store it as the host's preference,
 * and resolves; cancel and panel close resolve with null.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Models;
using ZalraDex.Services.AnyScp;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// Mode is "default" or "session" as set in Confirm; for "default", SessionName carries
/// AnyScpTmux.BaseName of the host, not the internal marker string.
/// </summary>
public sealed record TmuxConnectChoice(string Mode, string SessionName);

public sealed class AnyScpTmuxConnectDialog
{
    private readonly SavedHost _host;
    private readonly IReadOnlyList<TmuxSessionInfo> _sessions;
    private readonly AnyScpDialogPanel _panel;
    private readonly StackPanel _sessionList = new() { Spacing = 8 };
    /// <summary>
    /// Completed once by Resolve; because TrySetResult is used, any later Resolve call leaves the
    /// first result in place instead of throwing.
    /// </summary>
    private readonly TaskCompletionSource<TmuxConnectChoice?> _tcs = new();
    /// <summary>
    /// Holds either a real session name or the marker string that stands for the default card;
    /// Paint compares every card's name against it.
    /// </summary>
    private string _selectedName;
    private bool _remember;

    public AnyScpTmuxConnectDialog(SavedHost host, IReadOnlyList<TmuxSessionInfo> sessions)
    {
        _host = host;
        _sessions = sessions;
        // Preselects the first listed session when any exist, so with sessions "work" and "logs"
        // the "work" card starts highlighted; with none, the default card does.
        _selectedName = sessions.Count > 0
            ? sessions[0].Name
            : "__anyscp_default_tmux_session__";
        var hostName = string.IsNullOrEmpty(host.DisplayName) ? "当前主机" : host.DisplayName;
        // BuildBody and BuildFooter run inside this initializer and read _host, _sessions and
        // _selectedName, so those fields must be assigned before this line.
        _panel = new AnyScpDialogPanel("选择 Tmux 会话", $"{hostName} 已有可恢复的 Tmux 会话，选择这次要进入的终端现场", "\uE823", 704)
        {
            BodyContent = BuildBody(),
            FooterContent = BuildFooter()
        };
        // Closing the panel from its own chrome counts as cancelling, giving the caller null.
        _panel.CloseRequested += () => Resolve(null);
    }

    /// <summary>
    /// The returned task completes with null on cancel or close, otherwise with the confirmed
    /// choice.
    /// </summary>
    public Task<TmuxConnectChoice?> ShowAsync()
    {
        _panel.Show();
        return _tcs.Task;
    }

    private UIElement BuildBody()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(BuildOptionCard(
            "__anyscp_default_tmux_session__",
            $"打开/创建默认会话 {AnyScpTmux.BaseName(_host)}",
            "适合开启一个干净的默认终端现场。",
            isDefaultCard: true));

        var section = new StackPanel();
        section.Children.Add(SectionHeader());
        section.Children.Add(_sessionList);
        // Runs after _sessionList is attached, so each session card paints with the preselected
        // name already set.
        RebuildSessionList();
        stack.Children.Add(section);

        var remember = new CheckBox
        {
            Content = new TextBlock { Text = "记住这个主机的选择习惯", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Slate600Brush },
            MinWidth = 0
        };
        // The flag only matters at Confirm time; toggling it has no other effect.
        remember.Checked += (_, _) => _remember = true;
        remember.Unchecked += (_, _) => _remember = false;
        stack.Children.Add(remember);
        return stack;
    }

    private Grid SectionHeader()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.AddColumnChild(0, new TextBlock { Text = "已有会话", FontSize = 15, FontWeight = FontWeights.ExtraBold, Foreground = Slate600Brush }, verticalAlignment: VerticalAlignment.Stretch);
        // Counts the incoming list, so it matches the number of cards RebuildSessionList adds.
        grid.AddColumnChild(1, new TextBlock { Text = $"{_sessions.Count} 个", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Slate400Brush }, verticalAlignment: VerticalAlignment.Stretch);
        return grid;
    }

    private void RebuildSessionList()
    {
        // Clears old cards before adding one per session in list order.
        _sessionList.Children.Clear();
        foreach (var session in _sessions)
            _sessionList.Children.Add(BuildOptionCard(session.Name, AnyScpTmux.DisplayName(session.Name, _host), $"{session.Windows} window · {session.Attached} attached", false));
    }

    private Button BuildOptionCard(string name, string title, string subtitle, bool isDefaultCard)
    {
        var card = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            MinHeight = isDefaultCard ? 0 : 56
        };
        if (isDefaultCard)
        {
            card.VerticalContentAlignment = VerticalAlignment.Top;
            ToolTipService.SetToolTip(card, title);
        }
        else
        {
            ToolTipService.SetToolTip(card, title);
        }

        var radio = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(999),
            VerticalAlignment = VerticalAlignment.Top
        };
        var check = new FontIcon { Glyph = "\uE73E", FontSize = 10 };

        // Local function closing over this card's name, radio, check and the card itself, so each
        // card repaints only its own visuals.
        void Paint()
        {
            var selected = _selectedName == name;
            radio.Background = selected ? Sky600Brush : WhiteBrush;
            radio.BorderBrush = selected ? Sky600Brush : Slate300Brush;
            radio.BorderThickness = new Thickness(1);
            // The check glyph stays in the radio in both states and is only made transparent when
            // unselected, so the circle looks the same size either way.
            check.Foreground = selected ? WhiteBrush : Colors.Transparent.ToBrush();
            radio.Child = check;
            card.BorderBrush = selected ? Sky300Brush : Slate200Brush;
            card.Background = selected ? Sky50Brush : WhiteBrush;
        }
        Paint();
        // Subscribing here means one UpdateSelected raise repaints every card built so far,
        // including the default card.
        UpdateSelected += Paint;

        card.Click += (_, _) =>
        {
            // Setting the name before raising the event lets the old selection repaint as
            // unselected and the new one as selected in a single pass.
            _selectedName = name;
            UpdateSelected?.Invoke();
        };

        var copy = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Stretch };
        copy.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Slate800Brush, TextTrimming = TextTrimming.CharacterEllipsis });
        copy.Children.Add(new TextBlock { Text = subtitle, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = isDefaultCard ? Slate500Brush : Slate400Brush, TextTrimming = TextTrimming.CharacterEllipsis });

        var content = new Grid { ColumnSpacing = 12 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.AddColumnChild(0, radio, verticalAlignment: VerticalAlignment.Stretch);
        content.AddColumnChild(1, copy, verticalAlignment: VerticalAlignment.Stretch);

        card.Content = content;
        return card;
    }

    /// <summary>
    /// Multicast delegate holding every card's Paint; it is raised only from card clicks.
    /// </summary>
    private event Action? UpdateSelected;

    private UIElement BuildFooter()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button
        {
            Height = 40,
            Padding = new Thickness(16, 0, 16, 0),
            CornerRadius = new CornerRadius(6),
            Background = WhiteBrush,
            BorderBrush = Slate300Brush,
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.Bold,
            Foreground = Slate600Brush,
            Content = new TextBlock { Text = "取消" }
        };
        cancel.Click += (_, _) => Resolve(null);
        panel.Children.Add(cancel);

        var confirm = new Button
        {
            Height = 40,
            Padding = new Thickness(16, 0, 16, 0),
            CornerRadius = new CornerRadius(6),
            Background = Sky700Brush,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Foreground = WhiteBrush,
            Content = new TextBlock { Text = "继续连接" }
        };
        // Hover swaps to a darker blue and leaving restores the normal one, since the background
        // is set by hand instead of through a style.
        confirm.PointerEntered += (_, _) => confirm.Background = Sky800HoverBrush;
        confirm.PointerExited += (_, _) => confirm.Background = Sky700Brush;
        confirm.Click += (_, _) => Confirm();
        panel.Children.Add(confirm);
        return panel;
    }

    private void Confirm()
    {
        // An empty selection, e.g. a session whose Name is "", makes the click do nothing and
        // leaves the dialog open.
        if (_selectedName.Length == 0) return;
        // The marker string maps to mode "default" with the host's base name; anything else is
        // passed through as a named session.
        var isDefault = _selectedName == "__anyscp_default_tmux_session__";
        var choice = new TmuxConnectChoice(
            isDefault ? "default" : "session",
            isDefault ? AnyScpTmux.BaseName(_host) : _selectedName);
        // The preference is saved before resolving and only when the checkbox is ticked; either
        // way the choice is returned.
        if (_remember)
            TmuxPreferenceStore.Save(_host, new TmuxConnectPreference(choice.Mode, choice.SessionName));
        Resolve(choice);
    }

    /// <summary>
    /// Shared by confirm, cancel and panel close: it closes the panel, then completes the awaited
    /// task.
    /// </summary>
    private void Resolve(TmuxConnectChoice? choice)
    {
        _panel.Close();
        _tcs.TrySetResult(choice);
    }

    /// <summary>
    /// Static opaque brushes shared by every dialog instance; cards and buttons swap between them
    /// instead of creating new brushes on each repaint.
    /// </summary>
    private static readonly Brush Slate200Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240));
    private static readonly Brush Slate300Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 203, 213, 225));
    private static readonly Brush Slate400Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 148, 163, 184));
    private static readonly Brush Slate500Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139));
    private static readonly Brush Slate600Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 71, 85, 105));
    private static readonly Brush Slate800Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 30, 41, 59));
    private static readonly Brush Sky200Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 186, 230, 253));
    private static readonly Brush Sky300Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 125, 211, 252));
    private static readonly Brush Sky600Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 2, 132, 199));
    private static readonly Brush Sky700Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 3, 105, 161));
    private static readonly Brush Sky800HoverBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 7, 89, 133));
    private static readonly Brush Sky50Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 249, 255));
    private static readonly Brush WhiteBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
}
