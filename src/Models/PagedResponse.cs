/*
 * Wraps one page of results with its counts and navigation flags. HasNext and HasPrevious read the
 * cursor keys when IsKeyset is set and compare page numbers otherwise.
 */
namespace Mitevex.FilterPagination.Library.Models
{
    public class PagedResponse<T>
    {
        public IEnumerable<T> Items { get; }
        public int TotalCount { get; }
        public int PageNumber { get; }
        public int PageSize { get; }
        public int TotalPages { get; }
        public bool HasNext => IsKeyset ? !string.IsNullOrEmpty(NextKey) : PageNumber < TotalPages;
        public bool HasPrevious => IsKeyset ? !string.IsNullOrEmpty(PrevKey) : PageNumber > 1;

        public bool IsKeyset { get; }
        public string? NextKey { get; }
        public string? PrevKey { get; }
        
        public PagedResponse(IEnumerable<T> items, int totalCount, int pageNumber, int pageSize)
        {
            Items = items;
            TotalCount = totalCount;
            PageNumber = pageNumber;
            PageSize = pageSize;
            // Rounds up, so 25 items at page size 10 give ceiling(2.5) = 3 pages. Dividing as
            // double keeps the remainder that integer division would drop.
            TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
            IsKeyset = false;
            NextKey = null;
            PrevKey = null;
        }

        /// <summary>
        /// Chains to the four-argument constructor for the counts, then overwrites the keyset
        /// fields that it set to false and null.
        /// </summary>
        public PagedResponse(IEnumerable<T> items, int totalCount, int pageNumber, int pageSize,
            bool isKeyset = false, string? nextKey = null, string? prevKey = null) : this(
            items,
            totalCount,
            pageNumber,
            pageSize)
        {
            IsKeyset = isKeyset;
            NextKey = nextKey;
            PrevKey = prevKey;
        }
    }
}
