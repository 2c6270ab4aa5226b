// Stand-in for part of nopCommerce (the host): the base of every stored entity, written from the plug-in's calls.
namespace Nop.Core;

public abstract class BaseEntity
{
    public int Id { get; set; }
}
