/*
 * Builds a dialog of fixed vcode commands, each shown in a card with a copy button, and hosts it
 * in an AnyScpDialogPanel whose close event, Show and Close it forwards. The constructor builds
 * the body once, filling the button and icon lists in Commands order, so index i in all three
 * refers to the same entry. Clicking a copy button puts that command on the clipboard and marks it
 * copied through SetCopied. A UI-thread timer clears the mark 1.6 seconds later, and Show clears
 * it too, so a reopened dialog starts unmarked.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using Windows.ApplicationModel.DataTransfer;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// Extension that wraps a color in a new SolidColorBrush on each call.
/// </summary>
internal static class BrushHelper
{
    public static Brush ToBrush(this Windows.UI.Color color) => new SolidColorBrush(color);
}

public sealed class AnyScpVcodeDialog
{
    /// <summary>
    /// Hosts the built body, and its DispatcherQueue supplies the timer, so tick handlers run on
    /// the UI thread and may update controls.
    /// </summary>
    private readonly AnyScpDialogPanel _panel;
    private readonly DispatcherQueueTimer _copiedTimer;
    /// <summary>
    /// Filled by BuildSection in Commands order, which SetCopied relies on to pair entry i with
    /// button i and icon i.
    /// </summary>
    private readonly List<Button> _copyButtons = [];
    private readonly List<FontIcon> _copyIcons = [];
    /// <summary>
    /// Command text currently marked as copied; the empty string means none, since no entry in
    /// Commands has empty text.
    /// </summary>
    private string _copiedCommand = "";

    public AnyScpVcodeDialog()
    {
        // BodyContent is built here, so the lists SetCopied walks are already full before the
        // timer or Show can call it.
        _panel = new AnyScpDialogPanel(
            "vcode 常用命令",
            "连接服务器后可直接在终端中运行",
            "\uE943",
            width: 672)
        {
            BodyContent = BuildBody()
        };

        _copiedTimer = _panel.DispatcherQueue.CreateTimer();
        _copiedTimer.Interval = TimeSpan.FromMilliseconds(1600);
        // The tick stops the timer, so it fires once per copy and then returns every button to its
        // copy state.
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            SetCopied("");
        };
    }

    public event Action? CloseRequested
    {
        add => _panel.CloseRequested += value;
        remove => _panel.CloseRequested -= value;
    }

    public void Show()
    {
        SetCopied("");
        _panel.Show();
    }

    public void Close() => _panel.Close();

    private StackPanel BuildBody()
    {
        var body = new StackPanel { Spacing = 12 };
        for (var i = 0; i < Commands.Length; i++)
        {
            body.Children.Add(BuildSection(Commands[i], i));
        }
        return body;
    }

    private Border BuildSection(VcodeCommand item, int index)
    {
        var section = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Slate200Brush,
            Background = WhiteBrush
        };

        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Slate100Brush,
            Child = new TextBlock
            {
                Text = item.Description,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Slate600Brush
            }
        });

        // Dark command strip: the star column takes the remaining width for the command, and the
        // Auto column fits the 28 px copy button.
        var grid = new Grid
        {
            Background = Slate950Brush,
            MinHeight = 44,
            Padding = new Thickness(14, 8, 14, 8),
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        // NoWrap with CharacterEllipsis keeps a long command on one line and cuts off its end with
        // an ellipsis instead of growing the strip.
        grid.AddColumnChild(0, new TextBlock
        {
            Text = item.Command,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Slate100Brush
        }, VerticalAlignment.Stretch);

        var icon = new FontIcon
        {
            Glyph = CopyGlyph,
            FontSize = 13,
            Foreground = Slate400Brush
        };

        var copyButton = new Button
        {
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = icon
        };
        // The index gives each button a distinct id; for example, the fourth entry's button gets
        // vcode-copy-3.
        AutomationProperties.SetAutomationId(copyButton, $"vcode-copy-{index}");
        ToolTipService.SetToolTip(copyButton, "复制命令");
        copyButton.Click += (_, _) => CopyCommand(item.Command);
        copyButton.PointerEntered += (_, _) =>
        {
            copyButton.Background = CopyHoverBgBrush;
            // The icon colour is left alone while this entry is marked copied, so the emerald mark
            // survives hover, though the background still changes.
            if (_copiedCommand != item.Command)
            {
                icon.Foreground = WhiteBrush;
            }
        };
        copyButton.PointerExited += (_, _) =>
        {
            copyButton.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            if (_copiedCommand != item.Command)
            {
                icon.Foreground = Slate400Brush;
            }
        };

        grid.AddColumnChild(1, copyButton, VerticalAlignment.Stretch);
        stack.Children.Add(grid);

        section.Child = stack;
        _copyButtons.Add(copyButton);
        _copyIcons.Add(icon);
        return section;
    }

    private void CopyCommand(string command)
    {
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetText(command);
        Clipboard.SetContent(package);
        // Stopping first restarts the 1.6 s countdown from this click, so copying a second command
        // soon after the first still shows its mark for the full interval.
        _copiedTimer.Stop();
        SetCopied(command);
        _copiedTimer.Start();
    }

    private void SetCopied(string command)
    {
        _copiedCommand = command;
        for (var i = 0; i < Commands.Length; i++)
        {
            // Only the entry whose text equals command is marked; passing the empty string marks
            // none and resets every icon to the grey copy glyph.
            var copied = Commands[i].Command == command;
            _copyIcons[i].Glyph = copied ? CopiedGlyph : CopyGlyph;
            _copyIcons[i].Foreground = copied ? Emerald400Brush : Slate400Brush;
            ToolTipService.SetToolTip(_copyButtons[i], copied ? "已复制" : "复制命令");
        }
    }

    private static readonly VcodeCommand[] Commands =
    [
        new("Use a custom model without signing in to vcode-cloud.example", "vcode --byok"),
        new("Configure model", "vcode --model"),
        new("Allow all prompts without confirming every action", "vcode --dangerously-skip-permissions"),
        new("Run as root with sandbox marker for fewer permission issues", "IS_SANDBOX=1 vcode --dangerously-skip-permissions")
    ];

    private static readonly Brush Slate200Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240));
    private static readonly Brush Slate400Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 148, 163, 184));
    private static readonly Brush Slate600Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 71, 85, 105));
    private static readonly Brush Slate950Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 2, 6, 23));
    private static readonly Brush Slate100Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 241, 245, 249));
    private static readonly Brush WhiteBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
    private static readonly Brush Emerald400Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 52, 211, 153));
    /// <summary>
    /// Alpha 26 of 255 gives roughly 10% white over the dark strip on hover.
    /// </summary>
    private static readonly Brush CopyHoverBgBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255));
    private const string CopyGlyph = "\uE8C8";
    private const string CopiedGlyph = "\uE73E";

    private record VcodeCommand(string Description, string Command);
}
