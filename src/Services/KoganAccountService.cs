using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the Kogan account service
/// </summary>
public class KoganAccountService
{
    #region Fields

    protected readonly IRepository<KoganAccount> _accountRepository;

    #endregion

    #region Ctor

    public KoganAccountService(IRepository<KoganAccount> accountRepository)
    {
        _accountRepository = accountRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the store setup the account trades in
    /// </summary>
    public static KoganStoreInfo GetStore(KoganAccount account)
    {
        return KoganDefaults.GetStore(account?.CurrencyCode);
    }

    /// <summary>
    /// Gets whether the account has its seller credentials
    /// </summary>
    public static bool HasCredentials(KoganAccount account)
    {
        return !string.IsNullOrWhiteSpace(account?.SellerId) && !string.IsNullOrWhiteSpace(account.SellerToken);
    }

    /// <summary>
    /// Gets the accounts (the active ones only, if asked) in display order
    /// </summary>
    public virtual async Task<IList<KoganAccount>> GetAllAccountsAsync(bool activeOnly = false)
    {
        return await _accountRepository.Table
            .Where(account => !activeOnly || account.Active)
            .OrderBy(account => account.DisplayOrder).ThenBy(account => account.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets an account by identifier
    /// </summary>
    public virtual async Task<KoganAccount> GetAccountByIdAsync(int accountId)
    {
        return accountId > 0 ? await _accountRepository.GetByIdAsync(accountId) : null;
    }

    /// <summary>
    /// Inserts an account
    /// </summary>
    public virtual async Task InsertAccountAsync(KoganAccount account)
    {
        await _accountRepository.InsertAsync(account);
    }

    /// <summary>
    /// Updates an account
    /// </summary>
    public virtual async Task UpdateAccountAsync(KoganAccount account)
    {
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _accountRepository.UpdateAsync(account);
    }

    /// <summary>
    /// Deletes an account
    /// </summary>
    public virtual async Task DeleteAccountAsync(KoganAccount account)
    {
        await _accountRepository.DeleteAsync(account);
    }

    #endregion
}
