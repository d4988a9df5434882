/*
 * Carries the single color used for both the StateRipple dot and its ripple.
 */
namespace ZalraDex.Components;

internal sealed record StateRippleProps(string Color = "#075985");
