/*
 * Shared helpers for the node list pages: hex color constants, role ranking and labels, a rule
 * that picks which admin action one role may take on another, and small reusable pieces (a
 * grid-line texture, a round header close button, clipboard copy with a toast, a restart overlay).
 * EditNodeNameDialog keeps the memo text, a saving flag and an error message in component state.
 * Its save handler sends the trimmed memo through the home service, then either hands control to
 * the caller's OnSaved callback or shows the exception message in place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Components;
using ZalraDex.Theming;

namespace ZalraDex.Pages.DnetList;

internal static class DnetUi
{
    /// <summary>
    /// Hex color strings that the page code passes to Col.Tt or Col.Of when it builds brushes.
    /// </summary>
    public const string Sky50 = "#F8FAFC";
    public const string Sky100 = "#E0F2FE";
    public const string Sky300 = "#7DD3FC";
    public const string Sky700 = "#0369A1";
    public const string Sky800 = "#075985";
    public const string Sky900 = "#0C4A6E";
    public const string Emerald = "#10B981";
    public const string Emerald600 = "#059669";
    public const string Amber = "#D97706";
    public const string AmberBg = "#FEF3C7";
    public const string Danger = "#EF4444";

    public const string Slate400 = "#94A3B8";
    public const string Slate500 = "#64748B";
    public const string Slate600 = "#475569";
    public const string Slate700 = "#334155";
    public const string Slate800 = "#1E293B";

    public const string Line = "#E2E8F0";

    /// <summary>
    /// Lower numbers rank higher. Input is trimmed and lower-cased before matching, so " Admin "
    /// gives 3; null or an unknown role gives 999, which ranks below every known role.
    /// </summary>
    public static int RolePriority(string role)
    {
        return (role ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "ovc" => 1,
            "owner" => 2,
            "admin" => 3,
            "moderator" => 4,
            "user" => 5,
            "guest" => 6,
            _ => 999
        };
    }

    /// <summary>
    /// Only the five roles listed get a localized label. "ovc", unknown roles and other spellings
    /// come back as the original untrimmed input, and null becomes an empty string.
    /// </summary>
    public static string RoleName(string role)
    {
        string normalized = (role ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "owner" or "admin" or "moderator" or "user" or "guest"
            ? Localization.I18n.T($"editUserRole.roles.{normalized}")
            : role ?? string.Empty;
    }

    /// <summary>
    /// Returns a null action with an explanatory label when the action is not allowed, otherwise
    /// "set" or "unset" with a button label. Example: current "owner" (2) and target "user" (5)
    /// pass both checks and give "set"; current "admin" (3) and target "user" (5) pass the rank
    /// check but fail the owner check.
    /// </summary>
    public static (string? Action, string Label) ResolveAdminAction(string currentRole, string targetRole)
    {
        int rCur = RolePriority(currentRole);
        int rTgt = RolePriority(targetRole);
        // The current role must rank strictly above the target. Equal ranks, such as owner on
        // owner, stop here.
        if (rCur >= rTgt)
        {
            return (null, "无权限操作");
        }

        if (!string.Equals(currentRole, "owner", StringComparison.OrdinalIgnoreCase))
        {
            return (null, "仅所有者可操作");
        }

        if (rTgt == RolePriority("owner"))
        {
            return (null, "不能操作所有者");
        }

        // A target that is already admin gets "unset"; any other lower-ranked target gets "set".
        return rTgt == RolePriority("admin") ? ("unset", "取消管理员") : ("set", "设为管理员");
    }

    /// <summary>
    /// Two stacked overlays share one star cell. The first has 30 equal columns with a 1-pixel-wide
    /// line in columns 1 to 29. The second has 4 equal rows with a 1-pixel-high line in rows 1 to
    /// 3. The whole texture is drawn at 15% opacity, and height sets its fixed height.
    /// </summary>
    public static Element GridTexture(double height = 72)
    {
        return Factories.Grid(
            new[] { GridSize.Star(1) },
            new[] { GridSize.Star(1) },
            Factories.Grid(
                CellSizes(30, GridSize.Star(1)),
                new[] { GridSize.Star(1) },
                CellLines(30, index => Factories.Grid(Array.Empty<GridSize>(), Array.Empty<GridSize>(), Array.Empty<Element>())
                    .Width(1).Background(Col.Of("#3DFFFFFF")).Grid(0, index, 1, 1))),
            Factories.Grid(
                new[] { GridSize.Star(1) },
                CellSizes(4, GridSize.Star(1)),
                CellLines(4, index => Factories.Grid(Array.Empty<GridSize>(), Array.Empty<GridSize>(), Array.Empty<Element>())
                    .Height(1).Background(Col.Of("#3DFFFFFF")).Grid(index, 0, 1, 1)))).Height(height).Opacity(0.15);
    }

    /// <summary>
    /// Makes a 32×32 round icon button with a transparent background and border and a white
    /// foreground. Only the background changes on hover and press, so it is meant to sit on a
    /// colored header.
    /// </summary>
    public static Element HeaderCloseButton(Action onClick, string automationName)
    {
        return Factories.Button(
            Factories.TextBlock("\uE711").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(14)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
            onClick)
            .Width(32)
            .Height(32)
            .CornerRadius(16)
            .AutomationName(automationName)
            .Resources(r => r
                .Set("ButtonBackground", "Transparent")
                .Set("ButtonBackgroundPointerOver", Col.Of("#33FFFFFF"))
                .Set("ButtonBackgroundPressed", Col.Of("#55FFFFFF"))
                .Set("ButtonForeground", Col.Tt("#FFFFFF"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                .Set("ButtonBorderBrush", "Transparent")
                .Set("ButtonBorderBrushPointerOver", "Transparent")
                .Set("ButtonBorderBrushPressed", "Transparent"));
    }

    /// <summary>
    /// Puts the text on the system clipboard as a plain-text data package, then shows a "copied"
    /// toast.
    /// </summary>
    public static void CopyText(string text)
    {
        Windows.ApplicationModel.DataTransfer.DataPackage data = new();
        data.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        App.Services.Toasts.Copied("已复制");
    }

    /// <summary>
    /// A null, empty or whitespace-only message falls back to the localized restarting text.
    /// </summary>
    public static Element RestartingMask(string? message = null)
    {
        return Factories.Grid(
            new[] { GridSize.Star(1) },
            new[] { GridSize.Star(1) },
            Factories.VStack(16,
                Factories.ProgressRing(),
                Factories.TextBlock(string.IsNullOrWhiteSpace(message) ? Localization.I18n.T("editIPDialog.restartingMessage") : message)
                    .FontSize(14)
                    .Foreground(Col.Tt(Slate600)))
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center))
            .Background(Col.Of("#F1F5F9"))
            .AutomationName("app-restart-mask");
    }

    /// <summary>
    /// Fills an array of the given length with the same GridSize.
    /// </summary>
    private static GridSize[] CellSizes(int count, GridSize size)
    {
        GridSize[] result = new GridSize[count];
        for (int i = 0; i < count; i++)
        {
            result[i] = size;
        }
        return result;
    }

    /// <summary>
    /// Starts at index 1, so count cells get count − 1 lines and cell 0 gets none.
    /// </summary>
    private static Element[] CellLines(int count, Func<int, Element> line)
    {
        List<Element> result = new();
        for (int i = 1; i < count; i++)
        {
            result.Add(line(i));
        }
        return result.ToArray();
    }
}

/// <summary>
/// The dialog trims InitialMemo only when saving. OnSaved runs after a successful save, and OnClose
/// is used for cancel, the card's close control and the mask.
/// </summary>
internal sealed record EditNodeNameProps(long NodeId, string InitialMemo, Action OnClose, Action OnSaved);

internal sealed class EditNodeNameDialog : Component<EditNodeNameProps>
{
    public override Element Render()
    {
        (string memo, Action<string> setMemo) = UseState(Props.InitialMemo ?? string.Empty);
        (bool saving, Action<bool> setSaving) = UseState(false);
        (string? error, Action<string?> setError) = UseState<string?>(null);
        bool memoEmpty = string.IsNullOrWhiteSpace(memo);

        // memoEmpty is captured from the current render, so a blank or whitespace-only memo never
        // reaches the service.
        async Task SaveAsync()
        {
            if (memoEmpty)
            {
                return;
            }

            setSaving(true);
            setError(null);
            try
            {
                // The service result is discarded. Success is judged only by the call not
                // throwing.
                _ = await App.Services.Home.SetNodeMemoAsync(Props.NodeId, memo.Trim());
                Props.OnSaved();
            }
            catch (Exception ex)
            {
                // On failure the exception message is shown and saving is cleared so the user can
                // retry. On success saving stays true and the caller decides what happens next.
                setError(ex.Message);
                setSaving(false);
            }
        }

        Element content = Factories.VStack(12,
            Factories.TextBlock(Localization.I18n.T("editNodeName.desc")).FontSize(13).Foreground(Col.Tt("#64748B")).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap),
            Factories.TextBlock(Localization.I18n.T("editNodeName.fieldLabel")).FontSize(12).SemiBold().Foreground(Col.Tt("#475569")),
            VInput.Element(new VInputOptions(
                    memo,
                    setMemo,
                    string.Empty,
                    null,
                    "edit-node-name-input",
                    32,
                    14,
                    38,
                    0,
                    12,
                    false,
                    memoEmpty)).HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Stretch),
            Factories.When(memoEmpty,
                () => Factories.HStack(6,
                    Factories.TextBlock("\uE7BA").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(12).Foreground(ThemeTokens.DangerBg).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
                    Factories.TextBlock(Localization.I18n.T("editNodeName.enterNameError")).FontSize(12).Foreground(ThemeTokens.Danger).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center))),
            Factories.When(error != null, () => Factories.TextBlock(error).FontSize(12).Foreground(Col.Tt("#EF4444")).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap)))
            .Padding(20, 20, 20, 16);

        Element actions = VDialog.Actions(
            Props.OnClose,
            Localization.I18n.T("editNodeName.cancel"),
            () => _ = SaveAsync(),
            Localization.I18n.T("editNodeName.save"),
            saving,
            true,
            "edit-node-name-cancel",
            "edit-node-name-save");

        return VDialog.Overlay(
            VDialog.Card(
                Localization.I18n.T("editNodeName.dialogTitle"),
                content,
                actions,
                Props.OnClose,
                new VDialogOptions(400, true, "edit-node-name-dialog")),
            Props.OnClose,
            "edit-node-name-mask");
    }
}

/// <summary>
/// Carries the node id as text, plus callbacks for closing and for a successful apply.
/// </summary>
internal sealed record EditIpProps(string NodeIdText, Action OnClose, Action OnApplied);
