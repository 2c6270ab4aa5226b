// Stand-in for part of nopCommerce (the host): the widget view component base and the admin widget zones, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent;
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        /// <summary>The block of the admin product edit page; its widgets get the page's ProductModel</summary>
        public const string ProductDetailsBlock = "admin_product_details_block";
    }
}
