/*
 * Carries the data of the category mapping page. The search filters are an account chosen from
 * AvailableAccounts, a category name and a mapped-only flag, each labelled by the locale key named
 * on it. Each row holds one shop category, the Kogan category it maps to directly, and an
 * inherited Kogan category with where that inherited value came from.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;

public record CategoryMapSearchModel : BaseSearchModel
{
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.CategoryMap.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.CategoryMap.Search.CategoryName")]
    public string SearchCategoryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.CategoryMap.Search.MappedOnly")]
    public bool MappedOnly { get; set; }
}

public record CategoryMapListModel : BasePagedListModel<CategoryMapModel>
{
}

public record CategoryMapModel : BaseNopModel
{
    public int AccountId { get; set; }
    public int CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string Name { get; set; }
    public string KoganCategory { get; set; }
    public string KoganCategoryName { get; set; }
    public string InheritedCategory { get; set; }
    public string InheritedCategoryName { get; set; }
    public string InheritedFrom { get; set; }
}
