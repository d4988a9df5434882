/*
 * Switches the list page between an "active" and a "light" monitoring mode based on window focus,
 * minimizing and user activity, and changes how often the group refreshes to match. RenderScope
 * works on the page's shared fields: the mode string, the timers, _disposed and _refreshBusy.
 * Cleanup sets _disposed, and every handler that checks it does nothing afterwards. Light mode
 * stretches the refresh timer to RefreshLightMs. Returning to active mode restores
 * RefreshActiveMs, starts an immediate silent refresh and restarts the idle timer. Each mode
 * change is saved with DnetListMonitor.SaveMode.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Routing;
using Microsoft.UI.Reactor.Widgets;
using System.Runtime.InteropServices;

namespace ZalraDex.Pages.DnetList;

internal sealed partial class DnetListPage : Component<DnetListProps>
{
    internal sealed partial class RenderScope
    {
        internal void Cleanup()
        {
            // Set first, so handlers still queued and an in-flight SilentRefreshAsync see the page
            // as gone and stop updating state.
            page._disposed = true;
            page._restoreActiveAction = null;
            page._touchActivity = null;
            page._clockTimer?.Stop();
            page._refreshTimer?.Stop();
            page._idleTimer?.Stop();
            page._blurTimer?.Stop();
            page._netTimer?.Stop();
            // NetworkStatusChanged is a static event that keeps its handler referenced, so the
            // handler must be removed explicitly here.
            if (page._netHandler is not null)
                Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= page._netHandler;
            page._netHandler = null;
            if (page._window is not null)
            {
                page._window.Activated -= OnWindowActivated;
                page._window.Deactivated -= OnWindowDeactivated;
                page._window.StateChanged -= OnWindowStateChanged;
            }
            page._window = null;
        }

        internal void OnWindowActivated(object sender, object e)
        {
            if (page._disposed) return;
            page._blurTimer?.Stop();
            EnterActiveMode("window-focus");
        }

        internal void OnWindowDeactivated(object sender, object e)
        {
            if (page._disposed) return;
            // Losing focus does not change mode by itself; it starts the blur timer, which
            // OnWindowActivated stops if focus comes back first.
            page._blurTimer?.Start();
        }

        internal void OnWindowStateChanged(object sender, WindowState e)
        {
            if (page._disposed) return;
            // Compares the enum's name as text, ignoring case.
            if (string.Equals(e.ToString(), "Minimized", StringComparison.OrdinalIgnoreCase))
                EnterLightMode("window-minimized");
        }

        internal void EnterLightMode(string reason)
        {
            // If the page is already light, the call returns at once, so the mode is not saved
            // again and the refresh timer is not reset.
            if (page._disposed || DnetListMonitor.IsLight(page._monitorMode)) return;
            page._monitorMode = "light";
            DnetListMonitor.SaveMode(page._monitorMode);
            setMonitorMode(page._monitorMode);
            setMonitorReason(reason);
            var lightRefreshTimer = page._refreshTimer;
            if (lightRefreshTimer is not null)
            {
                // Stopping before restarting makes the new interval count from now rather than
                // from the last tick.
                lightRefreshTimer.Stop();
                lightRefreshTimer.Interval = TimeSpan.FromMilliseconds(DnetListMonitor.RefreshLightMs);
                lightRefreshTimer.Start();
            }
            setNextRefreshAt(DateTime.Now.AddMilliseconds(DnetListMonitor.RefreshLightMs));
        }

        internal void EnterActiveMode(string reason)
        {
            if (page._disposed) return;
            
            // Only a change from light to active touches the mode and timers; a call in active
            // mode just restarts the idle timer.
            if (DnetListMonitor.IsLight(page._monitorMode))
            {
                page._monitorMode = "active";
                DnetListMonitor.SaveMode(page._monitorMode);
                setMonitorMode(page._monitorMode);
                setMonitorReason(reason);
                var activeRefreshTimer = page._refreshTimer;
                if (activeRefreshTimer is not null)
                {
                    activeRefreshTimer.Stop();
                    activeRefreshTimer.Interval = TimeSpan.FromMilliseconds(DnetListMonitor.RefreshActiveMs);
                    activeRefreshTimer.Start();
                }
                // The next-refresh time is shown only in light mode, so it is cleared here.
                setNextRefreshAt(null);
                // Not awaited; any failure is logged inside SilentRefreshAsync.
                _ = SilentRefreshAsync();
            }
            
            RestartIdleTimer();
        }

        internal void TouchActivity()
        {
            if (page._disposed) return;
            var now = DateTime.Now;
            // Limits idle-timer restarts to one per 5 seconds. For example, activity at 0s, 3s and
            // 6s restarts the timer at 0s and 6s only, and 3s leaves _lastActivity unchanged.
            if ((now - page._lastActivity).TotalMilliseconds >= 5000)
            {
                page._lastActivity = now;
                RestartIdleTimer();
            }
            // Runs even when the restart above was skipped, so any activity wakes light mode.
            if (DnetListMonitor.IsLight(page._monitorMode))
                EnterActiveMode("activity");
        }

        internal void RestartIdleTimer()
        {
            page._idleTimer?.Stop();
            page._idleTimer?.Start();
        }

        internal async Task SilentRefreshAsync()
        {
            // A call made while a fetch is running is dropped, not queued; groupId 0 means there
            // is nothing to fetch.
            if (page._refreshBusy || page._disposed || groupId == 0) return;
            page._refreshBusy = true;
            try
            {
                var fresh = await App.Services.Home.GetGroupDetailAsync(groupId, default);
                // The page may have been cleaned up during the await, so the state setters are
                // skipped.
                if (page._disposed)
                    return;
                setGroup(fresh);
                setErrMsg(null);
                setLoading(false);
                setLastRefreshAt(DateTime.Now);
            }
            catch (Exception ex)
            {
                // On failure the current group and error message stay as they are; the error is
                // only logged.
                App.Services.Log.Error(ex, "dnetList.silent refresh failed");
            }
            finally
            {
                // Runs on errors and on the early return after disposal, so later refreshes are
                // not blocked.
                page._refreshBusy = false;
            }
        }
    }
}
