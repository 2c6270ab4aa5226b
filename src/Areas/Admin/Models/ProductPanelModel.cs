/*
 * Holds the data of the Kogan panel on a product's page: the product, its log count, and one entry
 * per account. Each entry gives the account's Kogan store, category override, mapped category, an
 * ineligibility reason and the product's listings on that account.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;

public record ProductPanelModel : BaseNopModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; }
    public int LogCount { get; set; }
    public IList<ProductPanelAccountModel> Accounts { get; set; } = new List<ProductPanelAccountModel>();
}

public record ProductPanelAccountModel : BaseNopModel
{
    public int AccountId { get; set; }
    public string AccountName { get; set; }
    public string KoganStoreName { get; set; }
    public string CategoryOverride { get; set; }
    public string MappedCategory { get; set; }
    public string MappedCategoryName { get; set; }
    public string IneligibilityReason { get; set; }
    public IList<ListingModel> Listings { get; set; } = new List<ListingModel>();
}
