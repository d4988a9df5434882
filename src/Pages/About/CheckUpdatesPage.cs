/*
 * Renders the update panel of the About page. A fixed card shows the running version, the
 * executable's last-write time and its MD5 hash. Below it sits a status area driven by the shared
 * update service and its store. The status area is picked in priority order: checking, downloading
 * with a progress bar, ready to relaunch, update available with release notes, and otherwise an
 * error plus either an up-to-date badge or a check button. Buttons call the service's CheckAsync,
 * StartUpdateAsync or InstallReadyUpdate. The memoized render reruns when the update service's or
 * the theme's version changes.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Bindings;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Theming;

namespace ZalraDex.Pages.About;

internal sealed class CheckUpdatesPage : Component {
	public override Element Render() => Factories.Memo((RenderContext ctx) => {
		ctx.UseI18n();
		var updates = ZalraDex.App.Services.Updates;
		// Checking, downloading, progress, notes, error and target version come from this store
		// snapshot, while IsReadyToRelaunch, ShowUpdateButton and CurrentVersion are read straight
		// from the service.
		var s = ctx.UseStore(updates);

		Element body;
		// The branches are tested in order, so a running check hides every later state, and a
		// download in progress hides the ready and available states.
		if (s.IsChecking)
			body = Factories.HStack(8,
				VIcon.Spinner(16, "#0369A1"),
				Factories.TextBlock(I18n.T("about.checking")).FontSize(14).Foreground(Col.Tt("#6B7280")))
				.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center).MinHeight(120);
		else if (s.IsUpdating) {
			// The bar's two star columns are kept between 1 and 99 so both stay nonzero. For
			// example, 0 progress still fills 1 of 100 and 100 fills 99, while the text below
			// shows the unclamped value.
			var pct = Math.Clamp(s.DownloadProgress, 1, 99);
			// The progress bar is a grid whose filled and empty columns get star widths pct and
			// 100 - pct, so pct 40 fills 40 percent of the width.
			body = Factories.VStack(6,
				Factories.HStack(8,
					VIcon.Spinner(16, "#0369A1"),
					Factories.TextBlock(I18n.T("about.downloadingHint")).FontSize(15).Foreground(Col.Tt("#0369A1")))
					.HAlign(HorizontalAlignment.Center),
				// 下载进度条（0-100）
				Factories.Border(
					Factories.Grid(
						new[] { GridSize.Star(pct), GridSize.Star(100 - pct) },
						new[] { GridSize.Star(1) },
						Factories.Border(Factories.Empty()).Background(Col.Of("#0369A1")).CornerRadius(3),
						Factories.Border(Factories.Empty())
					)
				).Height(6).CornerRadius(3).Background(Col.Of("#E5E7EB")),
				// 下载信息（已下载 / 总大小 + 百分比）
				Factories.Grid(
					new[] { GridSize.Star(1), GridSize.Star(1) },
					new GridSize[0],
					Factories.TextBlock(I18n.T("about.downloading")).FontSize(11).Foreground(Col.Tt("#9CA3AF")).Grid(column: 0),
					Factories.TextBlock(
						s.TotalBytes > 0
							? $"{(int)s.DownloadProgress}% ({FormatSize(s.DownloadedBytes)} / {FormatSize(s.TotalBytes)})"
							: $"{(int)s.DownloadProgress}%"
					).FontSize(11).Foreground(Col.Tt("#9CA3AF")).HAlign(HorizontalAlignment.Right).Grid(column: 1)
				)
				)
				.VAlign(VerticalAlignment.Center).MinHeight(120);
		}
		else if (updates.IsReadyToRelaunch)
			body = Factories.VStack(12,
				Factories.HStack(8, VIcon.ButtonIcon("\uE73E", 16), Factories.TextBlock(I18n.T("updateDialog.downloaded")).FontSize(14).Foreground(Col.Tt("#16A34A"))).HAlign(HorizontalAlignment.Center),
				Factories.Component<PulseArea, PulseAreaProps>(new PulseAreaProps(VButton.Primary(I18n.T("about.readyButton"),
					() => updates.InstallReadyUpdate(), new VButtonOptions("\uE72C", null, 36, 220, FontSize: 14, Background: "#16A34A", HoverBackground: "#15803D", PressedBackground: "#166534", AutomationName: "update-page-restart-now")).HAlign(HorizontalAlignment.Center), 0.5, 2000)))
				.VAlign(VerticalAlignment.Center).MinHeight(120);
		else if (updates.ShowUpdateButton) {
			// Every '#' character is removed from the notes before display, and the notes box is
			// omitted when nothing is left.
			var notes = s.Notes.Replace("#", "");
			body = Factories.VStack(10,
				Factories.TextBlock($"{I18n.T("about.available")} {updates.CurrentVersion} → {s.Version}")
					.FontSize(15).SemiBold().Foreground(Col.Tt("#0369A1")).HAlign(HorizontalAlignment.Center),
				Factories.When(notes.Length > 0, () =>
					Factories.Border(
						Factories.ScrollView(
							Factories.TextBlock(notes).FontSize(12).Foreground(Col.Tt("#475569"))
								.TextWrapping(TextWrapping.Wrap)
								.TextAlignment(TextAlignment.Left)
						).Padding(10, 8, 10, 8)
					)
					.Background(Col.Of("#F8FAFC"))
					.CornerRadius(8).BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1)
					.Width(320).MaxHeight(120)
					.HAlign(HorizontalAlignment.Center)),
				VButton.Primary(I18n.T("about.updateNow"),
					() => updates.StartUpdateAsync(),
					new VButtonOptions("\uE896", null, 36, 220, FontSize: 14, AutomationName: "update-page-update-now")).HAlign(HorizontalAlignment.Center))
				.VAlign(VerticalAlignment.Center).MinHeight(120);
		}
		else
			body = Factories.VStack(10,
				Factories.When(s.Error.Length > 0, () =>
					Factories.TextBlock(s.Error).FontSize(13).Foreground(Col.Tt("#EF4444")).TextWrapping(TextWrapping.Wrap).HAlign(HorizontalAlignment.Center)),
				(s.Checked && s.Error.Length == 0)
					? Factories.HStack(8, VIcon.ButtonIcon("\uE73E", 16), Factories.TextBlock(I18n.T("about.upToDate")).FontSize(15).Foreground(Col.Tt("#16A34A"))).HAlign(HorizontalAlignment.Center)
					: VButton.Primary(I18n.T("about.checkAppUpdate"),
						() => updates.CheckAsync(false), new VButtonOptions("\uE721", null, 36, 220, FontSize: 14, AutomationName: "update-page-check")).HAlign(HorizontalAlignment.Center))
				.VAlign(VerticalAlignment.Center).MinHeight(120);

		// A null process path becomes an empty string, and the MD5 line is then left out.
		var exePath = Environment.ProcessPath ?? "";
		return Factories.VStack(14,
				Factories.Border(
					Factories.VStack(8,
						Factories.HStack(8,
							Factories.TextBlock(I18n.T("about.currentVersion")).FontSize(13).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center),
							Factories.TextBlock(updates.CurrentVersion).FontSize(18).SemiBold().Foreground(Col.Tt("#075985")).VAlign(VerticalAlignment.Center),
							Factories.Border(Factories.TextBlock("Beta").FontSize(10).Foreground(Col.Tt("#0369A1"))).Background(Col.Of("#E0F2FE")).CornerRadius(4).Padding(4, 2, 4, 2).VAlign(VerticalAlignment.Center)),
						Factories.TextBlock(string.Format(I18n.T("about.builtAt"), File.GetLastWriteTime(exePath).ToString("yyyy/MM/dd HH:mm"))).FontSize(12).Foreground(Col.Tt("#9CA3AF")),
						Factories.When(exePath.Length > 0, () => Factories.TextBlock("MD5: " + Md5Of(exePath)).FontSize(11).FontFamily("Consolas").Foreground(Col.Tt("#9CA3AF")))
					).Padding(16, 12, 16, 12))
						.Background(Col.Of("#F8FAFC"))
						.BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1)
						.CornerRadius(10).Width(360).HAlign(HorizontalAlignment.Center),
				body)
			.Padding(24)
			.RequestedTheme(ThemeService.ElementTheme);
	}, App.Services.Updates.Version, ThemeService.Version);

	/// <summary>
	/// Hashes the whole file with MD5 and returns lowercase hex. Any failure, such as an unreadable
	/// file, yields "-". The hash is recomputed each time the memoized render reruns.
	/// </summary>
	private static string Md5Of(string path) {
		try { using var md5 = System.Security.Cryptography.MD5.Create(); using var s = File.OpenRead(path); return Convert.ToHexString(md5.ComputeHash(s)).ToLowerInvariant(); }
		catch { return "-"; }
	}

	/// <summary>
	/// Negative sizes show as "-"; otherwise bytes are divided by 1024 twice and shown with one
	/// decimal, so 1,572,864 bytes gives "1.5 MB". It is only called when TotalBytes is positive.
	/// </summary>
	private static string FormatSize(long bytes) {
		if (bytes < 0) return "-";
		var mb = bytes / 1024.0 / 1024.0;
		return $"{mb:0.0} MB";
	}
}
