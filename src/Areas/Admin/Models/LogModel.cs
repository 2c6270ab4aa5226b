/*
 * An entity model for a log row that adds no members.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models
{
    public record LogModel : BaseNopEntityModel
    {
    }
}
