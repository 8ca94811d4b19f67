/*
 * Holds the paging, filtering, sorting and keyset-cursor options of one list request.
 * SortProcessor.Separate copies each of these properties into its cleaned copy by hand, so a
 * property added here but not there is lost after separation.
 */
using System.Text.Json.Serialization;
using Mitevex.FilterPagination.Library.Infrastructure.Sorting;
using Mitevex.FilterPagination.Library.Infrastructure.Filtering;

namespace Mitevex.FilterPagination.Library.Models
{
    public class PageQueryParameters
    {
        private const int MaxPageSize = 1000;
        private int _pageSize = 10;

        public int PageNumber { get; set; } = 1;

        public int PageSize
        {
            get => _pageSize;
            // Only the upper bound is enforced, on set: 5000 becomes 1000, while smaller values
            // are stored as given.
            set => _pageSize = value > MaxPageSize ? MaxPageSize : value;
        }

        public string? Filter { get; set; }

        [Obsolete("Use Filter property instead. This property will be removed in version 2.0")]
        public string? FullTextSearch { get; set; }

        [Obsolete("Use Filter property instead. This property will be removed in version 2.0")]
        public string? FullTextSearchField { get; set; }

        [Obsolete("Use Filter property instead. This property will be removed in version 2.0")]
        public string? AdditionalFilter { get; set; }

        public string? OrderBy { get; set; }
        
        public bool CaseInsensitive { get; set; }

        public bool CaseInsensitiveFilter { get; set; } = false;

        public bool SortByRelevance { get; set; } = false;

        public bool UseKeysetPagination { get; set; } = false;
        public string? NextKey { get; set; }
        public string? PrevKey { get; set; }
    }
}
