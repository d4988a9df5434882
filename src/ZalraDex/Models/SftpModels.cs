/*
 * Immutable record for one listing entry: name, path, type, size, permissions, modification time.
 */
namespace ZalraDex.Models;

public sealed record SftpEntry(
    string Name,
    string Path,
    string EntryType,
    ulong Size,
    uint Permissions,
    string PermissionsDisplay,
    long? Modified,
    bool IsSymlink);
