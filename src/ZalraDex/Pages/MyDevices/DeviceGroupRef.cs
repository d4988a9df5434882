namespace ZalraDex.Pages.MyDevices
{
    /// <summary>设备分组引用：分组 id、完整名称与显示标签。</summary>
    internal sealed record DeviceGroupRef(string GroupId, string FullName, string Label);
}
