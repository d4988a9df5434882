using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalraDex.Models;

namespace ZalraDex.Services.Edge;

/// <summary>
/// Immutable options object for starting an edge connection.
/// Groups the per-call flags/callbacks (skipDirectConnect, skipAddToConnectList,
/// onSuccess, onError) together with the target network, group and nodes
/// into a single named bundle.
/// </summary>
public sealed record StartConnectionOptions(
    string DnetId,
    string GroupName,
    List<GroupNode> Nodes,
    GroupNode? CurrentNode = null,
    bool SkipDirectConnect = false,
    bool SkipAddToConnectList = false,
    Func<Task>? OnSuccess = null,
    Action<string>? OnError = null);
