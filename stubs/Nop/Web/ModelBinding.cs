// Stand-in for part of nopCommerce (the host): field labels from localized resources and the no-trim marker, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>The field's label is the localized resource of this key</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NopResourceDisplayNameAttribute(string resourceKey) : Attribute
    {
        public string ResourceKey { get; } = resourceKey;
    }

    /// <summary>Gives MVC the label of a property marked with NopResourceDisplayName, in the request's language</summary>
    public sealed class NopResourceDisplayNameProvider : IDisplayMetadataProvider
    {
        public void CreateDisplayMetadata(DisplayMetadataProviderContext context)
        {
            var attribute = context.Attributes.OfType<NopResourceDisplayNameAttribute>().FirstOrDefault();
            if (attribute is not null)
                context.DisplayMetadata.DisplayName = () => EngineContext.Current.Resolve<ILocalizationService>()
                    .GetResourceAsync(attribute.ResourceKey).GetAwaiter().GetResult();
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>Marks a posted text that must keep its leading and trailing spaces</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NoTrimAttribute : Attribute;
}
