// Stand-in for part of nopCommerce (the host): core helpers, the exception type, settings marker and paged lists, written from the plug-in's calls.
using System.Security.Cryptography;

namespace Nop.Core
{
    public static class CommonHelper
    {
        /// <summary>Cuts the text to at most maxLength characters, ending it with the postfix when it was cut</summary>
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;

            var cut = string.IsNullOrEmpty(postfix) || postfix.Length > maxLength ? maxLength : maxLength - postfix.Length;
            return str[..cut] + (cut == maxLength ? null : postfix);
        }

        /// <summary>A random code of the given number of decimal digits</summary>
        public static string GenerateRandomDigitCode(int length)
        {
            return string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(10)));
        }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageSize { get; }
        int TotalCount { get; }
    }

    /// <summary>One page of a list; without totalCount the page is cut from source, with it source already is the page</summary>
    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            PageSize = pageSize;
            AddRange(totalCount.HasValue ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int PageSize { get; }
        public int TotalCount { get; }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a class whose properties are stored as settings</summary>
    public interface ISettings { }
}
