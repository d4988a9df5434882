using System.Collections.Generic;
using ZalraDex.Models;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// Describes what was last put on either the local or remote file manager
/// pane's clipboard.
/// </summary>
internal sealed record AnyScpClipboard(
    string SourceSessionId,
    string Operation,
    List<SftpEntry> Entries);
