/*
 * Immutable record that pairs the current GroupNode with a parameterless close callback.
 */
using System;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Models;
using ZalraDex.Services;

namespace ZalraDex.Pages.DnetList;

internal sealed record NodeDetailsDrawerProps(
    GroupNode Current,
    Action OnClose);
