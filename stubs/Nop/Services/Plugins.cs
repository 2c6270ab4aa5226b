// Stand-in for part of nopCommerce (the host): the plug-in base class and the widget contract, written from the plug-in's calls.
namespace Nop.Services.Plugins
{
    /// <summary>A plug-in the host installs (InstallAsync) and uninstalls; it may name its configuration page</summary>
    public abstract class BasePlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    /// <summary>A plug-in that renders a view component in the widget zones it names</summary>
    public interface IWidgetPlugin
    {
        bool HideInWidgetList { get; }

        Task<IList<string>> GetWidgetZonesAsync();

        Type GetWidgetViewComponent(string widgetZone);
    }
}
