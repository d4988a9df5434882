/*
 * Props carrying the current node, user IP, topology toggle and callbacks.
 */
using System;
using ZalraDex.Models;

namespace ZalraDex.Pages.DnetList;

internal sealed record RelativeIPDetailsProps(GroupNode Current, string UserIp, bool ShowTopology,
    Action<bool> OnTopologyChanged, Action OnClose);
