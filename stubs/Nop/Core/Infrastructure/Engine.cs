// Stand-in for part of nopCommerce (the host): the start-up contract and the service locator, written from the plug-in's calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>Registers a plug-in's services and configures its part of the request pipeline</summary>
public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    void Configure(IApplicationBuilder application);
    int Order { get; }
}

/// <summary>Resolves services from the current request's scope, else from the root provider the host set</summary>
public class EngineContext
{
    private static IServiceProvider _root;

    public static EngineContext Current { get; } = new();

    public static void Initialize(IServiceProvider serviceProvider) => _root = serviceProvider;

    public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

    public object Resolve(Type type)
    {
        var provider = _root?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _root
            ?? throw new NopException("The engine context has not been initialized.");
        return provider.GetRequiredService(type);
    }
}
