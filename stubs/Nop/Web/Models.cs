// Stand-in for part of nopCommerce (the host): the base admin models and the grid paging they carry, written from the plug-in's calls.
namespace Nop.Web.Framework.Models
{
    public abstract record BaseNopModel;

    public abstract record BaseNopEntityModel : BaseNopModel
    {
        public int Id { get; set; }
    }

    /// <summary>A grid's request: the grid posts draw, start and length; page and page size follow from them</summary>
    public abstract record BaseSearchModel : BaseNopModel
    {
        private const int DefaultPageSize = 15;

        public int Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; } = DefaultPageSize;

        public int PageSize => Length > 0 ? Length : DefaultPageSize;
        public int Page => Start / PageSize + 1;

        public void SetGridPageSize() => Length = DefaultPageSize;
    }

    /// <summary>A grid's answer: one page of rows and the counts the grid pages with</summary>
    public abstract record BasePagedListModel<T> : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public int Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    using Nop.Core;

    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel) =>
            new PagedList<T>(list, searchModel.Page - 1, searchModel.PageSize);

        public static TListModel PrepareToGrid<TListModel, TListItem, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IEnumerable<TListItem>> dataFillFunction)
            where TListModel : BasePagedListModel<TListItem>
        {
            listModel.Data = dataFillFunction().ToList();
            listModel.Draw = searchModel.Draw;
            listModel.RecordsTotal = listModel.RecordsFiltered = objectList.TotalCount;
            return listModel;
        }

        public static async Task<TListModel> PrepareToGridAsync<TListModel, TListItem, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TListItem>> dataFillFunction)
            where TListModel : BasePagedListModel<TListItem>
        {
            var data = new List<TListItem>();
            await foreach (var item in dataFillFunction())
                data.Add(item);
            return listModel.PrepareToGrid(searchModel, objectList, () => data);
        }
    }
}
