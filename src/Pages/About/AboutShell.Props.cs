/*
 * Holds the About shell's embedded flag, which defaults to false.
 */
namespace ZalraDex.Pages.About;

internal sealed record AboutShellProps(bool Embedded = false);
