/*
 * Builds and runs a form, written in code rather than markup, for adding or editing a saved SSH
 * host. The constructor fills every field from the host being edited, falling back to a draft. It
 * lays the fields out on a 12-column grid and wires change handlers. When adding, it also loads
 * container options in the background, and picking one fills the connection fields. Edits to host,
 * username or port re-run the duplicate and source-group checks, which enable or disable the
 * footer buttons. Save or Connect runs Validate, shows per-field errors through the blocks
 * registered by BuildField, stores any secret and the host, raises Saved or ConnectRequested, and
 * closes the panel.
 */
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Models;
using ZalraDex.Services.Api;
using ZalraDex.Stores;
using Windows.Foundation;

namespace ZalraDex.Pages.AnyScp;

/// <summary>
/// The dialog exposes its visual tree through Panel and reports its outcome only through its three
/// events.
/// </summary>
public sealed class AnyScpHostDialog
{
  private readonly AnyScpStore _store;
  private readonly SavedHost? _editing;
  /// <summary>
  /// Snapshot of the store's hosts taken once at construction; duplicate detection compares against
  /// this list, so hosts added to the store while the dialog is open are not considered.
  /// </summary>
  private readonly IReadOnlyList<SavedHost> _allHosts;
  private readonly Services.AnyScpHostDraft? _draft;
  /// <summary>
  /// Ids of groups reported as connected; defaults to empty, in which case a host with any source
  /// group id gets the source-group warning and cannot connect.
  /// </summary>
  private readonly IReadOnlyList<string> _connectedDnetGroupIds;
  /// <summary>
  /// Source group id and name come from the edited host when non-empty, else from the draft, else
  /// empty; an empty id turns off both the source banner and the source-group warning.
  /// </summary>
  private readonly string _sourceDnetGroupId;
  private readonly string _sourceDnetGroupName;

  private readonly TextBox _label;
  private readonly TextBox _host;
  private readonly TextBox _port;
  private readonly TextBox _username;
  private readonly ComboBox _authType;
  private readonly ComboBox _group;
  /// <summary>
  /// Parallel to the group combo box items: item i maps to _groupIds[i], since both are filled in
  /// the same loop over the store's groups.
  /// </summary>
  private readonly List<string> _groupIds = [];
  private readonly PasswordBox _secret;
  private readonly TextBox _keyPath;
  private readonly TextBox _keepAlive;
  private readonly TextBox _defaultShell;
  private readonly TextBox _startupCommand;
  private readonly ComboBox _environment;
  private readonly ComboBox _osType;
  private readonly TextBox _notes;
  private readonly ComboBox _container;
  /// <summary>
  /// Every container option from the last load, without the group header rows; cleared and refilled
  /// on each reload.
  /// </summary>
  private readonly List<ContainerOption> _flatContainers = [];
  private readonly TextBlock _containersError;
  private readonly ProgressRing _refreshRing;
  private readonly TextBlock _secretLabel;
  private readonly StackPanel _keyPathRow;
  /// <summary>
  /// Maps a validation key to the error block under its field; BuildField registers the blocks and
  /// Submit shows or hides them by the keys Validate returns, so the two sets of keys must match
  /// exactly.
  /// </summary>
  private readonly Dictionary<string, TextBlock> _fieldErrors = [];
  private readonly Button _saveButton;
  /// <summary>
  /// When adding, this refers to the same button as _saveButton, because no separate connect button
  /// is created.
  /// </summary>
  private readonly Button _connectButton;
  private readonly TextBlock _footerWarning;
  /// <summary>
  /// Empty means the automatic colour; otherwise a value from AnyScpGroupDialog.Colors set by the
  /// colour row buttons.
  /// </summary>
  private string _selectedColor = "";

  /// <summary>
  /// Both events carry the built host and the secret exactly as typed, which may be empty when
  /// editing.
  /// </summary>
  public event Action<SavedHost, string>? Saved;
  public event Action<SavedHost, string>? ConnectRequested;
  /// <summary>
  /// Carries only the host id; the dialog itself does not remove the host from the store.
  /// </summary>
  public event Action<string>? DeleteRequested;

  public AnyScpDialogPanel Panel { get; }

