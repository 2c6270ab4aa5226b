/*
 * Records one product, or one of its attribute combinations, listed on Kogan under an account. It
 * keeps the Kogan SKU, the state seen on Kogan, and the last price, stock, error and issues. It
 * also keeps the retry count and the submit, check and next-attempt times. Status casts to and
 * from KoganStatusId, so a new row whose column is 0 reads as Pending.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents a product, or one of its attribute combinations, listed on Kogan for an account
/// </summary>
public class KoganListing : BaseEntity
{
    public int AccountId { get; set; }
    public int ProductId { get; set; }
    public int CombinationId { get; set; }
    public string Sku { get; set; }
    public int KoganStatusId { get; set; }
    public bool Exists { get; set; }
    public bool? Enabled { get; set; }
    public string ProductUrl { get; set; }
    public string Gtin { get; set; }
    public string Category { get; set; }
    public bool CategoryOverride { get; set; }
    public string TaskId { get; set; }
    public string DataHash { get; set; }
    public decimal? LastPrice { get; set; }
    public int? LastStock { get; set; }
    public string LastError { get; set; }
    public string LastIssues { get; set; }
    public int Attempts { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? SubmittedOnUtc { get; set; }
    public DateTime? LastStatusCheckUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Example: KoganStatusId 5 reads as Error, and setting Removed stores 8.
    /// </summary>
    public KoganListingStatus Status
    {
        get => (KoganListingStatus)KoganStatusId;
        set => KoganStatusId = (int)value;
    }
}
