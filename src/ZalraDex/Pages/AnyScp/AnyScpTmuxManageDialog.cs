/*
 * Builds a WinUI dialog body for managing the tmux sessions of one saved host: a name box with
 * create and refresh buttons, a notice area, and a list of session rows with rename and delete
 * actions. The class never talks to tmux itself. The host code pushes state in through the Set*
 * methods, and the dialog raises events (open, refresh, rename, delete, dismiss) for the host to
 * act on. Every Set* call stores its value and calls Render, which rebuilds the notice and every
 * list row from the fields. Row-local edit state therefore lives in fields, not in the controls,
 * so it survives these rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Models;
using ZalraDex.Services.AnyScp;
using Windows.System;
using Windows.UI;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// Holds no session data of its own beyond what the host last pushed. Render always rebuilds the
/// visuals from the fields, so the host can call the setters in any order.
/// </summary>
public sealed class AnyScpTmuxManageDialog
{
	/// <summary>
	/// Static brushes are shared by every instance of the dialog and are never mutated, only
	/// assigned to control properties.
	/// </summary>
	private static readonly Brush Slate200Brush = new SolidColorBrush(Color.FromArgb(255, 226, 232, 240));
	private static readonly Brush Slate300Brush = new SolidColorBrush(Color.FromArgb(255, 203, 213, 225));
	private static readonly Brush Slate400Brush = new SolidColorBrush(Color.FromArgb(255, 148, 163, 184));
	private static readonly Brush Slate500Brush = new SolidColorBrush(Color.FromArgb(255, 100, 116, 139));
	private static readonly Brush Slate600Brush = new SolidColorBrush(Color.FromArgb(255, 71, 85, 105));
	private static readonly Brush Slate700Brush = new SolidColorBrush(Color.FromArgb(255, 51, 65, 85));
	private static readonly Brush Slate50Brush = new SolidColorBrush(Color.FromArgb(255, 248, 250, 252));
	private static readonly Brush Sky200Brush = new SolidColorBrush(Color.FromArgb(255, 186, 230, 253));
	private static readonly Brush Sky300Brush = new SolidColorBrush(Color.FromArgb(255, 125, 211, 252));
	private static readonly Brush Sky700Brush = new SolidColorBrush(Color.FromArgb(255, 3, 105, 161));
	private static readonly Brush Sky800HoverBrush = new SolidColorBrush(Color.FromArgb(255, 7, 89, 133));
	private static readonly Brush Sky50Brush = new SolidColorBrush(Color.FromArgb(255, 240, 249, 255));
	private static readonly Brush WhiteBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
	private static readonly Brush Red300Brush = new SolidColorBrush(Color.FromArgb(255, 252, 165, 165));
	private static readonly Brush Red400Brush = new SolidColorBrush(Color.FromArgb(255, 248, 113, 113));
	private static readonly Brush Red200Brush = new SolidColorBrush(Color.FromArgb(255, 254, 202, 202));
	private static readonly Brush Red50Brush = new SolidColorBrush(Color.FromArgb(255, 254, 242, 242));
	private static readonly Brush Red700Brush = new SolidColorBrush(Color.FromArgb(255, 185, 28, 28));
	private static readonly Brush Amber200Brush = new SolidColorBrush(Color.FromArgb(255, 253, 230, 138));
	private static readonly Brush Amber50Brush = new SolidColorBrush(Color.FromArgb(255, 255, 251, 235));
	private static readonly Brush Amber700Brush = new SolidColorBrush(Color.FromArgb(255, 180, 83, 9));
	private static readonly Brush Emerald700Brush = new SolidColorBrush(Color.FromArgb(255, 4, 120, 87));
	private static readonly Brush Emerald50Brush = new SolidColorBrush(Color.FromArgb(255, 236, 253, 245));
	/// <summary>
	/// Passed to every AnyScpTmux.SameName and DisplayName call, so name comparison and display can
	/// depend on the host.
	/// </summary>
	private readonly SavedHost _host;
	private readonly AnyScpDialogPanel _panel;
	private readonly TextBox _newNameBox;
	private readonly Button _createButton;
	private readonly StackPanel _noticeArea;
	private readonly StackPanel _listArea;
	private readonly TextBlock _countText;
	/// <summary>
	/// Replaced wholesale by SetSessions. Duplicate checks, the count text and the rows all read
	/// this list.
	/// </summary>
	private List<TmuxSessionInfo> _sessions = new List<TmuxSessionInfo>();
	private bool _loading;
	private string? _error;
	/// <summary>
	/// Name of the row currently in rename mode, or null. Rows compare it to session names with
	/// plain string equality, not SameName.
	/// </summary>
	private string? _editingName;
	/// <summary>
	/// Holds the rename text typed so far. A Render that happens while editing rebuilds the edit
	/// box from this value instead of losing the typed text.
	/// </summary>
	private string? _editingValue;
	/// <summary>
	/// Session marked as current. It is matched with SameName, so a row highlights even if the two
	/// names differ only in ways SameName ignores.
	/// </summary>
	private string? _currentSessionName;
	/// <summary>
	/// Session with an action in progress. Its row's save, rename and delete buttons are disabled,
	/// but clicking the row still opens it.
	/// </summary>
	private string? _actionSessionName;
	public AnyScpDialogPanel Panel => _panel;

	/// <summary>
	/// Raised with the trimmed new name from the create box, or with an existing session's name
	/// when its row is clicked.
	/// </summary>
	public event Action<string>? OpenRequested;
	public event Action? RefreshRequested;
	/// <summary>
	/// Arguments are the old session name and the new text, untrimmed. Editing mode is not left
	/// automatically; the host must call EndRename.
	/// </summary>
	public event Action<string, string>? RenameRequested;
	/// <summary>
	/// Raised only after the user confirms the delete dialog.
	/// </summary>
	public event Action<string>? DeleteRequested;
	public event Action? Dismissed;
	/// <summary>
	/// Builds the whole control tree once. Later updates only touch the notice area, the list area,
	/// the count text and the create button state.
	/// </summary>
	public AnyScpTmuxManageDialog(SavedHost host, string subtitle)
	{
		TextBox newNameBox = new TextBox();
		newNameBox.Height = 40.0;
		newNameBox.MinWidth = 0.0;
		newNameBox.PlaceholderText = "输入新的 Tmux 会话名";
		newNameBox.FontWeight = FontWeights.SemiBold;
		newNameBox.Foreground = Slate700Brush;
		_newNameBox = newNameBox;
		_noticeArea = new StackPanel
		{
			Spacing = 0.0
		};
		_listArea = new StackPanel
		{
			Spacing = 8.0
		};
		_countText = new TextBlock
		{
			FontSize = 15.0,
			FontWeight = FontWeights.SemiBold,
			Foreground = Slate400Brush
		};
		_host = host;
		// Typing only updates the box border, the create button and the notice; it does not
		// rebuild the session list.
		_newNameBox.TextChanged += delegate
		{
			RefreshNewNameState();
		};
		// Enter runs the same checks as the create button's enabled state, so it cannot open an
		// empty or duplicate name while the button is disabled.
		_newNameBox.KeyDown += delegate(object _, KeyRoutedEventArgs e)
		{
			if (e.Key == VirtualKey.Enter)
			{
				_ = OpenNewAsync();
			}
		};
		Button createButton = new Button();
		createButton.Height = 40.0;
		createButton.Padding = new Thickness(12.0, 0.0, 12.0, 0.0);
		createButton.CornerRadius = new CornerRadius(6.0);
		createButton.Background = Sky700Brush;
		createButton.BorderThickness = new Thickness(0.0);
		createButton.FontWeight = FontWeights.Bold;
		createButton.Foreground = WhiteBrush;
		createButton.Content = new TextBlock
		{
			Text = "新建并打开"
		};
		_createButton = createButton;
		// The hover colour is applied only while the button is enabled. Leaving always restores
		// the base colour.
		_createButton.PointerEntered += delegate(object _, PointerRoutedEventArgs _)
		{
			if (_createButton.IsEnabled)
			{
				_createButton.Background = Sky800HoverBrush;
			}
		};
		_createButton.PointerExited += delegate
		{
			_createButton.Background = Sky700Brush;
		};
		_createButton.Click += delegate
		{
			_ = OpenNewAsync();
		};
		Button refreshButton = new Button();
		refreshButton.Height = 40.0;
		refreshButton.Padding = new Thickness(12.0, 0.0, 12.0, 0.0);
		refreshButton.CornerRadius = new CornerRadius(6.0);
		refreshButton.Background = WhiteBrush;
		refreshButton.BorderBrush = Slate300Brush;
		refreshButton.BorderThickness = new Thickness(1.0);
		refreshButton.FontWeight = FontWeights.Bold;
		refreshButton.Foreground = Slate600Brush;
		refreshButton.Content = new TextBlock
		{
			Text = "刷新"
		};
		// Refresh only raises an event. Reloading and the SetLoading/SetSessions calls are left to
		// the subscriber.
		refreshButton.Click += delegate
		{
			this.RefreshRequested?.Invoke();
		};
		Grid inputRow = new Grid
		{
			ColumnSpacing = 8.0
		};
		inputRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		inputRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		inputRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		PaneButtonExtensions.AddColumnChild(inputRow, 0, _newNameBox, VerticalAlignment.Stretch);
		PaneButtonExtensions.AddColumnChild(inputRow, 1, _createButton, VerticalAlignment.Stretch);
		PaneButtonExtensions.AddColumnChild(inputRow, 2, refreshButton, VerticalAlignment.Stretch);
		Grid listHeader = new Grid();
		listHeader.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
		listHeader.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		listHeader.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		PaneButtonExtensions.AddColumnChild(listHeader, 0, new TextBlock
		{
			Text = "已有会话",
			FontSize = 15.0,
			FontWeight = FontWeights.ExtraBold,
			Foreground = Slate600Brush
		}, VerticalAlignment.Stretch);
		PaneButtonExtensions.AddColumnChild(listHeader, 1, _countText, VerticalAlignment.Stretch);
		StackPanel body = new StackPanel
		{
			Spacing = 16.0
		};
		body.Children.Add(inputRow);
		body.Children.Add(_noticeArea);
		StackPanel listSection = new StackPanel();
		listSection.Children.Add(listHeader);
		listSection.Children.Add(_listArea);
		body.Children.Add(listSection);
		// Closing the panel is forwarded as Dismissed; the dialog holds no other teardown.
		_panel = new AnyScpDialogPanel("Tmux 会话", subtitle, "\uE823", 736.0)
		{
			BodyContent = body
		};
		_panel.CloseRequested += delegate
		{
			this.Dismissed?.Invoke();
		};
		// Initial render with no sessions and an empty name leaves create disabled and shows "0"
		// in the count.
		Render();
	}

	public void SetLoading(bool loading)
	{
		_loading = loading;
		Render();
	}

	/// <summary>
	/// An error stays shown until SetError is called with an empty string. While it is set it hides
	/// the duplicate-name warning.
	/// </summary>
	public void SetError(string error)
	{
		_error = error;
		Render();
	}

	/// <summary>
	/// ToList copies the input, so later changes to the caller's collection do not affect the
	/// dialog until SetSessions is called again.
	/// </summary>
	public void SetSessions(IReadOnlyList<TmuxSessionInfo> sessions)
	{
		_sessions = sessions.ToList();
		Render();
	}

	public void SetCurrentSessionName(string name)
	{
		_currentSessionName = name;
		Render();
	}

	public void SetActionSessionName(string name)
	{
		_actionSessionName = name;
		Render();
	}

	/// <summary>
	/// Host's way to leave rename mode, for example after a rename has finished. Local Enter and
	/// the save button do not leave it themselves.
	/// </summary>
	public void EndRename()
	{
		_editingName = null;
		_editingValue = null;
		Render();
	}

	/// <summary>
	/// Setting Text raises the box's TextChanged, which runs RefreshNewNameState for the new value.
	/// </summary>
	public void SetNewName(string value)
	{
		_newNameBox.Text = value;
	}

	/// <summary>
	/// Trimmed, so a name of only spaces reads as empty here and in the create checks.
	/// </summary>
	public string CurrentNewName => _newNameBox.Text.Trim();

	/// <summary>
	/// Marked async but completes synchronously. The trimmed name must be non-empty and must not
	/// match any listed session under SameName, and nothing runs while loading.
	/// </summary>
	private async Task OpenNewAsync()
	{
		string name = _newNameBox.Text.Trim();
		if (!_loading && name.Length != 0 && !IsDuplicated(name))
		{
			OpenRequested?.Invoke(name);
		}
	}

	/// <summary>
	/// Existing sessions open even when they are current or busy; only loading blocks them.
	/// </summary>
	private void OpenSession(string name)
	{
		if (!_loading)
		{
			OpenRequested?.Invoke(name);
		}
	}

	/// <summary>
	/// The duplicate check runs against the last pushed session list. Example: if sessions contain
	/// "dev" and SameName treats "dev" and the typed "dev" as equal, create is blocked and the
	/// amber notice shows.
	/// </summary>
	private bool IsDuplicated(string name)
	{
		return _sessions.Any((TmuxSessionInfo session) => AnyScpTmux.SameName(session.Name, name, _host));
	}

	private bool IsCurrent(string name)
	{
		return _currentSessionName != null && AnyScpTmux.SameName(name, _currentSessionName, _host);
	}

	/// <summary>
	/// Lighter than Render: it updates the border, the button and the notice but leaves the list
	/// rows intact, so an open rename box is not rebuilt on every keystroke.
	/// </summary>
	private void RefreshNewNameState()
	{
		bool duplicated = IsDuplicated(_newNameBox.Text.Trim());
		_newNameBox.BorderBrush = (duplicated ? Red300Brush : Slate300Brush);
		_createButton.IsEnabled = !_loading && _newNameBox.Text.Trim().Length > 0 && !duplicated;
		RenderNotice();
	}

	/// <summary>
	/// The create button rule here matches RefreshNewNameState and OpenNewAsync. Changing one
	/// without the others makes the button state and the Enter-key behaviour disagree.
	/// </summary>
	private void Render()
	{
		_createButton.IsEnabled = !_loading && _newNameBox.Text.Trim().Length > 0 && !IsDuplicated(_newNameBox.Text.Trim());
		RenderNotice();
		RenderList();
	}

	/// <summary>
	/// At most one notice shows at a time, and the error takes priority over the duplicate warning.
	/// </summary>
	private void RenderNotice()
	{
		_noticeArea.Children.Clear();
		string? error;
		// Null and empty errors are both treated as no error.
		if ((error = _error) != null && error.Length > 0)
		{
			_noticeArea.Children.Add(NoticeBar(error, Red200Brush, Red50Brush, Red700Brush));
		}
		else if (IsDuplicated(_newNameBox.Text.Trim()))
		{
			_noticeArea.Children.Add(NoticeBar("这个 Tmux 会话已存在，请换一个名称，或直接点击下方已有会话进入。", Amber200Brush, Amber50Brush, Amber700Brush));
		}
	}

	/// <summary>
	/// Builds a rounded, bordered bar with wrapping text. Callers pass the border, background and
	/// text colours.
	/// </summary>
	private static Border NoticeBar(string text, Brush border, Brush background, Brush foreground)
	{
		Border bar = new Border
		{
			CornerRadius = new CornerRadius(6.0),
			BorderBrush = border,
			BorderThickness = new Thickness(1.0),
			Background = background,
			Padding = new Thickness(12.0, 8.0, 12.0, 8.0)
		};
		TextBlock textBlock = new TextBlock();
		textBlock.Text = text;
		textBlock.FontSize = 14.0;
		textBlock.FontWeight = FontWeights.SemiBold;
		textBlock.Foreground = foreground;
		textBlock.TextWrapping = TextWrapping.Wrap;
		bar.Child = textBlock;
		return bar;
	}

	/// <summary>
	/// The count always reflects _sessions even while the loading placeholder hides the rows. For
	/// example, 3 sessions give "3 个".
	/// </summary>
	private void RenderList()
	{
		_countText.Text = $"{_sessions.Count} 个";
		_listArea.Children.Clear();
		// Loading wins over the empty and list states, so stale rows are hidden during a refresh.
		if (_loading)
		{
			_listArea.Children.Add(new Border
			{
				CornerRadius = new CornerRadius(8.0),
				BorderBrush = Slate200Brush,
				BorderThickness = new Thickness(1.0),
				Background = Slate50Brush,
				Padding = new Thickness(12.0, 20.0, 12.0, 20.0),
				Child = new TextBlock
				{
					Text = "正在读取 Tmux 会话...",
					FontSize = 15.0,
					FontWeight = FontWeights.SemiBold,
					Foreground = Slate500Brush,
					HorizontalAlignment = HorizontalAlignment.Center
				}
			});
		}
		else if (_sessions.Count == 0)
		{
			_listArea.Children.Add(new Border
			{
				CornerRadius = new CornerRadius(8.0),
				BorderBrush = Slate300Brush,
				BorderThickness = new Thickness(1.0),
				Background = Slate50Brush,
				Padding = new Thickness(12.0, 20.0, 12.0, 20.0),
				Child = new TextBlock
				{
					Text = "暂无可恢复会话，可以新建一个。",
					FontSize = 15.0,
					FontWeight = FontWeights.SemiBold,
					Foreground = Slate500Brush,
					HorizontalAlignment = HorizontalAlignment.Center
				}
			});
		}
		else
		{
			foreach (TmuxSessionInfo session in _sessions)
			{
				_listArea.Children.Add(BuildSessionRow(session));
			}
		}
	}

	/// <summary>
	/// Builds one row: info on the left (the name, a badge if current, and window/attached counts,
	/// or an edit box while renaming) and icon actions on the right.
	/// </summary>
	private Border BuildSessionRow(TmuxSessionInfo session)
	{
		// Rename mode is keyed by exact name, so if a refresh renames or drops the session, no row
		// stays in edit mode.
		bool editing = _editingName == session.Name;
		bool disabled = _actionSessionName == session.Name;
		Border border = new Border
		{
			MinHeight = 56.0,
			CornerRadius = new CornerRadius(8.0),
			BorderBrush = ((!IsCurrent(session.Name)) ? Slate200Brush : Sky300Brush),
			BorderThickness = new Thickness(1.0),
			Background = ((!IsCurrent(session.Name)) ? WhiteBrush : Sky50Brush),
			Padding = new Thickness(12.0, 8.0, 12.0, 8.0)
		};
		ToolTipService.SetToolTip(border, "切换到 " + AnyScpTmux.DisplayName(session.Name, _host));
		StackPanel infoPanel = new StackPanel
		{
			Spacing = 2.0
		};
		infoPanel.VerticalAlignment = VerticalAlignment.Center;
		if (editing)
		{
			// Starts from the in-progress text so a re-render while editing keeps what the user
			// typed.
			TextBox editBox = new TextBox
			{
				Text = _editingValue ?? session.Name,
				Height = 40.0,
				MinWidth = 0.0
			};
			editBox.FontWeight = FontWeights.SemiBold;
			editBox.Foreground = Slate700Brush;
			editBox.BorderBrush = Sky300Brush;
			// Copying every change into the field is what lets both the save button and later
			// re-renders see the current text.
			editBox.TextChanged += delegate
			{
				_editingValue = editBox.Text;
			};
			// The key events are marked handled so Enter and Escape are not also processed by
			// controls further up the tree.
			editBox.KeyDown += delegate(object _, KeyRoutedEventArgs e)
			{
				if (e.Key == VirtualKey.Enter)
				{
					e.Handled = true;
					RenameRequested?.Invoke(session.Name, editBox.Text);
				}
				else if (e.Key == VirtualKey.Escape)
				{
					e.Handled = true;
					_editingName = null;
					_editingValue = null;
					Render();
				}
			};
			infoPanel.Children.Add(editBox);
			// Focus is set on Loaded because the box is created fresh on each render and cannot
			// take focus before it is in the tree.
			editBox.Loaded += delegate
			{
				editBox.Focus(FocusState.Programmatic);
			};
		}
		else
		{
			StackPanel titleLine = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8.0
			};
			titleLine.Children.Add(new TextBlock
			{
				Text = AnyScpTmux.DisplayName(session.Name, _host),
				FontSize = 15.0,
				FontWeight = FontWeights.Bold,
				Foreground = Slate700Brush,
				TextTrimming = TextTrimming.CharacterEllipsis,
				VerticalAlignment = VerticalAlignment.Center
			});
			// Current sessions get a badge here and sky colours on the row border and background
			// above.
			if (IsCurrent(session.Name))
			{
				Border currentBadge = new Border
				{
					CornerRadius = new CornerRadius(999.0),
					BorderBrush = Sky200Brush,
					BorderThickness = new Thickness(1.0),
					Background = WhiteBrush,
					Padding = new Thickness(8.0, 2.0, 8.0, 2.0),
					VerticalAlignment = VerticalAlignment.Center
				};
				TextBlock badgeText = new TextBlock();
				badgeText.Text = "当前";
				badgeText.FontSize = 12.0;
				badgeText.FontWeight = FontWeights.ExtraBold;
				badgeText.Foreground = Sky700Brush;
				currentBadge.Child = badgeText;
				titleLine.Children.Add(currentBadge);
			}
			infoPanel.Children.Add(titleLine);
			infoPanel.Children.Add(new TextBlock
			{
				Text = $"{session.Windows} window · {session.Attached} attached",
				FontSize = 15.0,
				FontWeight = FontWeights.SemiBold,
				Foreground = Slate400Brush
			});
		}
		StackPanel actionPanel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4.0
		};
		actionPanel.VerticalAlignment = VerticalAlignment.Center;
		if (editing)
		{
			// Save sends _editingValue, which can differ from editBox.Text only if no TextChanged
			// has run yet; "" covers a null field.
			actionPanel.Children.Add(IconAction("\uE73E", "保存名称", Emerald700Brush, Emerald50Brush, disabled, delegate
			{
				RenameRequested?.Invoke(session.Name, _editingValue ?? "");
			}));
			// Cancel stays enabled even while the row is busy, so the user can always leave rename
			// mode.
			actionPanel.Children.Add(IconAction("\uE711", "取消", Slate500Brush, null, disabled: false, delegate
			{
				_editingName = null;
				_editingValue = null;
				Render();
			}));
		}
		else
		{
			actionPanel.Children.Add(IconAction("\uE70F", "重命名", Slate500Brush, null, disabled, delegate
			{
				_editingName = session.Name;
				_editingValue = session.Name;
				Render();
			}));
		}
		// Delete is available in both modes and always goes through the confirmation dialog.
		actionPanel.Children.Add(IconAction("\uE74D", "删除会话", Slate500Brush, Red50Brush, disabled, delegate
		{
			_ = ConfirmDeleteAsync(session.Name);
		}));
		Grid grid = new Grid
		{
			ColumnSpacing = 12.0
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		PaneButtonExtensions.AddColumnChild(grid, 0, infoPanel, VerticalAlignment.Stretch);
		PaneButtonExtensions.AddColumnChild(grid, 1, actionPanel, VerticalAlignment.Stretch);
		border.Child = grid;
		// Rows in rename mode have no open handler, so clicking inside the edit box does not
		// switch sessions.
		if (!editing)
		{
			border.PointerReleased += delegate(object _, PointerRoutedEventArgs e)
			{
				// Releases that land inside any Button in the row, such as rename or delete, are
				// ignored, so the action button does not also open the session.
				if (!(e.OriginalSource is FrameworkElement source) || !IsDescendantOfButton(source))
				{
					OpenSession(session.Name);
				}
			};
		}
		return border;
	}

	/// <summary>
	/// Walks up the visual tree from the element that was hit. It returns true on the first Button
	/// ancestor and false when it runs past the root.
	/// </summary>
	private static bool IsDescendantOfButton(DependencyObject source)
	{
		while (source != null)
		{
			if (source is Button)
			{
				return true;
			}
			source = VisualTreeHelper.GetParent(source);
		}
		return false;
	}

	/// <summary>
	/// The name shown in the dialog is the raw session name, not DisplayName.
	/// </summary>
	private async Task ConfirmDeleteAsync(string name)
	{
		ContentDialog contentDialog = new ContentDialog
		{
			Title = "删除 Tmux 会话"
		};
		contentDialog.Content = new TextBlock
		{
			Text = "确定删除 Tmux 会话「" + name + "」吗？会话中的进程也会被结束。",
			TextWrapping = TextWrapping.Wrap
		};
		contentDialog.PrimaryButtonText = "确认";
		contentDialog.CloseButtonText = "取消";
		// The default is Cancel, so pressing Enter in the dialog does not delete.
		contentDialog.DefaultButton = ContentDialogButton.Close;
		// ContentDialog needs a XamlRoot to show. It is taken from the panel, so the panel must
		// already be in a visible tree when delete is clicked.
		contentDialog.XamlRoot = _panel.XamlRoot;
		if (await contentDialog.ShowAsync() == ContentDialogResult.Primary)
		{
			DeleteRequested?.Invoke(name);
		}
	}

	/// <summary>
	/// Makes a 36×36 transparent icon button. A disabled button gets IsEnabled false and no hover
	/// colour.
	/// </summary>
	private static Button IconAction(string glyph, string tooltip, Brush foreground, Brush? hoverBackground, bool disabled, Action onClick)
	{
		Button button = new Button
		{
			Width = 36.0,
			Height = 36.0
		};
		button.Padding = new Thickness(0.0);
		button.CornerRadius = new CornerRadius(6.0);
		button.Background = BrushHelper.ToBrush(Microsoft.UI.Colors.Transparent);
		button.BorderThickness = new Thickness(0.0);
		button.IsEnabled = !disabled;
		FontIcon icon = new FontIcon
		{
			Glyph = glyph,
			FontSize = 14.0
		};
		icon.Foreground = foreground;
		button.Content = icon;
		ToolTipService.SetToolTip(button, tooltip);
		button.Click += delegate
		{
			onClick();
		};
		// Hover colouring is wired only when a hover background is given; otherwise the button
		// keeps its transparent background.
		if (hoverBackground != null)
		{
			button.PointerEntered += delegate(object _, PointerRoutedEventArgs _)
			{
				if (!disabled)
				{
					button.Background = hoverBackground;
				}
			};
			// Leaving always resets to transparent, even if the hover colour was never applied
			// because the button was disabled.
			button.PointerExited += delegate
			{
				button.Background = BrushHelper.ToBrush(Microsoft.UI.Colors.Transparent);
			};
		}
		return button;
	}
}
