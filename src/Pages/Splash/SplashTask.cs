/*
 * Holds one splash check row: key, label, status, detail and running text.
 */
using ZalraDex.Localization;
using ZalraDex.Services;
namespace ZalraDex.Pages.Splash;

internal sealed record SplashTask(
    string Key,
    string Label,
    CheckStatus Status,
    string Detail,
    string RunningText
);
