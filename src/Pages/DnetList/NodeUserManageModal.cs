/*
 * Renders a modal dialog in which the logged-in user, or an admin acting for another user,
 * confirms group membership, invites a non-member and adds chosen client nodes to a group; a
 * second tab shows the current user and node for copying. Render keeps all flow state in hook
 * state and drives it with effects. Opening the manage view runs a membership check, typing a
 * query starts a debounced lookup, and reaching member status loads that user's nodes. Async work
 * is guarded by the shared _lookupSequence counter and the _lookupCts token so that results of
 * superseded requests are dropped. Status strings decide which step cards, locks and buttons
 * appear.
 */
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Theming;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// Holds only the cross-render debounce and staleness fields. Everything else lives in Render's
/// hook state and local functions, which read Props for the group id, the current user and node,
/// admin rights and the OnChanged and OnClose callbacks.
/// </summary>
internal sealed class NodeUserManageModal : Component<NodeUserManageProps>
{
    /// <summary>
    /// Debounce window for the typed user query. The hint text in QueryState states the same 500
    /// ms, so both must change together.
    /// </summary>
    private const int LookupDelayMs = 500;
    /// <summary>
    /// Generation counter shared by every async path. Each new check, lookup, reset, close or
    /// teardown increments it. An awaited task that captured an older value sees a mismatch and
    /// drops its result instead of overwriting newer state.
    /// </summary>
    private int _lookupSequence;
    /// <summary>
    /// Token source for the pending debounce delay. Each replacement goes through
    /// Interlocked.Exchange, so the previous source is cancelled in the same step, which aborts its
    /// Task.Delay. It is set to null on close, on teardown and in the debounce effect's cleanup.
    /// </summary>
    private CancellationTokenSource? _lookupCts;
    /// <summary>
    /// Culture-aware, case-sensitive comparer for zh-CN. BuildNodeRows uses it as the last
    /// tie-breaker when sorting rows by display name, so names follow that culture's collation
    /// rather than code-point order.
    /// </summary>
    private static readonly StringComparer ZhNameComparer = StringComparer.Create(
        System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
        ignoreCase: false);

    /// <summary>
    /// Rebuilds the whole dialog on every render. The local functions close over this render's
    /// state values, so a handler or an async continuation sees the values from the render that
    /// created it. Anything that must be current across awaits is checked through the
    /// _lookupSequence field instead.
    /// </summary>
    public override Element Render()
    {
        // view holds manage or share. Only TabButton changes it, and the tab strip is built for
        // admins only, so non-admins stay on manage.
        var (view, setView) = UseState("manage");
        var (copied, setCopied) = UseState(false);
        var (userQuery, setUserQuery) = UseState(string.Empty);
        var (confirmedUsername, setConfirmedUsername) = UseState(string.Empty);
        // checkLoading, checkChecked, checkMember and checkError describe the initial membership
        // check of the logged-in user, which InitializeAsync runs.
        var (checkLoading, setCheckLoading) = UseState(false);
        var (checkChecked, setCheckChecked) = UseState(false);
        var (checkMember, setCheckMember) = UseState(false);
        var (checkError, setCheckError) = UseState<string?>(null);
        var (inviteMode, setInviteMode) = UseState(false);
        // mStatus is the per-target-user state: idle, checking, member, not-member or error.
        // member is the only value that unlocks node assignment. mError carries the lookup or
        // invite failure text.
        var (mStatus, setMStatus) = UseState("idle");
        var (mError, setMError) = UseState<string?>(null);
        var (inviting, setInviting) = UseState(false);
        var (justInvited, setJustInvited) = UseState(false);
        // Normalized feature-object ids of nodes already in the group. The set starts with an
        // ordinal comparer, but every refresh replaces it with an OrdinalIgnoreCase set, so after
        // the first load membership tests ignore case.
        var (groupNodeIds, setGroupNodeIds) = UseState(new HashSet<string>(StringComparer.Ordinal));
        var (nodes, setNodes) = UseState(new List<ClientNode>());
        var (nodesLoading, setNodesLoading) = UseState(false);
        var (nodesError, setNodesError) = UseState<string?>(null);
        // currentSelected tracks the checkbox of the current device's node separately from
        // selectedOther, which holds the ids of the target user's other nodes. GetSelectedNodeIds
        // merges the two.
        var (currentSelected, setCurrentSelected) = UseState(true);
        var (selectedOther, setSelectedOther) = UseState(new HashSet<string>(StringComparer.Ordinal));
        var (assignLoading, setAssignLoading) = UseState(false);
        // isSuccess swaps the manage view for SuccessState after a submit, and assignedCount is
        // the number shown there.
        var (isSuccess, setIsSuccess) = UseState(false);
        var (assignedCount, setAssignedCount) = UseState(0);
        var (assignError, setAssignError) = UseState<string?>(null);

        // The lookup box appears only for admins and only after the initial check has finished,
        // and then only because the logged-in user is not a member or because the admin chose to
        // invite someone else. Example: admin, checkChecked true, checkMember true and inviteMode
        // false gives false.
        var showUserLookup = Props.IsAdmin && checkChecked && (!checkMember || inviteMode);
        var canAssignNodes = mStatus == "member";
        // Props.CurrentNodeId may be null. NormalizeId turns it into a trimmed string that is
        // empty when unknown, and every comparison against node ids uses this form.
        var currentNodeIdNorm = NormalizeId(Props.CurrentNodeId);
        var currentNodeAlreadyInGroup = groupNodeIds.Contains(currentNodeIdNorm);

        // Checks in one request whether the logged-in user belongs to the group, and loads the
        // group's node ids. It returns at once when there is no user name or a check is already
        // running. On success it sets checkChecked and picks the starting mStatus. On failure it
        // shows checkError with a retry. Only the catch and finally blocks compare the sequence
        // number, so a newer request suppresses this error display and keeps its own loading flag.
        async Task InitializeAsync()
        {
            // A blank user name leaves nothing to check. The checkLoading guard stops a second
            // overlapping check started by the effect or by retry.
            if (Props.CurrentUserName.Length == 0 || checkLoading)
            {
                return;
            }

            // Taking a sequence number here lets any later request mark this one as outdated.
            var seq = Interlocked.Increment(ref _lookupSequence);
            setCheckLoading(true);
            setCheckError(null);
            setMStatus("checking");
            try
            {
                var group = await App.Services.Home.GetGroupDetailAsync(Props.GroupId);
                var groupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in group.Nodes)
                {
                    var fid = NormalizeId(item.FeatureobjIdText);
                    // Nodes whose id is blank after trimming are skipped, so an empty string never
                    // counts as a group node.
                    if (fid.Length > 0)
                    {
                        groupIds.Add(fid);
                    }
                }

                setGroupNodeIds(groupIds);

                // ContainsUser receives the logged-in user name; its matching rule belongs to the
                // group model.
                var containsCurrent = group.ContainsUser(Props.CurrentUserName);
                setCheckChecked(true);
                setCheckMember(containsCurrent);
                // The current device's node starts checked only when it is not yet in the group,
                // because a node already in the group cannot be added again.
                setCurrentSelected(!groupIds.Contains(currentNodeIdNorm));
                // There are three outcomes. A member is confirmed at once as member, which unlocks
                // nodes and triggers the node-load effect. A non-admin non-member is confirmed as
                // not-member, and the invite button stays disabled for them. An admin non-member
                // gets an empty confirmation and idle, which makes showUserLookup true so a target
                // user can be typed.
                if (containsCurrent)
                {
                    setConfirmedUsername(Props.CurrentUserName);
                    setMStatus("member");
                }
                else if (!Props.IsAdmin)
                {
                    setConfirmedUsername(Props.CurrentUserName);
                    setMStatus("not-member");
                }
                else
                {
                    setConfirmedUsername(string.Empty);
                    setMStatus("idle");
                }
            }
            catch (Exception ex)
            {
                // A newer check or lookup has started, so this failure is stale and is neither
                // logged nor shown.
                if (seq != _lookupSequence)
                {
                    return;
                }

                App.Services.Log.Error(ex, "nodeUserManage.initialize failed");
                var full = FormatError(ex, "");
                setCheckError(full);
                setMStatus("error");
            }
            finally
            {
                // Only the latest request clears the loading flag. An older request that finishes
                // late must not hide the skeleton of a newer one.
                if (seq == _lookupSequence)
                {
                    setCheckLoading(false);
                }
            }
        }

        // This effect has an empty dependency list, and its body only returns a cleanup. That
        // cleanup bumps the sequence, so in-flight tasks drop their results, and cancels any
        // pending debounce delay.
        UseEffect(() => () =>
        {
            Interlocked.Increment(ref _lookupSequence);
            Interlocked.Exchange(ref _lookupCts, null)?.Cancel();
        }, Array.Empty<object>());

        // Starts the membership check when the manage view is shown and no check has succeeded or
        // is running. It is keyed on view, so switching back from share retries only when no check
        // has succeeded yet.
        UseEffect(() =>
        {
            if (view == "manage" && !checkChecked && !checkLoading)
            {
                // The task is not awaited. InitializeAsync records its own errors in state.
                _ = InitializeAsync();
            }
        }, view);

