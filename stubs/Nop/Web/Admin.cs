// Stand-in for part of nopCommerce (the host): the admin area's controller base, its product model and the standard permissions, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base of the controllers served in the admin area (/Admin/{controller}/{action})</summary>
    [Area("Admin")]
    public abstract class BaseAdminController : Controller;
}

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    /// <summary>The product edited on the admin product page</summary>
    public record ProductModel : BaseNopEntityModel;
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
        }
    }
}
