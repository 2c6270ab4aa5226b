using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents the Kogan category a shop category maps to for an account
/// </summary>
public class KoganCategoryMap : BaseEntity
{
    public int AccountId { get; set; }
    public int CategoryId { get; set; }
    public string KoganCategory { get; set; }
    public string KoganCategoryName { get; set; }
}
