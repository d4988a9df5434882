/*
 * Holds billing and payment screen state as plain settable properties with no logic: subscription
 * status and server times, plus the busy flags, error texts and loaded lists for payment orders,
 * recharge devices and redeem codes. Defaults give an ACTIVE status, the ALIPAY channel, empty
 * error strings and empty lists, so readers need no null checks for those.
 */
using System.Collections.Generic;
using ZalraDex.Models;
using ZalraDex.Services;

namespace ZalraDex.Stores;

public sealed class BillingState
{
    public string Status { get; set; } = "ACTIVE";
    public long? ExpireTime { get; set; }
    public long? ServerTime { get; set; }
    public long ServerSyncedAtMs { get; set; }
    public bool HasRemoteBillingState { get; set; }

    public bool PaymentVisible { get; set; }
    public bool CreatingOrder { get; set; }
    public bool RedeemingCode { get; set; }
    public string SelectedPayChannel { get; set; } = "ALIPAY";
    public string PaymentError { get; set; } = string.Empty;
    public PaymentOrder? PaymentOrder { get; set; }
    public List<RechargeDevice> RechargeDevices { get; set; } = new();
    public bool RechargeDevicesLoading { get; set; }
    public bool RechargeDevicesLoaded { get; set; }
    public string RechargeDevicesError { get; set; } = string.Empty;
    public List<RedeemCode> RedeemCodes { get; set; } = new();
    public bool RedeemCodesLoading { get; set; }
    public string RedeemCodesError { get; set; } = string.Empty;
    public string? SelectedDeviceId { get; set; }
}
