using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public partial class TestKoganManager
{
    public Task RefreshListingRows(KoganAccount a, IList<KoganListing> l, KoganRunResult r) => RefreshListingRowsAsync(a, l, r);
    public Task PollProcessingListings(KoganAccount a, IList<KoganListing> l) => PollProcessingListingsAsync(a, l);
    public Task RemoveListingRows(KoganAccount a, IList<KoganListing> l, KoganRunResult r) => RemoveListingRowsAsync(a, l, r);
    public static void LinkRow(KoganAccount a, KoganListing l, ProductReadDetail d) => LinkListingRow(a, l, d);
    public Task FailListing(KoganAccount a, KoganListing l, string e) => FailListingAsync(a, l, e);
    public Task ApplyTaskResult(KoganAccount a, IList<KoganListing> l, KoganResponse<KoganEnvelope<ProductEditResponse>> t, KoganRunResult r) =>
        ApplyTaskResultAsync(a, l, t, "task-1", r);
}
