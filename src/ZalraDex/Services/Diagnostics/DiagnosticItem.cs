namespace ZalraDex.Services.Diagnostics;

/// <summary>
/// 一条诊断检查项。
/// </summary>
public sealed record DiagnosticItem(string Key, string Status, string Detail);
