// Stand-in for part of nopCommerce (the host): the picture entity, written from the plug-in's calls.
namespace Nop.Core.Domain.Media;

public class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
}
