/*
 * Renders a modal-style progress panel for a node-creation registration from a RegisterStatus and
 * a loading flag. Render subscribes to ThemeService so theme changes re-render the component, then
 * derives badge colours and a label from StatusId and Loading. It builds one row per operation
 * log, with an icon showing that step's state, and stacks a header, a scrollable body and a
 * status-code footer. The panel is centred at a fixed width inside a full-size grid.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Home;

/// <summary>
/// Status supplies the ID text, status code and operation logs. Loading only affects the badge and
/// the last step's icon.
/// </summary>
internal sealed record RegistrationProgressProps(RegisterStatus Status, bool Loading);

internal sealed class RegistrationProgress : Component<RegistrationProgressProps>
{
    public override Element Render()
    {
        // 主题切换时需绑定 ThemeService.Changed 触发重渲染让 Col.Tt/Col.Of 重新取值
        var (_, setThemeTick) = UseState(0);
        // The state value is never read; calling the setter with the current ThemeService.Version
        // is what triggers the re-render. The cleanup removes the same local Handler delegate that
        // was added, so each subscription is undone.
        UseEffect(() =>
        {
            void Handler() => setThemeTick(ThemeService.Version);
            ThemeService.Changed += Handler;
            return () => ThemeService.Changed -= Handler;
        });

        var status = this.Props.Status;
        // A null log list becomes empty, so the loop below adds no steps and the body shows its
        // placeholder instead.
        var logs = status.OperationLogs ?? [];

        string badgeBg, badgeText, badgeBorder;
        // StatusId 340 takes precedence over Loading, so a finished status keeps the green colours
        // even while Loading is true.
        if (status.StatusId == 340)
        {
            badgeBg = "#D1FAE5"; badgeText = "#047857"; badgeBorder = "#6EE7B7"; // completed
        }
        else if (Props.Loading || status.StatusId == 339)
        {
            badgeBg = "#E0F2FE"; badgeText = "#0369A1"; badgeBorder = "#7DD3FC"; // active
        }
        else
        {
            badgeBg = "#F3F4F6"; badgeText = "#374151"; badgeBorder = "#D1D5DB"; // pending
        }

        // StatusId 339 gives the in-progress label whatever Loading is; for any other non-340
        // code, Loading alone decides. For example, StatusId 100 with Loading true shows the
        // in-progress label with the active colours.
        var badgeLabel = status.StatusId == 340
            ? "已完成"
            : status.StatusId == 339
                ? "处理中"
                : Props.Loading ? "处理中" : "等待中";

        // The title takes the star column and the badge the auto column, which pushes the badge to
        // the right edge.
        var header = Grid(new[] { GridSize.Star(1), GridSize.Auto }, Array.Empty<GridSize>(), new Element[] {
            // 左侧标题
            HStack(12,
                TextBlock("创建节点进度详情")
                    .Bold().FontSize(18).Foreground(Col.Tt("#1E293B"))
                    .VAlign(VerticalAlignment.Center),
                TextBlock("ID: " + (status.IdText ?? "--"))
                    .FontSize(12).Foreground(Col.Tt("#6B7280"))
                    .VAlign(VerticalAlignment.Center)
            ).Grid(0, 0, 1, 1),
            // 右侧徽章
            Border(
                HStack(6,
                    When(Props.Loading && status.StatusId != 340, // completed
                        () => ProgressRing().Width(12).Height(12).VAlign(VerticalAlignment.Center)),
                    TextBlock(badgeLabel).FontSize(14).Foreground(badgeText).VAlign(VerticalAlignment.Center)
                ).Padding(12, 4, 12, 4)
            ).Background(badgeBg).BorderBrush(badgeBorder).BorderThickness(1).CornerRadius(999).Grid(0, 1, 1, 1)
        }).Padding(16).HAlign(HorizontalAlignment.Stretch);

        var steps = new List<Element>();
        for (var index = 0; index < logs.Count; index++)
        {
            var log = logs[index];
            var isLast = index == logs.Count - 1;
            // Every step but the last gets the check icon; the last gets it only when StatusId is
            // 340. Otherwise the last shows a ring when loading or at 339, or else a small hollow
            // circle. With three logs and StatusId 339, steps 1–2 are checked and step 3 spins.
            Element icon = index < logs.Count - 1 || status.StatusId == 340
                // 已完成：绿色对勾方框
                ? Border(VIcon.Glyph("\uE73E", 14, "#059669").HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                    .Width(24).Height(24).CornerRadius(12)
                    .Background(Col.Of("#ECFDF5")).BorderBrush(Col.Of("#6EE7B7")).BorderThickness(1)
                : isLast && (Props.Loading || status.StatusId == 339)
                    ? Border(ProgressRing().Width(12).Height(12).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                        .Width(24).Height(24).CornerRadius(12)
                        .Background(Col.Of("#F0F9FF")).BorderBrush(Col.Of("#7DD3FC")).BorderThickness(1)
                    : Border(Empty())
                        .Width(10).Height(10).CornerRadius(5)
                        .BorderBrush(Col.Of("#9CA3AF")).BorderThickness(1).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);

            var title = log.Title ?? "--";
            // The step number is shown 1-based, so index 0 displays as #1.
            var step = Grid(new[] { GridSize.Star(1), GridSize.Auto }, Array.Empty<GridSize>(), new Element[] {
                TextBlock(title).FontSize(14).Foreground(Col.Tt("#64748B")).Grid(0, 0, 1, 1),
                TextBlock($"#{index + 1}").FontSize(12).Foreground(Col.Tt("#9CA3AF")).Grid(0, 1, 1, 1)
            });

            // The spacing is 4 only when a message line follows, so title-only steps get no
            // trailing gap.
            var content = VStack(log.MessageText != null && log.MessageText.Length > 0 ? 4 : 0,
                step,
                When(log.MessageText != null && log.MessageText.Length > 0,
                    () => TextBlock(log.MessageText).FontSize(12).Foreground(Col.Tt("#6B7280")))
            ).Grid(0, 0, 1, 1);

            steps.Add(HStack(12,
                icon.VAlign(VerticalAlignment.Top),
                content
            ).Margin(0, 16, 0, 16).HAlign(HorizontalAlignment.Stretch));
        }

        // The body has a fixed height of 300, with vertical scrolling for long log lists.
        Element body = Border(VScroll.Viewer(
            steps.Count > 0
                ? VStack(0, steps.Cast<Element>().ToArray()).HAlign(HorizontalAlignment.Stretch)
                : HStack(8,
                    VIcon.Glyph("\uE946", 14, "#6B7280").VAlign(VerticalAlignment.Center),
                    TextBlock("暂无进度信息").FontSize(14).Foreground(Col.Tt("#6B7280")).VAlign(VerticalAlignment.Center)
                ).Margin(8, 32, 0, 16)
        ).Padding(20, 0, 8, 0)).Height(300).BorderBrush(Col.Of("#E5E7EB")).BorderThickness(0, 1, 0, 0).Background(Col.Of("#FFFFFF")).HAlign(HorizontalAlignment.Stretch);

        // The footer shows the raw numeric StatusId whatever the badge label says.
        var statusFooter = Border(HStack(4,
            TextBlock("状态码：").FontSize(14).Foreground(Col.Tt("#9CA3AF")).VAlign(VerticalAlignment.Center),
            TextBlock($"{status.StatusId}").FontSize(14).FontWeight(FontWeights.Medium).Foreground(Col.Tt("#9CA3AF")).VAlign(VerticalAlignment.Center)
        ).Padding(16, 8, 16, 8)).BorderBrush(Col.Of("#F3F4F6")).BorderThickness(0, 1, 0, 0).Background(Col.Of("#F9FAFB")).HAlign(HorizontalAlignment.Stretch);

        var panel = VStack(0, header, body, statusFooter)
            .Width(720).Background(Col.Of("#FFFFFF")).BorderBrush(Col.Of("#E5E7EB")).BorderThickness(1).CornerRadius(12)
            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);

        // The single-cell star grid fills the available area behind the centred 720-wide panel.
        return Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) }, new Element[] {
            panel
        }).Background(Col.Of("#4D000000"));
    }
}
