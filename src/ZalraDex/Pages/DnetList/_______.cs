using System;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// 中转站成员管理模态 props。
/// </summary>
internal sealed record NodeUserManageProps(
    long GroupId,
    string GroupName,
    bool IsAdmin,
    string? CurrentUserName,
    string? CurrentNodeId,
    Action? OnClose,
    Action? OnChanged);
