namespace ZalraDex.Components;

/// <summary>
/// Represents a manually-entered node code with loading/error state tracking.
/// </summary>
/// <param name="Id">Unique identifier for this entry.</param>
/// <param name="Code">The manually-entered node code string.</param>
/// <param name="Days">Number of days for the node code.</param>
/// <param name="Loading">True if this code is currently being loaded, false otherwise.</param>
/// <param name="Error">Error message if code loading failed.</param>
internal sealed record ManualCodeEntry(string Id, string Code, int Days, bool Loading, string Error);
