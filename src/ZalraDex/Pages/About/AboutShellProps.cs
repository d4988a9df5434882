/*
 * Carries the one flag that picks the embedded or standalone About layout.
 */
namespace ZalraDex.Pages.About;

internal sealed class AboutShellProps
{
    public bool Embedded { get; init; }
}
