/*
 * Record holding one callback, OnFinished, as the splash page's props.
 */
namespace ZalraDex.Pages.Splash;

internal sealed record SplashProps(System.Action OnFinished);
