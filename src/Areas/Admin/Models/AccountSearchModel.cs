/*
 * Empty search and paged list records for accounts, adding no members.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;

public record AccountSearchModel : BaseSearchModel
{
}

public record AccountListModel : BasePagedListModel<AccountModel>
{
}