        // Debounces the typed query. It is keyed on userQuery, so each edit reruns it. It first
        // resets lookup state, which also invalidates the previous delay, and then, for non-empty
        // text, starts a 500 ms delay that ends in LookupAsync. Example: typing a, b and c quickly
        // leaves only the task for abc alive, because the earlier delays are cancelled or find the
        // sequence advanced.
        UseEffect(() =>
        {
            // There is nothing to do on the share tab or while the lookup box is hidden. An empty
            // cleanup is returned so that every run supplies one.
            if (view == "share" || !showUserLookup)
            {
                return () => { };
            }

            // Resetting first means any edit, including clearing the box, drops the previous
            // target user, its nodes and its selection before the new lookup begins.
            ResetUserLookupState();
            if (userQuery.Length == 0)
            {
                return () => { };
            }

            // This sequence value is taken after the reset's own increment, so the delayed task
            // stays valid until the next increment from anywhere.
            var seq = Interlocked.Increment(ref _lookupSequence);
            var cts = new CancellationTokenSource();
            // Publishes this token source as the pending one and cancels whatever source was
            // there, usually the fresh one ResetUserLookupState has just installed.
            Interlocked.Exchange(ref _lookupCts, cts)?.Cancel();

            async Task LookupAfterDelayAsync()
            {
                try
                {
                    await Task.Delay(LookupDelayMs, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // The delay finished, but a reset, another lookup or a close may have advanced the
                // sequence in the meantime, and then this query is outdated.
                if (seq != _lookupSequence)
                {
                    return;
                }

                // The query is trimmed here, so surrounding spaces never reach the service.
                // LookupAsync takes its own sequence number on top of this one.
                await LookupAsync(userQuery.Trim());
            }

            _ = LookupAfterDelayAsync();
            // The cleanup cancels the token, which aborts a delay that is still waiting, and
            // clears the shared field.
            return () =>
            {
                cts.Cancel();
                Interlocked.Exchange(ref _lookupCts, null);
            };
        }, userQuery);

        // Loads the target user's nodes whenever mStatus changes to member outside invite mode.
        // Examples are the initial check confirming the current user, a lookup finding a member,
        // and a successful invite.
        UseEffect(() =>
        {
            if (mStatus == "member" && !inviteMode)
            {
                _ = LoadUserNodesAsync();
            }
        }, mStatus);

        // Fetches the group detail again, refreshes groupNodeIds as a side effect and reports
        // whether the given user name is in the group. It does not catch exceptions; LookupAsync
        // handles failures.
        async Task<bool> CheckUserInGroupAsync(string username)
        {
            var group = await App.Services.Home.GetGroupDetailAsync(Props.GroupId);
            var groupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in group.Nodes)
            {
                var fid = NormalizeId(item.FeatureobjIdText);
                if (fid.Length > 0)
                {
                    groupIds.Add(fid);
                }
            }

            // Because of this refresh, the row badges and the candidate filter in
            // LoadUserNodesAsync reflect the group as it was at this lookup.
            setGroupNodeIds(groupIds);
            return group.ContainsUser(username);
        }

        // Looks up a target user, for admins only. It clears the previous target's nodes and
        // selection before the request. After the await, the result is used only if no newer
        // request has bumped the sequence and the typed query, trimmed, still equals this user
        // name. This way fast typing cannot confirm a name that is no longer in the box.
        async Task LookupAsync(string username)
        {
            if (!Props.IsAdmin)
            {
                return;
            }

            var seq = Interlocked.Increment(ref _lookupSequence);
            setMStatus("checking");
            setMError(null);
            setJustInvited(false);
            setNodes(new List<ClientNode>());
            // The cleared selection uses OrdinalIgnoreCase here. Later toggles and node loads
            // rebuild it with Ordinal.
            setSelectedOther(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            try
            {
                var alreadyInGroup = await CheckUserInGroupAsync(username);
                if (seq != _lookupSequence || username != userQuery.Trim())
                {
                    return;
                }

                // In invite mode, finding an existing member means there is nothing to invite. An
                // info toast appears and the dialog returns to the current user's flow.
                if (inviteMode && alreadyInGroup)
                {
                    App.Services.Toasts.Info($"{username} 已在当前组内", "无需邀请", 2500, false);
                    HandleBackToCurrentUser();
                    return;
                }

                setConfirmedUsername(username);
                // member unlocks node selection and triggers the node load. not-member shows Step
                // 2 with the invite button.
                setMStatus(alreadyInGroup ? "member" : "not-member");
            }
            catch (Exception ex)
            {
                if (seq != _lookupSequence)
                {
                    return;
                }

                App.Services.Log.Error(ex, "nodeUserManage.lookup failed");
                setMStatus("error");
                setMError(FormatError(ex, ""));
            }
        }

        // Invites the confirmed user. It requires admin rights and a confirmed name, and it
        // ignores repeat clicks while an invite is in flight. The service receives a one-element
        // array.
        async Task InviteAsync()
        {
            if (!Props.IsAdmin || confirmedUsername.Length == 0 || inviting)
            {
                return;
            }

            setInviting(true);
            setMError(null);
            try
            {
                await App.Services.Home.InviteUsersAsync(Props.GroupId, [confirmedUsername]);
                App.Services.Toasts.Success($"{confirmedUsername} 已加入当前组", "邀请成功", 2500, false);
                // Lets the parent refresh after the group membership has changed, before the
                // dialog decides where to go next.
                Props.OnChanged();
                // An invite made from invite mode returns to the current user's flow. Otherwise
                // the invited user becomes member at once, which unlocks Step 3 and triggers the
                // node load, and justInvited shows the unlock note.
                if (inviteMode)
                {
                    HandleBackToCurrentUser();
                }
                else
                {
                    setJustInvited(true);
                    setMStatus("member");
                }
            }
            catch (Exception ex)
            {
                App.Services.Log.Error(ex, "nodeUserManage.invite failed");
                var full = FormatError(ex, "");
                // A failure puts the user back to not-member so the invite button shows again. The
                // message appears both inline in Step 2 and as a toast.
                setMStatus("not-member");
                setMError(full);
                App.Services.Toasts.Error(full, "邀请失败", 3000, false);
            }
            finally
            {
                setInviting(false);
            }
        }

        // Switches to inviting another user by clearing the query and all target-user state, so
        // the lookup box starts empty. showUserLookup becomes true through inviteMode.
        void HandleInviteOtherUser()
        {
            if (!Props.IsAdmin)
            {
                return;
            }

            setInviteMode(true);
            setUserQuery(string.Empty);
            ResetUserLookupState();
        }

        // Leaves invite mode and restores the current user's flow. currentSelected is derived
        // again from whether the current node is already in the group. If the logged-in user was a
        // member, the confirmation and member status are restored; otherwise the reset leaves the
        // status idle.
        void HandleBackToCurrentUser()
        {
            setInviteMode(false);
            setUserQuery(string.Empty);
            ResetUserLookupState();
            setCurrentSelected(!currentNodeAlreadyInGroup);
            if (checkMember)
            {
                setConfirmedUsername(Props.CurrentUserName);
                setMStatus("member");
            }
        }

        // Clears the query text. The debounce effect then runs for the empty value, resets lookup
        // state and starts no request. ClearQueryButton calls this.
        void HandleRetryLookup()
        {
            setUserQuery(string.Empty);
        }

        void HandleRetryCheck()
        {
            _ = InitializeAsync();
        }

        // Runs a lookup at once, skipping the debounce. The input's final callback and the lookup
        // error's retry button use it. It does nothing for blank text or while an invite or an
        // assignment is running.
        void HandleRetryLookupButton()
        {
            var trimmed = userQuery.Trim();
            if (trimmed.Length > 0 && !inviting && !assignLoading)
            {
                _ = LookupAsync(trimmed);
            }
        }

        void HandleRetryNodes()
        {
            _ = LoadUserNodesAsync();
        }

        void HandleSubmit()
        {
            _ = SubmitAssignmentAsync();
        }

        // Invalidates all pending lookups by bumping the sequence and swapping in a fresh token
        // source, which cancels the old one and its delay. It then clears the target user, status,
        // errors, nodes, selection and assignment error.
        void ResetUserLookupState()
        {
            Interlocked.Increment(ref _lookupSequence);
            // The field is left holding a new, uncancelled source, and the previous one is
            // cancelled, which stops any delay that was waiting on it.
            Interlocked.Exchange(ref _lookupCts, new CancellationTokenSource())?.Cancel();
            setConfirmedUsername(string.Empty);
            setMStatus("idle");
            setMError(null);
            setJustInvited(false);
            setNodesLoading(false);
            setNodes(new List<ClientNode>());
            setSelectedOther(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            setAssignError(null);
        }

        // Fetches the confirmed user's client nodes. It skips when there is no confirmed name or a
        // load is already running. After loading, selectedOther is intersected with the ids that
        // are still selectable: non-empty, not the current device's node and not already in the
        // group. Example: a selection of A and B, with fetched nodes A, B and C and B in the
        // group, keeps only A.
        async Task LoadUserNodesAsync()
        {
            if (confirmedUsername.Length == 0 || nodesLoading)
            {
                return;
            }

            setNodesLoading(true);
            setNodesError(null);
            try
            {
                var myNodes = await App.Services.Home.GetClientNodesAsync(confirmedUsername);
                setNodes(myNodes);
                var candidateIds = new HashSet<string>(
                    myNodes.Select(n => NormalizeId(n.FeatureobjIdText))
                        .Where(id => id.Length > 0 && id != currentNodeIdNorm && !groupNodeIds.Contains(id)),
                    StringComparer.Ordinal);
                setSelectedOther(new HashSet<string>(
                    selectedOther.Where(candidateIds.Contains),
                    StringComparer.Ordinal));
            }
            catch (Exception ex)
            {
                App.Services.Log.Error(ex, "nodeUserManage.loadUserNodes failed");
                // On failure the list is emptied, so rows loaded for another user are never shown
                // next to the error.
                setNodes(new List<ClientNode>());
                setNodesError(FormatError(ex, ""));
            }
            finally
            {
                setNodesLoading(false);
            }
        }

        // Adds the selected nodes to the group. It runs only when the target is a member and no
        // submit or node load is running; NodesPanel disables the button under the same
        // conditions. The ids come from GetSelectedNodeIds at submit time.
        async Task SubmitAssignmentAsync()
        {
            if (!canAssignNodes || assignLoading || nodesLoading)
            {
                return;
            }

            setAssignLoading(true);
            setAssignError(null);
            try
            {
                // The ids are materialized once, so the service call, the saved count and the
                // toast all use the same list.
                var selected = GetSelectedNodeIds().ToList();
                await App.Services.Home.JoinGroupAsync(Props.GroupId, selected.ToArray());
                // The count is saved before isSuccess flips, so SuccessState shows how many ids
                // were sent.
                setAssignedCount(selected.Count);
                setIsSuccess(true);
                Props.OnChanged();
                App.Services.Toasts.Success($"已添加 {selected.Count} 个节点", "添加成功", 2200, false);
            }
            catch (Exception ex)
            {
                App.Services.Log.Error(ex, "nodeUserManage.submitAssignment failed");
                setAssignError(FormatError(ex, ""));
            }
            finally
            {
                setAssignLoading(false);
            }
        }

        // Reverts the copy button's label and icon 1800 ms after a copy. Each copy starts its own
        // timer.
        async Task ResetCopiedStateLaterAsync()
        {
            await Task.Delay(1800);
            setCopied(false);
        }

        // Closing first bumps the sequence and cancels any pending delay, so requests still
        // running cannot change the dialog's state, and then hands control to the parent. The
        // header close button, the overlay and the done button all call it.
        void HandleClose()
        {
            Interlocked.Increment(ref _lookupSequence);
            Interlocked.Exchange(ref _lookupCts, null)?.Cancel();
            Props.OnClose();
        }

        // Builds the header band. The glyph and the title depend on the active tab and on admin
        // rights, and the title is trimmed to one line.
        Element DialogHeader()
        {
            var glyph = view == "share" ? "\uE72D" : "\uE719";
            var title = view == "share" ? "分享节点信息" : Props.IsAdmin ? "邀请用户和添加节点" : "添加我的节点";
            Element header = Factories.Grid(
                    [GridSize.Star(), GridSize.Auto],
                    [GridSize.Auto],
                    [
                        Factories.HStack(8,
                                Factories.Border(VIcon.Glyph(glyph, 16, Col.Tt("#FFFFFF"))
                                        .HAlign(HorizontalAlignment.Center)
                                        .VAlign(VerticalAlignment.Center))
                                    .Width(36)
                                    .Height(36)
                                    .CornerRadius(6)
                                    .Background(Col.Of("#1FFFFFFF"))
                                    .BorderBrush(Col.Of("#33FFFFFF"))
                                    .BorderThickness(1, 1, 1, 1),
                                Factories.TextBlock(title)
                                    .FontSize(18)
                                    .Bold()
                                    .Foreground(Col.Tt("#FFFFFF"))
                                    .TextTrimming(TextTrimming.CharacterEllipsis)
                                    .MaxLines(1)
                                    .VAlign(VerticalAlignment.Center))
                            .Grid(0, 0),
                        DnetUi.HeaderCloseButton(HandleClose, "node-user-manage-close")
                            .Grid(0, 1)
                            .VAlign(VerticalAlignment.Center)
                    ])
                .Padding(20, 16, 20, 16);

            // The texture and the header share cell 0,0. The header is listed later, so it draws
            // on top of the texture.
            return Factories.Grid(
                    [GridSize.Star()],
                    [GridSize.Star()],
                    [
                        DnetUi.GridTexture(72).Grid(0, 0),
                        header.Grid(0, 0)
                    ])
                .Background(Col.Of("#075985"));
        }

        // Builds one tab. The selected tab uses fixed white and dark colors in every pointer
        // state, while the others stay transparent and darken on hover and press. Clicking sets
        // view to key, which also drives the manage-view check effect.
        Element TabButton(string label, string glyph, string key)
        {
            var selected = view == key;
            return Factories.Button(
                    Factories.HStack(6,
                        VIcon.Glyph(glyph, 12, selected ? Col.Tt("#0F172A") : Col.Tt("#64748B")).VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(label).FontSize(12).Bold()
                            .Foreground(selected ? Col.Tt("#0F172A") : Col.Tt("#64748B"))
                            .VAlign(VerticalAlignment.Center)),
                    () => setView(key))
                .Padding(12, 5, 12, 5)
                .CornerRadius(8)
                .HAlign(HorizontalAlignment.Left)
                .AutomationName("node-user-tab-" + key)
                .Resources(r => r
                    .Set("ButtonBackground", selected ? Col.Of("#FFFFFF") : "Transparent")
                    .Set("ButtonBackgroundPointerOver", selected ? Col.Of("#FFFFFF") : Col.Of("#E2E8F0"))
                    .Set("ButtonBackgroundPressed", selected ? Col.Of("#FFFFFF") : Col.Of("#CBD5E1"))
                    .Set("ButtonForeground", selected ? Col.Tt("#0F172A") : Col.Tt("#64748B"))
                    .Set("ButtonForegroundPointerOver", selected ? Col.Tt("#0F172A") : Col.Tt("#1E293B"))
                    .Set("ButtonForegroundPressed", selected ? Col.Tt("#0F172A") : Col.Tt("#1E293B"))
                    .Set("ButtonBorderBrush", selected ? Col.Of("#E2E8F0") : "Transparent")
                    .Set("ButtonBorderBrushPointerOver", selected ? Col.Of("#E2E8F0") : "Transparent")
                    .Set("ButtonBorderBrushPressed", selected ? Col.Of("#E2E8F0") : "Transparent"));
        }

        // Shows the logged-in user and the current node id, with a button that copies both as two
        // labeled lines. Blank values display as --, but the copied text uses the raw user name
        // and node id, and a null node id is copied as empty.
        Element ShareManageView()
        {
            var shareCopyText = "用户名: " + Props.CurrentUserName + "\n节点ID: " + (Props.CurrentNodeId ?? string.Empty);
            var displayUser = NormalizeId(Props.CurrentUserName).Length == 0 ? "--" : Props.CurrentUserName;
            var displayNode = currentNodeIdNorm.Length == 0 ? "--" : currentNodeIdNorm;

            // Copies the text, switches the button to its copied state and schedules the revert.
            void HandleCopyShare()
            {
                DnetUi.CopyText(shareCopyText);
                setCopied(true);
                _ = ResetCopiedStateLaterAsync();
            }

            // userRow draws only a bottom border, which separates it from nodeRow inside the
            // shared card.
            Element userRow = Factories.Border(Factories.Grid(
                        [GridSize.Px(112), GridSize.Star()],
                        [GridSize.Auto],
                        [
                            Factories.TextBlock("用户名")
                                .FontSize(14)
                                .Foreground(Col.Tt("#64748B"))
                                .FontWeight(FontWeights.Medium)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 0),
                            Factories.TextBlock(displayUser)
                                .FontSize(14)
                                .Bold()
                                .Foreground(Col.Tt("#0F172A"))
                                .TextTrimming(TextTrimming.CharacterEllipsis)
                                .MaxLines(1)
                                .HAlign(HorizontalAlignment.Right)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 1)
                        ]))
                .Background(Col.Of("#F8FAFC"))
                .BorderBrush(Col.Of("#E2E8F0"))
                .BorderThickness(0, 0, 0, 1);

            // The node id uses a monospace font and wraps instead of being trimmed, so a long id
            // stays fully visible.
            Element nodeRow = Factories.Grid(
                [GridSize.Px(112), GridSize.Star()],
                [GridSize.Auto],
                [
                    Factories.TextBlock("当前节点 ID")
                        .FontSize(14)
                        .Foreground(Col.Tt("#64748B"))
                        .FontWeight(FontWeights.Medium)
                        .VAlign(VerticalAlignment.Center)
                        .Grid(0, 0),
                    Factories.TextBlock(displayNode)
                        .FontSize(14)
                        .Bold()
                        .Foreground(Col.Tt("#075985"))
                        .FontFamily("Consolas")
                        .TextWrapping(TextWrapping.Wrap)
                        .HAlign(HorizontalAlignment.Right)
                        .VAlign(VerticalAlignment.Center)
                        .Grid(0, 1)
                ]);

            return Factories.Border(Factories.VStack(20,
                        Factories.Border(Factories.HStack(16,
                                    Factories.Border(VIcon.Glyph("\uE724", 20, Col.Tt("#0369A1"))
                                            .HAlign(HorizontalAlignment.Center)
                                            .VAlign(VerticalAlignment.Center))
                                        .Width(48)
                                        .Height(48)
                                        .CornerRadius(16)
                                        .Background(Col.Of("#F8FAFC")),
                                    Factories.VStack(4,
                                        Factories.TextBlock("交给管理员即可完成添加")
                                            .FontSize(16)
                                            .Bold()
                                            .Foreground(Col.Tt("#0F172A")),
                                        Factories.TextBlock("管理员会先邀请你的账号，再将下面的节点加入目标组。")
                                            .FontSize(14)
                                            .Foreground(Col.Tt("#64748B"))
                                            .TextWrapping(TextWrapping.Wrap)))
                                .Grid(0, 0))
                            .Padding(20, 20, 20, 20)
                            .Background(Col.Of("#FFFFFF"))
                            .BorderBrush(Col.Of("#E2E8F0"))
                            .BorderThickness(1, 1, 1, 1)
                            .CornerRadius(16),
                        Factories.Border(Factories.VStack(0, userRow, nodeRow))
                            .Background(Col.Of("#FFFFFF"))
                            .BorderBrush(Col.Of("#E2E8F0"))
                            .BorderThickness(1, 1, 1, 1)
                            .CornerRadius(12),
                        VButton.Primary(
                            copied ? "已复制用户与节点信息" : "复制完整信息",
                            HandleCopyShare,
                            new VButtonOptions(
                                copied ? "\uE73E" : "\uE8C8",
                                null,
                                36,
                                null,
                                12,
                                14,
                                true,
                                Col.Of("#020617"),
                                Col.Of("#0C4A6E"),
                                Col.Of("#0C4A6E"),
                                null,
                                null,
                                false,
                                1,
                                "node-user-share-copy",
                                !copied))))
                .Padding(24, 24, 24, 24)
                .Background(Col.Of("#B3F1F5F9"));
        }

        // Picks the manage layout. After a successful submit only SuccessState shows. While the
        // target is not a member, Steps 1 and 2 show above the locked node panel. Once the target
        // is a member, both steps are replaced by the confirmed card at the top, and the node
        // panel stays.
        Element ManageMembersView()
        {
            return (isSuccess
                    ? SuccessState()
                    : Factories.VStack(12,
                        Factories.When(canAssignNodes, () => MemberConfirmedCard()),
                        Factories.VStack(12,
                                Factories.When(!canAssignNodes, () => Step1State()),
                                Factories.When(!canAssignNodes, () => Step2StateCard()),
                                NodesPanel())
                            .HAlign(HorizontalAlignment.Stretch)))
                .Padding(20, 20, 20, 20)
                .HAlign(HorizontalAlignment.Stretch);
        }

        // Maps the flow state to Step 1's pill, and the first match wins: checking is active, a
        // decided status is complete, a visible lookup box is active, and otherwise typed text
        // gives active and an empty box gives idle. Example: an admin non-member right after the
        // check has mStatus idle and showUserLookup true, so the result is active.
        string Step1VisualState()
        {
            if (mStatus == "checking")
            {
                return "active";
            }

            if (mStatus == "member" || mStatus == "not-member")
            {
                return "complete";
            }

            if (showUserLookup)
            {
                return "active";
            }

            return userQuery.Trim().Length > 0 ? "active" : "idle";
        }

        // Step 2 is complete for a member, active while a not-member waits for or is receiving an
        // invite, and locked otherwise.
        string Step2VisualState()
        {
            if (mStatus == "member")
            {
                return "complete";
            }

            return mStatus == "not-member" || inviting ? "active" : "locked";
        }

        // Step 3 is complete after a successful submit, active when nodes can be assigned and
        // locked otherwise.
        string Step3VisualState()
        {
            if (isSuccess)
            {
                return "complete";
            }

            return canAssignNodes ? "active" : "locked";
        }

        // Builds the Step 1 card. The title switches to choosing a target user when the lookup box
        // shows. The description has three versions: invite mode, an admin lookup after a
        // non-member check, and the automatic check. Below the heading it stacks the check
        // skeleton, the check error with retry, the already-member banner and the query section,
        // each behind its own condition.
        Element Step1State()
        {
            var title = showUserLookup ? "选择目标用户" : "检查当前登录用户";
            var description = inviteMode
                ? "输入要邀请的用户名，系统会先检查该用户是否已在当前组内。"
                : showUserLookup
                    ? "当前登录用户不在组内，请输入要检查的用户名。"
                    : "弹窗打开后会自动确认当前登录用户是否已在组内。";
            // The top-right action is a back button in invite mode, a chip with the confirmed name
            // once one exists, or nothing.
            Element action = inviteMode
                ? SecondaryButton("\uE72B", "返回当前用户", HandleBackToCurrentUser, "node-user-back-current")
                : confirmedUsername.Length > 0
                    ? Factories.Border(Factories.TextBlock(confirmedUsername)
                            .FontSize(12)
                            .SemiBold()
                            .Foreground(Col.Tt("#475569")))
                        .Padding(10, 4, 10, 4)
                        .CornerRadius(999)
                        .Background(Col.Of("#F1F5F9"))
                    : Factories.Empty();

            var card = Factories.Border(Factories.VStack(0,
                        Factories.Grid(
                            [GridSize.Star(), GridSize.Auto],
                            [GridSize.Auto],
                            [
                                Factories.VStack(2,
                                        Factories.TextBlock("STEP 01").FontSize(10).Bold().Foreground(Col.Tt("#0369A1")),
                                        Factories.TextBlock(title).FontSize(15).Bold().Foreground(Col.Tt("#0F172A")),
                                        Factories.TextBlock(description)
                                            .FontSize(13)
                                            .Foreground(Col.Tt("#64748B"))
                                            .TextWrapping(TextWrapping.Wrap))
                                    .Grid(0, 0),
                                action.Grid(0, 1).VAlign(VerticalAlignment.Top)
                            ]),
                        Factories.When(checkLoading, () => CheckLoadingSkeleton().Margin(0, 16, 0, 0)),
                        Factories.When(!checkLoading && checkError is not null,
                            () => ErrorState(
                                    "检查失败",
                                    checkError!,
                                    HandleRetryCheck,
                                    "node-user-check-retry")
                                .Margin(0, 16, 0, 0)),
                        Factories.When(!checkLoading && checkError is null && checkChecked && checkMember && !inviteMode,
                            () => CurrentMemberState()),
                        Factories.When(showUserLookup, () => QueryState()))
                    .HAlign(HorizontalAlignment.Stretch))
                .Padding(18, 18, 18, 18)
                .Background(Col.Of("#FFFFFF"))
                .BorderBrush(Col.Of("#BAE6FD"))
                .BorderThickness(1, 1, 1, 1)
                .CornerRadius(16)
                .HAlign(HorizontalAlignment.Stretch);

            // Column 0 holds the step pill and column 1 holds the card. Step 2 and the locked Step
            // 3 use the same layout, so the pills line up.
            return Factories.Grid(
                    [GridSize.Px(32), GridSize.Star()],
                    [GridSize.Auto],
                    [
                        StepPill(1, Step1VisualState()).Grid(0, 0).VAlign(VerticalAlignment.Top),
                        card.Grid(0, 1)
                    ])
                .HAlign(HorizontalAlignment.Stretch);
        }

        // Groups the input, the debounce hint, a skeleton while a lookup is checking, and the
        // lookup error with an immediate retry.
        Element QueryState()
        {
            return Factories.VStack(0,
                    QueryInput(),
                    Factories.TextBlock("停止输入 500ms 后自动查询，也可以按 Enter 立即查询。")
                        .FontSize(12)
                        .Foreground(Col.Tt("#94A3B8"))
                        .TextWrapping(TextWrapping.Wrap)
                        .Margin(0, 8, 0, 0),
                    Factories.When(mStatus == "checking", () => CheckLoadingSkeleton().Margin(0, 16, 0, 0)),
                    Factories.When(mStatus == "error" && mError is not null,
                        () => ErrorState(
                                "查询失败",
                                mError!,
                                HandleRetryLookupButton,
                                "node-user-lookup-retry")
                            .Margin(0, 16, 0, 0)))
                .Margin(0, 16, 0, 0);
        }

        // The input writes every change to userQuery, turning null into an empty string, and that
        // reruns the debounce effect. Its final callback runs HandleRetryLookupButton for an
        // immediate lookup, which the hint text ties to Enter.
        Element QueryInput()
        {
            var input = VInput.Element(new VInputOptions(
                userQuery,
                v => setUserQuery(v ?? string.Empty),
                "输入用户名",
                "\uE721",
                "node-user-query",
                36,
                14,
                38,
                42,
                12,
                inviting || assignLoading,
                false,
                () => HandleRetryLookupButton()));

            // The trailing slot shows a status glyph while a lookup is checking, otherwise a clear
            // button when there is text, and otherwise nothing. It sits in the same grid cell as
            // the input, aligned right over it.
            Element trailing = mStatus == "checking"
                ? VIcon.Glyph("\uE72C", 14, Col.Tt("#0369A1"))
                    .HAlign(HorizontalAlignment.Right)
                    .VAlign(VerticalAlignment.Center)
                    .Margin(0, 0, 14, 0)
                : userQuery.Length > 0
                    ? ClearQueryButton()
                    : Factories.Empty();

            return Factories.Grid([], [],
                    [
                        input.Grid(0, 0),
                        trailing.Grid(0, 0)
                    ])
                .HAlign(HorizontalAlignment.Stretch);
        }

        // Round button whose click empties the query through HandleRetryLookup.
        Element ClearQueryButton()
        {
            return Factories.Button(VIcon.Glyph("\uE8BB", 12, null), HandleRetryLookup)
                .Width(28)
                .Height(28)
                .CornerRadius(14)
                .HAlign(HorizontalAlignment.Right)
                .VAlign(VerticalAlignment.Center)
                .Margin(0, 0, 10, 0)
                .Resources(r => r
                    .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
                    .Set("ButtonBackgroundPressed", Col.Of("#F1F5F9"))
                    .Set("ButtonForeground", Col.Tt("#94A3B8"))
                    .Set("ButtonForegroundPointerOver", Col.Tt("#334155"))
                    .Set("ButtonForegroundPressed", Col.Tt("#334155"))
                    .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))
                .AutomationName("node-user-clear");
        }

