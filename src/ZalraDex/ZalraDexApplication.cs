/*
 * Starts the app without App.xaml. On launch it adds WinUI's default control resources, builds a
 * Mica window that draws into the title bar area, and registers that window with the app services.
 * It then mounts the shell component through a Reactor host. XAML type lookups go to WinUI's
 * control metadata provider.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;
using ZalraDex.Pages.Shell;

namespace ZalraDex;

/// <summary>The WinUI application: creates the main window and mounts the root component.</summary>
public sealed class ZalraDexApplication : Application, IXamlMetadataProvider
{
    /// <summary>
    /// Created on the first type lookup, then reused for every later one.
    /// </summary>
    private XamlControlsXamlMetaDataProvider? _metadata;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        var window = new Window { ExtendsContentIntoTitleBar = true, SystemBackdrop = new MicaBackdrop() };
        (window.AppWindow.Presenter as OverlappedPresenter)?.SetBorderAndTitleBar(true, false);
        var owning = new ReactorWindow(window);
        App.Services.Window.Register(owning);
        MainShell.Host = new ReactorHost(owning);
        MainShell.Host.Mount(Factories.Component<MainShell>());
        // The window is shown only after the root component is mounted.
        window.Activate();
    }

    // No App.xaml: the XAML type information of the default control styles comes from WinUI's own provider.
    private XamlControlsXamlMetaDataProvider Metadata => _metadata ??= new();
    public IXamlType GetXamlType(Type type) => Metadata.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => Metadata.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => Metadata.GetXmlnsDefinitions();
}
