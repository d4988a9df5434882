/*
 * Renders the login form and runs the two ways to sign in: username and password, or WeChat scan.
 * Username and password live in the parent's props, while this component keeps remember-me,
 * loading and attempted state. Password login validates, cancels any WeChat polling, calls the
 * session login, stores credentials and hands the result to OnLoginDone. WeChat login opens a
 * browser page keyed by a generated code and polls its status until an api key appears, then logs
 * in with it. The shared _wechatCts field lets each new attempt cancel the previous poll.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Core = Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Theming;

using Windows.Graphics;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.Colors;
using static Microsoft.UI.Reactor.GridExtensions;

namespace ZalraDex.Pages.Login;

using Services = ZalraDex.App.Services;

internal sealed class LoginFormPanel : Core.Component<LoginFormProps>
{
    /// <summary>
    /// Cap on status checks in the poll loop; a check that throws a non-cancel error still uses up
    /// one attempt.
    /// </summary>
    private const int WechatMaxPoll = 40;

    // 当前微信登录轮询的取消源：重新发起微信登录或账号密码登录时都会 Cancel，
    // 让 2s+3s*40 ≈ 2 分钟的轮询立刻退出
    private CancellationTokenSource? _wechatCts;

    public override Core.Element Render()
    {
        // Remember defaults to on only when the current user has a non-empty saved password, so it
        // stays ticked across launches until the user unticks it.
        var (remember, setRemember) = UseState(Services.Users.Current.Password is not (null or ""));
        var (loading, setLoading) = UseState(false);
        // Hints show only after a submit; editing either field resets this, so hints hide until
        // the next submit.
        var (attempted, setAttempted) = UseState(false);

        string username = Props.Username;
        string password = Props.Password;
        // Password length must be 4 to 12: an empty or 3-char password gets minChar, and a 13-char
        // one gets maxChar.
        string? usernameError = string.IsNullOrEmpty(username) ? I18n.T("login.usernameRequired") : null;
        string? passwordIssue = password.Length < 4 ? I18n.T("login.minChar")
            : password.Length > 12 ? I18n.T("login.maxChar") : null;

        // 账号密码登录：先校验，再取消进行中的微信轮询并登录
        async Task SubmitAsync()
        {
            setAttempted(true);
            // Repeats the rules above instead of reading usernameError and passwordIssue, so both
            // must change together.
            if (string.IsNullOrEmpty(username) || password.Length < 4 || password.Length > 12)
                return;

            // Stops a running WeChat poll first, so it does not also reach OnLoginDone while this
            // login is in flight.
            CancelWechatPolling();
            setLoading(true);
            try
            {
                // A default token means this login cannot be cancelled.
                var data = await Services.Session.LoginAsync(username, password, default);
                Services.Users.Update(u =>
                {
                    u.UserName = username;
                    // Unticking remember stores an empty password, which makes remember start
                    // unticked on the next launch.
                    u.Password = remember ? password : string.Empty;
                });
                // Loading stays true on success; only the failure path below turns it off.
                Props.OnLoginDone(data);
            }
            catch (Exception ex)
            {
                // Only failure re-enables the button and the Enter submit.
                setLoading(false);
                Services.Toasts.Error(ex.Message, I18n.T("myDevices.errorPrefix"), 3000);
                Services.Log.Error(ex, "登录失败");
            }
        }

        // Every row is set to the same 307.2 width and centred so the columns line up.
        return VStack(6,
            // 账号
            VInput.Element(new VInputOptions(
                    Value: username, OnChange: v => { Props.SetUsername(v); setAttempted(false); },
                    Placeholder: I18n.T("login.username"), LeadingGlyph: "\uE77B", AutomationName: I18n.T("login.username"),
                    32, 14, 38, 12, 12, false, false,
                    () => { if (!loading) _ = SubmitAsync(); })).Width(307.2).HAlign(HorizontalAlignment.Center),
            When(attempted && usernameError != null, () => LoginFormPanel.Hint(usernameError)),
            // 密码
            Component<VPassword, VPasswordProps>(new VPasswordProps(
                    Value: password, OnChange: v => { Props.SetPassword(v); setAttempted(false); },
                    Placeholder: I18n.T("login.password"), AutomationName: I18n.T("login.password"),
                    32, 14, 38, 40,
                    () => { if (!loading) _ = SubmitAsync(); })).Width(307.2).HAlign(HorizontalAlignment.Center),
            When(attempted && passwordIssue != null, () => LoginFormPanel.Hint(passwordIssue)),
            // 记住我 + 忘记密码
            Grid([GridSize.Auto, GridSize.Star(1)], [],
                VCheckbox.Element(remember, setRemember, I18n.T("login.rememberMe"), 14, null)
                    .VAlign(VerticalAlignment.Center).Grid(0, 0),
                HyperlinkButton(new Core.Command { Label = I18n.T("login.forgotPassword"), Execute = OpenForgotPassword })
                    .FontSize(14).FontWeight(FontWeights.Medium).Foreground(Col.Tt("#075985"))
                    .HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Center).Grid(0, 1)
            ).Width(307.2).HAlign(HorizontalAlignment.Center),
            // 主按钮
            VButton.Primary(I18n.T("login.loginBtn"), onClick: () => _ = SubmitAsync(), o: new VButtonOptions(
                "\uE72A", null, 36, null, 6, 14, true, null, null, null, null, null, loading, 1, "login-button",
                !loading)).Width(307.2).HAlign(HorizontalAlignment.Center),
            // 「或」分割线 + 社交登录
            VStack(0,
                Grid([GridSize.Star(1), GridSize.Auto, GridSize.Star(1)], [],
                    LoginFormPanel.HLine().Grid(0, 0),
                    TextBlock(I18n.T("login.or")).FontSize(14).Foreground(Col.Tt("#A1A1AA")).VAlign(VerticalAlignment.Center).Margin(8, 0, 8, 0).Grid(0, 1),
                    HLine().Grid(0, 2)),
                // 社交登录
                HStack(24,
                    // 微信
                    VButton.Social(Image(AssetUri("icon-wechat.png")).Width(30).Height(30).AccessibilityHidden(),
                        onClick: () => _ = HandleWeChatLoginAsync(),
                        o: new VButtonOptions(null, null, 36, 36, 6, null, false,
                            Col.Of("#00FFFFFF"), Col.Of("#F3F4F6"), null, null, null, false, 1,
                            "wechat-login-button", true)),
                    // Google（暂不可用）
                    VButton.Social(Image(AssetUri("icon-google.png")).Width(30).Height(30).AccessibilityHidden(),
                        onClick: () => { },
                        o: new VButtonOptions(null, null, 36, 36, 6, null, false,
                            Col.Of("#F9FAFB"), Col.Of("#F9FAFB"), null, null, null, false, 0.5,
                            "google-login-button", true)).ToolTip(I18n.T("login.googleNotAvailable"))
                ).HAlign(HorizontalAlignment.Center))
        );
    }
    /// <summary>
    /// Opens the page in the default browser through shell execute; no exception is caught here.
    /// </summary>
    private static void OpenForgotPassword()
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://my.portal.example/user/change-password") { UseShellExecute = true });

    // 细分割线：固定 1px 高、浅灰（Grid 把它铺满可用宽度）
    private static Core.Element HLine()
        => VStack(0).Height(1).Background(Col.Of("#E4E4E7"));

    // 输入下方的错误或校验说明（红色小字）
    private static Core.Element Hint(string text)
        => TextBlock(text).FontSize(12).Foreground(Col.Tt("#DC2626"))
            .AutomationName("login-error");

    // 把程序目录下 Assets/ 里的图片转成 WinUI 控件能识别的绝对 URI 串
    private static string AssetUri(string name)
        => new System.Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", name)).AbsoluteUri;

    // 取消进行中的微信登录轮询（重新发起微信 / 账号密码登录时）
    private void CancelWechatPolling()
    {
        // Cancelling the token makes a running loop's next delay or status call throw
        // OperationCanceledException and exit quietly.
        _wechatCts?.Cancel();
        _wechatCts?.Dispose();
        // Once the field is null, a second call does nothing.
        _wechatCts = null;
    }

    // 微信扫码登录：浏览器打开微信登录页 → 轮询扫码状态（2s 首查 + 每 3s，
    // 最多 40 次 ≈ 2 分钟）→ 拿到 api_key 登录
    private async Task HandleWeChatLoginAsync()
    {
        // Keeps only one poll running; the earlier loop sees its own token cancelled.
        CancelWechatPolling();
        _wechatCts = new CancellationTokenSource();
        // The token is copied to a local because a later call may replace the field, while this
        // loop must keep watching its own token.
        var ct = _wechatCts.Token;

        // The same code goes into the browser URL and into every status check, which ties the page
        // to this poll.
        string randCode = BuildRandCode();
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://my.portal.example/user/wechat-login/" + randCode) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Drops the new source, since no polling will start.
            CancelWechatPolling();
            Services.Toasts.Error(I18n.T("wechat.openFailed"), I18n.T("wechat.openFailedSummary"), 5000);
            Services.Log.Error(ex, "打开微信登录页失败");
            return;
        }

        // 首查先等 2 秒再开始
        try
        {
            await Task.Delay(2000, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancelled during the first wait: exit with no toast.
            return;
        }

        for (int attempt = 1; attempt <= WechatMaxPoll; attempt++)
        {
            WechatPollResult? result = null;
            try
            {
                // Errors other than cancellation are logged and retried, and result stays null.
                result = await Services.AuthApi.CheckWechatStatusAsync(randCode, ct);
            }
            catch (OperationCanceledException)
            {
                return;   // 取消后静默退出
            }
            catch (Exception ex)
            {
                Services.Log.Warn($"微信登录轮询失败，继续重试：{ex.Message}");
            }

            // A null result or an empty key means wait 3 seconds and check again.
            string? apiKey = result?.EffectiveApiKey;
            if (!string.IsNullOrEmpty(apiKey))
            {
                try
                {
                    var data = await Services.Session.WechatLoginAsync(apiKey, ct);
                    // 单机构单角色：顺手删掉登录端这条微信通知
                    if (data.Institutions.Count == 1 && data.Institutions[0].Roles.Count == 1 &&
                        !string.IsNullOrEmpty(result?.State))
                        await Services.AuthApi.DeleteWechatLoginInfoAsync(result!.State, ct);

                    Props.OnLoginDone(data);
                }
                catch (OperationCanceledException)
                {
                    /* 静默退出 */
                }
                catch (Exception ex)
                {
                    Services.Toasts.Error(ex.Message, I18n.T("myDevices.errorPrefix"), 3000);
                    Services.Log.Error(ex, "微信登录失败");
                }
                finally
                {
                    // Clears the source whether the login succeeded, failed or was cancelled; the
                    // return after it means an api key is used once and never retried.
                    CancelWechatPolling();
                }
                return;
            }

            try
            {
                // The wait also runs after the 40th check, so the timeout comes about 2 + 40 × 3
                // seconds after the start, plus the time the calls take.
                await Task.Delay(3000, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        // Reached only when all 40 checks ran without an api key and nothing cancelled the poll.
        Services.Toasts.Warn(I18n.T("wechat.timeout"), I18n.T("wechat.timeoutSummary"), 5000);   // 轮询次数用尽 → 超时提示
    }

    // randCode = 机器码 + "-" + 随机串 + "_app" + 秒级时间戳
    private static string BuildRandCode()
    {
        var sec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // 32 lowercase hex characters from a cryptographic generator, which makes each code unique
        // per attempt.
        string nonce = System.Security.Cryptography.RandomNumberGenerator.GetHexString(32, lowercase: true);
        // If the machine id lookup throws, the code drops the machine prefix and keeps only the
        // nonce, "_app" and the seconds.
        try { return $"{Services.MachineId.GetMachineId()}-{nonce}_app{sec}"; }
        catch { return $"{nonce}_app{sec}"; }
    }
}
