/*
 * Exposes the manager's protected listing operations to tests through public wrappers. Each
 * wrapper forwards its arguments unchanged to the base implementation, except
 * ApplyTaskResultAsync, which supplies a fixed task identifier. Wrappers that reuse a base name
 * hide that member rather than override it, so only callers typed as TestKoganManager reach them.
 */
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public partial class TestKoganManager
{
    public new Task RefreshListingRowsAsync(KoganAccount account, IList<KoganListing> listings, KoganRunResult result) =>
        base.RefreshListingRowsAsync(account, listings, result);
    public new Task PollProcessingListingsAsync(KoganAccount account, IList<KoganListing> listings) =>
        base.PollProcessingListingsAsync(account, listings);
    public new Task RemoveListingRowsAsync(KoganAccount account, IList<KoganListing> listings, KoganRunResult result) =>
        base.RemoveListingRowsAsync(account, listings, result);
    /// <summary>
    /// Static, so it forwards to the manager's static LinkListingRow by class name instead of
    /// through base.
    /// </summary>
    public static new void LinkListingRow(KoganAccount account, KoganListing row, ProductReadDetail detail) =>
        KoganManager.LinkListingRow(account, row, detail);
    public Task FailListingAsync(KoganAccount account, KoganListing listing, string error) =>
        base.FailListingAsync(account, listing, error);
    /// <summary>
    /// Overload with no task identifier parameter: every call passes "task-1" to the base method,
    /// so a test cannot choose that value.
    /// </summary>
    public Task ApplyTaskResultAsync(KoganAccount account, IList<KoganListing> listings,
        KoganResponse<KoganEnvelope<ProductEditResponse>> response, KoganRunResult result) =>
        base.ApplyTaskResultAsync(account, listings, response, "task-1", result);
}
