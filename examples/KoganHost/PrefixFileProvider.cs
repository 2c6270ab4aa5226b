// Example host (plays nopCommerce's part, see Program.cs): PrefixFileProvider.
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace KoganHost;

/// <summary>Serves the paths under a prefix (e.g. "/Plugins/MelveVo.Kogan/") from another file provider, as the host serves a plug-in's folder</summary>
public class PrefixFileProvider(string prefix, IFileProvider inner) : IFileProvider
{
    protected string Strip(string path) =>
        path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path[(prefix.Length - 1)..] : null;

    public IFileInfo GetFileInfo(string subpath) => Strip(subpath) is { } path ? inner.GetFileInfo(path) : new NotFoundFileInfo(subpath);

    public IDirectoryContents GetDirectoryContents(string subpath) =>
        Strip(subpath) is { } path ? inner.GetDirectoryContents(path) : NotFoundDirectoryContents.Singleton;

    public IChangeToken Watch(string filter) => Strip(filter) is { } path ? inner.Watch(path) : NullChangeToken.Singleton;
}