  public AnyScpHostDialog(
    AnyScpStore store,
    SavedHost? editing,
    string? currentGroupId,
    Services.AnyScpHostDraft? draft = null,
    IReadOnlyList<string>? connectedDnetGroupIds = null)
  {
    _store = store;
    _editing = editing;
    _allHosts = store.State.Hosts.ToList();
    _draft = draft;
    _connectedDnetGroupIds = connectedDnetGroupIds ?? Array.Empty<string>();
    // The pattern requires a non-empty value, so an edited host with an empty DnetGroupId and a
    // draft with "g1" yields "g1".
    _sourceDnetGroupId = editing?.DnetGroupId is { Length: > 0 } editingGroupId ? editingGroupId : draft?.DnetGroupId ?? "";
    _sourceDnetGroupName = editing?.DnetGroupName is { Length: > 0 } editingGroupName ? editingGroupName : draft?.DnetGroupName ?? "";

    Panel = new AnyScpDialogPanel(editing is null ? "新增主机" : "编辑主机", "填写 SSH 登录信息，保存后可一键打开终端", "\uE7F4", 640);

    _label = new TextBox { PlaceholderText = "例如：生产网关" };
    _host = new TextBox { PlaceholderText = "192.168.1.1 或 hostname" };
    _port = new TextBox { Text = "22" };
    _username = new TextBox { PlaceholderText = "root" };
    _authType = new ComboBox { PlaceholderText = "请选择认证方式" };
    _authType.Items.Add("密码");
    _authType.Items.Add("私钥");
    // Index 1 is the private-key item and 0 is password; Validate, BuildHost and RefreshAuthUi all
    // rely on this mapping.
    _authType.SelectedIndex = editing?.AuthType == "privateKey" || draft?.AuthType == "privateKey"
      ? 1
      : 0;
    // The handler is attached only after the initial SelectedIndex so it does not run before
    // _secretLabel and _keyPathRow exist; RefreshAuthUi is called explicitly once the layout is
    // built.
    _authType.SelectionChanged += (_, _) => RefreshAuthUi();

    _group = new ComboBox { PlaceholderText = "未选择" };
    foreach (var g in store.State.Groups)
    {
      _group.Items.Add(g.Name);
      _groupIds.Add(g.Id);
    }
    // Uses the edited host's group, else the caller's current group; a null or unknown id gives
    // -1, which leaves no group selected.
    _group.SelectedIndex = IndexOfGroupId(editing?.GroupId ?? currentGroupId);

    _secret = new PasswordBox();
    _keyPath = new TextBox { PlaceholderText = @"C:\Users\you\.ssh\id_rsa" };
    _keepAlive = new TextBox { PlaceholderText = "60" };
    _defaultShell = new TextBox { PlaceholderText = "/bin/zsh" };
    _startupCommand = new TextBox { PlaceholderText = "cd /app && tail -f logs" };
    _environment = new ComboBox { PlaceholderText = "未选择" };
    _osType = new ComboBox { PlaceholderText = "未选择" };
    _notes = new TextBox
    {
      PlaceholderText = "记录主机用途、登录提示或维护说明",
      AcceptsReturn = true,
      TextWrapping = TextWrapping.Wrap,
      MinHeight = 88
    };
    _container = new ComboBox
    {
      PlaceholderText = "选择已有容器自动填写 SSH 信息",
      MaxDropDownHeight = 320
    };
    _containersError = new TextBlock
    {
      FontSize = 12,
      Foreground = WarningFgBrush,
      TextWrapping = TextWrapping.Wrap,
      Visibility = Visibility.Collapsed
    };
    _refreshRing = new ProgressRing { Width = 14, Height = 14, IsActive = false, Visibility = Visibility.Collapsed };
    _secretLabel = new TextBlock();
    _footerWarning = new TextBlock
    {
      FontSize = 13,
      FontWeight = FontWeights.SemiBold,
      Foreground = WarningFgBrush,
      TextTrimming = TextTrimming.CharacterEllipsis,
      Visibility = Visibility.Collapsed
    };

    foreach (var option in EnvironmentOptions)
      _environment.Items.Add(option.Label);
    foreach (var option in OsOptions)
      _osType.Items.Add(option.Label);

    // Maps a stored value to its position in the options, for example "staging" to 1; an unknown
    // or null value gives -1, leaving the combo box empty.
    _environment.SelectedIndex = IndexOfValue(
      EnvironmentOptions,
      editing?.Environment ?? draft?.Environment);
    _osType.SelectedIndex = IndexOfValue(
      OsOptions,
      editing?.OsType ?? draft?.OsType);

    _label.Text = editing?.Label ?? draft?.Label ?? "";
    _host.Text = editing?.Host ?? draft?.Host ?? "";
    // With neither an edited host nor a draft port, the field starts at 22.
    _port.Text = (editing?.Port ?? draft?.Port ?? 22).ToString();
    _username.Text = editing?.Username ?? draft?.Username ?? "";
    // Key path, keep-alive, shell and startup command are taken only from the edited host; the
    // draft does not supply them.
    _keyPath.Text = editing?.KeyPath ?? "";
    _keepAlive.Text = editing?.KeepAliveInterval?.ToString() ?? "";
    _defaultShell.Text = editing?.DefaultShell ?? "";
    _startupCommand.Text = editing?.StartupCommand ?? "";
    _notes.Text = editing?.Notes ?? draft?.Notes ?? "";
    _selectedColor = editing?.Color ?? draft?.Color ?? "";

    _secret.PlaceholderText = editing is null ? "请输入连接密码" : "留空则沿用已保存凭据";
    // The draft's secret is prefilled only when adding; when editing the box starts empty, and
    // Submit writes a secret only if one is typed.
    if (editing is null && draft is not null)
      _secret.Password = draft.Secret;

    // The secret label starts blank and gets its text from RefreshAuthUi, because the wording
    // depends on the selected auth type.
    var secretRow = BuildField("secret", _secretLabel, _secret);
    _keyPathRow = BuildField("keyPath", BuildLabelText("私钥路径", requiredStar: true), _keyPath).Panel;

    var form = new Grid { ColumnSpacing = 12, RowSpacing = 16 };
    // Twelve equal star columns: full-width fields span 12, paired fields split 6 and 6, and host
    // and port split 9 and 3.
    for (var i = 0; i < 12; i++)
      form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    var row = 0;
    AddSpan(form, row++, SectionDivider("连接信息"), 12);

    // Shows the source group banner only when a source group id exists, displaying the name or
    // falling back to the id.
    if (_sourceDnetGroupId.Length > 0)
    {
      var source = new Border
      {
        Padding = new Thickness(12, 8, 12, 8),
        CornerRadius = new CornerRadius(8),
        BorderBrush = Sky100Brush,
        BorderThickness = new Thickness(1),
        Background = Sky50Brush,
        Child = new TextBlock
        {
          Text = "来源 BRIVIVIO 组：" + (_sourceDnetGroupName.Length > 0 ? _sourceDnetGroupName : _sourceDnetGroupId),
          FontSize = 13,
          Foreground = Sky800Brush,
          TextWrapping = TextWrapping.Wrap
        }
      };
      AddSpan(form, row++, source, 12);
    }

    // The container picker exists only when adding; the first load starts immediately without
    // awaiting, and the refresh button starts further loads.
    if (editing is null)
    {
      var containerPanel = new StackPanel { Spacing = 6 };
      var containerHeader = new Grid();
      containerHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      containerHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      containerHeader.AddColumnChild(0, BuildLabelText("从容器选择"));
      var refresh = new Button
      {
        Height = 28,
        Padding = new Thickness(8, 0, 8, 0),
        CornerRadius = new CornerRadius(6),
        BorderThickness = new Thickness(0),
        Background = new SolidColorBrush(Colors.Transparent),
        Content = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          Spacing = 4,
          Children =
          {
            new FontIcon { Glyph = "\uE72C", FontSize = 12, Foreground = Slate500Brush },
            new TextBlock { Text = "刷新", FontSize = 12, Foreground = Slate500Brush },
            _refreshRing
          }
        }
      };
      // Each click starts another load, whose results replace the current combo box items.
      refresh.Click += (_, _) => _ = LoadContainersAsync();
      containerHeader.AddColumnChild(1, refresh, verticalAlignment: VerticalAlignment.Center);
      containerPanel.Children.Add(containerHeader);
      containerPanel.Children.Add(_container);
      containerPanel.Children.Add(_containersError);
      // Clearing the items during a reload also raises this event; ApplySelectedContainer returns
      // early when no container item is selected.
      _container.SelectionChanged += (_, _) => ApplySelectedContainer();
      AddSpan(form, row++, containerPanel, 12);
      _ = LoadContainersAsync();
    }

