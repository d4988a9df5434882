using BrivivioApi;
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Services.Api;
using ZalraDex.Stores;
using AppServices = ZalraDex.App.Services;

namespace ZalraDex.Tests;

/// <summary>
/// Billing against the Brivivio stand-in, through the root's BillingStore and the payment dialog's own actions. The
/// dialog is not mounted: its render asks WinUI for font weights (FontWeights.*), which needs the Windows runtime.
/// </summary>
[Collection(BrivivioStub.AppRoot)]
public sealed class BillingTests : IDisposable
{
    private static BrivivioStub Stub => BrivivioStub.Shared;
    /// <summary>
    /// This is the root's shared store, not a per-test one, so state carries across tests in the
    /// collection.
    /// </summary>
    private static BillingStore Billing => AppServices.Billing;
    private const string ThisMachine = "BB-00-00-00-00-01";

    /// <summary>Signs in on the root as the login page does (key in the vault, user in the store), then loads the
    /// devices and codes and selects this device, as the dialog does when it opens.</summary>
    private static async Task<LoginData> SignInAsync(string? user = null, string machineId = ThisMachine)
    {
        var (_, login) = await Stub.SignInAsync(user, machineId);
        Stub.PointApp();
        // The key goes in the vault so that App.Services.Api sends it on every billing call.
        AppServices.Vault.SetApiKey(login.ApiKey!);
        AppServices.Users.Set(login);
        await Billing.LoadRechargeDevicesAsync(login.Ip, machineId, null, force: true);
        await Billing.LoadRedeemCodesAsync();
        // The store marks the device of machineId as current. Selecting it mirrors what the dialog
        // does when it opens.
        Billing.SetSelectedDeviceId(Billing.S.RechargeDevices.Single(d => d.IsCurrent).Id);
        return login;
    }

    /// <summary>The dialog's toasts stay in the root's store until a toast host dismisses them; none runs here.</summary>
    public void Dispose()
    {
        // Removing toasts keeps a later wait for a success toast from matching one left by an
        // earlier test.
        foreach (var toast in AppServices.Toasts.Items.ToList()) AppServices.Toasts.Dismiss(toast.Id);
    }

    [Fact]
    public async Task TitlebarTagShowsTheServersExpiryOnly()
    {
        var login = await SignInAsync();
        // A separate store, so the titlebar state starts empty no matter what the root's store
        // holds.
        var billing = new BillingStore(new BillingApi(AppServices.Api));
        Assert.False(billing.ShouldShowTitlebarTag);
        Assert.Equal(string.Empty, billing.TitlebarText);

        Assert.True(await billing.RefreshBillingFromClientNodesAsync(login.Ip, ThisMachine, null, force: true));
        Assert.True(billing.ShouldShowTitlebarTag);
        // A new node has no remaining time, so the tag reads expired with 0 days.
        Assert.Equal(("expired", "已过期", "0天"), (billing.TitlebarTone, billing.TitlebarText, billing.TitlebarCompactText));

        // SelectedDeviceId is the stub's node id as text.
        var node = Stub.State.Nodes[long.Parse(Billing.S.SelectedDeviceId!)];
        // 5*3600+60 = 18060 s remaining, which is shown as 6 hours. Anything under a day is
        // compact "<1天".
        node.ExpireTime = BrivivioState.Now + 5 * 3600 + 60;
        await billing.RefreshBillingFromClientNodesAsync(login.Ip, ThisMachine, null, force: true);
        Assert.Equal(("expiring", "剩余 6小时", "<1天"), (billing.TitlebarTone, billing.TitlebarText, billing.TitlebarCompactText));

        // 10*86400 = 864000 s remaining gives exactly 10 days, in the "ok" tone.
        node.ExpireTime = BrivivioState.Now + 10 * 86_400;
        await billing.RefreshBillingFromClientNodesAsync(login.Ip, ThisMachine, null, force: true);
        Assert.Equal(("ok", "权益剩余 10天", "10天"), (billing.TitlebarTone, billing.TitlebarText, billing.TitlebarCompactText));
    }

