/*
 * Builds a network topology diagram with the router node at the top and a grid of device nodes
 * below it, each joined to the router by an elbow-shaped line. Build first collects peripherals
 * from myIp and the node's SubnetDevices JSON, which may arrive as an array or as a string holding
 * the array. It then lays the devices out in rows of at most five, centres each row under the
 * router, and sizes the canvas to fit. Lines, the router and the devices all share one Grid cell
 * and are placed by top-left margins, so they use the same absolute coordinates. A dot background
 * and a legend are layered around that canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Theming;
using Windows.UI;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// 网络拓扑 — 外网路由器（紫）+ 本机（红）+ 子网设备图标网格。
/// </summary>
internal static class NetworkTopology
{
    private const string RouterPurple = "#8B5CF6";
    private const string MeRed = "#EF4444";
    private const string WindowsBlue = "#3B82F6";
    private const string MacosIndigo = "#6366F1";
    private const string PhoneEmerald = "#10B981";
    private const string LinuxAmber = "#F59E0B";
    private const string UnknownSlate = "#94A3B8";

    // 单位 dp
    private const double RouterBoxW = 90, RouterBoxH = 88;
    private const double RouterCircle = 56;
    private const double DeviceBoxW = 80, DeviceBoxH = 70;
    private const double DeviceCircle = 44;
    private const double ColW = 130;
    private const double RowH = 110;
    private const double FirstRowGap = 160;
    private const int MaxCols = 5;
    private const double Pad = 24;

    /// <summary>
    /// The result is laid out in three stages: relative device positions, then absolute coordinates
    /// shifted by Pad and the leftmost device, then elements in draw order. An empty peripheral
    /// list yields just the router on a 340×240 minimum canvas.
    /// </summary>
    internal static Element Build(GroupNode node, string myIp)
    {
        var peripherals = CollectPeripherals(node, myIp);
        int count = peripherals.Count;
        // The clamp keeps cols at 1 or more, so the modulo and division below never divide by
        // zero.
        int cols = Math.Clamp(count, 1, MaxCols);

        // 设备相对中心的 (x, y)
        double minRelativeX = 0d;
        // The bounds start as the router box at relative (0, 0), so the canvas covers the router
        // even when there are no devices.
        double maxRelativeX = RouterBoxW;
        double maxRelativeY = RouterBoxH;
        var deviceRelativeXy = new (double X, double Y)[count];
        for (int i = 0; i < count; i++)
        {
            int col = i % cols;
            int row = i / cols;
            // Only the last row can be short, so each row is centred on its own count. For
            // example, with 7 devices the first row has 5, at x = -260, -130, 0, 130 and 260. The
            // second row has 2, at x = -65 and 65, with y = 270.
            int colInRow = Math.Min(cols, count - row * cols);
            double x = (col - (colInRow - 1) / 2d) * ColW;
            double y = FirstRowGap + row * RowH;
            deviceRelativeXy[i] = (x, y);
            minRelativeX = Math.Min(minRelativeX, x);
            maxRelativeX = Math.Max(maxRelativeX, x + DeviceBoxW);
            maxRelativeY = Math.Max(maxRelativeY, y + DeviceBoxH);
        }

        // The whole layout shifts right so the leftmost device box starts at Pad. In the 7-device
        // case minRelativeX is -260, so centerX is 284 and the width is max(340, 600 + 48) = 648.
        double centerX = Pad - minRelativeX;
        double centerY = Pad;
        double totalWidth = Math.Max(340, maxRelativeX - minRelativeX + Pad * 2);
        double totalHeight = Math.Max(240, maxRelativeY + Pad * 2);

        // 星形连线 Path
        var pathChildren = new List<Element>();
        double routerCenterXLocal = centerX + RouterBoxW / 2;
        // Lines leave from the bottom of the router circle, not the bottom of the router box.
        double routerBottomYLocal = centerY + RouterCircle;
        for (int i = 0; i < count; i++)
        {
            var rel = deviceRelativeXy[i];
            double childTop = centerX + rel.X + DeviceBoxW / 2;
            double childTopYLocal = centerY + rel.Y;
            // Each line drops to the halfway height, runs across, then drops to the top centre of
            // the device box. With centerY = 24 the router circle ends at 80, a first-row device
            // starts at 184, and the horizontal run sits at 132.
            double midY = (routerBottomYLocal + childTopYLocal) / 2;
            string pathData =
                $"M {F(routerCenterXLocal)},{F(routerBottomYLocal)} " +
                $"L {F(routerCenterXLocal)},{F(midY)} " +
                $"L {F(childTop)},{F(midY)} " +
                $"L {F(childTop)},{F(childTopYLocal)}";
            // The "me" peripheral is always index 0 when present, so it takes the first slot of
            // the first row. Its line is red, thicker and dashed.
            bool isMe = peripherals[i].Type == "me";
            var pathEl = new PathElement
            {
                PathDataString = pathData,
                Stroke = Solid(isMe ? MeRed : UnknownSlate),
                StrokeThickness = isMe ? 2d : 1.5d,
            };
            if (isMe) pathEl = pathEl.StrokeDashArray(5d, 3d);
            // Every path spans the full canvas and is pinned top-left, so its absolute path
            // coordinates match the node margins.
            pathChildren.Add(pathEl
                .Width(totalWidth).Height(totalHeight)
                .HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Top));
        }

        // The lines are added before the router and the devices, so the nodes are drawn over the
        // line ends.
        var children = pathChildren.ToList();
        children.Add(RouterNode(node, centerX, centerY));
        for (int i = 0; i < count; i++)
        {
            double x = centerX + deviceRelativeXy[i].X;
            double y = centerY + deviceRelativeXy[i].Y;
            children.Add(DeviceNode(peripherals[i], x, y));
        }

        var topologyRoot = Factories.Grid(
            new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
            children.ToArray())
            .Width(totalWidth).Height(totalHeight);

        // The dot field and the topology have the same size and are both centred, so they overlap
        // exactly. The legend is pinned bottom-left with a 12 dp inset.
        return Factories.Grid(
            new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
            DotField(totalWidth, totalHeight).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center),
            topologyRoot.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center),
            Legend().HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Bottom).Margin(12, 0, 0, 12))
            .Background(Col.Of("#FAFAFA"));
    }

    // ---------- 采集 ----------

    private static List<Peripheral> CollectPeripherals(GroupNode node, string myIp)
    {
        // Entries are the local machine first, when myIp is non-empty, then the parsed subnet
        // devices in their JSON order.
        var list = new List<Peripheral>();
        if (!string.IsNullOrEmpty(myIp))
            list.Add(new Peripheral("me", myIp, null, I18n.T("topology.legend.me")));

        var devices = ParseSubnetDevices(node.SubnetDevices);
        for (int i = 0; i < devices.Count; i++)
        {
            var d = devices[i];
            // The label falls back from IP to MAC to a localized placeholder numbered from 1. For
            // example, the third device with neither field gets index 3.
            string label = !string.IsNullOrEmpty(d.Ip) ? d.Ip
                : !string.IsNullOrEmpty(d.Mac) ? d.Mac
                : I18n.T("topology.deviceFallback", i + 1);
            list.Add(new Peripheral(GuessDeviceType(d.Mac), d.Ip, d.Mac, label));
        }
        return list;
    }

    private sealed record SubnetDevice(string? Ip, string? Mac);
    private sealed record Peripheral(string Type, string? Ip, string? Mac, string Label);

    /// <summary>
    /// This returns an empty list for null input, a blank string, malformed JSON or any root that
    /// is not an array, so a bad payload shows no devices instead of throwing.
    /// </summary>
    private static List<SubnetDevice> ParseSubnetDevices(System.Text.Json.JsonElement? element)
    {
        if (element is null) return new List<SubnetDevice>();
        var root = element.Value;
        // 字符串双重解码 — 服务端把整个 JSON 作为字符串传过来
        if (root.ValueKind == JsonValueKind.String)
        {
            string? raw = root.GetString();
            if (string.IsNullOrWhiteSpace(raw)) return new List<SubnetDevice>();
            try
            {
                // The records hold plain strings, so they remain usable after doc is disposed at
                // the end of this block.
                using var doc = JsonDocument.Parse(raw);
                return ParseDeviceArray(doc.RootElement);
            }
            catch (JsonException) { return new List<SubnetDevice>(); }
        }
        if (root.ValueKind != JsonValueKind.Array) return new List<SubnetDevice>();
        return ParseDeviceArray(root);
    }

    private static List<SubnetDevice> ParseDeviceArray(JsonElement array)
    {
        var list = new List<SubnetDevice>();
        if (array.ValueKind != JsonValueKind.Array) return list;
        foreach (var obj in array.EnumerateArray())
        {
            // Non-object entries are skipped. Within an object, a missing or non-string
            // "ip_address" or "hw_address" becomes null.
            if (obj.ValueKind != JsonValueKind.Object) continue;
            list.Add(new SubnetDevice(GetStringOrNull(obj, "ip_address"), GetStringOrNull(obj, "hw_address")));
        }
        return list;
    }

    private static string? GetStringOrNull(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
    }

    private static string GuessDeviceType(string? mac)
    {
        // A null MAC becomes empty and matches no prefix. Matching is only on the lowercase,
        // colon-separated form, so a dash-separated MAC is classed as "unknown".
        string oui = (mac ?? string.Empty).ToLowerInvariant();
        return PhoneOuis.Any(oui.StartsWith) ? "phone" : "unknown";
    }

    private static readonly string[] PhoneOuis = { "a4:c3:f0", "dc:a6:32", "b8:27:eb", "e4:5f:01", "00:0c:e7" };

    // ---------- 节点 ----------

    private static Element RouterNode(GroupNode node, double x, double y)
    {
        // A missing or blank NodeName falls back to a localized router title. The subnet line is
        // left out when Subnet is empty.
        string title = string.IsNullOrWhiteSpace(node.NodeName) ? I18n.T("topology.routerFallback") : node.NodeName!;
        Element labels = Factories.VStack(1,
                Factories.TextBlock(title)
                    .FontSize(11).FontWeight(FontWeights.Bold).Foreground(Col.Tt("#334155"))
                    .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1)
                    .TextAlignment(TextAlignment.Center),
                string.IsNullOrEmpty(node.Subnet) ? null :
                Factories.TextBlock(node.Subnet!).FontSize(9).Foreground(Col.Tt(UnknownSlate))
                    .TextAlignment(TextAlignment.Center))
            .Margin(0, 60, 0, 0)
            .HAlign(HorizontalAlignment.Stretch)
            .VAlign(VerticalAlignment.Top);

        var circle = CircleNode(VIcon.Glyph("\uE701", 30, "#7C3AED"),
            Gradient("#EDE9FE", "#DDD6FE"), "#D8B4FE", RouterCircle);
        // The router circle sits at the top of a 90×88 box, with its labels starting 4 dp below
        // the 56 dp circle.
        return NodeShell(circle.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Top),
            labels, RouterBoxW, RouterBoxH, x, y);
    }

    private static Element DeviceNode(Peripheral p, double x, double y)
    {
        // The "me" node gets a red-tinted fill and border, while other devices get neutral ones.
        // The icon is chosen by Type through DeviceIcon.
        bool isMe = p.Type == "me";
        Element labels = Factories.VStack(0,
                Factories.TextBlock(p.Ip ?? p.Label)
                    .FontSize(10).FontWeight(FontWeights.Medium).Foreground(Col.Tt("#475569"))
                    .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1)
                    .TextAlignment(TextAlignment.Center),
                string.IsNullOrEmpty(p.Mac) ? null :
                Factories.TextBlock(p.Mac!).FontSize(8).Foreground(Col.Tt(UnknownSlate))
                    .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1)
                    .TextAlignment(TextAlignment.Center))
            .Margin(0, 46, 0, 0)
            .HAlign(HorizontalAlignment.Stretch)
            .VAlign(VerticalAlignment.Top);
        var circle = CircleNode(DeviceIcon(p.Type),
            isMe ? Gradient("#FEE2E2", "#FECACA") : Gradient("#F8FAFC", "#F1F5F9"),
            isMe ? "#F87171" : "#E2E8F0", DeviceCircle);
        return NodeShell(circle.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Top),
            labels, DeviceBoxW, DeviceBoxH, x, y);
    }

    /// <summary>
    /// A node is positioned by its top-left margin inside the shared canvas cell. x and y here are
    /// absolute canvas coordinates, not the relative ones from the layout loop.
    /// </summary>
    private static Element NodeShell(Element circle, Element labels, double w, double h, double x, double y)
    {
        return Factories.Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                circle, labels)
            .Width(w).Height(h)
            .Margin(x, y, 0, 0)
            .HAlign(HorizontalAlignment.Left)
            .VAlign(VerticalAlignment.Top);
    }

    /// <summary>
    /// The ellipse stretches to the size × size grid with a 2 dp border, and the icon is centred on
    /// top of it.
    /// </summary>
    private static Element CircleNode(Element icon, Brush fill, string borderHex, double size)
    {
        return Factories.Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
            Microsoft.UI.Reactor.Core.EllipseElement.Ellipse(fill, Solid(borderHex), 2d)
                .HAlign(HorizontalAlignment.Stretch).VAlign(VerticalAlignment.Stretch),
            icon.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
            .Width(size).Height(size);
    }

    /// <summary>
    /// Any type string not listed falls through to the slate fallback glyph.
    /// </summary>
    private static Element DeviceIcon(string type) => type switch
    {
        "me" => MonitorIcon(MeRed, 1.3),
        "windows" => WindowsIcon(WindowsBlue, 1.6),
        "macos" => MacIcon(MacosIndigo, 1.6),
        "linux" => GlyphIcon("\uE756", LinuxAmber, 22),
        "phone" => GlyphIcon("\uE8EA", PhoneEmerald, 22),
        _ => GlyphIcon("\uE753", UnknownSlate, 22),
    };

    private static Element GlyphIcon(string glyph, string color, double size)
        => Factories.TextBlock(glyph)
            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
            .FontSize(size).Foreground(Solid(color));

    /// <summary>
    /// A screen outline above a stand bar, with every dimension multiplied by scale. At 1.3 the
    /// screen is 19.5×14.3 dp.
    /// </summary>
    private static Element MonitorIcon(string color, double scale)
    {
        return Factories.VStack(2 * scale,
                Factories.Border(Factories.Empty())
                    .Width(15 * scale).Height(11 * scale)
                    .BorderThickness(1.6 * scale)
                    .BorderBrush(Solid(color))
                    .CornerRadius(1.5 * scale),
                Factories.Border(Factories.Empty())
                    .Width(8 * scale).Height(2 * scale)
                    .Background(Solid(color))
                    .CornerRadius(1))
            .VAlign(VerticalAlignment.Center);
    }

    private static Element WindowsIcon(string color, double scale)
    {
        // A 2×2 block of squares with gaps of 1 × scale. At 1.6 each square is 8 dp and the block
        // is 17.6 dp across.
        double s = 5 * scale;
        Element Square() => Factories.Border(Factories.Empty())
            .Width(s).Height(s).Background(Solid(color));
        return Factories.VStack(1 * scale,
            Factories.HStack(1 * scale, Square(), Square()),
            Factories.HStack(1 * scale, Square(), Square()))
            .VAlign(VerticalAlignment.Center);
    }

    /// <summary>
    /// With a null fill the ellipse is drawn as a ring, 12 × scale across.
    /// </summary>
    private static Element MacIcon(string color, double scale)
        => Microsoft.UI.Reactor.Core.EllipseElement.Ellipse(null, Solid(color), 1.8 * scale)
            .Width(12 * scale).Height(12 * scale)
            .VAlign(VerticalAlignment.Center);

    /// <summary>
    /// Draws a 2×2 dp square every 20 dp, starting at 10, all in one path instead of many elements.
    /// A 648×388 canvas gives 32 columns × 19 rows = 608 squares.
    /// </summary>
    private static Element DotField(double width, double height)
    {
        var sb = new StringBuilder();
        for (double dx = 10; dx < width; dx += 20)
        {
            for (double dy = 10; dy < height; dy += 20)
            {
                sb.Append($"M {F(dx - 1)},{F(dy - 1)} L {F(dx + 1)},{F(dy - 1)} L {F(dx + 1)},{F(dy + 1)} L {F(dx - 1)},{F(dy + 1)} Z ");
            }
        }
        return new PathElement { PathDataString = sb.ToString(), Fill = Solid(Col.Of("#E2E8F0")) }
            .Width(width).Height(height);
    }

    /// <summary>
    /// Each legend entry pairs an icon with a localized label, using the same colour constants as
    /// the nodes.
    /// </summary>
    private static Element Legend()
    {
        Element Item(string label, Element icon) => Factories.HStack(6, icon,
            Factories.TextBlock(label).FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center));

        return Factories.Border(Factories.HStack(12,
                Item(I18n.T("topology.legend.router"), VIcon.Glyph("\uE701", 16, RouterPurple)),
                Item(I18n.T("topology.legend.me"), MonitorIcon(MeRed, 0.9)),
                Item(I18n.T("topology.legend.windows"), WindowsIcon(WindowsBlue, 1.0)),
                Item(I18n.T("topology.legend.macos"), MacIcon(MacosIndigo, 1.0)),
                Item(I18n.T("topology.legend.phone"), VIcon.Glyph("\uE8EA", 16, PhoneEmerald)),
                Item(I18n.T("topology.legend.other"), VIcon.Glyph("\uE753", 16, UnknownSlate))))
            .Background(Col.Of("#E6FFFFFF"))
            .BorderBrush(Col.Of("#F1F5F9"))
            .BorderThickness(1)
            .CornerRadius(8)
            .Padding(12, 8, 12, 8);
    }

    /// <summary>
    /// The gradient runs diagonally from the top-left to the bottom-right of whatever shape it
    /// fills.
    /// </summary>
    private static LinearGradientBrush Gradient(string from, string to)
    {
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
        };
        brush.GradientStops.Add(new GradientStop { Color = FromHex(from), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = FromHex(to), Offset = 1 });
        return brush;
    }

    /// <summary>
    /// Accepts "#RRGGBB", which gets alpha 0xFF, or "#AARRGGBB", where the alpha pair is read and
    /// stripped. For example, "#80102030" gives A = 0x80, R = 0x10, G = 0x20, B = 0x30. A shorter
    /// or non-hex string throws.
    /// </summary>
    private static Color FromHex(string hex)
    {
        string s = hex.TrimStart('#');
        byte a = s.Length == 8 ? Convert.ToByte(s.Substring(0, 2), 16) : (byte)0xFF;
        if (s.Length == 8) s = s.Substring(2);
        return new Color
        {
            A = a,
            R = Convert.ToByte(s.Substring(0, 2), 16),
            G = Convert.ToByte(s.Substring(2, 2), 16),
            B = Convert.ToByte(s.Substring(4, 2), 16),
        };
    }

    private static SolidColorBrush Solid(string hex) => new SolidColorBrush(FromHex(hex));

    /// <summary>
    /// Formats with at most two decimals under the invariant culture, so path data always uses '.'
    /// whatever the user's locale. For example, 132.456 becomes "132.46" and 80 becomes "80".
    /// </summary>
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
