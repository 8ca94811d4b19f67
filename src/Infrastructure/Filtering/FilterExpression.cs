/*
 * One node of a filter tree, either a comparison of PropertyName against Value via Operator, or an
 * and/or/not node over SubExpressions, as IsLogicalOperator selects.
 */
namespace Mitevex.FilterPagination.Library.Infrastructure.Filtering
{
    public class FilterExpression
    {
        public string PropertyName { get; set; } = string.Empty;
        public string Operator { get; set; } = string.Empty;
        public object? Value { get; set; }
        public List<FilterExpression> SubExpressions { get; set; } = new();
        public bool IsLogicalOperator { get; set; } = false;
        public bool IsFullTextSearch { get; set; } = false;
        public bool CaseInsensitive { get; set; } = true;
    }
}
