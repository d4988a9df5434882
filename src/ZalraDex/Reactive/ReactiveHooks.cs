/*
 * adapts stores, computed values, language changes and theme changes to Reactor's UseExternalStore
 * hook. each hook passes a subscribe function that returns its own unsubscribe action, plus a
 * snapshot getter, then returns the current value.
 */
using Microsoft.UI.Reactor.Core;
using ZalraDex.Localization;
using ZalraDex.Stores;
using ZalraDex.Theming;

namespace ZalraDex.Reactive;

/// <summary>Reactor hook extensions that keep signal render components subscribed to broad stores.</summary>
public static class ReactiveHooks
{
    public static TState UseStore<TState>(this RenderContext ctx, Store<TState> store) where TState : class
    {
        // the snapshot is the store's version counter, not its state.
        ctx.UseExternalStore(
            notify => store.Subscribe(notify).Dispose,
            () => store.Version);
        return store.State;
    }

    public static T UseComputed<T>(this RenderContext ctx, Computed<T> computed)
    {
        ctx.UseExternalStore(
            notify =>
            {
                var effect = new Effect(notify);
                effect.Run();
                // disposing on unsubscribe detaches the effect from every source it tracked.
                return effect.Dispose;
            },
            () => computed.Value);
        return computed.Value;
    }

    /// <summary>Subscribe a component to <see cref="I18n"/> language changes.</summary>
    public static int UseI18n(this RenderContext ctx)
    {
        ctx.UseExternalStore(
            notify =>
            {
                I18n.Changed += notify;
                // the lambda removes the same notify delegate it added, so the handler does not
                // outlive the subscription.
                return () => I18n.Changed -= notify;
            },
            () => I18n.Version);
        // callers of UseI18n are also subscribed to theme changes without calling UseTheme
        // themselves.
        ctx.UseTheme();
        return I18n.Version;
    }

    /// <summary>Subscribe a component to theme changes.</summary>
    public static int UseTheme(this RenderContext ctx)
    {
        ctx.UseExternalStore(
            notify =>
            {
                ThemeService.Changed += notify;
                return () => ThemeService.Changed -= notify;
            },
            () => ThemeService.Version);
        return ThemeService.Version;
    }
}
