using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Kogan.Logger;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Kogan.Infrastructure;

/// <summary>
/// Represents the object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<KoganAccountService>();
        services.AddScoped<KoganListingService>();
        services.AddScoped<KoganLogService>();
        services.AddScoped<KoganOrderService>();
        services.AddScoped<KoganListingBuilder>();
        services.AddScoped<KoganManager>();
        services.AddScoped<KoganModelFactory>();
        services.AddScoped<FNSLogger>();
        services.AddScoped<TestDataPlugin>();
        services.AddHttpClient<KoganHttpClient>();
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
