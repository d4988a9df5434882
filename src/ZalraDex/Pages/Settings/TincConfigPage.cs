/*
 * Shows an editable form for the local tinc settings, backed by one DnetConfig instance that is
 * loaded when the component is created. Each row's editor writes changes straight into that
 * instance through SetValue. Nothing is written to storage until the save button calls
 * DnetConfigStore.Save. Value and SetValue map the same row keys to config fields, and any
 * unmatched key goes to NetEngine. Copy buttons and toasts report results to the user.
 */
using System;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Reactive;
using ZalraDex.Theming;
using ZalraDex.Localization;
using ZalraDex.Components;
using ZalraDex.Services.Edge;
using static ZalraDex.App.Services;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Settings
{
    /// <summary>客户端本地 tinc 配置项（可编辑，点击保存后落盘）。</summary>
    internal sealed class TincConfigPage : Component
    {
        /// <summary>
        /// Loaded once for each component instance and shared by every row. Edits stay here in
        /// memory until a save, and they are kept even if the save fails.
        /// </summary>
        private readonly DnetConfig _config = DnetConfigStore.Load();

        public override Element Render()
        {
            // The dependency array lists only the language and theme versions. Edits to _config
            // are not in it, so they give this memo no reason to recompute.
            return Factories.Memo(ctx =>
            {
                ctx.UseI18n();   // 订阅语言切换

                // Each key is used both as the visible label and as the selector in Value and
                // SetValue. A new row therefore needs matching cases in both methods, or its reads
                // and writes fall through to NetEngine.
                return VStack(0, [
                    ConfigRow("nodeid"),
                    Divider(),
                    ConfigRow("nodename"),
                    Divider(),
                    ConfigRow("ip"),
                    Divider(),
                    ConfigRow("port"),
                    Divider(),
                    ConfigRow("privkey"),
                    Divider(),
                    ConfigRow("pubkey"),
                    Divider(),
                    ConfigRow("rpc_url"),
                    Divider(),
                    ConfigRow("rpc_user"),
                    Divider(),
                    ConfigRow("rpc_passwd"),
                    Divider(),
                    ConfigRow("net_engine"),
                    Divider(),

                    // 底部：单按钮 保存配置
                    Grid(
                        [GridSize.Star(1), GridSize.Star(1)],
                        [],
                        [
                            Border(TextBlock("")).Grid(0, 0, 1, 1),
                            VButton.Primary(
                                        I18n.T("save"),
                                        () =>
                                        {
                                            try
                                            {
                                                // Save receives the whole _config object, so it
                                                // writes every field at once, not only the ones
                                                // edited since loading.
                                                DnetConfigStore.Save(_config);
                                                ShowToast("Configuration saved successfully", false);
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failure is logged, and its exception message is
                                                // shown to the user as an error toast.
                                                App.Services.Log.Error(ex, "[settings] tinc 配置保存失败");
                                                ShowToast(ex.Message, true);
                                            }
                                        })
                                   .HAlign(HorizontalAlignment.Stretch)
                                   .Grid(0, 1, 1, 1)
                        ])
                    .Margin(top: 32)
                ])
                   .Background(Col.Of("#FFFFFF"))
                   .CornerRadius(6)
                   .Padding(12)
                   .Margin(top: 8);
            }, [Localization.I18n.Version, ZalraDex.Theming.ThemeService.Version]);
        }

        /// <summary>uuid / 节点名 / tinc 密钥 / IP / 端口 尾随复制按钮；其余不带。</summary>
        private static bool HasCopy(string key) => key is "nodeid" or "nodename" or "privkey" or "pubkey" or "ip" or "port";

        /// <summary>按 key 取当前编辑中的值。</summary>
        private string Value(string key) => key switch
        {
            "nodeid" => _config.NodeId,
            "nodename" => _config.NodeName,
            "ip" => _config.Ip,
            "port" => _config.Port,
            "privkey" => _config.PrivKey,
            "pubkey" => _config.PubKey,
            "rpc_url" => _config.RpcUrl,
            "rpc_user" => _config.RpcUser,
            "rpc_passwd" => _config.RpcPasswd,
            _ => _config.NetEngine
        };

        /// <summary>按 key 写回编辑中的值（保存前不落盘）。</summary>
        private void SetValue(string key, string v)
        {
            // The default branch mirrors the default in Value, so "net_engine" and any
            // unrecognised key both write NetEngine.
            switch (key)
            {
                case "nodeid": _config.NodeId = v; break;
                case "nodename": _config.NodeName = v; break;
                case "ip": _config.Ip = v; break;
                case "port": _config.Port = v; break;
                case "privkey": _config.PrivKey = v; break;
                case "pubkey": _config.PubKey = v; break;
                case "rpc_url": _config.RpcUrl = v; break;
                case "rpc_user": _config.RpcUser = v; break;
                case "rpc_passwd": _config.RpcPasswd = v; break;
                default: _config.NetEngine = v; break;
            }
        }

        /// <summary>tinc 配置项行：左侧 标题+输入框 等比，尾随复制按钮贴右列。</summary>
        private Element ConfigRow(string key)
        {
            // The editor is chosen by key. net_engine gets a select with one option, and choosing
            // it writes the literal "n2n". The key rows get taller 84-high inputs, rpc_passwd gets
            // the password component, and every other key gets a plain input. The select starts at
            // index 0 only when NetEngine equals "n2n" exactly; for example "N2N" or an empty
            // value gives -1, so nothing is selected.
            var editor =
                key is "net_engine"
                    ? VSelect.Element(new VSelectOptions(
                            new[] { "n2n" },
                            _config.NetEngine == "n2n" ? 0 : -1,
                            i => { if (i >= 0) SetValue(key, "n2n"); },
                            MinWidth: 140))
                        .HAlign(HorizontalAlignment.Stretch)
                    : key is "privkey" or "pubkey" ? VInput.Element(new VInputOptions(
                            Value(key),
                            v => SetValue(key, v),
                            "",
                            AutomationName: $"tinc-{key}",
                            Height: 84))
                        .HAlign(HorizontalAlignment.Stretch)
                    : key is "rpc_passwd" ? Component<VPassword, VPasswordProps>(new VPasswordProps(
                            Value(key),
                            v => SetValue(key, v),
                            "",
                            "tinc-rpc-passwd",
                            32,
                            14,
                            38,
                            40,
                            null))
                        .HAlign(HorizontalAlignment.Stretch)
                    : VInput.Element(new VInputOptions(
                            Value(key),
                            v => SetValue(key, v),
                            "",
                            AutomationName: $"tinc-{key}"))
                        .HAlign(HorizontalAlignment.Stretch);

            // Copyable keys wrap the editor in a star/auto grid so the button keeps its own width.
            // The button calls Value(key) at click time, so it copies the current edited text
            // rather than the value from when the row was built.
            var content = HasCopy(key)
                ? Grid([GridSize.Star(1), GridSize.Auto], [],
                    [
                        editor.VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                        VButton.Ghost("\uE8C8", () => CopyToClipboard(Value(key)),
                            new VButtonOptions { Height = 36 })
                               .VAlign(VerticalAlignment.Center)
                               .Margin(left: 8)
                               .Grid(0, 1, 1, 1)
                    ]).HAlign(HorizontalAlignment.Stretch)
                : editor;

            // Two equal star columns put the label on the left half and the editor on the right
            // half. The minimum height of 40 keeps short rows level with the 36-high copy button.
            return Grid(
                [GridSize.Star(1), GridSize.Star(1)],
                [],
                [
                    VStack(0, [
                        TextBlock(key)
                            .FontSize(14)
                            .Foreground(Col.Tt("#0C4A6E"))
                            .Bold()
                    ]).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                    content.VAlign(VerticalAlignment.Center).Grid(0, 1, 1, 1)
                ]).MinHeight(40);
        }

        /// <summary>1dip 分割线（与其它设置页同构）。</summary>
        private static Element Divider()
        {
            // With 12 above and 12 below, consecutive rows end up 25 apart: 24 of margin plus the
            // 1-high line.
            return Border(TextBlock(""))
                .Height(1)
                .Background(Col.Of("#E5E7EB"))
                .Margin(left: 0, top: 12, right: 0, bottom: 12)
                .HAlign(HorizontalAlignment.Stretch);
        }

        /// <summary>把文本写入系统剪贴板（Win32 / WinRT）。</summary>
        private static void CopyToClipboard(string text)
        {
            // A null or empty value copies nothing and shows no toast.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
                pkg.SetText(text);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
                // The confirmation appears only after SetContent returns. If an exception is
                // thrown, it is logged in the catch below, and the user sees no toast.
                Toasts.Copied("已复制");
            }
            catch (Exception ex)
            {
                App.Services.Log.Error(ex, "[settings] tinc 配置复制失败");
            }
        }

        /// <summary>保存结果提示：失败 3 秒，成功 2 秒。</summary>
        internal static void ShowToast(string text, bool isError)
        {
            // The early return ensures an error shows only the error toast and never also a
            // success toast.
            if (isError)
            {
                Toasts.Error(text, null, 3000, false);
                return;
            }
            Toasts.Success(text, null, 2000, false);
        }
    }
}
