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
            ela._disposed = true;
            ela._restoreActiveAction = null;
            ela._touchActivity = null;
            ela._clockTimer?.Stop();
            ela._refreshTimer?.Stop();
            ela._idleTimer?.Stop();
            ela._blurTimer?.Stop();
            ela._netTimer?.Stop();
            if (ela._netHandler is not null)
                Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= ela._netHandler;
            ela._netHandler = null;
            if (ela._window is not null)
            {
                ela._window.Activated -= OnWindowActivated;
                ela._window.Deactivated -= OnWindowDeactivated;
                ela._window.StateChanged -= OnWindowStateChanged;
            }
            ela._window = null;
        }

        internal void OnWindowActivated(object sender, object e)
        {
            if (ela._disposed) return;
            ela._blurTimer?.Stop();
            EnterActiveMode("window-focus");
        }

        internal void OnWindowDeactivated(object sender, object e)
        {
            if (ela._disposed) return;
            ela._blurTimer?.Start();
        }

        internal void OnWindowStateChanged(object sender, WindowState e)
        {
            if (ela._disposed) return;
            if (string.Equals(e.ToString(), "Minimized", StringComparison.OrdinalIgnoreCase))
                EnterLightMode("window-minimized");
        }

        internal void EnterLightMode(string reason)
        {
            if (ela._disposed || DnetListMonitor.IsLight(ela._monitorMode)) return;
            ela._monitorMode = "light";
            DnetListMonitor.SaveMode(ela._monitorMode);
            setMonitorMode(ela._monitorMode);
            setMonitorReason(reason);
            var lightRefreshTimer = ela._refreshTimer;
            if (lightRefreshTimer is not null)
            {
                lightRefreshTimer.Stop();
                lightRefreshTimer.Interval = TimeSpan.FromMilliseconds(15000);
                lightRefreshTimer.Start();
            }
            setNextRefreshAt(DateTime.Now.AddMilliseconds(15000));
        }

        internal void EnterActiveMode(string reason)
        {
            if (ela._disposed) return;
            
            if (DnetListMonitor.IsLight(ela._monitorMode))
            {
                ela._monitorMode = "active";
                DnetListMonitor.SaveMode(ela._monitorMode);
                setMonitorMode(ela._monitorMode);
                setMonitorReason(reason);
                var activeRefreshTimer = ela._refreshTimer;
                if (activeRefreshTimer is not null)
                {
                    activeRefreshTimer.Stop();
                    activeRefreshTimer.Interval = TimeSpan.FromMilliseconds(5000);
                    activeRefreshTimer.Start();
                }
                setNextRefreshAt(null);
                _ = SilentRefreshAsync();
            }
            
            RestartIdleTimer();
        }

        internal void TouchActivity()
        {
            if (ela._disposed) return;
            var now = DateTime.Now;
            if ((now - ela._lastActivity).TotalMilliseconds >= 5000)
            {
                ela._lastActivity = now;
                RestartIdleTimer();
            }
            if (DnetListMonitor.IsLight(ela._monitorMode))
                EnterActiveMode("activity");
        }

        internal void RestartIdleTimer()
        {
            ela._idleTimer?.Stop();
            ela._idleTimer?.Start();
        }

        internal async Task SilentRefreshAsync()
        {
            if (ela._refreshBusy || ela._disposed || groupId == 0) return;
            ela._refreshBusy = true;
            try
            {
                var fresh = await App.Services.Home.GetGroupDetailAsync(groupId, default);
                if (ela._disposed)
                    return;
                setGroup(fresh);
                setErrMsg(null);
                setLoading(false);
                setLastRefreshAt(DateTime.Now);
            }
            catch (Exception ex)
            {
                App.Services.Log.Error(ex, "dnetList.silent refresh failed");
            }
            finally
            {
                ela._refreshBusy = false;
            }
        }
    }
}
