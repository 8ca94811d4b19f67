/*
 * Renames the property names in a filter, given as text or as a tree, through a client-to-server
 * name map. Map parses the text with FilterParser, MapExpression rebuilds the tree with mapped
 * names, and FilterWriter.Write turns the result back into text. Names absent from the map are
 * kept as written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mitevex.FilterPagination.Library.Infrastructure.Filtering
{
    public static class FilterMapper
    {
        public static string? Map(string? filter, IDictionary<string, string> propertyMap, bool caseInsensitive = true)
        {
            // Null, empty or whitespace filters are returned as they came, without parsing.
            if (string.IsNullOrWhiteSpace(filter)) return filter;
            var parser = new FilterParser();
            var filterTree = parser.Parse(filter);
            if (filterTree == null) return null;
            var mappedTree = MapExpression(filterTree, propertyMap, caseInsensitive);
            return FilterWriter.Write(mappedTree);
        }

        public static FilterExpression? MapExpression(FilterExpression expr, IDictionary<string, string> propertyMap, bool caseInsensitive = true)
        {
            if (expr == null) return null;
            // This flag only chooses how map keys are matched; the CaseInsensitive flag of each
            // node is copied from the source node unchanged.
            var comparer = caseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

            if (expr.IsLogicalOperator)
            {
                var mappedSubExpressions = new List<FilterExpression>();
                foreach (var sub in expr.SubExpressions)
                {
                    // Children are mapped recursively, and a null result is dropped, so the new
                    // node may hold fewer subexpressions than the source.
                    var mappedSub = MapExpression(sub, propertyMap, caseInsensitive);
                    if (mappedSub != null)
                    {
                        mappedSubExpressions.Add(mappedSub);
                    }
                }
                
                return new FilterExpression
                {
                    IsLogicalOperator = true,
                    Operator = expr.Operator,
                    SubExpressions = mappedSubExpressions,
                    IsFullTextSearch = expr.IsFullTextSearch,
                    CaseInsensitive = expr.CaseInsensitive,
                    Value = expr.Value,
                    PropertyName = expr.PropertyName
                };
            }
            else
            {
                string mappedPropertyName = expr.PropertyName;
                // Keys are scanned in the dictionary's enumeration order, so when case-insensitive
                // matching lets two keys match, for example "name" and "Name", the first one
                // enumerated wins.
                var matchedKey = propertyMap.Keys.FirstOrDefault(k => comparer.Equals(k, expr.PropertyName));
                if (matchedKey != null)
                {
                    mappedPropertyName = propertyMap[matchedKey];
                }
                
                return new FilterExpression
                {
                    PropertyName = mappedPropertyName,
                    Operator = expr.Operator,
                    Value = expr.Value,
                    IsLogicalOperator = false,
                    CaseInsensitive = expr.CaseInsensitive,
                    IsFullTextSearch = expr.IsFullTextSearch
                };
            }
        }
    }
}
