/*
 * Renders the sign-in screen as a reactive component. State hooks hold the active panel, the typed
 * credentials, a pending login result and whether the server-address dialog is open. A login
 * result with exactly one institution holding exactly one role finishes sign-in at once. Any other
 * result is stored, and the page switches to the organization panel so the user can pick. The
 * chosen panel is stacked over a theme-dependent gradient and two decorative glow ellipses, and
 * the server-address dialog sits on top while editing.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using Microsoft.UI.Text;
using Microsoft.UI.Input;
using ZalraDex.App;
using ZalraDex.Theming;
using ZalraDex.Components;
using ZalraDex.Models;
using static ZalraDex.Theming.Col;
using static ZalraDex.Theming.H;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Xaml.HorizontalAlignment;
using static Microsoft.UI.Xaml.VerticalAlignment;
using static Microsoft.UI.Xaml.Visibility;
using static Microsoft.UI.Xaml.Media.BrushMappingMode;

namespace ZalraDex.Pages.Login;

using Services = ZalraDex.App.Services;

internal sealed class LoginPage : Component<LoginRootProps>
{
    public override Element Render()
    {
        var (page, setPage) = UseState(LoginPanel.Account);
        // Credentials start from the current user's stored values, falling back to empty strings
        // when they are null.
        var (username, setUsername) = UseState(Services.Users.Current.UserName ?? string.Empty);
        var (password, setPassword) = UseState(Services.Users.Current.Password ?? string.Empty);
        // Stays null until a login needs an organization choice. The organization panel appears
        // only when this is non-null and the page is Organization.
        var (pending, setPending) = UseState<LoginData?>(null);
        var (baseUrlEditing, setBaseUrlEditing) = UseState(false);

        // The values after the builder are the props and every state value the tree reads, plus
        // the theme version. The brushes query the theme directly rather than through state, so
        // the version is the value that tracks a theme switch.
        return Memo(ctx =>
        {
            ZalraDex.Reactive.ReactiveHooks.UseI18n(ctx);

            // Back only resets the page and leaves pending set, so the form shows again with the
            // old result still held.
            Element page_ = page == LoginPanel.Organization && pending is not null
                ? Component<OrganizationPanel, OrganizationProps>(new OrganizationProps(
                    pending,
                    OnDone: () => Props.OnLoginSuccess(),
                    OnBack: () => setPage(LoginPanel.Account)))
                : VStack(0,
                    BrandHeader(),
                    Component<LoginFormPanel, LoginFormProps>(new LoginFormProps(
                        username, setUsername, password, setPassword,
                        OnLoginDone: data =>
                        {
                            var orgs = data.Institutions;
                            // Example: one institution with one role signs in directly. One
                            // institution with two roles, or two institutions, goes to the
                            // organization panel instead.
                            if (orgs.Count == 1 && orgs[0].Roles.Count == 1)
                            {
                                var inst = orgs[0];
                                // Only the group id and name are copied into a new Institution,
                                // and the single role becomes the user's roles.
                                Services.Users.Update(u =>
                                {
                                    u.Institution = new Institution
                                    {
                                        PartyGroupId   = inst.PartyGroupId,
                                        PartyGroupName = inst.PartyGroupName,
                                    };
                                    u.Roles = inst.Roles[0];
                                });
                                // The auto-connect mark is set before the success callback runs,
                                // so it is already recorded when the login flow hands off.
                                Services.UIState.MarkHomeAutoConnect();
                                Props.OnLoginSuccess();
                            }
                            else
                            {
                                // Both setters are needed, because the organization branch checks
                                // page and pending together.
                                setPending(data);
                                setPage(LoginPanel.Organization);
                            }
                        })).Margin(top: 30),
                    Component<ServerUrlSection, ServerUrlProps>(
                        new ServerUrlProps(baseUrlEditing, setBaseUrlEditing)).Margin(top: 22),
                    HStack(4,
                        TextBlock(ZalraDex.Localization.I18n.T("login.noAccount")).FontSize(14).Foreground(Tt("#9CA3AF")).VAlign(VerticalAlignment.Center),
                        RegisterGlyph(),
                        HyperlinkButton(new Microsoft.UI.Reactor.Core.Command
                        {
                            Label   = ZalraDex.Localization.I18n.T("login.signUp"),
                            Execute = static () => Process.Start(new ProcessStartInfo("https://portal.example/user/register") { UseShellExecute = true }),
                        }).FontSize(14).FontWeight(FontWeights.Medium).Foreground(Tt("#075985")).VAlign(VerticalAlignment.Center)
                    ).HAlign(HorizontalAlignment.Center).Margin(top: 14));

            // No column sizes and one star row put every child in the same cell. Later children
            // draw over earlier ones: background, then glows, then the centred 576-wide panel,
            // then the dialog.
            Element layered = Grid(Array.Empty<GridSize>(), new[] { GridSize.Star(1) },
                Border(Empty()).Background(BackgroundBrush()),
                GlowBlob(1000, Left,  Top,    left: -450, top: -520),
                GlowBlob(900,  Left,  Bottom, left: -520, bottom: -430),
                page_.Width(576).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center),
                When(baseUrlEditing, () => Component<ServerUrlDialog, ServerUrlProps>(new ServerUrlProps(baseUrlEditing, setBaseUrlEditing))));

            return layered;
        }, Props, page, username, password, pending, baseUrlEditing, ThemeService.Version!);
    }

    /// <summary>
    /// Negative margins push the ellipse partly off-screen. Example: a 1000-wide blob with left
    /// -450 shows 550 units from the left edge. Hit testing is off so clicks reach the form
    /// beneath.
    /// </summary>
    private static Element GlowBlob(double size, HorizontalAlignment h, VerticalAlignment v,
        double left = 0, double top = 0, double right = 0, double bottom = 0) =>
        EllipseElement.Ellipse(GlowBrush(), null, null).Width(size).Height(size).HAlign(h).VAlign(v).Margin(left, top, right, bottom).IsHitTestVisible(false).AccessibilityHidden();

    /// <summary>
    /// Radial fade from a stronger centre through a weaker midpoint to full transparency. Dark
    /// theme alpha runs 85, 34, then 0 on the same colour.
    /// </summary>
    private static Brush GlowBrush()
    {
        Windows.UI.Color center, mid;
        if (ThemeService.IsDark)
        {
            center      = Windows.UI.Color.FromArgb(85, 12, 74, 110);
            mid         = Windows.UI.Color.FromArgb(34, 12, 74, 110);
        }
        else
        {
            center      = Windows.UI.Color.FromArgb(180, 199, 221, 247); // #C7DDF7 白天色（中心）
            mid         = Windows.UI.Color.FromArgb(64, 199, 221, 247);  // #C7DDF7 半透明
        }

        var grad = new RadialGradientBrush();
        grad.GradientStops.Add(new GradientStop { Color = center,      Offset = 0.0 });
        grad.GradientStops.Add(new GradientStop { Color = mid,         Offset = 0.5 });
        // The outer stop reuses the centre RGB at zero alpha, so the fade only loses opacity and
        // does not blend toward another hue.
        grad.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, center.R, center.G, center.B), Offset = 1.0 });
        return grad;
    }

    private static Element BrandHeader() =>
        VStack(0,
            Image(AssetUri("BigLogo.png")).Width(52).Height(52).AccessibilityHidden().HAlign(HorizontalAlignment.Center),
            TextBlock(ZalraDex.Localization.I18n.T("login.welcome")).FontSize(27).FontWeight(new Windows.UI.Text.FontWeight { Weight = 800 }).Foreground(Tt("#075985")).HAlign(HorizontalAlignment.Center).Margin(top: 10),
            TextBlock(ZalraDex.Localization.I18n.T("login.signInContinue")).FontSize(15).Foreground(Tt("#94A3B8")).HAlign(HorizontalAlignment.Center).Margin(top: 7));

    private static Element RegisterGlyph() =>
        VIcon.Glyph("\uE8FA", fontSize: 14, color: Tt("#075985"))
             .Opacity(0.7).VAlign(VerticalAlignment.Center);

    /// <summary>
    /// Builds an absolute file URI for a file in the Assets folder under the application's base
    /// directory. The null-forgiving operator only silences a nullable warning and does not change
    /// the value.
    /// </summary>
    protected static string AssetUri(string name) =>
        new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", name!)).AbsoluteUri;

    private static Brush BackgroundBrush()
    {
        // Relative start (0,0) and end (1,1) run the gradient diagonally from top-left to
        // bottom-right at any window size.
        var grad = new LinearGradientBrush { MappingMode = RelativeToBoundingBox, StartPoint = new(0, 0), EndPoint = new(1, 1) };
        if (ThemeService.IsDark)
        {
            grad.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 10, 37, 64),  Offset = 0.00 }); // #0A2540
            grad.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 20, 48, 85),  Offset = 0.50 }); // #143055
            grad.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 30, 42, 74),  Offset = 1.00 }); // #1E2A4A
        }
        else
        {
            // The light theme uses four evenly spread stops at 0, 0.35, 0.70 and 1, against three
            // in the dark theme.
            grad.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 219, 234, 254), Offset = 0.00 }); // #DBEAFE
            grad.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 224, 242, 254), Offset = 0.35 }); // #E0F2FE
            grad.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 237, 233, 254), Offset = 0.70 }); // #EDE9FE
            grad.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 240, 249, 255), Offset = 1.00 }); // #F0F9FF
        }
        return grad;
    }
}
