namespace ZalraDex.Services.Api;

/// <summary>Group member roles: admin or plain user (the group's admin endpoints of <see cref="HomeApi"/>).</summary>
public static class HomeNetworkService
{
    public static Task SetAdminAsync(long groupId, string userId, CancellationToken ct) =>
        App.Services.Home.SetGroupAdminAsync(groupId, userId, ct);

    public static Task SetUserAsync(long groupId, string userId, CancellationToken ct) =>
        App.Services.Home.UnsetGroupAdminAsync(groupId, userId, ct);
}
