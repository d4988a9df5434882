/*
 * Mounts the app's Reactor components in a test host and drives them by their automation names or
 * rendered text. It covers a confirm dialog fed from the shared Confirm store, a toast fed from
 * the Toasts store, an input's change callback, and the enabled and loading rules of buttons. The
 * dialog and toast tests show that these components render whatever the App.Services stores
 * currently hold.
 */
using Microsoft.UI.Reactor.Core;
using ZalraDex.Components;
using ZalraDex.Theming;
using AppServices = ZalraDex.App.Services;

namespace ZalraDex.Tests;

public sealed class ComponentTests
{
    // The system theme is read from the Windows registry, which Linux lacks.
    public ComponentTests() => ThemeService.SetTheme("light");

    [Fact]
    public void ConfirmDialogRunsItsActionAndCloses()
    {
        var host = ReactorTestHost.Mount<VConfirmDialog>();
        var ran = false;
        // Require puts a pending confirmation in the shared store, and the mounted dialog renders
        // it. Pressing confirm-ok runs onConfirm and then leaves Current null.
        AppServices.Confirm.Require("Delete", "Delete the group?", "Delete", onConfirm: () => { ran = true; return Task.CompletedTask; });
        Assert.Contains("Delete the group?", host.Texts());

        host.Find<ButtonElement>("confirm-ok").Click();

        Assert.True(ran);
        Assert.Null(AppServices.Confirm.Current);
        Assert.DoesNotContain("Delete the group?", host.Texts());
        host.Unmount();
    }

    [Fact]
    public void ToastShowsStoreItemsUntilItsLifeEnds()
    {
        // A compact toast: the full card asks WinUI for a font weight, which needs the Windows runtime.
        var host = ReactorTestHost.Mount<VToast>();
        // A 50 ms life lets the store drop the toast well inside the 3 s spin wait below.
        AppServices.Toasts.Add("success", null, "link copied", life: 50, compact: true);
        Assert.Contains("link copied", host.Texts());

        // SpinUntil returns false on a timeout rather than throwing, so the assert after it is
        // what fails the test.
        SpinWait.SpinUntil(() => !host.Texts().Contains("link copied"), 3000);

        Assert.DoesNotContain("link copied", host.Texts());
        host.Unmount();
    }

    [Fact]
    public void InputChangeReachesOnChange()
    {
        string? typed = null;
        var host = ReactorTestHost.Mount(VInput.Element(new VInputOptions("", v => typed = v, "Server", AutomationName: "server-url")));

        host.Find<TextBoxElement>("server-url").OnChange!("https://example.test");

        Assert.Equal("https://example.test", typed);
    }

    [Fact]
    public void DisabledButtonDoesNotRunItsAction()
    {
        var runs = 0;
        var host = ReactorTestHost.Mount(Microsoft.UI.Reactor.Factories.HStack(
            VButton.Primary("Go", () => runs++, new VButtonOptions(AutomationName: "on")),
            VButton.Primary("Go", () => runs += 10, new VButtonOptions(AutomationName: "off", IsEnabled: false)),
            VButton.Primary("Go", () => runs += 100, new VButtonOptions(AutomationName: "busy", Loading: true))));

        // All three buttons are clicked. A total of 1 shows that only the enabled, not-loading
        // button ran, because either of the others would add 10 or 100.
        foreach (var name in new[] { "on", "off", "busy" }) host.Find<ButtonElement>(name).Click();

        Assert.Equal(1, runs);
    }
}