    [Fact]
    public async Task AlipayOrderPollsUnpaidUntilPaidThenBillingReloads()
    {
        await SignInAsync();
        Environment.SetEnvironmentVariable("BROWSER", "true"); // xdg-open hands the pay page to a no-op, not a browser
        var modal = new PaymentModal();

        // CalculateAmount(1, 2) comes to 10, as the stored order below checks.
        await modal.CreateAlipayOrderAndPollAsync(BillingStore.CalculateAmount(1, 2));
        var order = Stub.State.Orders[Billing.S.PaymentOrder!.OrderNo];
        Assert.Equal(10, order.Amount);
        await Task.Delay(2500); // the first poll answers unpaid
        Assert.Empty(Billing.S.RedeemCodes);
        // Until the order is paid there are no codes, and paying alone adds no time.
        Assert.Equal("EXPIRED", Billing.S.Status);

        Stub.State.MarkPaid(order.No);

        // Codes and devices reload; the codes still wait to be redeemed, so this device stays expired.
        Assert.True(SpinWait.SpinUntil(() => Billing.S.RedeemCodes.Count == 2 && Billing.S.Status == "EXPIRED", 10_000));
        Assert.True(SpinWait.SpinUntil(() => AppServices.Toasts.Items.Any(t => t.Summary == "支付宝支付成功"), 5_000));
    }

    [Fact]
    public async Task RedeemCodeGoesToTheSelectedDevice()
    {
        // A unique name, because the stub's users persist across the whole run.
        var user = "redeem" + Stub.State.NextId();
        // Signing in first from another machine gives the same user a second device, which becomes
        // the non-current one.
        await Stub.SignInAsync(user, "BB-00-00-00-00-02");
        await SignInAsync(user, "BB-00-00-00-00-03");
        // An amount of 5 yields a single code here, whereas 10 above yields two.
        var order = await Billing.CreateAlipayOrderAsync(5, user);
        Stub.State.MarkPaid(order.OrderNo);
        var code = Assert.Single(await Billing.LoadRedeemCodesAsync());
        var other = Billing.S.RechargeDevices.Single(d => !d.IsCurrent);
        Billing.SetSelectedDeviceId(other.Id);
        var modal = new PaymentModal();

        // The plan targets the selected device, not the current one.
        var plan = modal.PlanRedeem(Billing.S, [code.Code], [], "", false, "");
        Assert.Equal(other.Id, plan.Device!.Id);
        await modal.SubmitRedeemAsync(plan);

        // Redeeming passes 30 days. The 29-day bound leaves room for the clock moving during the
        // test.
        Assert.True(Stub.State.Nodes[long.Parse(other.Id)].ExpireTime > BrivivioState.Now + 29 * 86_400);
        Assert.True(Assert.Single(Billing.S.RedeemCodes).Used);
        Assert.Equal("active", Billing.S.RechargeDevices.Single(d => d.Id == other.Id).DeviceStatus);
        // Status follows this machine's device, which received nothing.
        Assert.Equal("EXPIRED", Billing.S.Status);
    }

    [Fact]
    public async Task UnknownCodeIsRefused()
    {
        await SignInAsync();
        var device = Billing.S.RechargeDevices.Single();

        var redeem = await Assert.ThrowsAsync<ApiException>(() => Billing.RedeemCodeToDeviceAsync("NO-SUCH-CODE", device.ClientId, 30));
        Assert.Equal("兑换码不存在", redeem.Message);
        // The failure is also left in the store for the dialog to show.
        Assert.Equal("兑换码不存在", Billing.S.PaymentError);
        Assert.Equal("EXPIRED", Billing.S.Status);

        var lookup = await Assert.ThrowsAsync<ApiException>(() => Billing.GetRedeemCodeDetailAsync("NO-SUCH-CODE"));
        // The lookup endpoint words the same failure differently from redeem.
        Assert.Equal("兑换码不存在，请检查后重试", lookup.Message);
    }

    [Fact]
    public async Task SubmitWaitsForACheckedCode()
    {
        await SignInAsync();
        var modal = new PaymentModal();

        // With nothing entered a device is still chosen, but submit stays off.
        var empty = modal.PlanRedeem(Billing.S, [], [], "", false, "");
        Assert.NotNull(empty.Device);
        Assert.False(empty.CanSubmit);
        // Only an entry with days, the flag off and no error lets submit through.
        Assert.False(modal.PlanRedeem(Billing.S, [], [new("1", "AB12", 0, true, "")], "", false, "").CanSubmit);
        Assert.False(modal.PlanRedeem(Billing.S, [], [new("1", "AB12", 0, false, "兑换码不存在")], "", false, "").CanSubmit);
        Assert.True(modal.PlanRedeem(Billing.S, [], [new("1", "AB12", 30, false, "")], "", false, "").CanSubmit);
    }
}
