using System;
using Microsoft.UI.Xaml.Media;
using Reactor;
using ZalraDex.Models;
using ZalraDex.Services;
using static ZalraDex.Services.ReactorNativeComponents;

namespace ZalraDex.Pages.DnetList;

internal sealed record NodeDetailsDrawerProps(
    GroupNode Current,
    Action OnClose);
