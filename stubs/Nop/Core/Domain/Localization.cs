// Stand-in for part of nopCommerce (the host): languages and locale resources, written from the plug-in's calls.
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Localization;

public class Language : BaseEntity, IStoreMappingSupported
{
    public string Name { get; set; }
    public string LanguageCulture { get; set; }
    public bool Published { get; set; } = true;
    public bool LimitedToStores { get; set; }
    public int DisplayOrder { get; set; }
}

public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}
