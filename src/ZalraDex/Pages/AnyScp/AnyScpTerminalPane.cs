/*
 * Builds one terminal pane: a 32-pixel header row over a row that holds the AnyScpTerminalHost.
 * The header shows a status dot, a scrollable title and endpoint, status text, and split and close
 * buttons. The pane owns its host, exposed as Terminal, and turns user actions into events that
 * carry the session id. A press anywhere raises ActivateRequested, a right-button release raises
 * ContextMenuRequested with the pointer position, and the buttons raise the split and close
 * events. The parent drives the pane back through SetActive for the border highlight and through
 * UpdateStatus for the connection state.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// 单个终端会话的容器：状态点 + 标题/地址 + 状态文字 + 分屏/关闭按钮 + xterm.js。
/// 分屏/关闭按钮常驻；点击任意区域设为当前活动会话。
/// </summary>
public sealed class AnyScpTerminalPane : UserControl
{
    // 面板描边、活动面板描边、面板底色、标题栏底色，以及文字和状态点的颜色。
    private static readonly Brush PaneBorderBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xCC, 0xD0, 0xDA));
    /// <summary>
    /// Static, so every pane shares these brush instances instead of allocating its own.
    /// </summary>
    private static readonly Brush ActiveBorderBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x94, 0xA3, 0xB8));
    private static readonly Brush PaneBgBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xE6, 0xE9, 0xEF));
    private static readonly Brush HeaderBgBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xEF, 0xF1, 0xF5));
    private static readonly Brush TitleBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4C, 0x4F, 0x69));
    private static readonly Brush SubBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x6C, 0x6F, 0x85));
    private static readonly Brush OkBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x40, 0xA0, 0x2B));
    private static readonly Brush PendingBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xDF, 0x8E, 0x1D));
    private static readonly Brush ErrorBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xD2, 0x0F, 0x39));
    private static readonly Brush IdleBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x71, 0x71, 0x7A));
    private static readonly Brush HoverBrush =
        new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xDC, 0xE0, 0xE8));

    /// <summary>
    /// Kept as fields so UpdateStatus can change their text and colours after construction.
    /// </summary>
    private readonly TextBlock _titleText;
    private readonly TextBlock _endpointText;
    private readonly TextBlock _statusText;
    private readonly Ellipse _statusDot;
    private readonly StackPanel _buttonBar;

    /// <summary>
    /// Created in the constructor with the pane's session id; the button events read the id back
    /// from it.
    /// </summary>
    public AnyScpTerminalHost Terminal { get; }

    /// <summary>点击面板 → 把该会话设为当前活动会话。</summary>
    public event Action<string>? ActivateRequested;
    /// <summary>
    /// These events only report the request with the session id; the pane itself neither splits nor
    /// closes anything.
    /// </summary>
    public event Action<string>? SplitHorizontalRequested;
    public event Action<string>? SplitVerticalRequested;
    public event Action<string>? CloseRequested;

    public AnyScpTerminalPane(string sessionId, string title, string endpoint)
    {
        // CreateText turns any weight at or above SemiBold into Bold, so the title renders bold
        // while the endpoint and status use Normal.
        _titleText = CreateText(TitleBrush, FontWeights.SemiBold.Weight);
        _endpointText = CreateText(SubBrush, FontWeights.Normal.Weight);
        _statusText = CreateText(SubBrush, FontWeights.Normal.Weight);
        // Starts with the idle colour until the first UpdateStatus call.
        _statusDot = new Ellipse { Width = 8, Height = 8, Fill = IdleBrush };

        Terminal = new AnyScpTerminalHost(sessionId);

        _titleText.Text = title;
        _endpointText.Text = endpoint;

        _buttonBar = BuildButtonBar();

        var toolbar = new Grid
        {
            Height = 32,
            Background = HeaderBgBrush,
            ColumnSpacing = 10,
            Padding = new Microsoft.UI.Xaml.Thickness(10, 0, 10, 0),
        };
        // Auto columns size to the dot, the status text and the buttons; the star column gives the
        // title whatever width remains.
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 第一列：状态点
        toolbar.AddColumnChild(0, _statusDot, Microsoft.UI.Xaml.VerticalAlignment.Center);

        // 第二列：标题 + 地址
        var titleRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(_titleText);
        titleRow.Children.Add(_endpointText);
        // The title row sits in a horizontally scrollable viewer with the bar hidden, so the star
        // column bounds its width however long the title or endpoint is.
        var wrapper = new ScrollViewer
        {
            Content = titleRow,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        toolbar.AddColumnChild(1, wrapper);

        // 第三列：状态文字
        toolbar.AddColumnChild(2, _statusText, Microsoft.UI.Xaml.VerticalAlignment.Center);

        // 第四列：操作按钮
        toolbar.AddColumnChild(3, _buttonBar, Microsoft.UI.Xaml.VerticalAlignment.Center);

        // MinHeight 0 lets the star row shrink the terminal when the pane becomes small.
        var terminalContainer = new Grid
        {
            Background = HeaderBgBrush,
            MinHeight = 0
        };

        terminalContainer.Children.Add(Terminal);

        // The header row takes its own height and the terminal row takes the rest. Border and
        // corner radius are set on this grid, which SetActive recolours by casting Content back to
        // Grid.
        var multiterminal = new Grid();
        multiterminal.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        multiterminal.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        multiterminal.RowSpacing = 0;
        multiterminal.BorderBrush = PaneBorderBrush;
        multiterminal.BorderThickness = new Microsoft.UI.Xaml.Thickness(1);
        multiterminal.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8);
        multiterminal.Background = PaneBgBrush;
        multiterminal.Children.Add(AsRow(toolbar, 0));
        multiterminal.Children.Add(AsRow(terminalContainer, 1));

        Content = multiterminal;

        // 点击面板 → 激活会话
        PointerPressed += (_, _) => ActivateRequested?.Invoke(sessionId);
        ((Microsoft.UI.Xaml.Controls.Grid)Content!).AddHandler(
            PointerReleasedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) =>
            {
                // Only right-button releases request the menu; other releases are ignored here.
                if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == Microsoft.UI.Input.PointerUpdateKind.RightButtonReleased)
                {
                    // The position is taken relative to the content grid, with the pane itself as
                    // a fallback.
                    var posInHost = e.GetCurrentPoint((Content as FrameworkElement) ?? this).Position;
                    ContextMenuRequested?.Invoke(sessionId, posInHost);
                }
            }),
            false);
    }

    /// <summary>由父面板设置面板边框高亮（活动面板用主色，其余用分割线色）。</summary>
    public void SetActive(bool active) =>
        (Content as Microsoft.UI.Xaml.Controls.Grid)!.BorderBrush = active ? ActiveBorderBrush : PaneBorderBrush;

    /// <summary>更新状态显示（状态圆点 + 颜色 + 文字）。</summary>
    public void UpdateStatus(string status, string? message)
    {
        // Maps the status string to a dot colour and a label. Error shows the given message when
        // there is one, and an unknown status is shown verbatim with the idle dot. For example,
        // ("Error", "timeout") gives a red dot and the text timeout.
        var (dotBrush, text) = status switch
        {
            "Connected" => (OkBrush, "已连接"),
            "Connecting" => (PendingBrush, "连接中"),
            "Disconnecting" => (PendingBrush, "断开中"),
            "Error" => (ErrorBrush, string.IsNullOrEmpty(message) ? "异常" : message),
            "Disconnected" => (IdleBrush, "已断开"),
            _ => (IdleBrush, status),
        };
        _statusDot.Fill = dotBrush;
        _statusText.Text = text;
        // Only the Error status turns the status text red; every other status uses the secondary
        // colour.
        _statusText.Foreground = status == "Error" ? ErrorBrush : SubBrush;
    }

    // --- 操作按钮 ----------------------------------------------------

    private StackPanel BuildButtonBar()
    {
        // 按钮栏默认半透明。
        var bar = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 2,
            Opacity = 0.62
        };
        // Each button raises its event with Terminal.SessionId, the id the pane was built with.
        bar.AddPaneButton("\uF1E5", "向右分屏", () => SplitHorizontalRequested?.Invoke(Terminal.SessionId));
        bar.AddPaneButton("\uF1E6", "向下分屏", () => SplitVerticalRequested?.Invoke(Terminal.SessionId));
        bar.AddPaneButton("\uE711", "关闭终端", () => CloseRequested?.Invoke(Terminal.SessionId));
        return bar;
    }

    // --- 右键菜单事件 ------------------------------------------------

    /// <summary>请求显示右键菜单。参数是会话 ID + 相对宿主的逻辑坐标。</summary>
    public event Action<string, Windows.Foundation.Point>? ContextMenuRequested;

    // --- 辅助方法 ----------------------------------------------------

    private static TextBlock CreateText(Brush brush, double weight)
    {
        // Small monospace text that trims with an ellipsis when its column is too narrow.
        return new TextBlock
        {
            FontSize = 11,
            Foreground = brush,
            FontWeight = weight >= FontWeights.SemiBold.Weight ? FontWeights.Bold : FontWeights.Normal,
            FontFamily = new FontFamily("Cascadia Mono"),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
    }

    /// <summary>
    /// Sets the row on the element and returns it, so it can be added inline.
    /// </summary>
    private static FrameworkElement AsRow(FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        return element;
    }
}

/// <summary>
/// Layout helpers for the pane: column placement in the header grid and creation of the icon
/// buttons.
/// </summary>
internal static class PaneButtonExtensions
{
    public static void AddColumnChild(this Grid grid, int column, FrameworkElement child,
        Microsoft.UI.Xaml.VerticalAlignment verticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch)
    {
        // The column and alignment are set before the child is added. The default alignment is
        // Stretch, which is used for the title column.
        Grid.SetColumn(child, column);
        child.VerticalAlignment = verticalAlignment;
        grid.Children.Add(child);
    }

    public static void AddPaneButton(this StackPanel bar, string glyph, string tooltip, Action onClick)
    {
        // A 22-by-22 transparent, borderless button that shows a font glyph; the tooltip carries
        // the label.
        var button = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Microsoft.UI.Xaml.Thickness(0),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(5),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Content = new FontIcon
            {
                Glyph = glyph,
                FontSize = 12,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x6C, 0x6F, 0x85)),
            },
        };
        ToolTipService.SetToolTip(button, tooltip);
        // The click handler ignores its arguments and calls the given action, which raises the
        // pane's event.
        button.Click += (_, _) => onClick();
        bar.Children.Add(button);
    }
}
