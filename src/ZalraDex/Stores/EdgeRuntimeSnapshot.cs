using System.Collections.Generic;

namespace ZalraDex.Stores;

/// <summary>EdgeRuntime 对 UI 暴露的只读快照。</summary>
public sealed record EdgeRuntimeSnapshot
{
    /// <summary>当前运行状态。</summary>
    public EdgeStatus Status { get; init; }

    /// <summary>当前节点 ID。</summary>
    public string NodeId { get; init; }

    /// <summary>joiner 当前阶段。</summary>
    public string Phase { get; init; }

    /// <summary>最近错误。</summary>
    public string LastError { get; init; }

    /// <summary>重连退避次数。</summary>
    public uint BackoffAttempt { get; init; }

    /// <summary>最近一次申请入群的组列表。</summary>
    public List<string> LastGroups { get; init; } = new List<string>();
}

/// <summary>状态转移辅助方法。</summary>
public static class EdgeStatusExtensions
{
    /// <summary>能否触发启动。</summary>
    public static bool CanStart(this EdgeStatus s) =>
        s == EdgeStatus.Idle || s == EdgeStatus.Error;

    /// <summary>能否把启动中/重连标为运行中。</summary>
    public static bool CanMarkRunning(this EdgeStatus s) =>
        s == EdgeStatus.Starting || s == EdgeStatus.Reconnecting;

    /// <summary>能否把重连标为完成并进入 Running。</summary>
    public static bool CanFinishReconnect(this EdgeStatus s) =>
        s == EdgeStatus.Reconnecting;

    /// <summary>能否记录失败状态。</summary>
    public static bool CanFail(this EdgeStatus s) =>
        s == EdgeStatus.Starting || s == EdgeStatus.Running || s == EdgeStatus.Reconnecting;
}
