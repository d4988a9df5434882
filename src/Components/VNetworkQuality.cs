using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ZalraDex.Stores;
using Windows.Foundation;
using Windows.UI;

namespace ZalraDex.Components;
