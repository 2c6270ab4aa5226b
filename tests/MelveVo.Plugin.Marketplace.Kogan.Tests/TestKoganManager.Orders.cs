/*
 * Gives tests public access to the manager's protected order import and cancellation sending by
 * forwarding each call unchanged to the base methods.
 */
using MelveVo.Plugin.Marketplace.Kogan.Domain;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public partial class TestKoganManager
{
    public new Task ImportAccountOrdersAsync(KoganAccount account, ISet<string> servedCurrencies, KoganRunResult result) =>
        base.ImportAccountOrdersAsync(account, servedCurrencies, result);

    public new Task SendCancellationsAsync(KoganAccount account) => base.SendCancellationsAsync(account);
}
