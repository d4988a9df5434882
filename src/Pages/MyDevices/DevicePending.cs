using ZalraDex.Models;

namespace ZalraDex.Pages.MyDevices;

/// <summary>分组内勾选的待移除设备（Device + Groups 一对）。</summary>
internal sealed record DevicePending(ClientNode Device, IReadOnlyList<DeviceGroupRef> Groups);
