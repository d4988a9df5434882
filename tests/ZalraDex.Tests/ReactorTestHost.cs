using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;

namespace ZalraDex.Tests;

/// <summary>Mounts components on the Reactor stand-in host and finds and presses what they rendered.</summary>
internal static class ReactorTestHost
{
    public static ReactorHost Mount<T>() where T : Component, new() => new(Factories.Component<T>());

    public static ReactorHost Mount(Element root) => new(root);

    public static IEnumerable<string> Texts(this ReactorHost host) => host.Elements.OfType<TextBlockElement>().Select(t => t.Text);

    /// <summary>
    /// Single throws on zero or several matches, so automation names must be unique within a
    /// render.
    /// </summary>
    public static T Find<T>(this ReactorHost host, string automationName) where T : Element =>
        host.Elements.OfType<T>().Single(e => e.Modifiers.GetValueOrDefault("AutomationName") as string == automationName);

    /// <summary>Presses the button as a user would: a disabled button ignores the press.</summary>
    public static void Click(this ButtonElement button)
    {
        // Only an explicit false disables the button; a missing IsEnabled counts as enabled.
        if (button.Modifiers.GetValueOrDefault("IsEnabled") is not false) button.OnClick?.Invoke();
    }
}
