/*
 * Shows a caption and a link whose label is the saved API base URL, read from settings at render
 * time. Activating the link calls SetEditing(true), and the dialog's Close later sets it back to
 * false.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZalraDex.App;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using ZalraDex.Localization;
using ZalraDex.Components;

namespace ZalraDex.Pages.Login;

using Services = ZalraDex.App.Services;

internal sealed class ServerUrlSection : Component<ServerUrlProps>
{
    public override Element Render() =>
        HStack(4,
            TextBlock(I18n.T("login.cloudServer"))
                .FontSize(16)
                .Foreground(Col.Tt("#4B5563"))
                .VAlign(VerticalAlignment.Center),
            HyperlinkButton(
                new Command
                {
                    Label = Services.Settings.Current.ApiBaseUrl,
                    Execute = () => { Props.SetEditing(true); },
                })
            .FontSize(16)
            .Foreground(ThemeTokens.Brand)
            .VAlign(VerticalAlignment.Center)
        ).HAlign(HorizontalAlignment.Center);
}
