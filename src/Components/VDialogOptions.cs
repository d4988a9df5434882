namespace ZalraDex.Components;

/// <summary>
/// 弹窗卡片的选项:宽度 / 是否可关闭 / 自动化名。
/// </summary>
public record VDialogOptions(double Width = 384, bool Closable = true, string? AutomationName = null);
