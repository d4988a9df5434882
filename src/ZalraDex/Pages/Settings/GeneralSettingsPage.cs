/*
 * Renders the general settings panel as rows for language, theme, auto-start, auto-update, log
 * level, cloud API address and machine id. Render keeps the API text box value and a saving flag
 * in component state, and passes them to Memo along with the localization and theme version
 * counters. Inside the builder, the current settings snapshot and the auto-start state are read
 * each time it runs. Most controls write to the settings service as soon as they change. The API
 * address is applied only when Save is pressed: it is stored, the API client is pointed at it, and
 * then the server is probed and the result shown in a toast.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Reactive;
using ZalraDex.Localization;
using ZalraDex.Theming;
using ZalraDex.Pages;
using ZalraDex.Services;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Settings;

internal sealed class GeneralSettingsPage : Component
{
    public override Element Render()
    {
        // The input starts from the stored address; later edits stay in local state until Save, so
        // typing alone never changes settings.
        var (apiInput, setApiInput) = UseState(ZalraDex.App.Services.Settings.Current.ApiBaseUrl);
        var (apiSaving, setApiSaving) = UseState(false);

        return Factories.Memo(ctx =>
        {
            ReactiveHooks.UseI18n(ctx);
            var s = ZalraDex.App.Services.Settings.Current;
            // The switch shows what AutoStartService reports, not the stored StartAutomatically
            // flag, though toggling it writes both.
            var auto = AutoStartService.IsEnabled();

            async Task SaveApiAsync()
            {
                // Blank or whitespace-only input is rejected with a warning before anything is
                // stored or the saving flag is set.
                if (string.IsNullOrWhiteSpace(apiInput))
                {
                    ZalraDex.App.Services.Toasts.Warn("请输入服务器API地址", "保存失败");
                    return;
                }
                // Trailing slashes are stripped so the probe path joins with a single slash, e.g.
                // "host//" becomes "host" and the probe requests
                // "host/api/brivivio/version-manage".
                var cleaned = apiInput.TrimEnd('/');
                // The flag is set before the first await so the Save button shows its loading
                // state for the whole probe.
                setApiSaving(true);
                try
                {
                    // 将地址推入内存设置服务，驱动 Api 层即时生效（无需重启）。
                    ZalraDex.App.Services.Settings.Update(x => x.ApiBaseUrl = cleaned);
                    // The address is stored and the API client repointed before probing, so it is
                    // kept even when the probe fails; every outcome toast below reports it as
                    // saved.
                    ZalraDex.App.Services.Api.SetBaseUrl(cleaned);
                    // 主动探测一次服务字段连通性
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                    // A non-success status does not throw and falls to the warning branch, while a
                    // connection failure or the 5 second timeout throws into the catch.
                    using var resp = await client.GetAsync(cleaned + "/api/brivivio/version-manage");
                    if (resp.IsSuccessStatusCode)
                        ZalraDex.App.Services.Toasts.Success("服务器API已保存，连接正常", life: 2000);
                    else
                        ZalraDex.App.Services.Toasts.Warn($"已保存，但服务器返回 HTTP {(int)resp.StatusCode}，请检查地址", "保存提示", 6000);
                }
                catch (Exception)
                {
                    // This catches any exception from the update, the client repoint or the probe,
                    // and still tells the user the address was saved.
                    ZalraDex.App.Services.Toasts.Error("已保存，但无法连接服务器，请检查地址", "保存提示", 6000);
                }
                finally
                {
                    // Clearing the flag in finally restores the button on the success, warning and
                    // error paths alike.
                    setApiSaving(false);
                }
            }

            return VStack(10,
                Row(I18n.T("settingPageTitle.itemLabel.systemLanguage"), VSelect.Element(new VSelectOptions(
                    Languages.Select(l => l.label).ToArray(), LanguageIndex(s.Language),
                    i => SetLanguage(Languages[i].code))).HAlign(HorizontalAlignment.Stretch)),
                Row(I18n.T("settingPageTitle.itemLabel.theme"), VSelect.Element(new VSelectOptions(
                    ThemeModes.Select(m => I18n.T(m.label)).ToArray(), ThemeIndex(ThemeService.Mode),
                    i => ThemeService.SetTheme(ThemeModes[i].mode))).HAlign(HorizontalAlignment.Stretch)),
                Row(I18n.T("settingPageTitle.itemLabel.autoStart"), RightAligned(VSwitch.Element(new VSwitchOptions(
                    auto,
                    // 切换开机自启并持久化设置
                    v =>
                    {
                        // The system auto-start entry is changed first, then the persisted flag is
                        // updated to match.
                        AutoStartService.SetEnabled(v);
                        ZalraDex.App.Services.Settings.Update(x => x.StartAutomatically = v);
                    })))),
                RowWithHelp(I18n.T("settingPageTitle.itemLabel.autoUpdate"), I18n.T("settingPageTitle.itemHelp.autoUpdate"), RightAligned(VSwitch.Element(new VSwitchOptions(
                    s.AutoUpdate,
                    // 立即写入设置
                    v => ZalraDex.App.Services.Settings.Update(x => x.AutoUpdate = v)
                )))),
                Row(I18n.T("settingPageTitle.itemLabel.autoConnectLastGroup"), RightAligned(VSwitch.Element(new VSwitchOptions(
                    true,
                    _ => { })).IsEnabled(false).Opacity(0.6))),
                RowWithHelp(I18n.T("settingPageTitle.itemLabel.enableLogInformation"), I18n.T("settingPageTitle.itemHelp.enableLog"), VSelect.Element(new VSelectOptions(
                    LogLevels.Select(l => I18n.T(l.label)).ToArray(), LogIndex(s.EdgeLogLevel),
                    // 持久化日志级别
                    i => ZalraDex.App.Services.Settings.Update(x => x.EdgeLogLevel = LogLevels[i].level))).HAlign(HorizontalAlignment.Stretch)),
                Row(I18n.T("settingPageTitle.itemLabel.cloudServerApi"), Grid(
                    new[] { GridSize.Star(), GridSize.Auto },
                    children: new[]
                    {
                        VInput.Element(new VInputOptions(
                            Value: apiInput,
                            OnChange: setApiInput,
                            Placeholder: "https://api.service.example",
                            Height: 32,
                            LeadingPadding: 12))
                            .HAlign(HorizontalAlignment.Stretch).Grid(0, colSpan: 1),
                        VButton.Primary(
                            I18n.T("save"),
                            onClick: () => _ = SaveApiAsync(),
                            new VButtonOptions
                            {
                                Height = 32,
                                Icon = "\uE74E",
                                Loading = apiSaving
                            })
                        .Margin(8, 0, 0, 0).Grid(0, 1)
                    })
                    .HAlign(HorizontalAlignment.Stretch)),
                Row(I18n.T("settingPageTitle.itemLabel.machineId"), RightAligned(HStack(8,
                    TextBlock(ZalraDex.App.Services.MachineId.GetMachineId())
                        .FontSize(13)
                        .FontFamily("Consolas")
                        .Foreground(Col.Tt("#334155"))
                        .VAlign(VerticalAlignment.Center)
                        .TextWrapping(TextWrapping.Wrap),
                    VButton.Ghost("\uE8C8", () => CopyToClipboard(ZalraDex.App.Services.MachineId.GetMachineId()), new VButtonOptions { Height = 32 })
                )))
            )
            .Margin(0, 8, 0, 16);
        }, apiInput, apiSaving, ZalraDex.Localization.I18n.Version, ZalraDex.Theming.ThemeService.Version);
    }

    // 语言 / 主题 / 日志下拉选项
    private static readonly (string label, string code)[] Languages = { ("简体中文", "zh"), ("English", "en") };
    /// <summary>
    /// Positions must line up with ThemeIndex: ThemeIndex maps the stored mode to a position, and
    /// the select handler maps a position back through this array.
    /// </summary>
    private static readonly (string label, string mode)[] ThemeModes =
    {
        ("settingPageTitle.themeOption.system", "system"),
        ("settingPageTitle.themeOption.light", "light"),
        ("settingPageTitle.themeOption.dark", "dark")
    };
    /// <summary>
    /// Positions must line up with LogIndex in the same way, and the select handler stores
    /// LogLevels[i].level as EdgeLogLevel.
    /// </summary>
    private static readonly (string label, string level)[] LogLevels =
    {
        ("settingPageTitle.logOption.normal", "normal"),
        ("settingPageTitle.logOption.trace", "trace"),
        ("settingPageTitle.logOption.debug", "debug")
    };

    /// <summary>
    /// Any language that does not start with "zh" selects index 1, e.g. "zh-CN" gives 0 and "fr"
    /// gives 1.
    /// </summary>
    private static int LanguageIndex(string language) => language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    /// <summary>
    /// "system" and any unrecognized mode both fall to index 0, the system option.
    /// </summary>
    private static int ThemeIndex(string mode) => mode switch { "light" => 1, "dark" => 2, _ => 0 };
    /// <summary>
    /// Any level other than "trace" or "debug" shows as index 0, the normal option.
    /// </summary>
    private static int LogIndex(string level) => level switch { "trace" => 1, "debug" => 2, _ => 0 };

    /// <summary>
    /// The short option code is expanded to a culture name: "zh" becomes "zh-CN", and every other
    /// code becomes "en-US".
    /// </summary>
    private static void SetLanguage(string code) =>
        I18n.SetLanguage(code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US");

    /// <summary>行（左标签 + 右控件）</summary>
    private static Element Row(string label, Element control) => SettingsUi.Row(label, control);

    /// <summary>带帮助文本的行</summary>
    private static Element RowWithHelp(string label, string help, Element control) => SettingsUi.RowWithHelp(label, help, control);

    /// <summary>右对齐包装</summary>
    private static Element RightAligned(Element control) => SettingsUi.RightAligned(control);

    /// <summary>
    /// Wraps the text in a DataPackage, replaces the clipboard content with it, then shows a copied
    /// toast.
    /// </summary>
    private static void CopyToClipboard(string text)
    {
        var pkg = new DataPackage();
        pkg.SetText(text);
        Clipboard.SetContent(pkg);
        ZalraDex.App.Services.Toasts.Copied("已复制");
    }
}
