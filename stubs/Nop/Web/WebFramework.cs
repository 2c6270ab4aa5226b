// Stand-in for part of nopCommerce (the host): the MVC set-up of the web framework parts above, written from the plug-in's calls.
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Labels from NopResourceDisplayName, and FluentValidation in MVC model validation with the validators of every
    /// loaded assembly built on this one (the plug-ins): call it once the plug-in assemblies are loaded
    /// </summary>
    public static IServiceCollection AddNopWebFramework(this IServiceCollection services)
    {
        services.Configure<MvcOptions>(options => options.ModelMetadataDetailsProviders.Add(new NopResourceDisplayNameProvider()));
        services.AddFluentValidationAutoValidation();

        var nop = typeof(ServiceCollectionExtensions).Assembly.GetName().Name;
        services.AddValidatorsFromAssemblies(AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic && assembly.GetReferencedAssemblies().Any(name => name.Name == nop)));

        return services;
    }
}
