/*
 * Renders the app-wide confirm dialog from whatever ConfirmItem the Confirm store currently holds,
 * and renders nothing when it holds none. Busy and error state live outside the memo, and the memo
 * reruns when either of them, the store version or the theme version changes. Cancel and a mask
 * click close the store and call OnClose. OK runs the optional async OnConfirm, closing the dialog
 * and calling OnDone on success, and keeping the dialog open with the error text on failure.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.App;
using ZalraDex.Reactive;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>
/// 全局确认/提示弹窗。Root 级单例宿主:订阅 <see cref="ConfirmStore"/>,
/// 收到请求即复用 <see cref="VDialog"/> 的蒙版 + 卡片壳渲染标题/消息/操作。
/// </summary>
internal sealed class VConfirmDialog : Component
{
  public override Element Render()
  {
    (bool busy, Action<bool> setBusy) = UseState(false);
    (string? error, Action<string?> setError) = UseState<string?>(null);

    return Memo(ctx =>
    {
      // 全局主题(主题预设/深浅)走主题订阅,保证本 Root 组件在主题切换后重跑。
      ctx.UseTheme();
      var store = App.Services.Confirm;
      ConfirmItem? req = ctx.UseStore(store);

      // A new request bumps the store version, so any busy flag or error left by the previous
      // request is cleared.
      ctx.UseEffect(() => { setBusy(false); setError(null); }, store.Version);

      if (req is null) return Empty();

      void Dismiss() { store.Close(); req.OnClose?.Invoke(); }

      async Task HandleConfirmAsync()
      {
        // Without OnConfirm the dialog acts as a plain notice: OK closes it at once and calls
        // OnDone.
        if (req.OnConfirm is null)
        {
          store.Close();
          req.OnDone?.Invoke();
          return;
        }
        // Busy is passed into the OK button's options while OnConfirm runs.
        setBusy(true);
        setError(null);
        try
        {
          await req.OnConfirm();
          store.Close();
          req.OnDone?.Invoke();
        }
        catch (Exception ex)
        {
          // 失败留在弹窗内以便重试/取消
          App.Services.Log.Error(ex, "[confirm] 确认操作执行失败");
          // The exception message is shown under the message row, and busy is cleared so OK can be
          // pressed again.
          setError(ex.Message);
          setBusy(false);
        }
      }

      // 语气图标 + 消息行(danger 为红色,其余为琥珀色)。
      var titleIcon = HStack(12,
        Border(TextBlock("\uE7BA").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(20)
            .Foreground(req.Tone == ConfirmTone.Danger ? "#B91C1C" : "#D97706")
            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
          .Width(44).Height(44).CornerRadius(22)
          .Background(req.Tone == ConfirmTone.Danger ? "#FEE2E2" : "#FEF3C7")
          .VAlign(VerticalAlignment.Center),
        TextBlock(req.Message).FontSize(14).Foreground(Col.Tt("#475569")).TextWrapping(TextWrapping.Wrap)
          .VAlign(VerticalAlignment.Center))
        .VAlign(VerticalAlignment.Top);

      return VDialog.Overlay(
        VDialog.Card(req.Title,
          VStack(12,
            titleIcon,
            When(error is not null, () =>
              TextBlock(error!).FontSize(12).Foreground(Col.Tt("#EF4444")).TextWrapping(TextWrapping.Wrap)))
            .Padding(20, 20, 20, 16),
          HStack(8,
            VButton.Default("取消", Dismiss, new VButtonOptions(AutomationName: "confirm-cancel")),
            VButton.Primary(req.OkText, () => _ = HandleConfirmAsync(),
              new VButtonOptions(null, null, null, null, null, null, false, null, null, null, null, null,
                busy, 1, "confirm-ok"))
          ).HAlign(HorizontalAlignment.Right),
          null,
          new VDialogOptions(400, false, "confirm-dialog")),
        Dismiss,
        "confirm-mask");
    }, busy, error, App.Services.Confirm.Version, ZalraDex.Theming.ThemeService.Version);
  }
}
