using MelveVo.Plugin.Marketplace.Kogan.Domain;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public partial class TestKoganManager
{
    public Task ImportAccountOrders(KoganAccount a, ISet<string> c, KoganRunResult r) => ImportAccountOrdersAsync(a, c, r);

    public Task SendCancellations(KoganAccount a) => SendCancellationsAsync(a);
}
