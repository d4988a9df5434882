using Microsoft.UI.Xaml;

namespace ZalraDex;

/// <summary>The WinUI application: creates the main window and mounts the root component.</summary>
public sealed class ZalraDexApplication : Application
{
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
    }
}
