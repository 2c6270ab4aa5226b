// Stand-in for part of nopCommerce (the host): a stored setting, written from the plug-in's calls.
namespace Nop.Core.Domain.Configuration;

public class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
