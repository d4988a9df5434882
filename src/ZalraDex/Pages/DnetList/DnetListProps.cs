namespace ZalraDex.Pages.DnetList;

/// <summary>
/// 节点列表页参数：分组 ID + 分组名显示。
/// </summary>
internal sealed record DnetListProps(string GroupId, string GroupName, string GroupHash, Action OnBack);
