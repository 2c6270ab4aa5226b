// Stand-in for part of nopCommerce (the host): product pictures and their URLs, written from the plug-in's calls.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Media;

public interface IPictureService
{
    Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);
    Task<string> GetPictureUrlAsync(int pictureId, bool showDefaultPicture = true, string storeLocation = null);
}

public class PictureService(IRepository<Picture> pictures, IRepository<ProductPicture> productPictures, IStoreService storeService) : IPictureService
{
    /// <summary>The product's pictures by display order (at most recordsToReturn when it is above 0)</summary>
    public async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
    {
        var ids = productPictures.Table.Where(item => item.ProductId == productId).OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id)
            .Select(item => item.PictureId).Take(recordsToReturn > 0 ? recordsToReturn : int.MaxValue).ToList();
        return await pictures.GetByIdsAsync(ids);
    }

    /// <summary>"{store location}images/{id}[_{seo name}].{extension}"; the location defaults to the first store's URL</summary>
    public async Task<string> GetPictureUrlAsync(int pictureId, bool showDefaultPicture = true, string storeLocation = null)
    {
        storeLocation ??= ((await storeService.GetAllStoresAsync()).FirstOrDefault()?.Url?.TrimEnd('/') ?? string.Empty) + "/";
        var picture = await pictures.GetByIdAsync(pictureId);
        if (picture == null)
            return showDefaultPicture ? storeLocation + "images/default-image.png" : string.Empty;

        var extension = picture.MimeType?.Split('/').Last().ToLowerInvariant() switch { "jpeg" or "pjpeg" or null or "" => "jpg", var type => type };
        var name = string.IsNullOrWhiteSpace(picture.SeoFilename) ? $"{picture.Id}" : $"{picture.Id}_{picture.SeoFilename.Trim()}";
        return $"{storeLocation}images/{name}.{extension}";
    }
}
