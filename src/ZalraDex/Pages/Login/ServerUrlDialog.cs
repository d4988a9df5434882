/*
 * Modal dialog for editing the API base URL. The draft starts from the saved setting, and every
 * edit pushes the raw text to the API client, showing any thrown message as an inline error.
 * Cancel, the card's close action and a click on the overlay all go through Close(false), which
 * restores the client to the saved URL and ends editing. Save normalises the draft, applies it to
 * the client, persists it to settings and ends editing. If applying fails, the dialog stays open
 * with the error.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.App;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using ZalraDex.Localization;
using ZalraDex.Components;

namespace ZalraDex.Pages.Login;

using Services = ZalraDex.App.Services;

internal sealed class ServerUrlDialog : Component<ServerUrlProps>
{
    public override Element Render()
    {
        // The tick is stored only to trigger a re-render when the theme changes. The returned
        // delegate unsubscribes when the effect is cleaned up.
        var (themeTick, setThemeTick) = UseState(0);
        UseEffect(() =>
        {
            void OnThemeChanged() => setThemeTick(ThemeService.Version);
            ThemeService.Changed += OnThemeChanged;
            return () => ThemeService.Changed -= OnThemeChanged;
        });

        var (draft, setDraft) = UseState(Services.Settings.Current.ApiBaseUrl);
        var (error, setError) = UseState<string?>(null);

        void Close(bool save)
        {
            if (!save)
            {
                // The finally block ensures editing ends even if restoring the saved URL throws.
                try { Services.Api.SetBaseUrl(Services.Settings.Current.ApiBaseUrl); }
                finally { Props.SetEditing(false); }
                return;
            }

            try
            {
                // Leading and trailing whitespace is trimmed, then every trailing slash is
                // removed: " host/api// " becomes "host/api".
                var value = draft.Trim().TrimEnd('/');
                Services.Api.SetBaseUrl(value);
                // The setting is persisted only after SetBaseUrl accepts the value. If that call
                // throws, the saved setting is untouched.
                Services.Settings.Update(s => s.ApiBaseUrl = value);
                Props.SetEditing(false);
            }
            catch (Exception ex)
            {
                setError(ex.Message);
            }
        }

        void OnUrlChanged(string value)
        {
            try
            {
                // The untrimmed text is applied on each edit, so a rejected value shows its error
                // before Save is pressed.
                Services.Api.SetBaseUrl(value);
                setError(null);
            }
            catch (Exception ex)
            {
                setError(ex.Message);
            }
        }

        Element UrlForm(string title)
        {
            Element label(string text) =>
                HStack(4,
                    Components.VIcon.Glyph("\uE774", 14, ThemeTokens.Brand).Opacity(0.7),
                    TextBlock(text)
                        .FontSize(14)
                        .SemiBold()
                        .VAlign(VerticalAlignment.Center))
                .Width(96)
                .VAlign(VerticalAlignment.Center);

            return VStack(6,
                    HStack(16,
                        label(title),
                        VInput.Element(new VInputOptions(
                            draft,
                            v =>
                            {
                                // The draft is updated before validation, so the input keeps
                                // showing the typed text even when it is rejected.
                                setDraft(v);
                                OnUrlChanged(v);
                            },
                            string.Empty,
                            "\uE7F4",
                            title,
                            32,
                            14,
                            38,
                            0,
                            12,
                            false,
                            false,
                            null))
                        .HAlign(HorizontalAlignment.Stretch)),
                    When(error is not null, () =>
                        TextBlock(error!).FontSize(12)
                            .Foreground(Col.Tt("#DC2626"))))
                .Padding(20, 20, 20, 16);
        }

        Element Footer() =>
            HStack(8,
                VButton.Secondary(I18n.T("login.cancel"), () => Close(false),
                    new VButtonOptions(Icon: "\uE711", AutomationName: I18n.T("login.cancel"))),
                VButton.Primary(I18n.T("login.save"), () => Close(true),
                    new VButtonOptions(Icon: "\uE73E", AutomationName: I18n.T("login.save"))))
            .HAlign(HorizontalAlignment.Right)
            .Padding(16, 14, 16, 14);

        return VDialog.Overlay(
            VDialog.Card(
                I18n.T("login.settingBaseUrl"),
                UrlForm(I18n.T("login.baseUrl")),
                Footer(),
                () => Close(false),
                new VDialogOptions(560, true, "server-url-dialog")),
            () => Close(false),
            "server-url-overlay");
    }
}
