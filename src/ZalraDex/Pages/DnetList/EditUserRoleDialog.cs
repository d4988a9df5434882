/*
 * Declares the props record for a dialog that edits a group user's role.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.App;
using ZalraDex.Components;
using ZalraDex.Models;

namespace ZalraDex.Pages.DnetList;

internal sealed record EditUserRoleProps(long GroupId, GroupUser User, Action OnClose, Action OnSaved);