        // Green banner shown when the logged-in user is already a member, offering to invite
        // someone else.
        Element CurrentMemberState()
        {
            return Factories.Border(Factories.Grid(
                        [GridSize.Auto, GridSize.Star(), GridSize.Auto],
                        [GridSize.Auto],
                        [
                            VIcon.Glyph("\uE73E", 16, Col.Tt("#047857"))
                                .Grid(0, 0)
                                .VAlign(VerticalAlignment.Center),
                            Factories.TextBlock($"当前登录用户 {Props.CurrentUserName} 已在组内。")
                                .FontSize(14)
                                .SemiBold()
                                .Foreground(Col.Tt("#065F46"))
                                .Grid(0, 1)
                                .Margin(12, 0, 12, 0)
                                .VAlign(VerticalAlignment.Center),
                            InviteOtherButton()
                                .Grid(0, 2)
                                .VAlign(VerticalAlignment.Center)
                        ]))
                .Padding(14, 14, 14, 14)
                .Background(Col.Of("#ECFDF5"))
                .BorderBrush(Col.Of("#A7F3D0"))
                .BorderThickness(1, 1, 1, 1)
                .CornerRadius(12)
                .Margin(0, 16, 0, 0)
                .HAlign(HorizontalAlignment.Stretch);
        }

