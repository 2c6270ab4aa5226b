/*
 * Groups one listing's inputs as plain settable properties with no validation or defaults, so each
 * starts null until a caller assigns it.
 */
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public class KoganListingContext
{
    public KoganAccount Account { get; set; }
    public Store Store { get; set; }
    public KoganListing Listing { get; set; }
    public Product Product { get; set; }
    public ProductAttributeCombination Combination { get; set; }
    public string Category { get; set; }
}
