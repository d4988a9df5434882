/*
 * Declares the positional props record that holds size, corner radius, optional colours, border
 * thickness, timing and minimum-opacity settings for a bordered element.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>
/// Both colours default to null; DurationMs is in milliseconds.
/// </summary>
internal sealed record PulseBorderProps(
    double Width,
    double Height,
    double CornerRadius,
    string BorderColor = null,
    string Background = null,
    double BorderThickness = 1.0,
    int DurationMs = 2000,
    double MinOpacity = 0.5);
