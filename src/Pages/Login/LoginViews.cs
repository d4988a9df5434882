/*
 * Records bundle the values and callbacks each login view receives; form fields and the editing
 * flag come paired with setter actions that report changes.
 */
using ZalraDex.Models;

namespace ZalraDex.Pages.Login;
internal sealed record LoginRootProps(Action OnLoginSuccess);

internal sealed record LoginFormProps(
    string Username,
    Action<string> SetUsername,
    string Password,
    Action<string> SetPassword,
    Action<LoginData> OnLoginDone);

internal sealed record OrganizationProps(LoginData Data, Action OnDone, Action OnBack);

internal sealed record ServerUrlProps(bool Editing, Action<bool> SetEditing);
