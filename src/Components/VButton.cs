using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZalraDex.Pages.Login;
using ZalraDex.Stores;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Edge;
using ZalraDex.Services.Stun;
using WinRT;

namespace ZalraDex.Components;

public enum VButtonKind { Default, Primary, Tonal, Secondary, Danger, Ghost, Social }
