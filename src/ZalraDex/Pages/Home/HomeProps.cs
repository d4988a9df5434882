/*
 * Callbacks that the home page receives for route navigation and logout.
 */
using ZalraDex.Router;

namespace ZalraDex.Pages.Home;

internal sealed record HomeProps(Action<AppRoute> OnNavigate, Action OnLogout);
