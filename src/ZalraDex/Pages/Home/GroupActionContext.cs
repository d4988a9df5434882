/*
 * Snapshot of user, wallet and connection state that the group action checks read to decide
 * availability.
 */
namespace ZalraDex.Pages.Home;

internal sealed record GroupActionContext(
    string CurrentUserName,
    double WalletValue,
    bool IsDefaultGroup,
    bool IsConnected,
    bool IsProcessing,
    bool IsAddingDefaultNode,
    bool IsConnecting,
    bool HasPendingCurrentUserNode,
    bool IsCurrentUserInGroup);
