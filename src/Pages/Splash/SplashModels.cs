/*
 * Declares check and splash states, each defaulting to its first member.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using ZalraDex.Services.Api;
using ZalraDex.Services.Platform;
using ZalraDex.Services.Update;

namespace ZalraDex.Pages.Splash;

internal enum CheckStatus { Pending, Running, Completed, Error }
/// <summary>
/// Pending is an alias for Confirming, so both equal zero.
/// </summary>
internal enum SplashPhase { Confirming, Running, Done, Pending = Confirming }