        // Confirmation shown above the node panel once the target is a member. It names
        // confirmedUsername and tells non-admins that they can only add their own nodes.
        Element MemberConfirmedCard()
        {
            return Factories.Border(Factories.Grid(
                        [GridSize.Auto, GridSize.Star(), GridSize.Auto],
                        [GridSize.Auto],
                        [
                            Factories.Border(Factories.TextBlock("\uE73E")
                                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                                        .FontSize(10)
                                        .Foreground(Col.Tt("#FFFFFF"))
                                        .HAlign(HorizontalAlignment.Center)
                                        .VAlign(VerticalAlignment.Center))
                                .Width(28)
                                .Height(28)
                                .CornerRadius(14)
                                .Background(Col.Of("#059669"))
                                .Grid(0, 0)
                                .VAlign(VerticalAlignment.Center),
                            Factories.VStack(2,
                                    Factories.TextBlock(confirmedUsername + " 已在当前组内")
                                        .FontSize(14)
                                        .Bold()
                                        .Foreground(Col.Tt("#064E3B")),
                                    Factories.TextBlock(Props.IsAdmin
                                            ? "用户资格已确认，可以直接选择节点。"
                                            : "你不是管理员，仅可选择并添加自己名下的节点。")
                                        .FontSize(12)
                                        .Foreground(Col.Tt("#047857")))
                                .Grid(0, 1)
                                .Margin(12, 0, 12, 0)
                                .VAlign(VerticalAlignment.Center),
                            InviteOtherButton()
                                .Grid(0, 2)
                                .VAlign(VerticalAlignment.Center)
                        ]))
                .Padding(16, 10, 16, 10)
                .Background(Col.Of("#ECFDF5"))
                .BorderBrush(Col.Of("#A7F3D0"))
                .BorderThickness(1, 1, 1, 1)
                .CornerRadius(12)
                .HAlign(HorizontalAlignment.Stretch);
        }

