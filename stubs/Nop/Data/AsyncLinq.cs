// Stand-in for part of nopCommerce (the host): the async query helpers the plug-in calls on repository tables, written from its calls.
namespace System.Linq;

public static class NopAsyncQueryableExtensions
{
    public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => Task.FromResult(source.ToList());

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => Task.FromResult(source.FirstOrDefault());

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
        Task.FromResult(source.FirstOrDefault(predicate));

    public static Task<int> CountAsync<T>(this IQueryable<T> source, Expressions.Expression<Func<T, bool>> predicate) =>
        Task.FromResult(source.Count(predicate));

    /// <summary>Projects each element with an async selector, one after another</summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
    {
        foreach (var item in source)
            yield return await selector(item);
    }
}