    AddSpan(form, row++, BuildField("label", BuildLabelText("名称", suffix: "（可选）"), _label).Panel, 12);

    var hostRow = BuildField("host", BuildLabelText("主机地址", requiredStar: true), _host);
    var portRow = BuildField("port", BuildLabelText("端口", requiredStar: true), _port);
    // This AddSpan overload only sets column and span; the panels are added to the grid and given
    // their row on the following statements.
    AddSpan(form, hostRow, 0, 9);
    AddSpan(form, portRow, 9, 3);
    form.Children.Add(hostRow.Panel);
    form.Children.Add(portRow.Panel);
    // Both panels share one row: the first call uses row and then advances it, and the second uses
    // row - 1, which is the same value.
    Grid.SetRow(hostRow.Panel, row++);
    Grid.SetRow(portRow.Panel, row - 1);

    AddSpan(form, row++, BuildField("username", BuildLabelText("用户名", requiredStar: true), _username).Panel, 12);

    var authRow = BuildField("authType", BuildLabelText("认证方式"), _authType);
    var groupRow = BuildField("groupId", BuildLabelText("分组"), _group);
    AddSpan(form, authRow, 0, 6);
    AddSpan(form, groupRow, 6, 6);
    form.Children.Add(authRow.Panel);
    form.Children.Add(groupRow.Panel);
    Grid.SetRow(authRow.Panel, row++);
    Grid.SetRow(groupRow.Panel, row - 1);

    AddSpan(form, row++, secretRow.Panel, 12);
    AddSpan(form, row++, _keyPathRow, 12);

    var keepAliveRow = BuildField("keepAliveInterval", BuildLabelText("保活间隔", suffix: "（秒）"), _keepAlive);
    var shellRow = BuildField("defaultShell", BuildLabelText("默认 Shell"), _defaultShell);
    AddSpan(form, keepAliveRow, 0, 6);
    AddSpan(form, shellRow, 6, 6);
    form.Children.Add(keepAliveRow.Panel);
    form.Children.Add(shellRow.Panel);
    Grid.SetRow(keepAliveRow.Panel, row++);
    Grid.SetRow(shellRow.Panel, row - 1);

    AddSpan(form, row++, BuildField("startupCommand", BuildLabelText("启动命令", suffix: "（可选）"), _startupCommand).Panel, 12);
    AddSpan(form, row++, SectionDivider("外观"), 12);
    AddSpan(form, row++, BuildField("color", BuildLabelText("标签色"), BuildColorRow()).Panel, 12);

    var environmentRow = BuildField("environment", BuildLabelText("环境"), _environment);
    var osRow = BuildField("osType", BuildLabelText("系统类型"), _osType);
    AddSpan(form, environmentRow, 0, 6);
    AddSpan(form, osRow, 6, 6);
    form.Children.Add(environmentRow.Panel);
    form.Children.Add(osRow.Panel);
    Grid.SetRow(environmentRow.Panel, row++);
    Grid.SetRow(osRow.Panel, row - 1);

    AddSpan(form, row++, BuildField("notes", BuildLabelText("备注"), _notes).Panel, 12);
    Panel.BodyContent = form;

    var footer = new Grid { ColumnSpacing = 8 };
    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

