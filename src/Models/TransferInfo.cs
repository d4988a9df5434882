namespace ZalraDex.Models;

/// <summary>One file-transfer summary.</summary>
public sealed record TransferInfo(
    string TransferId,
    string SftpSessionId,
    string Name,
    string Direction,
    string Status,
    string Error,
    long BytesTransferred,
    long TotalBytes,
    int FilesDone,
    int FilesTotal,
    long SpeedBps,
    long? EtaSecs,
    long CreatedAt);
