using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Components;

namespace ZalraDex.Pages.Home;

/// <summary>
/// 弹窗通用辅助：字段标签。卡片容器交给 <see cref="VDialog"/> 承载。
/// </summary>
internal static class HomeDialogShared
{
    /// <summary>字段标签：转发给共享对话框的标签原语。</summary>
    public static Element FieldLabel(string text) => VDialog.Label(text);
}
