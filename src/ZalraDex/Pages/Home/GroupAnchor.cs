/*
 * Immutable record that pairs an optional GroupItem with an X and a Y coordinate.
 */
using ZalraDex.Models;

namespace ZalraDex.Pages.Home;

internal sealed record GroupAnchor(GroupItem? Item, double X, double Y);
