/*
 * Props for the first-join connect modal: group name, auto-connect flag, async join and connect
 * actions, and cancel and close callbacks.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace ZalraDex.Pages.DnetList;

internal sealed record FirstJoinConnectModalProps(
	string GroupName,
	bool AutoConnect,
	Func<Task> OnJoin,
	Func<Task> OnConnect,
	Action OnCancel,
	Action OnClose);
