// Stand-in for part of nopCommerce (the host): the permission check and the form-button selectors of admin actions, written from the plug-in's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Runs the action only when the permission service grants the permission; answers 403 otherwise</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CheckPermissionAttribute(string permission) : Attribute, IAsyncAuthorizationFilter
    {
        public string Permission { get; } = permission;

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (!await permissionService.AuthorizeAsync(Permission))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Sets the bool action argument to whether the named button (form key) was posted</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : Attribute, IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[actionParameterName] = request.HasFormContentType && request.Form.ContainsKey(formKeyName);
        }

        public void OnActionExecuted(ActionExecutedContext context) { }
    }

    /// <summary>Selects the action only for a form post that holds one of the named values (e.g. the pressed button)</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class FormValueRequiredAttribute(params string[] inputNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && inputNames.Any(name => request.Form.ContainsKey(name));
        }
    }
}
