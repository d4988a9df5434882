/*
 * Defines the visual button styles; an unset value reads as Default.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZalraDex.Stores;
using ZalraDex.Services.Edge;
using WinRT;

namespace ZalraDex.Components;

public enum VButtonKind { Default, Primary, Tonal, Secondary, Danger, Ghost, Social }