    var column = 0;
    // When editing, the footer columns run delete 0, warning 1, cancel 2, save 3, connect 4; when
    // adding there is no delete button, so each later element moves one column left.
    if (editing is not null)
    {
      var delete = new Button
      {
        Height = 38,
        Padding = new Thickness(12, 0, 12, 0),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(0),
        Background = new SolidColorBrush(Colors.Transparent),
        Content = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          Spacing = 6,
          Children =
          {
            new FontIcon { Glyph = "\uE74D", FontSize = 14, Foreground = DangerBrush },
            new TextBlock { Text = "删除", FontSize = 14, Foreground = DangerBrush }
          }
        }
      };
      delete.Click += (_, _) =>
      {
        // Raises the request and then closes; the actual deletion is left to the subscriber.
        DeleteRequested?.Invoke(editing.Id);
        Panel.Close();
      };
      footer.AddColumnChild(column++, delete);
    }

    _footerWarning.SetValue(Grid.ColumnProperty, column++);
    footer.Children.Add(_footerWarning);

    var cancel = new Button
    {
      Height = 38,
      Padding = new Thickness(14, 0, 14, 0),
      CornerRadius = new CornerRadius(8),
      BorderThickness = new Thickness(0),
      Background = new SolidColorBrush(Colors.Transparent),
      Content = new TextBlock
      {
        Text = "取消",
        FontSize = 14,
        Foreground = CancelBrush
      }
    };
    cancel.Click += (_, _) => Panel.Close();
    footer.AddColumnChild(column++, cancel);

    _saveButton = new Button
    {
      Height = 38,
      Padding = new Thickness(18, 0, 18, 0),
      CornerRadius = new CornerRadius(8),
      Background = WhiteBrush,
      BorderBrush = PrimaryBrush,
      BorderThickness = new Thickness(1),
      Content = new TextBlock
      {
        Text = "保存",
        FontSize = 14,
        FontWeight = FontWeights.ExtraBold,
        Foreground = PrimaryBrush
      }
    };
    // Save submits without connecting; the connect button, when present, submits with connect set
    // to true.
    _saveButton.Click += (_, _) => Submit(false);
    footer.AddColumnChild(column++, _saveButton);

    if (editing is not null)
    {
      _connectButton = new Button
      {
        Height = 38,
        Padding = new Thickness(18, 0, 18, 0),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(0),
        Background = PrimaryBrush,
        Content = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          Spacing = 6,
          Children =
          {
            new FontIcon { Glyph = "\uE945", FontSize = 14, Foreground = WhiteBrush },
            new TextBlock { Text = "连接", FontSize = 14, FontWeight = FontWeights.ExtraBold, Foreground = WhiteBrush }
          }
        }
      };
      _connectButton.Click += (_, _) => Submit(true);
      footer.AddColumnChild(column++, _connectButton);
    }
    else
    {
      // Aliasing keeps the field non-null; RefreshFooterWarning toggles it separately only when
      // editing, so when adding the shared button follows the save rule alone.
      _connectButton = _saveButton;
    }

    Panel.FooterContent = footer;
    // Called here because the secret label and key path row now exist, setting their initial text
    // and visibility.
    RefreshAuthUi();
    // Handlers are attached after the fields are filled so the initial text assignments do not
    // trigger them; the warning is computed once explicitly below.
    _host.TextChanged += (_, _) => RefreshFooterWarning();
    _username.TextChanged += (_, _) => RefreshFooterWarning();
    _port.TextChanged += (_, _) => RefreshFooterWarning();
    RefreshFooterWarning();

    // Linear search over the parallel id list; returns -1 for null or an id not present.
    int IndexOfGroupId(string? groupId)
    {
      if (groupId is null) return -1;
      for (var i = 0; i < _groupIds.Count; i++)
        if (_groupIds[i] == groupId) return i;
      return -1;
    }
  }

  // MARK: - container selection

  private async Task LoadContainersAsync()
  {
    // The ring stays visible until the load returns, whether or not it reports an error.
    _refreshRing.IsActive = true;
    _refreshRing.Visibility = Visibility.Visible;
    // Loads containers for the current user and returns grouped options together with an error
    // string.
    var (groups, error) = await App.Services.Containers.LoadAsync(App.Services.Users.State.Username);
    // Both the flat list and the combo box items are cleared before refilling, so a reload
    // replaces rather than appends.
    _flatContainers.Clear();
    _container.Items.Clear();
    foreach (var group in groups)
    {
      // Group headers are disabled items without a Tag, so they cannot be chosen and
      // ApplySelectedContainer ignores them.
      var groupItem = new ComboBoxItem { IsEnabled = false };
      groupItem.Content = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
          new FontIcon
          {
            // A group whose label equals the shared-container label gets a different icon from all
            // other groups.
            Glyph = group.Label == "共享容器" ? "\uE716" : "\uE821",
            FontSize = 12,
            Foreground = Slate500Brush
          },
          new TextBlock { Text = group.Label, FontSize = 12, FontWeight = FontWeights.ExtraBold, Foreground = Slate500Brush },
          new TextBlock { Text = group.Items.Count.ToString(), FontSize = 12, Foreground = Slate400Brush }
        }
      };
      _container.Items.Add(groupItem);
      foreach (var item in group.Items)
      {
        _flatContainers.Add(item);
        _container.Items.Add(new ComboBoxItem
        {
          Content = BuildContainerItem(item),
          Tag = item,
          MinHeight = 44
        });
      }
    }
    // An empty error string hides the message; a non-empty one shows it under the picker.
    _containersError.Text = error;
    _containersError.Visibility = error.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    _refreshRing.IsActive = false;
    _refreshRing.Visibility = Visibility.Collapsed;
  }

  /// <summary>构造带来源、运行状态、用户名、IP 和容器条件的双行选项。</summary>
  private static StackPanel BuildContainerItem(ContainerOption option)
  {
    var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    details.Children.Add(new TextBlock
    {
      Text = option.DisplayName,
      FontSize = 13,
      FontWeight = FontWeights.Bold,
      Foreground = Slate600Brush,
      TextTrimming = TextTrimming.CharacterEllipsis
    });
    details.Children.Add(new Border
    {
      Padding = new Thickness(6, 2, 6, 2),
      CornerRadius = new CornerRadius(4),
      Background = BadgeBgBrush,
      Child = new TextBlock
      {
        Text = option.SourceLabel,
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Foreground = Slate500Brush
      }
    });
    // Running and stopped containers each get their own badge colours, and a third pair covers any
    // value that is neither true nor false.
    var (background, foreground) = option.IsRunning switch
    {
      true => (Windows.UI.Color.FromArgb(255, 236, 253, 245), Windows.UI.Color.FromArgb(255, 4, 120, 87)),
      false => (Windows.UI.Color.FromArgb(255, 226, 232, 240), Windows.UI.Color.FromArgb(255, 71, 85, 105)),
      _ => (Windows.UI.Color.FromArgb(255, 255, 251, 235), Windows.UI.Color.FromArgb(255, 180, 83, 9))
    };
    details.Children.Add(new Border
    {
      Padding = new Thickness(6, 2, 6, 2),
      CornerRadius = new CornerRadius(4),
      Background = new SolidColorBrush(background),
      Child = new TextBlock
      {
        Text = option.StatusLabel,
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(foreground)
      }
    });

    var stack = new StackPanel { Spacing = 2 };
    stack.Children.Add(details);
    // Second line reads user@host · status · image, using "--" for an empty status or image alias.
    stack.Children.Add(new TextBlock
    {
      Text = $"{option.SshUsername}@{option.Host} · {(option.Status.Length > 0 ? option.Status : "--")} · {(option.ImageAlias.Length > 0 ? option.ImageAlias : "--")}",
      FontSize = 12,
      Foreground = Slate500Brush,
      TextTrimming = TextTrimming.CharacterEllipsis
    });
    return stack;
  }

  /// <summary>将所选容器的 SSH 信息同步到表单字段。</summary>
  private void ApplySelectedContainer()
  {
    // Returns for header rows and for a cleared selection, since neither carries a ContainerOption
    // in its Tag.
    if (_container.SelectedItem is not ComboBoxItem { Tag: ContainerOption container })
      return;
    // The label falls back to the container's Name when its display name is empty.
    _label.Text = container.DisplayName.Length > 0 ? container.DisplayName : container.Name;
    _host.Text = container.Host;
    _port.Text = "22";
    _username.Text = container.SshUsername;
    // Containers supply a password, so auth is forced to password, the secret filled and any key
    // path cleared.
    _authType.SelectedIndex = 0;
    _secret.Password = container.SshPassword;
    _keyPath.Text = "";
    // Environment and OS are filled only when not already chosen; environment index 2 is the third
    // entry of EnvironmentOptions.
    if (_environment.SelectedIndex < 0) _environment.SelectedIndex = 2;
    if (_osType.SelectedIndex < 0) _osType.SelectedIndex = InferOsIndex(container.ImageAlias);
    // Notes are overwritten with a summary of the container's source, name and hardware.
    _notes.Text = BuildContainerNotes(container);
    RefreshFooterWarning();
  }

  /// <summary>
  /// Returns an index into OsOptions: 2 if the alias contains "windows", 1 for "macos" or "darwin",
  /// else 0; "windows" is tested first, so an alias containing both picks 2.
  /// </summary>
  private static int InferOsIndex(string imageAlias)
  {
    var lower = imageAlias.ToLowerInvariant();
    if (lower.Contains("windows")) return 2;
    if (lower.Contains("macos") || lower.Contains("darwin")) return 1;
    return 0;
  }

  /// <summary>
  /// Joins parts with " · ", for example the source line followed by the combo name and hardware
  /// summary; a missing Name falls back to Id and empty extras are left out.
  /// </summary>
  private static string BuildContainerNotes(ContainerOption container)
  {
    var parts = new List<string> { $"来自 {container.SourceLabel}：{(container.Name.Length > 0 ? container.Name : container.Id)}" };
    if (container.ComboName.Length > 0) parts.Add(container.ComboName);
    if (container.HardSummary.Length > 0) parts.Add(container.HardSummary);
    return string.Join(" · ", parts);
  }

  // MARK: - validation

  private Dictionary<string, string> Validate()
  {
    // Keys match those registered by BuildField; each key holds one message, and an empty
    // dictionary means the form is valid.
    var issues = new Dictionary<string, string>();
    // A failed parse leaves port 0, which the range check also rejects; " 22 " passes after
    // trimming, while "70000" or "abc" fail.
    var parsedPort = int.TryParse(_port.Text.Trim(), out var port);
    // Length counts the raw text, including surrounding spaces, since the label is not trimmed
    // here or in BuildHost.
    if (_label.Text.Length > 64)
      issues["label"] = "名称不能超过 64 个字符。";
    if (!IsValidHostValue(_host.Text))
      issues["host"] = "请填写有效的主机地址、域名或 IP。";
    if (!parsedPort || port is < 1 or > 65535)
      issues["port"] = "端口必须是 1 到 65535 之间的整数。";
    var username = _username.Text.Trim();
    if (username.Length == 0)
      issues["username"] = "请填写用户名。";
    else if (username.Contains(' ') || username.Contains('@'))
      issues["username"] = "用户名不能包含空格或 @。";
    if (_authType.SelectedIndex < 0)
      issues["authType"] = "请选择有效的认证方式。";
    // No selection (-1) is allowed and means no group; only an index past the id list is flagged.
    if (_group.SelectedIndex >= 0 && _group.SelectedIndex >= _groupIds.Count)
      issues["groupId"] = "请选择有效的分组。";
    // A password is required only when adding a host with password auth; when editing, an empty
    // box keeps the saved credential.
    if (_editing is null && _authType.SelectedIndex == 0 && _secret.Password.Length == 0)
      issues["secret"] = "首次保存密码认证主机时必须填写密码。";
    if (_authType.SelectedIndex == 1 && _keyPath.Text.Trim().Length == 0)
      issues["keyPath"] = "使用私钥认证时必须填写私钥路径。";
    // Keep-alive is optional: empty text skips the check, otherwise it must parse to 0 through
    // 3600 inclusive.
    if (_keepAlive.Text.Trim().Length > 0)
    {
      if (!int.TryParse(_keepAlive.Text.Trim(), out var keepAlive) || keepAlive is < 0 or > 3600)
        issues["keepAliveInterval"] = "保活间隔必须是 0 到 3600 秒之间的整数。";
    }
    if (_defaultShell.Text.Length > 128)
      issues["defaultShell"] = "默认 Shell 不能超过 128 个字符。";
    if (_startupCommand.Text.Length > 512)
      issues["startupCommand"] = "启动命令不能超过 512 个字符。";
    // An empty colour means automatic and is valid; any other value must appear in the shared
    // colour list.
    if (_selectedColor.Length > 0 && !AnyScpGroupDialog.Colors.Contains(_selectedColor))
      issues["color"] = "请选择有效的标签色。";
    if (_environment.SelectedIndex >= 0 && _environment.SelectedIndex >= EnvironmentOptions.Length)
      issues["environment"] = "请选择有效的环境。";
    if (_osType.SelectedIndex >= 0 && _osType.SelectedIndex >= OsOptions.Length)
      issues["osType"] = "请选择有效的系统类型。";
    if (_notes.Text.Length > 1000)
      issues["notes"] = "备注不能超过 1000 个字符。";

    return issues;
  }

  private static bool IsValidHostValue(string? value)
  {
    // Null or whitespace trims to an empty string and fails.
    var trimmed = value?.Trim() ?? "";
    if (trimmed.Length == 0) return false;
    if (Regex.IsMatch(trimmed, "^[a-zA-Z0-9.-]+$")) return true;
    // Accepts bracketed IPv6 such as "[::1]".
    if (Regex.IsMatch(trimmed, @"^\[[0-9a-fA-F:]+\]$")) return true;
    // Bare IPv6 must consist of hex digits and colons and contain at least one colon: "fe80::1"
    // fails the first two patterns, passes this one and contains ':', so it is accepted.
    if (!Regex.IsMatch(trimmed, "^[0-9a-fA-F:]+$")) return false;
    return trimmed.Contains(':');
  }

  private SavedHost? FindDuplicate()
  {
    // Host and username compare trimmed and case-insensitively, and the port exactly, so
    // "Example.com" with "Root" on 22 matches a stored "example.com" with "root" on 22.
    var h = _host.Text.Trim().ToLowerInvariant();
    var u = _username.Text.Trim().ToLowerInvariant();
    // While any part is empty or the port does not parse, no duplicate is reported.
    if (h.Length == 0 || u.Length == 0 || !int.TryParse(_port.Text.Trim(), out var p))
      return null;
    foreach (var host in _allHosts)
    {
      // Skips the host being edited, so keeping its own address unchanged is not a duplicate.
      if (_editing is not null && host.Id == _editing.Id) continue;
      if (host.Host.Trim().ToLowerInvariant() == h
          && host.Username.Trim().ToLowerInvariant() == u
          && host.Port == p)
      {
        return host;
      }
    }
    return null;
  }

  /// <summary>
  /// Returns empty when there is no source group or it is among the connected ids; otherwise a
  /// message naming the group, or its id when the name is empty.
  /// </summary>
  private string SourceGroupWarning()
  {
    if (_sourceDnetGroupId.Length == 0) return "";
    if (_connectedDnetGroupIds.Contains(_sourceDnetGroupId)) return "";
    var label = _sourceDnetGroupName.Length > 0 ? _sourceDnetGroupName : _sourceDnetGroupId;
    return $"来源组「{label}」未连接，暂不能连接主机。";
  }

  /// <summary>
  /// A duplicate takes precedence over the source warning in the single footer message; with
  /// neither, the message is hidden.
  /// </summary>
  private void RefreshFooterWarning()
  {
    var dup = FindDuplicate();
    var sourceWarning = SourceGroupWarning();
    if (dup is not null)
    {
      _footerWarning.Text = $"主机已存在：{(dup.Label.Length > 0 ? dup.Label : dup.Host)}，不可重复添加。";
      _footerWarning.Visibility = Visibility.Visible;
    }
    else if (sourceWarning.Length > 0)
    {
      _footerWarning.Text = sourceWarning;
      _footerWarning.Visibility = Visibility.Visible;
    }
    else
    {
      _footerWarning.Visibility = Visibility.Collapsed;
    }

    // Save is blocked only by a duplicate, while connecting also requires the source group to be
    // connected.
    _saveButton.IsEnabled = dup is null;
    if (_editing is not null)
      _connectButton.IsEnabled = dup is null && sourceWarning.Length == 0;
  }

  private void Submit(bool connect)
  {
    // The first loop shows each reported message under its field; the second hides errors for keys
    // that now pass, so stale messages clear.
    var issues = Validate();
    foreach (var (key, message) in issues)
    {
      if (_fieldErrors.TryGetValue(key, out var el))
      {
        el.Text = message;
        el.Visibility = Visibility.Visible;
      }
    }
    foreach (var (key, el) in _fieldErrors)
    {
      if (!issues.ContainsKey(key)) el.Visibility = Visibility.Collapsed;
    }
    if (issues.Count > 0) return;
    // These repeat the checks that disable the buttons, so Submit itself never saves a duplicate;
    // the source check stops only a connect, and plain saving still proceeds.
    if (FindDuplicate() is not null) return;
    if (connect && SourceGroupWarning().Length > 0) return;

    // Validate has passed, so BuildHost can parse the port directly; the host's final id is known
    // here, so the secret is stored under the same id the host gets.
    var host = BuildHost();
    var secretValue = _secret.Password;
    // An empty secret writes nothing, leaving any previously saved credential in place; with key
    // auth the secret is stored as the key passphrase.
    if (secretValue.Length > 0)
    {
      try
      {
        if (host.AuthType == "privateKey")
          _store.SaveKeyPassphrase(host.Id, secretValue);
        else
          _store.SavePassword(host.Id, secretValue);
      }
      catch
      {
        // 凭据写入失败时仍照常保存主机并继续。
      }
    }
    // The host is stored before the event is raised, and the panel closes last.
    _store.UpsertHost(host);
    if (connect)
      ConnectRequested?.Invoke(host, secretValue);
    else
      Saved?.Invoke(host, secretValue);
    Panel.Close();
  }

  private SavedHost BuildHost()
  {
    // Local time, used only as CreatedAt for new hosts; edited hosts keep their original value.
    var now = DateTime.Now;
    return new SavedHost
    {
      Id = _editing?.Id ?? Guid.NewGuid().ToString("N"),
      Label = _label.Text,
      Host = _host.Text.Trim(),
      Port = int.Parse(_port.Text.Trim()),
      Username = _username.Text.Trim(),
      AuthType = _authType.SelectedIndex == 1 ? "privateKey" : "password",
      GroupId = _group.SelectedIndex >= 0 && _group.SelectedIndex < _groupIds.Count ? _groupIds[_group.SelectedIndex] : null!,
      KeyPath = _authType.SelectedIndex == 1 ? _keyPath.Text.Trim() : null!,
      Color = _selectedColor.Length > 0 ? _selectedColor : null!,
      Notes = _notes.Text.Length > 0 ? _notes.Text : null!,
      Environment = _environment.SelectedIndex >= 0 ? EnvironmentOptions[_environment.SelectedIndex].Value : null!,
      OsType = _osType.SelectedIndex >= 0 ? OsOptions[_osType.SelectedIndex].Value : null!,
      StartupCommand = _startupCommand.Text.Length > 0 ? _startupCommand.Text : null!,
      ProxyJump = _editing?.ProxyJump,
      KeepAliveInterval = _keepAlive.Text.Trim().Length > 0
        && int.TryParse(_keepAlive.Text.Trim(), out var ka)
        ? ka
        : null,
      DefaultShell = _defaultShell.Text.Length > 0 ? _defaultShell.Text : null!,
      FontSize = _editing?.FontSize,
      LastConnectedAt = _editing?.LastConnectedAt,
      ConnectionCount = _editing?.ConnectionCount ?? 0,
      DnetGroupId = _sourceDnetGroupId.Length > 0 ? _sourceDnetGroupId : null!,
      DnetGroupName = _sourceDnetGroupName.Length > 0 ? _sourceDnetGroupName : null!,
      CreatedAt = _editing?.CreatedAt ?? now
    };
  }

  // MARK: - layout helpers

  private void RefreshAuthUi()
  {
    var isKey = _authType.SelectedIndex == 1;
    _secretLabel.Text = isKey
      ? "密钥口令"
      : "密码" + (_editing is null && !isKey ? " *" : "");
    _keyPathRow.Visibility = isKey ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Places a full-row element: sets its row and span and adds it, leaving its column at the
  /// default 0.
  /// </summary>
  private static void AddSpan(Grid grid, int row, FrameworkElement child, int span)
  {
    Grid.SetRow(child, row);
    Grid.SetColumnSpan(child, span);
    grid.Children.Add(child);
  }

  /// <summary>
  /// Sets only column and span on a field panel; the caller adds it to the grid and assigns its
  /// row.
  /// </summary>
  private static void AddSpan(Grid grid, FieldRow row, int column, int span)
  {
    Grid.SetColumn(row.Panel, column);
    Grid.SetColumnSpan(row.Panel, span);
  }

  /// <summary>
  /// A title in an auto-width column followed by a 1-pixel rule that fills the rest of the row.
  /// </summary>
  private static Grid SectionDivider(string title)
  {
    var grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnSpacing = 12;
    grid.AddColumnChild(0, new TextBlock
    {
      Text = title,
      FontSize = 15,
      FontWeight = FontWeights.ExtraBold,
      Foreground = Slate500Brush
    }, verticalAlignment: VerticalAlignment.Center);
    grid.AddColumnChild(1, new Border
    {
      Background = Slate200Brush,
      Height = 1,
      VerticalAlignment = VerticalAlignment.Center
    });
    return grid;
  }

  // MARK: - panel helpers

  private FieldRow BuildField(
    string key,
    TextBlock label,
    FrameworkElement field,
    bool requiredStar = false)
  {
    // Each field gets a hidden error block that Submit fills and shows.
    var error = new TextBlock
    {
      FontSize = 12,
      Foreground = ErrorFgBrush,
      TextWrapping = TextWrapping.Wrap,
      Visibility = Visibility.Collapsed
    };
    // Registering under the key links this block to Validate's message; reusing a key would
    // replace the earlier block.
    _fieldErrors[key] = error;
    var panel = new StackPanel { Spacing = 6 };
    panel.Children.Add(label);
    panel.Children.Add(field);
    panel.Children.Add(error);
    return new(panel, error);
  }

  /// <summary>
  /// A suffix takes precedence over the star: ("名称", suffix "（可选）") gives "名称（可选）", ("端口", star)
  /// gives "端口 *", and with both only the suffix is shown.
  /// </summary>
  private TextBlock BuildLabelText(string label, bool requiredStar = false, string suffix = "")
    => new()
    {
      Text = suffix.Length > 0
        ? $"{label}{suffix}"
        : requiredStar ? $"{label} *" : label,
      FontSize = 14,
      FontWeight = FontWeights.ExtraBold,
      Foreground = Slate600Brush
    };

  private FrameworkElement BuildColorRow()
  {
    var wrap = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

    // Each ring pairs with its colour value; the automatic ring uses "", so an empty selection
    // highlights it.
    var rings = new List<(Border Ring, string Value)>();
    // Gives the ring whose value equals _selectedColor a 2-pixel highlight border and resets every
    // other ring to a 1-pixel plain border.
    void Refresh()
    {
      foreach (var (ring, value) in rings)
      {
        var selected = value == _selectedColor;
        ring.BorderBrush = selected
          ? new SolidColorBrush(Windows.UI.Color.FromArgb(128, 59, 130, 246))
          : Slate200Brush;
        ring.BorderThickness = new Thickness(selected ? 2 : 1);
      }
    }

    var autoButton = new Button
    {
      Width = 26,
      Height = 26,
      Padding = new Thickness(0),
      CornerRadius = new CornerRadius(13),
      BorderBrush = WhiteBrush,
      BorderThickness = new Thickness(2),
      Background = new LinearGradientBrush
      {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(1, 1),
        GradientStops =
        {
          new GradientStop { Color = Windows.UI.Color.FromArgb(255, 239, 68, 68), Offset = 0 },
          new GradientStop { Color = Windows.UI.Color.FromArgb(255, 249, 115, 22), Offset = 0.14 },
          new GradientStop { Color = Windows.UI.Color.FromArgb(255, 234, 179, 8), Offset = 0.28 },
          new GradientStop { Color = Windows.UI.Color.FromArgb(255, 34, 197, 94), Offset = 0.42 },
          new GradientStop { Color = Windows.UI.Color.FromArgb(255, 6, 182, 212), Offset = 0.56 },
          new GradientStop { Color = Windows.UI.Color.FromArgb(255, 59, 130, 246), Offset = 0.7 },
          new GradientStop { Color = Windows.UI.Color.FromArgb(255, 139, 92, 246), Offset = 0.84 },
          new GradientStop { Color = Windows.UI.Color.FromArgb(255, 236, 72, 153), Offset = 1 }
        }
      }
    };
    ToolTipService.SetToolTip(autoButton, "自动");
    var autoRing = new Border
    {
      Width = 32,
      Height = 32,
      CornerRadius = new CornerRadius(16),
      Child = autoButton
    };
    autoButton.Click += (_, _) =>
    {
      _selectedColor = "";
      Refresh();
    };
    // Listed first, so the automatic choice appears at the start of the row.
    rings.Add((autoRing, ""));
    wrap.Children.Add(autoRing);

    // One swatch per shared colour, in the same order as AnyScpGroupDialog.Colors.
    foreach (var value in AnyScpGroupDialog.Colors)
    {
      var button = new Button
      {
        Width = 26,
        Height = 26,
        Padding = new Thickness(0),
        CornerRadius = new CornerRadius(13),
        BorderBrush = WhiteBrush,
        BorderThickness = new Thickness(2),
        Background = new SolidColorBrush(AnyScpGroupDialog.ParseColor(value))
      };
      var ring = new Border
      {
        Width = 32,
        Height = 32,
        CornerRadius = new CornerRadius(16),
        BorderBrush = Slate200Brush,
        BorderThickness = new Thickness(1),
        Child = button
      };
      var captured = value;
      button.Click += (_, _) =>
      {
        _selectedColor = captured;
        Refresh();
      };
      rings.Add((ring, value));
      wrap.Children.Add(ring);
    }

    // Sets the initial highlight for a colour preloaded from the edited host or draft; a value not
    // in the list leaves no ring highlighted.
    Refresh();
    return wrap;
  }

  /// <summary>
  /// Exact, case-sensitive match on Value; null or no match gives -1.
  /// </summary>
  private static int IndexOfValue((string Label, string Value)[] options, string? value)
  {
    if (value is null) return -1;
    for (var i = 0; i < options.Length; i++)
      if (options[i].Value == value) return i;
    return -1;
  }

  /// <summary>
  /// Order matters: ApplySelectedContainer defaults to index 2, labels are shown in the combo box,
  /// and values are what gets stored.
  /// </summary>
  private static readonly (string Label, string Value)[] EnvironmentOptions =
  [
    ("生产", "production"),
    ("预发", "staging"),
    ("开发", "dev")
  ];

  /// <summary>
  /// Order must match the indexes returned by InferOsIndex: 0 Linux, 1 macOS, 2 Windows.
  /// </summary>
  private static readonly (string Label, string Value)[] OsOptions =
  [
    ("Linux", "linux"),
    ("macOS", "macos"),
    ("Windows", "windows")
  ];

  /// <summary>
  /// Brushes are static, so every dialog instance shares the same brush objects.
  /// </summary>
  private static readonly SolidColorBrush Slate400Brush = new(Windows.UI.Color.FromArgb(255, 148, 163, 184));
  private static readonly SolidColorBrush Slate500Brush = new(Windows.UI.Color.FromArgb(255, 100, 116, 139));
  private static readonly SolidColorBrush Slate600Brush = new(Windows.UI.Color.FromArgb(255, 71, 85, 105));
  private static readonly SolidColorBrush Slate200Brush = new(Windows.UI.Color.FromArgb(255, 226, 232, 240));
  private static readonly SolidColorBrush CancelBrush = new(Windows.UI.Color.FromArgb(255, 102, 112, 133));
  private static readonly SolidColorBrush PrimaryBrush = new(Windows.UI.Color.FromArgb(255, 15, 94, 156));
  private static readonly SolidColorBrush ErrorFgBrush = new(Windows.UI.Color.FromArgb(255, 185, 28, 28));
  private static readonly SolidColorBrush WarningFgBrush = new(Windows.UI.Color.FromArgb(255, 220, 38, 38));
  private static readonly SolidColorBrush DangerBrush = new(Windows.UI.Color.FromArgb(255, 220, 38, 38));
  private static readonly SolidColorBrush WhiteBrush = new(Colors.White);
  private static readonly SolidColorBrush Sky50Brush = new(Windows.UI.Color.FromArgb(255, 240, 249, 255));
  private static readonly SolidColorBrush Sky100Brush = new(Windows.UI.Color.FromArgb(255, 224, 242, 254));
  private static readonly SolidColorBrush Sky800Brush = new(Windows.UI.Color.FromArgb(255, 7, 89, 133));
  private static readonly SolidColorBrush BadgeBgBrush = new(Windows.UI.Color.FromArgb(255, 241, 245, 249));

  /// <summary>
  /// Pairs a field's whole panel with its error block, so callers can position the panel in the
  /// grid.
  /// </summary>
  private readonly record struct FieldRow(StackPanel Panel, TextBlock Error);
}