        // Disabled for non-admins; HandleInviteOtherUser also refuses non-admins.
        Element InviteOtherButton()
        {
            return Factories.Button(
                    Factories.HStack(6,
                        VIcon.Glyph("\uE8FA", 11, null),
                        Factories.TextBlock("邀请其他用户").FontSize(12).Bold()),
                    HandleInviteOtherUser)
                .Padding(12, 6, 12, 6)
                .CornerRadius(8)
                .IsEnabled(Props.IsAdmin)
                .Resources(r => r
                    .Set("ButtonBackground", Col.Of("#FFFFFF"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#B2D1FAE5"))
                    .Set("ButtonBackgroundPressed", Col.Of("#B2D1FAE5"))
                    .Set("ButtonForeground", Col.Tt("#047857"))
                    .Set("ButtonForegroundPointerOver", Col.Tt("#047857"))
                    .Set("ButtonForegroundPressed", Col.Tt("#047857"))
                    .Set("ButtonBorderBrush", Col.Of("#6EE7B7"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#34D399"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#34D399"))
                    .Set("ButtonBackgroundDisabled", Col.Of("#F1F5F9"))
                    .Set("ButtonForegroundDisabled", Col.Tt("#94A3B8"))
                    .Set("ButtonBorderBrushDisabled", Col.Of("#E2E8F0")))
                .AutomationName("node-user-invite-other");
        }

        // Final screen after a submit. It shows confirmedUsername and assignedCount, and its done
        // button closes the dialog through HandleClose.
        Element SuccessState()
        {
            return Factories.Border(Factories.VStack(0,
                            Factories.Border(Factories.TextBlock("\uE73E")
                                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                                        .FontSize(24)
                                        .Foreground(Col.Tt("#047857"))
                                        .HAlign(HorizontalAlignment.Center)
                                        .VAlign(VerticalAlignment.Center))
                                .Width(64)
                                .Height(64)
                                .CornerRadius(32)
                                .Background(Col.Of("#D1FAE5"))
                                .HAlign(HorizontalAlignment.Center),
                            Factories.TextBlock("ASSIGNMENT COMPLETE")
                                .FontSize(12)
                                .Bold()
                                .Foreground(Col.Tt("#047857"))
                                .HAlign(HorizontalAlignment.Center)
                                .Margin(0, 20, 0, 0),
                            Factories.TextBlock("节点已成功加入当前组")
                                .FontSize(20)
                                .Bold()
                                .Foreground(Col.Tt("#020617"))
                                .HAlign(HorizontalAlignment.Center)
                                .Margin(0, 4, 0, 0),
                            Factories.HStack(0,
                                    Factories.TextBlock("已为 ").FontSize(14).Foreground(Col.Tt("#64748B")),
                                    Factories.TextBlock(confirmedUsername).FontSize(14).Bold().Foreground(Col.Tt("#1E293B")),
                                    Factories.TextBlock(" 分配 ").FontSize(14).Foreground(Col.Tt("#64748B")),
                                    Factories.TextBlock(assignedCount.ToString()).FontSize(14).Bold().Foreground(Col.Tt("#1E293B")),
                                    Factories.TextBlock(" 个节点。").FontSize(14).Foreground(Col.Tt("#64748B")))
                                .HAlign(HorizontalAlignment.Center)
                                .Margin(0, 8, 0, 0),
                            Factories.Button(Factories.TextBlock("完成").FontSize(14).Bold(), HandleClose)
                                .Padding(24, 10, 24, 10)
                                .CornerRadius(12)
                                .Resources(r => r
                                    .Set("ButtonBackground", Col.Of("#020617"))
                                    .Set("ButtonBackgroundPointerOver", Col.Of("#0C4A6E"))
                                    .Set("ButtonBackgroundPressed", Col.Of("#0C4A6E"))
                                    .Set("ButtonForeground", Col.Tt("#FFFFFF"))
                                    .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                                    .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                                    .Set("ButtonBorderBrush", Col.Of("#020617"))
                                    .Set("ButtonBorderBrushPointerOver", Col.Of("#0C4A6E"))
                                    .Set("ButtonBorderBrushPressed", Col.Of("#0C4A6E")))
                                .HAlign(HorizontalAlignment.Center)
                                .Margin(0, 24, 0, 0)
                                .AutomationName("node-user-done"))
                        .HAlign(HorizontalAlignment.Center))
                .Padding(28, 28, 28, 28)
                .Background(Col.Of("#FFFFFF"))
                .BorderBrush(Col.Of("#A7F3D0"))
                .BorderThickness(1, 1, 1, 1)
                .CornerRadius(16)
                .HAlign(HorizontalAlignment.Stretch)
                .VAlign(VerticalAlignment.Top);
        }

        // Builds the Step 2 card from mStatus. not-member gets amber styling, the pending-invite
        // text, any invite error and the invite button. member gets green styling and, after an
        // invite, an extra unlock note. Any other status shows a neutral placeholder with a lock
        // glyph.
        Element Step2StateCard()
        {
            var notMember = mStatus == "not-member";
            var member = mStatus == "member";
            var iconBackground = notMember ? Col.Of("#FEF3C7") : member ? Col.Of("#D1FAE5") : Col.Of("#F1F5F9");
            var iconForeground = notMember ? Col.Tt("#B45309") : member ? Col.Tt("#047857") : Col.Tt("#94A3B8");
            var glyph = member ? "\uE73E" : notMember ? "\uE8FA" : "\uE72E";
            var labelForeground = notMember ? Col.Tt("#B45309") : member ? Col.Tt("#047857") : Col.Tt("#94A3B8");

            Element stateBody;
            if (notMember)
            {
                stateBody = Factories.VStack(0,
                    Factories.TextBlock("该用户尚未加入当前节点组，需先邀请入组才能分配节点。")
                        .FontSize(14)
                        .Foreground(Col.Tt("#92400E"))
                        .TextWrapping(TextWrapping.Wrap)
                        .Margin(0, 4, 0, 0),
                    Factories.When(mError is not null,
                        () => Factories.HStack(6,
                                VIcon.Glyph("\uE7BA", 12, Col.Tt("#BE123C")).VAlign(VerticalAlignment.Top),
                                Factories.TextBlock(mError!)
                                    .FontSize(12)
                                    .Foreground(Col.Tt("#BE123C"))
                                    .TextWrapping(TextWrapping.Wrap))
                            .Margin(0, 8, 0, 0)),
                    InviteButton().Margin(0, 16, 0, 0));
            }
            else if (member)
            {
                stateBody = Factories.VStack(0,
                    Factories.TextBlock("用户已在组内，请继续分配节点。")
                        .FontSize(14)
                        .Foreground(Col.Tt("#065F46"))
                        .TextWrapping(TextWrapping.Wrap)
                        .Margin(0, 4, 0, 0),
                    Factories.When(justInvited,
                        () => Factories.TextBlock("邀请已完成，节点步骤已解锁。")
                            .FontSize(14)
                            .Foreground(Col.Tt("#047857"))
                            .Margin(0, 2, 0, 0)));
            }
            else
            {
                stateBody = Factories.TextBlock("完成用户查询后，系统会在这里处理进组状态。")
                    .FontSize(14)
                    .Foreground(Col.Tt("#94A3B8"))
                    .TextWrapping(TextWrapping.Wrap)
                    .Margin(0, 4, 0, 0);
            }

            var card = Factories.Border(Factories.HStack(12,
                        Factories.Border(VIcon.Glyph(glyph, 16, iconForeground)
                                .HAlign(HorizontalAlignment.Center)
                                .VAlign(VerticalAlignment.Center))
                            .Width(36)
                            .Height(36)
                            .CornerRadius(10)
                            .Background(iconBackground)
                            .VAlign(VerticalAlignment.Top),
                        Factories.VStack(0,
                                Factories.TextBlock("STEP 02").FontSize(10).Bold().Foreground(labelForeground),
                                Factories.TextBlock("确认用户进组资格").FontSize(15).Bold().Foreground(Col.Tt("#0F172A")),
                                stateBody)
                            .HAlign(HorizontalAlignment.Stretch)))
                .Padding(18, 18, 18, 18)
                .Background(notMember ? Col.Of("#CCFFFBEB") : member ? Col.Of("#8CECFDF5") : Col.Of("#FFFFFF"))
                .BorderBrush(notMember ? Col.Of("#FCD34D") : member ? Col.Of("#A7F3D0") : Col.Of("#E2E8F0"))
                .BorderThickness(1, 1, 1, 1)
                .CornerRadius(16)
                .HAlign(HorizontalAlignment.Stretch);

            return Factories.Grid(
                    [GridSize.Px(32), GridSize.Star()],
                    [GridSize.Auto],
                    [
                        StepPill(2, Step2VisualState()).Grid(0, 0).VAlign(VerticalAlignment.Top),
                        card.Grid(0, 1)
                    ])
                .HAlign(HorizontalAlignment.Stretch);
        }

        // The invite button swaps its glyph and label while inviting, and it is disabled then and
        // for non-admins. InviteAsync repeats both checks.
        Element InviteButton()
        {
            return Factories.Button(
                    Factories.HStack(8,
                        VIcon.Glyph(inviting ? "\uE72C" : "\uE724", 14, null),
                        Factories.TextBlock(inviting ? "正在邀请..." : "立即邀请入组").FontSize(14).Bold()),
                    () => { _ = InviteAsync(); })
                .Padding(16, 10, 16, 10)
                .CornerRadius(12)
                .HAlign(HorizontalAlignment.Left)
                .IsEnabled(!inviting && Props.IsAdmin)
                .Resources(r => r
                    .Set("ButtonBackground", Col.Of("#D97706"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#B45309"))
                    .Set("ButtonBackgroundPressed", Col.Of("#B45309"))
                    .Set("ButtonForeground", Col.Tt("#FFFFFF"))
                    .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                    .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                    .Set("ButtonBorderBrush", Col.Of("#D97706"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#B45309"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#B45309"))
                    .Set("ButtonBackgroundDisabled", Col.Of("#CBD5E1"))
                    .Set("ButtonForegroundDisabled", Col.Tt("#FFFFFF"))
                    .Set("ButtonBorderBrushDisabled", Col.Of("#CBD5E1")))
                .AutomationName("node-user-invite");
        }

        // Builds Step 3: a header with the pending count, the node list, any submit error and the
        // submit button. Submitting needs member status, at least one selected id and no submit or
        // load in progress. While assignment is locked, the whole panel is faded, covered by
        // LockedOverlay and given a step pill.
        Element NodesPanel()
        {
            var rows = BuildNodeRows();
            var selectedIds = GetSelectedNodeIds();
            var canSubmit = canAssignNodes && selectedIds.Count > 0 && !assignLoading && !nodesLoading;

            var header = Factories.Grid(
                [GridSize.Star(), GridSize.Auto],
                [GridSize.Auto],
                [
                    Factories.HStack(8,
                            Factories.TextBlock("STEP 03")
                                .FontSize(10)
                                .Bold()
                                .Foreground(Col.Tt("#64748B"))
                                .VAlign(VerticalAlignment.Center),
                            Factories.TextBlock("选择节点")
                                .FontSize(14)
                                .Bold()
                                .Foreground(Col.Tt("#0F172A"))
                                .VAlign(VerticalAlignment.Center))
                        .VAlign(VerticalAlignment.Center)
                        .Grid(0, 0),
                    Factories.Border(Factories.TextBlock($"待添加 {selectedIds.Count} 个")
                            .FontSize(12)
                            .Bold()
                            .Foreground(Col.Tt("#075985")))
                        .Padding(10, 4, 10, 4)
                        .CornerRadius(999)
                        .Background(Col.Of("#F8FAFC"))
                        .Grid(0, 1)
                        .VAlign(VerticalAlignment.Center)
                ]);

            // Loading takes precedence over an error, an error over an empty list, and only then
            // are the rows listed in a scroll viewer.
            Element listContent = nodesLoading
                ? NodesSkeleton()
                : nodesError is not null
                    ? NodesError()
                    : rows.Count == 0
                        ? EmptyNodes()
                        : VScroll.Viewer(Factories.VStack(0, rows.Select(NodeRow).ToArray()));

            // The label shows the same count as the header, taken from GetSelectedNodeIds, so both
            // include the current device's node when it is checked and not yet in the group.
            var submitButton = Factories.Button(
                    Factories.HStack(8,
                        VIcon.Glyph(assignLoading ? "\uE72C" : "\uE710", 14, null),
                        Factories.TextBlock(
                                assignLoading ? "正在添加节点..." : $"添加 {selectedIds.Count} 个节点到当前组")
                            .FontSize(14).Bold()),
                    HandleSubmit)
                .Padding(16, 12, 16, 12)
                .CornerRadius(12)
                .HAlign(HorizontalAlignment.Stretch)
                .IsEnabled(canSubmit)
                .Resources(r => r
                    .Set("ButtonBackground", Col.Of("#075985"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#0C4A6E"))
                    .Set("ButtonBackgroundPressed", Col.Of("#0C4A6E"))
                    .Set("ButtonForeground", Col.Tt("#FFFFFF"))
                    .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                    .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                    .Set("ButtonBorderBrush", Col.Of("#075985"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#0C4A6E"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#0C4A6E"))
                    .Set("ButtonBackgroundDisabled", Col.Of("#CBD5E1"))
                    .Set("ButtonForegroundDisabled", Col.Tt("#FFFFFF"))
                    .Set("ButtonBorderBrushDisabled", Col.Of("#CBD5E1")))
                .Margin(0, 12, 0, 0)
                .AutomationName("node-user-submit");

            // The list area is fixed at 400 high whatever it contains; longer lists scroll inside
            // the viewer.
            var content = Factories.VStack(0,
                    header,
                    Factories.Border(listContent)
                        .Background(Col.Of("#FFFFFF"))
                        .Height(400)
                        .HAlign(HorizontalAlignment.Stretch),
                    Factories.When(assignError is not null, () => AssignError()),
                    submitButton)
                .HAlign(HorizontalAlignment.Stretch)
                .Opacity(canAssignNodes ? 1.0 : 0.45);

            // The overlay shares cell 0,0 with the content, so when locked it covers the list and
            // the button.
            var panel = Factories.Border(Factories.Grid([], [],
                    [
                        content.Grid(0, 0),
                        Factories.When(!canAssignNodes, () => LockedOverlay().Grid(0, 0))
                    ]))
                .Padding(18, 18, 18, 18)
                .Background(canAssignNodes ? Col.Of("#FFFFFF") : Col.Of("#CCF8FAFC"))
                .BorderBrush(Col.Of("#E2E8F0"))
                .BorderThickness(1, 1, 1, 1)
                .CornerRadius(16)
                .HAlign(HorizontalAlignment.Stretch);

            // Once assignment is possible, the panel is returned without the pill column and spans
            // the full width under MemberConfirmedCard.
            if (canAssignNodes)
            {
                return panel;
            }

            return Factories.Grid(
                    [GridSize.Px(32), GridSize.Star()],
                    [GridSize.Auto],
                    [
                        StepPill(3, Step3VisualState()).Grid(0, 0).VAlign(VerticalAlignment.Top),
                        panel.Grid(0, 1)
                    ])
                .HAlign(HorizontalAlignment.Stretch);
        }

        // Red box for a failed submit, shown only while assignError is set.
        Element AssignError()
        {
            return Factories.Border(Factories.Grid(
                        [GridSize.Auto, GridSize.Star()],
                        [GridSize.Auto],
                        [
                            VIcon.Glyph("\uE7BA", 14, Col.Tt("#BE123C"))
                                .Grid(0, 0)
                                .VAlign(VerticalAlignment.Top),
                            Factories.TextBlock(assignError ?? "")
                                .FontSize(14)
                                .Foreground(Col.Tt("#BE123C"))
                                .TextWrapping(TextWrapping.Wrap)
                                .Grid(0, 1)
                                .Margin(8, 0, 0, 0)
                        ]))
                .Padding(12, 12, 12, 12)
                .Background(Col.Of("#FFF1F2"))
                .BorderBrush(Col.Of("#FECDD3"))
                .BorderThickness(1, 1, 1, 1)
                .CornerRadius(12)
                .Margin(0, 12, 0, 0)
                .HAlign(HorizontalAlignment.Stretch);
        }

        // Replaces the list when loading nodes failed. Its retry button reruns LoadUserNodesAsync.
        Element NodesError()
        {
            return Factories.Border(Factories.Grid(
                        [GridSize.Auto, GridSize.Star(), GridSize.Auto],
                        [GridSize.Auto],
                        [
                            VIcon.Glyph("\uE7BA", 14, Col.Tt("#E11D48"))
                                .Grid(0, 0)
                                .VAlign(VerticalAlignment.Top),
                            Factories.TextBlock(nodesError ?? "")
                                .FontSize(12)
                                .Foreground(Col.Tt("#BE123C"))
                                .TextWrapping(TextWrapping.Wrap)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 1)
                                .Margin(8, 0, 8, 0),
                            Factories.Button(Factories.TextBlock("重试").FontSize(12).Bold(), HandleRetryNodes)
                                .Resources(r => r
                                    .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                                    .Set("ButtonBackgroundPointerOver", Col.Of("#00FFFFFF"))
                                    .Set("ButtonBackgroundPressed", Col.Of("#00FFFFFF"))
                                    .Set("ButtonForeground", Col.Tt("#BE123C"))
                                    .Set("ButtonForegroundPointerOver", Col.Tt("#9F1239"))
                                    .Set("ButtonForegroundPressed", Col.Tt("#9F1239"))
                                    .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                                    .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                                    .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))
                                .VAlign(VerticalAlignment.Top)
                                .Grid(0, 2)
                        ]))
                .Padding(16, 16, 16, 16)
                .Background(Col.Of("#FFF1F2"))
                .BorderBrush(Col.Of("#FECDD3"))
                .BorderThickness(1, 1, 1, 1)
                .CornerRadius(12)
                .HAlign(HorizontalAlignment.Stretch);
        }

        // Renders one node as a full-width button with a checkbox, an icon, the name with a
        // current-device badge, the id, an optional IP and a membership badge. Clicking toggles
        // the row through ToggleNodeRow, which ignores rows already in the group. Those rows keep
        // a tinted background in every pointer state.
        Element NodeRow(NodeRowItem row)
        {
            var selected = IsNodeSelected(row);

            // The check glyph is always drawn in white. An unselected box has a white background,
            // so the glyph is visible only when the row is selected.
            var checkbox = Factories.Border(VIcon.Glyph("\uE73E", 10, Col.Tt("#FFFFFF")).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                .Width(20)
                .Height(20)
                .CornerRadius(4)
                .Background(selected ? Col.Of("#0369A1") : Col.Of("#FFFFFF"))
                .BorderBrush(selected ? Col.Of("#0369A1") : Col.Of("#CBD5E1"))
                .BorderThickness(1, 1, 1, 1)
                .VAlign(VerticalAlignment.Center);

            var member = Factories.Border(
                    Factories.TextBlock(row.InGroup ? "已加入" : "未加入")
                        .FontSize(11)
                        .Bold()
                        .Foreground(row.InGroup ? Col.Tt("#047857") : Col.Tt("#B45309")))
                .Padding(8, 3, 8, 3)
                .CornerRadius(999)
                .Background(row.InGroup ? Col.Of("#D1FAE5") : Col.Of("#FEF3C7"))
                .VAlign(VerticalAlignment.Center);

            return Factories.Button(
                    Factories.Grid([GridSize.Auto, GridSize.Auto, GridSize.Star(), GridSize.Auto, GridSize.Auto],
                            [GridSize.Auto],
                            [
                                checkbox.Grid(0, 0),
                                Factories.Border(
                                        VIcon.Glyph("\uE770", 14, Col.Tt("#64748B"))
                                            .HAlign(HorizontalAlignment.Center)
                                            .VAlign(VerticalAlignment.Center))
                                    .Width(36)
                                    .Height(36)
                                    .CornerRadius(8)
                                    .Background(Col.Of("#F1F5F9"))
                                    .Grid(0, 1),
                                Factories.VStack(2,
                                        Factories.HStack(6,
                                            Factories.TextBlock(row.Name)
                                                .FontSize(14).Bold()
                                                .Foreground(Col.Tt("#1E293B"))
                                                .TextTrimming(TextTrimming.CharacterEllipsis)
                                                .MaxLines(1),
                                            Factories.When(row.IsCurrent,
                                                () => Factories.Border(
                                                        Factories.TextBlock("当前设备")
                                                            .FontSize(10).Bold()
                                                            .Foreground(Col.Tt("#075985")))
                                                    .Padding(6, 2, 6, 2)
                                                    .CornerRadius(4)
                                                    .Background(Col.Of("#E0F2FE")).VAlign(VerticalAlignment.Center))
                                        ).VAlign(VerticalAlignment.Center),
                                        Factories.TextBlock(row.Id)
                                            .FontSize(12)
                                            .Foreground(Col.Tt("#64748B"))
                                    )
                                    .VAlign(VerticalAlignment.Center)
                                    .Grid(0, 2)
                                    .Margin(0, 0, 12, 0),
                                Factories.When(row.Ip.Length > 0,
                                        () => Factories.TextBlock(row.Ip)
                                            .FontSize(12)
                                            .SemiBold()
                                            .Foreground(Col.Tt("#94A3B8"))
                                            .VAlign(VerticalAlignment.Center)
                                            .Grid(0, 3)),
                                member.Grid(0, 4)
                            ])
                        .HAlign(HorizontalAlignment.Stretch),
                    () => ToggleNodeRow(row))
                .Padding(16, 12, 16, 12)
                .HAlign(HorizontalAlignment.Stretch)
                .HorizontalContentAlignment(HorizontalAlignment.Stretch)
                .Resources(r => r
                    .Set("ButtonBackground", row.InGroup ? Col.Of("#66ECFDF5") : Col.Of("#00FFFFFF"))
                    .Set("ButtonBackgroundPointerOver", row.InGroup ? Col.Of("#66ECFDF5") : Col.Of("#99F0F9FF"))
                    .Set("ButtonBackgroundPressed", row.InGroup ? Col.Of("#66ECFDF5") : Col.Of("#99F0F9FF"))
                    .Set("ButtonBorderBrush", Col.Of("#F1F5F9"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#F1F5F9"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#F1F5F9")))
                .AutomationName($"node-user-row-{row.Id}");
        }

        // Turns the loaded nodes into display rows. When the current device's id is known but
        // missing from the list, a placeholder row is added so the node can still be selected.
        // Rows not in the group come first, the current device comes first among equals, and names
        // break remaining ties. Example: X in the group, and Y and current C both outside it, sort
        // as C, Y, X.
        List<NodeRowItem> BuildNodeRows()
        {
            var rows = nodes.Select(node =>
                {
                    var id = NormalizeId(node.FeatureobjIdText);
                    return new NodeRowItem(
                        id,
                        ResolveNodeDisplayName(node),
                        node.IpAddress ?? string.Empty,
                        groupNodeIds.Contains(id),
                        id == currentNodeIdNorm);
                })
                .ToList();

            if (currentNodeIdNorm.Length > 0 &&
                !rows.Any(r => r.IsCurrent))
            {
                rows.Add(new NodeRowItem(
                    currentNodeIdNorm,
                    "当前设备节点",
                    string.Empty,
                    currentNodeAlreadyInGroup,
                    true));
            }

            rows.Sort((a, b) =>
            {
                if (a.InGroup != b.InGroup)
                {
                    return a.InGroup ? 1 : -1;
                }

                if (a.IsCurrent != b.IsCurrent)
                {
                    return a.IsCurrent ? -1 : 1;
                }

                // Names break ties with the zh-CN comparer. List.Sort is not stable, so rows with
                // equal names have no guaranteed order.
                return ZhNameComparer.Compare(a.Name, b.Name);
            });
            return rows;
        }

        // Merges both selections into one ordinal set. The current node counts only when it is not
        // in the group, is checked and has an id. Blank ids from selectedOther are skipped, and
        // duplicates collapse. Example: currentSelected true, current N1 not in the group, and
        // selectedOther holding N2 and N1 give N1 and N2, a count of 2.
        HashSet<string> GetSelectedNodeIds()
        {
            var selectedIds = new HashSet<string>(StringComparer.Ordinal);
            if (!currentNodeAlreadyInGroup && currentSelected && currentNodeIdNorm.Length > 0)
            {
                selectedIds.Add(currentNodeIdNorm);
            }

            foreach (var id in selectedOther)
            {
                if (id.Length > 0)
                {
                    selectedIds.Add(id);
                }
            }

            return selectedIds;
        }

        // The current device's row reads currentSelected, and every other row reads membership in
        // selectedOther.
        bool IsNodeSelected(NodeRowItem row)
        {
            return row.IsCurrent ? currentSelected : selectedOther.Contains(row.Id);
        }

        // Rows already in the group cannot be toggled. The current row flips currentSelected, and
        // other rows are added or removed. A new set is built, so the state setter receives a
        // different instance.
        void ToggleNodeRow(NodeRowItem row)
        {
            if (row.InGroup)
            {
                return;
            }

            if (row.IsCurrent)
            {
                setCurrentSelected(!currentSelected);
                return;
            }

            var nextSelected = new HashSet<string>(selectedOther, StringComparer.Ordinal);
            // HashSet.Add returns false for an id that is already present, and that turns the add
            // into a removal.
            if (!nextSelected.Add(row.Id))
            {
                nextSelected.Remove(row.Id);
            }

            setSelectedOther(nextSelected);
        }

        // Only admins get the two tabs. Others get an empty grid, and since nothing else changes
        // view, they always see the manage content.
        Element tabs = Props.IsAdmin
            ? Factories.Grid(
                    [GridSize.Star(), GridSize.Star()],
                    [],
                    [
                        TabButton("成员与节点", "\uE716", "manage").Grid(0, 0),
                        TabButton("分享我的节点", "\uE72D", "share").Grid(0, 1)
                    ])
                .Padding(24, 8, 24, 8)
                .Background(Col.Of("#F8FAFC"))
                .BorderBrush(Col.Of("#E2E8F0"))
                .BorderThickness(0, 0, 0, 1)
            : Factories.Grid([], [], []);

        Element content = view == "share" ? ShareManageView() : ManageMembersView();

        // The dialog is a three-row grid of header, tabs and content, capped at 820 high.
        // HandleClose is also passed to the overlay as its close action.
        return VDialog.Overlay(
            Factories.Border(Factories.Grid([GridSize.Star()], [GridSize.Auto, GridSize.Auto, GridSize.Star()], [
                        DialogHeader().Grid(0, 0),
                        tabs.Grid(1, 0),
                        content.Grid(2, 0)
                    ]))
                .Width(672)
                .MaxHeight(820)
                .Margin(0, 16, 0, 16)
                .Background(Col.Of("#FFFFFF"))
                .CornerRadius(8)
                .AutomationName("node-user-manage-dialog"),
            HandleClose,
            "node-user-manage-mask");
    }

    /// <summary>
    /// Builds the circle for a step. complete shows a check on green, locked shows a glyph on grey,
    /// and idle shows a grey number. Any other value, including active, shows a white number on
    /// blue, and active alone also gets a 42 pixel halo around the 32 pixel circle.
    /// </summary>
    private static Element StepPill(int number, string state)
    {
        Element inner = state == "complete"
            ? CircularIconButton(Col.Of("#059669"), Col.Of("#059669"), VIcon.Glyph("\uE73E", 12, Col.Tt("#FFFFFF")))
            : state == "locked"
                ? CircularIconButton(Col.Of("#F1F5F9"), Col.Of("#E2E8F0"), VIcon.Glyph("\uE72E", 10, Col.Tt("#94A3B8")))
                : state == "idle"
                    ? CircularIconButton(Col.Of("#FFFFFF"), Col.Of("#CBD5E1"), Factories.TextBlock(number.ToString())
                        .FontSize(12).Bold().Foreground(Col.Tt("#64748B")))
                    : CircularIconButton(Col.Of("#0369A1"), Col.Of("#0369A1"), Factories.TextBlock(number.ToString())
                        .FontSize(12).Bold().Foreground(Col.Tt("#FFFFFF")));

        if (state == "active")
        {
            inner = Factories.Border(inner)
                .Width(42)
                .Height(42)
                .CornerRadius(21)
                .Background(Col.Of("#1F0EA5E9"));
        }

        return inner;
    }

    /// <summary>
    /// Wraps inner, centered, in a 32 pixel circle with the given fill and border. It returns a
    /// Border with no click handler.
    /// </summary>
    private static Element CircularIconButton(string background, string borderColor, Element inner)
    {
        return Factories.Border(inner.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
            .Width(32)
            .Height(32)
            .CornerRadius(16)
            .Background(background)
            .BorderBrush(borderColor)
            .BorderThickness(1, 1, 1, 1);
    }

    /// <summary>
    /// Small outlined button, used in Step 1 for returning to the current user.
    /// </summary>
    private static Element SecondaryButton(string glyph, string label, Action onClick, string automationName)
    {
        return Factories.Button(
                Factories.HStack(6,
                    VIcon.Glyph(glyph, 10, null),
                    Factories.TextBlock(label).FontSize(12).Bold()),
                onClick)
            .Padding(10, 6, 10, 6)
            .CornerRadius(8)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#FFFFFF"))
                .Set("ButtonBackgroundPressed", Col.Of("#FFFFFF"))
                .Set("ButtonForeground", Col.Tt("#475569"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#075985"))
                .Set("ButtonForegroundPressed", Col.Tt("#075985"))
                .Set("ButtonBorderBrush", Col.Of("#E2E8F0"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#BAE6FD"))
                .Set("ButtonBorderBrushPressed", Col.Of("#BAE6FD")))
            .AutomationName(automationName);
    }

    /// <summary>
    /// Shared error box with a title, a message and a retry button, used for the membership check
    /// and for the lookup. automationName is placed on the retry button.
    /// </summary>
    private static Element ErrorState(string title, string message, Action onRetry, string automationName)
    {
        return Factories.Border(Factories.Grid(
                    [GridSize.Auto, GridSize.Star(), GridSize.Auto],
                    [GridSize.Auto],
                    [
                        VIcon.Glyph("\uE7BA", 14, Col.Tt("#E11D48"))
                            .Grid(0, 0)
                            .VAlign(VerticalAlignment.Top),
                        Factories.VStack(2,
                                Factories.TextBlock(title).FontSize(14).Bold().Foreground(Col.Tt("#9F1239")),
                                Factories.TextBlock(message)
                                    .FontSize(12)
                                    .Foreground(Col.Tt("#BE123C"))
                                    .TextWrapping(TextWrapping.Wrap))
                            .Grid(0, 1)
                            .Margin(12, 0, 12, 0),
                        Factories.Button(Factories.TextBlock("重试").FontSize(12).Bold(), onRetry)
                            .Resources(r => r
                                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                                .Set("ButtonBackgroundPointerOver", Col.Of("#00FFFFFF"))
                                .Set("ButtonBackgroundPressed", Col.Of("#00FFFFFF"))
                                .Set("ButtonForeground", Col.Tt("#BE123C"))
                                .Set("ButtonForegroundPointerOver", Col.Tt("#9F1239"))
                                .Set("ButtonForegroundPressed", Col.Tt("#9F1239"))
                                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))
                            .VAlign(VerticalAlignment.Top)
                            .Grid(0, 2)
                            .AutomationName(automationName)
                    ]))
            .Padding(14, 14, 14, 14)
            .Background(Col.Of("#FFF1F2"))
            .BorderBrush(Col.Of("#FECDD3"))
            .BorderThickness(1, 1, 1, 1)
            .CornerRadius(12)
            .HAlign(HorizontalAlignment.Stretch);
    }

    /// <summary>
    /// Two grey bars shown while the membership check or a lookup is running.
    /// </summary>
    private static Element CheckLoadingSkeleton()
    {
        return Factories.VStack(8,
            Factories.Border(Factories.Empty())
                .Height(12)
                .CornerRadius(6)
                .Background(Col.Of("#E2E8F0"))
                .HAlign(HorizontalAlignment.Left)
                .Width(200),
            Factories.Border(Factories.Empty())
                .Height(12)
                .CornerRadius(6)
                .Background(Col.Of("#E2E8F0"))
                .HAlign(HorizontalAlignment.Left)
                .Width(400));
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is removed. Case is kept, so ids compare
    /// case-sensitively everywhere except in the OrdinalIgnoreCase group-id set. Example: " n1 "
    /// becomes "n1".
    /// </summary>
    private static string NormalizeId(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Returns the exception message unless it is null, empty or whitespace, in which case fallback
    /// is returned.
    /// </summary>
    private static string FormatError(Exception ex, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(ex.Message))
        {
            return ex.Message;
        }

        return fallback;
    }

    /// <summary>
    /// Uses the first non-null of Memo, FeatureobjName and NodeName, trimmed. Because ?? skips only
    /// null, a Memo that is empty or whitespace is still chosen. It then trims to empty, and the
    /// normalized id is shown without the other names being tried.
    /// </summary>
    private static string ResolveNodeDisplayName(ClientNode node)
    {
        var display = (node.Memo ?? node.FeatureobjName ?? node.NodeName ?? string.Empty).Trim();
        return display.Length > 0 ? display : NormalizeId(node.FeatureobjIdText);
    }

    /// <summary>
    /// Three placeholder rows shown in the list area while nodes load.
    /// </summary>
    private static Element NodesSkeleton()
    {
        return Factories.VStack(0, NodeSkeletonRow(), NodeSkeletonRow(), NodeSkeletonRow());
    }

    private static Element NodeSkeletonRow()
    {
        return Factories.Border(Factories.HStack(12,
                    Factories.Border(Factories.Empty())
                        .Width(36)
                        .Height(36)
                        .CornerRadius(8)
                        .Background(Col.Of("#E2E8F0")),
                    Factories.VStack(8,
                            Factories.Border(Factories.Empty())
                                .Height(12)
                                .CornerRadius(6)
                                .Background(Col.Of("#E2E8F0"))
                                .Width(140)
                                .HAlign(HorizontalAlignment.Left),
                            Factories.Border(Factories.Empty())
                                .Height(12)
                                .CornerRadius(6)
                                .Background(Col.Of("#E2E8F0"))
                                .Width(220)
                                .HAlign(HorizontalAlignment.Left))
                        .VAlign(VerticalAlignment.Center)))
            .Padding(16, 12, 16, 12)
            .BorderBrush(Col.Of("#F1F5F9"))
            .BorderThickness(0, 0, 0, 1)
            .HAlign(HorizontalAlignment.Stretch);
    }

    /// <summary>
    /// Shown when there are no rows, which happens only when no nodes were loaded and the current
    /// node id is blank, since BuildNodeRows otherwise adds a current-device row.
    /// </summary>
    private static Element EmptyNodes()
    {
        return Factories.VStack(12,
                VIcon.Glyph("\uE8FD", 24, Col.Tt("#CBD5E1"))
                    .HAlign(HorizontalAlignment.Center),
                Factories.TextBlock("没有发现可展示的节点")
                    .FontSize(14)
                    .SemiBold()
                    .Foreground(Col.Tt("#64748B"))
                    .HAlign(HorizontalAlignment.Center))
            .Padding(32, 32, 32, 32)
            .HAlign(HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Center);
    }

    /// <summary>
    /// Semi-transparent cover with a centered note, drawn over the node panel until the target user
    /// is confirmed as a member.
    /// </summary>
    private static Element LockedOverlay()
    {
        return Factories.Border(Factories.Grid(
                [GridSize.Star()],
                [GridSize.Star()],
                [
                    Factories.Border(Factories.HStack(6,
                                VIcon.Glyph("\uE72E", 12, Col.Tt("#64748B")),
                                Factories.TextBlock("请先完成用户资格确认")
                                    .FontSize(12)
                                    .Bold()
                                    .Foreground(Col.Tt("#64748B"))))
                        .Padding(12, 6, 12, 6)
                        .CornerRadius(999)
                        .Background(Col.Of("#FFFFFF"))
                        .BorderBrush(Col.Of("#E2E8F0"))
                        .BorderThickness(1, 1, 1, 1)
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center)
                        .Grid(0, 0)
                ]))
            .Background(Col.Of("#8CFFFFFF"));
    }

    /// <summary>
    /// Display model for one node row. Id is normalized, Ip is empty when unknown, InGroup comes
    /// from groupNodeIds, and IsCurrent marks the current device's node.
    /// </summary>
    private sealed record NodeRowItem(string Id, string Name, string Ip, bool InGroup, bool IsCurrent);
}
