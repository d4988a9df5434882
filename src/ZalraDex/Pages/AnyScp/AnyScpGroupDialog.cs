/*
 * Builds, in code, the body and footer of a dialog panel for creating a host group or editing an
 * existing one: a name box, a grid of icon buttons and a row of color swatches. The chosen icon
 * name and color hex live in two constructor locals that the click handlers change; each change
 * re-highlights the buttons and refreshes the panel's header icon. Submit checks the trimmed name,
 * builds a HostGroup that keeps the edited group's identity fields, upserts it into the store,
 * raises Saved and closes the panel. IconGlyph and ParseColor are public static helpers that turn
 * stored names and hex strings back into a glyph and a color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Models;
using ZalraDex.Stores;

namespace ZalraDex.Pages.AnyScp
{
    /// <summary>
    /// Dialog for creating / renaming a Host group.
    /// </summary>
    public sealed class AnyScpGroupDialog
    {
        // Colors from design
        private static readonly Microsoft.UI.Xaml.Media.Brush Slate500Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139));
        /// <summary>
        /// These brushes are static, so every dialog instance shares the same brush objects.
        /// </summary>
        private static readonly Microsoft.UI.Xaml.Media.Brush Sky50Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 249, 255));
        private static readonly Microsoft.UI.Xaml.Media.Brush Sky800Brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 7, 89, 133));
        private static readonly Microsoft.UI.Xaml.Media.Brush CancelBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 102, 112, 133));
        private static readonly Microsoft.UI.Xaml.Media.Brush PrimaryBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 15, 94, 156));
        private static readonly Microsoft.UI.Xaml.Media.Brush ErrorBgBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 254, 242, 242));
        private static readonly Microsoft.UI.Xaml.Media.Brush ErrorFgBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 185, 28, 28));
        private static readonly Microsoft.UI.Xaml.Media.Brush RingBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 59, 130, 246));
        private static readonly Microsoft.UI.Xaml.Media.Brush WhiteBrush = new SolidColorBrush(Microsoft.UI.Colors.White);
        private static readonly Microsoft.UI.Xaml.Media.Brush TransparentBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

        /// <summary>
        /// Group colors are stored as these exact strings, and the constructor only keeps an edited
        /// group's color if it matches one of them exactly, including case.
        /// </summary>
        public readonly static string[] Colors = new[]
        {
            "#ef4444", "#f97316", "#eab308", "#22c55e", "#06b6d4", "#3b82f6", "#8b5cf6", "#ec4899",
        };

        /// <summary>
        /// Groups store the Name, not the glyph. Wifi and Radio share a glyph, but selection
        /// compares names, so only the clicked one is highlighted.
        /// </summary>
        public readonly static (string Name, string Glyph)[] Icons = new[]
        {
            ("Folder",    "\uE8B7"),
            ("Cloud",     "\uE753"),
            ("Server",    "\uE7F4"),
            ("Database",  "\uE8F1"),
            ("Globe",     "\uE774"),
            ("Shield",    "\uEA18"),
            ("Code",      "\uE943"),
            ("Wifi",      "\uE701"),
            ("Home",      "\uE80F"),
            ("Building2", "\uE719"),
            ("Rocket",    "\uE727"),
            ("Wrench",    "\uE90F"),
            ("Monitor",   "\uE7F8"),
            ("Lock",      "\uE72E"),
            ("Zap",       "\uE945"),
            ("Cpu",       "\uE713"),
            ("HardDrive", "\uE821"),
            ("Network",   "\uE8A5"),
            ("Radio",     "\uE701"),
            ("Warehouse", "\uE8F4"),
        };

        public AnyScpDialogPanel Panel { get; }

        public event Action<HostGroup>? Saved;

        /// <summary>
        /// Linear search, first match wins. A null or unknown name falls through to the Folder
        /// glyph, the same glyph as Icons[0].
        /// </summary>
        public static string IconGlyph(string name)
        {
            foreach (var (n, g) in Icons)
            {
                if (n == name) return g;
            }
            return "\uE8B7"; // default to Folder
        }

        public static Windows.UI.Color ParseColor(string hex)
        {
            // A null input becomes an empty string, which fails the length check below and gives
            // the fallback color.
            var h = hex?.TrimStart('#') ?? "";
            try {
                // An 8-digit value carries alpha first. For example, "#803b82f6" gives A=0x80=128
                // and leaves "3b82f6" for the RGB bytes.
                var argb = h.Length == 8 ? Convert.ToByte(h.Substring(0, 2), 16) : (byte)255;
                if (h.Length == 8) h = h.Substring(2);
                // Any length other than 6 after the alpha strip, such as 3 or 7, returns the same
                // fallback color as Slate500Brush.
                if (h.Length != 6) return Windows.UI.Color.FromArgb(255, 100, 116, 139);
                // "#3b82f6" traces to A=255, R=59, G=130, B=246. A non-hex digit makes
                // Convert.ToByte throw FormatException, and the catch turns that into the fallback
                // color.
                return new Windows.UI.Color
                {
                    A = argb,
                    R = Convert.ToByte(h.Substring(0, 2), 16),
                    G = Convert.ToByte(h.Substring(2, 2), 16),
                    B = Convert.ToByte(h.Substring(4, 2), 16),
                };
            } catch { return Windows.UI.Color.FromArgb(255, 100, 116, 139); }
        }

        public AnyScpGroupDialog(AnyScpStore store, HostGroup? editing)
        {
            Panel = new AnyScpDialogPanel(
                editing == null ? "新增分组" : "重命名分组",
                "用分组整理常用服务器",
                "\uE8B7", // default icon glyph for the header icon box
                512);

            // An edited group's color is kept only if it is in Colors. Otherwise, and for new
            // groups, Colors[4] ("#06b6d4") is used.
            var selectedColor = !string.IsNullOrEmpty(editing?.Color) && Colors.Contains(editing.Color!) ? editing.Color! : Colors[4];
            // The icon rule is the same: an unknown or empty stored icon name resets to "Folder".
            var selectedIcon = !string.IsNullOrEmpty(editing?.Icon) && Icons.Any(i => i.Name == editing.Icon) ? editing.Icon! : "Folder";

            var name = new TextBox
            {
                PlaceholderText = "例如：生产、预发、家庭实验室",
                MinHeight = 42,
                Text = editing?.Name ?? "",
            };
            var nameSection = Section("名称", name, required: true);

            // Icon grid: 10 columns x 2 rows
            var iconGrid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
            // Ten columns and two rows give exactly 20 cells, one per entry in Icons.
            for (int i = 0; i < 10; i++) iconGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            iconGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            iconGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var iconButtons = new List<Button>();
            for (int i = 0; i < Icons.Length; i++)
            {
                var (_, glyph) = Icons[i];
                var iconBtn = new Button
                {
                    Width = 32, Height = 32,
                    Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(0),
                    Background = TransparentBrush,
                    Content = new FontIcon { Glyph = glyph, FontSize = 15, Foreground = Slate500Brush },
                };
                // The for-loop variable is a single variable shared by every iteration, so the
                // handler needs this per-iteration copy. Without it, every button would read
                // Icons[Icons.Length] when clicked.
                int capIdx = i;
                iconBtn.Click += (_, _) =>
                {
                    selectedIcon = Icons[capIdx].Name;
                    UpdateIconState();
                };
                iconButtons.Add(iconBtn);
                // Fills row by row. For example, i=13 goes to row 1, column 3.
                Grid.SetRow(iconBtn, i / 10);
                Grid.SetColumn(iconBtn, i % 10);
                iconGrid.Children.Add(iconBtn);
            }
            var iconSection = Section("图标", iconGrid);

            // Colors: 8 swatches
            var colorPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var colorButtons = new List<(Border Ring, Button Swatch)>();
            foreach (var hex in Colors)
            {
                var swatch = new Button
                {
                    Width = 28, Height = 28,
                    Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(0),
                    Background = new SolidColorBrush(ParseColor(hex)),
                };
                // The 34-pixel ring around the 28-pixel swatch leaves a 3-pixel gap.
                // UpdateColorState shows the ring only for the active swatch by giving it a border
                // thickness.
                var ring = new Border
                {
                    Width = 34, Height = 34,
                    CornerRadius = new CornerRadius(17),
                    BorderBrush = RingBrush,
                    BorderThickness = new Thickness(0),
                    Child = swatch,
                };
                var captured = hex;
                // The hex is kept on the Tag so UpdateColorState can match each swatch to
                // selectedColor without a parallel index.
                swatch.Tag = captured;
                swatch.Click += (_, _) =>
                {
                    selectedColor = captured;
                    UpdateColorState();
                };
                colorButtons.Add((ring, swatch));
                colorPanel.Children.Add(ring);
            }
            var colorSection = Section("颜色", colorPanel);

            // Error banner
            var errorBanner = new Border
            {
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(8),
                Background = ErrorBgBrush,
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = "",
                    FontSize = 13,
                    Foreground = ErrorFgBrush,
                    TextWrapping = TextWrapping.Wrap,
                },
            };

            // Body assembly
            var body = new StackPanel { Spacing = 24 };
            body.Children.Add(nameSection);
            body.Children.Add(iconSection);
            body.Children.Add(colorSection);
            body.Children.Add(errorBanner);
            Panel.BodyContent = body;

            // Footer: cancel + submit
            var cancelBtn = new Button
            {
                Height = 38,
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(0),
                Background = TransparentBrush,
                Content = new TextBlock { Text = "取消", FontSize = 14, Foreground = CancelBrush },
            };
            // Cancel closes the panel without touching the store or raising Saved.
            cancelBtn.Click += (_, _) => Panel.Close();

            var submitBtn = new Button
            {
                Height = 38,
                Padding = new Thickness(18, 0, 18, 0),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(0),
                Background = PrimaryBrush,
                Content = new TextBlock { Text = editing == null ? "创建分组" : "保存", FontSize = 14, FontWeight = FontWeights.ExtraBold, Foreground = WhiteBrush },
            };
            submitBtn.Click += (_, _) =>
            {
                // Length counts UTF-16 code units after trimming, so a name of only spaces is
                // rejected as empty. Once shown, the error banner stays visible until the panel
                // closes.
                var trimmed = name.Text.Trim();
                if (trimmed.Length == 0) { ShowError(errorBanner, "请填写分组名称。"); return; }
                if (trimmed.Length > 32) { ShowError(errorBanner, "分组名称不能超过 32 个字符。"); return; }
                var group = new HostGroup
                {
                    Id = editing?.Id ?? Guid.NewGuid().ToString("N"),
                    Name = trimmed,
                    Color = selectedColor,
                    Icon = selectedIcon,
                    SortOrder = editing?.SortOrder ?? store.State.Groups.Count,
                    DefaultUsername = editing?.DefaultUsername,
                    CreatedAt = editing?.CreatedAt ?? DateTime.Now,
                };
                // The store is updated before Saved fires, so subscribers already see the new
                // group in store state, and the panel closes last.
                store.UpsertGroup(group);
                Saved?.Invoke(group);
                Panel.Close();
            };

            // Footer assembly
            var footerGrid = new Grid();
            // The star column takes up the spare width, which pushes both buttons to the right
            // edge.
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(cancelBtn, 1);
            Grid.SetColumn(submitBtn, 2);
            footerGrid.Children.Add(cancelBtn);
            footerGrid.Children.Add(submitBtn);
            Panel.FooterContent = footerGrid;

            // These initial calls highlight the preselected icon and color and set the header
            // icon. The constructor passes the panel a fixed Folder glyph, so before these calls
            // the header never shows the edited group's icon or color.
            UpdateIconState();
            UpdateColorState();

            // Local functions can be called before their declaration. They read selectedIcon and
            // selectedColor as they are when called, so they see the values the click handlers
            // just assigned.
            void UpdateIconState()
            {
                // iconButtons and Icons were filled in the same order, so index i refers to the
                // same entry in both.
                for (int i = 0; i < iconButtons.Count; i++)
                {
                    var (name, glyph) = Icons[i];
                    bool active = name == selectedIcon;
                    iconButtons[i].Background = active ? Sky50Brush : TransparentBrush;
                    if (iconButtons[i].Content is FontIcon fi)
                        fi.Foreground = active ? Sky800Brush : Slate500Brush;
                }
                // Both update functions refresh the header with the current icon and color pair,
                // so changing either one keeps the preview in sync.
                Panel.UpdateIcon(IconGlyph(selectedIcon), ParseColor(selectedColor));
            }

            void UpdateColorState()
            {
                foreach (var (ring, btn) in colorButtons)
                {
                    // Matching uses the Tag set at creation, so only the swatch whose hex equals
                    // selectedColor gets the ring and the white inner border.
                    bool active = (btn.Tag as string) == selectedColor;
                    ring.BorderThickness = active ? new Thickness(2) : new Thickness(0);
                    btn.BorderBrush = WhiteBrush;
                    btn.BorderThickness = active ? new Thickness(2) : new Thickness(0);
                }
                Panel.UpdateIcon(IconGlyph(selectedIcon), ParseColor(selectedColor));
            }
        }

        /// <summary>
        /// The pattern match leaves the text unchanged if the banner's child is not a TextBlock. In
        /// this dialog it always is.
        /// </summary>
        private static void ShowError(Border banner, string message)
        {
            banner.Visibility = Visibility.Visible;
            if (banner.Child is TextBlock tb) tb.Text = message;
        }

        /// <summary>
        /// Stacks the label above its content with 8 pixels of spacing. All three sections of the
        /// body use it.
        /// </summary>
        private static StackPanel Section(string label, FrameworkElement content, bool required = false)
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(BuildLabel(label, required));
            panel.Children.Add(content);
            return panel;
        }

        /// <summary>
        /// Required fields get " *" appended to the label text. Only the name section passes
        /// required: true.
        /// </summary>
        private static TextBlock BuildLabel(string label, bool required)
        {
            return new TextBlock
            {
                Text = required ? label + " *" : label,
                FontSize = 14,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Slate500Brush,
            };
        }
    }
}
