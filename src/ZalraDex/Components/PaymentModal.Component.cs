using Microsoft.UI.Reactor.Core;

namespace ZalraDex.Components;

internal sealed partial class PaymentModal : Component
{
}
