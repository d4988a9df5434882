/*
 * Holds whether the VPN warning bar is visible and whether it came via the tunnel, as an immutable
 * record replaced whole on each change. Dismiss also resets ViaTunnel to false.
 */
namespace ZalraDex.Stores;

/// <summary>"VPN 待接入"警告条显示状态。</summary>
public sealed record VpnWarningState(bool Visible, bool ViaTunnel);

public sealed class VpnWarningStore : Store<VpnWarningState>
{
    public VpnWarningStore() : base(new VpnWarningState(false, false)) { }

    public VpnWarningState Current => State;

    public void Show(bool viaTunnel) => Replace(new VpnWarningState(true, viaTunnel));

    public void Dismiss() => Replace(new VpnWarningState(false, false));
}
