/*
 * Starts a group connection for the list page and defines small holder classes and row data used
 * when rendering. ConnectAsync refreshes the group details and falls back to cached data if that
 * fails. It then finds the current node and waits for the connection service's success or error
 * callback through a TaskCompletionSource. Each scope class pairs a value with the render state so
 * it can serve as a handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Models;
using ZalraDex.Services.Edge;
namespace ZalraDex.Pages.DnetList;

internal sealed partial class DnetListPage : Component<DnetListProps>
{
    internal sealed partial class RenderState
    {
        public async Task ConnectAsync()
        {
            // Starts from the cached group so a failed refresh still leaves usable data; the empty
            // catch swallows every exception from the fetch.
            var group = state.group;

            try
            {
                group = await ZalraDex.App.Services.Home.GetGroupDetailAsync(state.groupId);
            }
            catch { /* keep cached */ }

            // When both the refreshed and cached groups are null, the page's own nodes are used
            // instead.
            var nodeList = (group?.Nodes ?? nodes).ToList();

            // Ordinal match on the id text; cur stays null when no node matches.
            var cur = nodeList.FirstOrDefault(n =>
                string.Equals(n.FeatureobjIdText, currentNodeId, StringComparison.Ordinal));

            // Turns the callbacks into an awaitable task: OnSuccess completes it, and OnError
            // makes the await throw an Exception carrying the message.
            var tcs = new TaskCompletionSource();
            await ZalraDex.App.Services.GroupConnection.StartConnectionAsync(
                new StartConnectionOptions(
                    DnetId:      groupHash,
                    GroupName:   state.group?.NameText ?? state.page.Props.GroupName,
                    Nodes:       nodeList,
                    CurrentNode: cur,
                    SkipDirectConnect:    false,
                    SkipAddToConnectList: false,
                    OnSuccess:   () => { tcs.TrySetResult(); return Task.CompletedTask; },
                    OnError:     msg => tcs.TrySetException(new Exception(msg))));
            await tcs.Task;
        }
    }
    /// <summary>
    /// Remove rebuilds the selection without the captured value, dropping every equal entry.
    /// </summary>
    private sealed class UserChipScope { public string user; public RenderState scope; public void Remove() => scope.state.setSelectedUsers([..scope.state.selectedUsers.Where(x => x != user)]); }
    private sealed class LinkStatusChipScope { public string linkStatus; public RenderState scope; public void Remove() => scope.state.setSelectedLinkStatuses([..scope.state.selectedLinkStatuses.Where(x => x != linkStatus)]); }
    private sealed class ConnectionCallbacks { public ZalraDex.Stores.ConnectionStore connections; public RenderState scope;
        public Task OnConnected() { connections.SetConnectionLoading(scope.groupHash, false); connections.SetConnectionError(scope.groupHash, null); scope.state.setConnectStage(null); return Task.CompletedTask; }
        public void OnFailed(string msg) { connections.SetConnectionLoading(scope.groupHash, false); scope.state.setConnectStage(null);
            // Unless the message already contains the marker text, a fixed notice is appended
            // before storing; the toast shows the raw message for 8000 ms.
            connections.SetConnectionError(scope.groupHash, msg.Contains("已登记后台自动重试") ? msg : msg + "；服务端授权就绪后将自动重试连接，请稍候");
            ZalraDex.App.Services.Toasts.Error(msg, "连接失败", 8000, false); } }
    private sealed class OnlineChipScope { public bool online; public RenderScope filters;
        /// <summary>
        /// Marks the event handled before applying the filter.
        /// </summary>
        public void OnPointerPressed(object sender, PointerRoutedEventArgs e) { e.Handled = true; filters.SetOnlineFilter(online); }
    }
}
internal sealed record DnetIpData(string? Info1, string? Info2, string? Info3, string? Isp, string? Ip);
internal sealed class DnetRow
{
    public required GroupNode         Node          { get; init; }
    public          double            VirtualIpSort { get; init; }
    public          double            LatencySort   { get; init; }
    public          DnetLinkStatus    LinkStatus    { get; init; }
    public          DnetIpData        IpdataParsed  { get; init; }
}
