/*
 * Merges a query's full-text search, additional filter and main filter into one condition tree,
 * then splits it into the part on a chosen set of fields and the rest. UnifyFilters builds the
 * tree, RecursiveSplit divides it, and FilterWriter turns both halves back into filter strings.
 * The remaining text becomes the sole filter of a fresh parameter set. Extracted leaves are
 * renamed through the optional property map. An or or not that mixes both kinds stays whole in the
 * remainder, renamed through FilterMapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Mitevex.FilterPagination.Library.Models;

namespace Mitevex.FilterPagination.Library.Infrastructure.Filtering
{
    public static class FilterSplitter
    {
        public class SplitResult
        {
            public string? ExtractedFilter { get; set; }
            public FilterExpression? ExtractedExpression { get; set; }
            public PageQueryParameters CleanedParameters { get; set; } = new PageQueryParameters();
        }

        public static SplitResult Split(PageQueryParameters parameters, IEnumerable<string> propertiesToExtract, IDictionary<string, string>? propertyMap = null, bool caseInsensitive = true)
        {
            // Field names match ignoring case whatever caseInsensitive says, since that flag only
            // reaches the parser and the full-text node.
            var extractSet = new HashSet<string>(propertiesToExtract, StringComparer.OrdinalIgnoreCase);

            var unifiedExpression = UnifyFilters(parameters, caseInsensitive);
            
            if (unifiedExpression == null)
            {
                // With no filter of any kind, the caller's own parameters object comes back rather
                // than a copy, and ExtractedExpression stays null.
                return new SplitResult { CleanedParameters = parameters, ExtractedFilter = null };
            }

            var (remainingAst, extractedAst) = RecursiveSplit(unifiedExpression, extractSet, propertyMap);

            // Either half may be null, and Write then yields null, so a fully extracted query
            // leaves Filter null in the cleaned parameters.
            string? extractedString = FilterWriter.Write(extractedAst);
            string? remainingString = FilterWriter.Write(remainingAst);

            // FullTextSearch, FullTextSearchField and AdditionalFilter are cleared because their
            // conditions were already folded into the tree, and whatever of them was not extracted
            // now lives in Filter. Paging and sorting settings are copied across.
            var cleanedParameters = new PageQueryParameters
            {
                PageNumber = parameters.PageNumber,
                PageSize = parameters.PageSize,
                OrderBy = parameters.OrderBy,
                UseKeysetPagination = parameters.UseKeysetPagination,
                NextKey = parameters.NextKey,
                PrevKey = parameters.PrevKey,
                CaseInsensitive = parameters.CaseInsensitive,
                CaseInsensitiveFilter = parameters.CaseInsensitiveFilter,
                SortByRelevance = parameters.SortByRelevance,
                FullTextSearch = null,
                FullTextSearchField = null,
                AdditionalFilter = null,
                Filter = remainingString
            };

            return new SplitResult
            {
                CleanedParameters = cleanedParameters,
                ExtractedFilter = extractedString,
                ExtractedExpression = extractedAst
            };
        }

        /// <summary>
        /// Overload with no property map, so extracted leaves keep their own field names.
        /// </summary>
        public static SplitResult Split(PageQueryParameters parameters, IEnumerable<string> propertiesToExtract, bool caseInsensitive)
        {
            return Split(parameters, propertiesToExtract, null, caseInsensitive);
        }

        /// <summary>
        /// Children are ordered full-text search, then additional filter, then main filter. The
        /// search needs both a term and a field, and with only one of them it is ignored. Text the
        /// parser returns null for is skipped. A single condition is returned as is, and two or
        /// three are joined under a new and node.
        /// </summary>
        private static FilterExpression? UnifyFilters(PageQueryParameters parameters, bool caseInsensitive)
        {
            var expressions = new List<FilterExpression>();
            var parser = new FilterParser();

            if (!string.IsNullOrWhiteSpace(parameters.FullTextSearch) && !string.IsNullOrWhiteSpace(parameters.FullTextSearchField))
            {
                var ftsExpr = new FilterExpression
                {
                    PropertyName = parameters.FullTextSearchField,
                    Operator = "fts",
                    Value = parameters.FullTextSearch,
                    IsLogicalOperator = false,
                    CaseInsensitive = caseInsensitive,
                    IsFullTextSearch = true
                };
                expressions.Add(ftsExpr);
            }

            if (!string.IsNullOrWhiteSpace(parameters.AdditionalFilter))
            {
                var afExpr = parser.Parse(parameters.AdditionalFilter, caseInsensitive);
                if (afExpr != null)
                {
                    expressions.Add(afExpr);
                }
            }

            if (!string.IsNullOrWhiteSpace(parameters.Filter))
            {
                var filterExpr = parser.Parse(parameters.Filter, caseInsensitive);
                if (filterExpr != null)
                {
                    expressions.Add(filterExpr);
                }
            }

            if (expressions.Count == 0)
            {
                return null;
            }

            if (expressions.Count == 1)
            {
                return expressions[0];
            }

            return new FilterExpression
            {
                IsLogicalOperator = true,
                Operator = "and",
                SubExpressions = expressions
            };
        }

        /// <summary>
        /// Returns a node's remaining and extracted parts, with null meaning nothing of that kind.
        /// For example, (a eq 1 and b eq 2) with a extracted gives remaining b eq 2 and extracted a
        /// eq 1, because an and can be split into two ANDed halves.
        /// </summary>
        private static (FilterExpression? Remaining, FilterExpression? Extracted) RecursiveSplit(FilterExpression expr, HashSet<string> propertiesToExtract, IDictionary<string, string>? propertyMap)
        {
            if (expr.IsLogicalOperator)
            {
                var extractedSubs = new List<FilterExpression>();
                var remainingSubs = new List<FilterExpression>();

                foreach (var sub in expr.SubExpressions)
                {
                    var (remaining, extracted) = RecursiveSplit(sub, propertiesToExtract, propertyMap);
                    if (remaining != null) remainingSubs.Add(remaining);
                    if (extracted != null) extractedSubs.Add(extracted);
                }

                string op = expr.Operator.ToLower();
                if (op == "and")
                {
                    // CreateLogical collapses a single child into itself and gives null for none,
                    // so an and whose children are all extracted leaves no remaining node.
                    var extractedChild = CreateLogical(op, extractedSubs);
                    var remainingChild = CreateLogical(op, remainingSubs);
                    return (remainingChild, extractedChild);
                }
                else if (op == "or")
                {
                    // An or can only move as a whole: "a or b" with just a extracted cannot be
                    // split into two ANDed halves, so mixed cases stay whole in the remainder, with
                    // their mapped fields renamed.
                    if (extractedSubs.Count == 0)
                    {
                        // No children extracted
                        return (expr, null);
                    }
                    else if (remainingSubs.Count == 0)
                    {
                        // All children are extracted, so the OR node can be fully extracted
                        return (null, CreateLogical(op, extractedSubs));
                    }
                    else
                    {
                        // Mixed children, must keep the OR node in the remainder to preserve logic
                        return (KeepWhole(expr, propertyMap), null);
                    }
                }
                else if (op == "not")
                {
                    // Expects a single child; if the child itself split into both parts, the not
                    // stays whole in the remainder, as a mixed or does.
                    if (remainingSubs.Count > 0 && extractedSubs.Count > 0)
                    {
                        // Keeps the original not together with its child tree, renamed where
                        // mapped, instead of either split half.
                        return (KeepWhole(expr, propertyMap), null);
                    }
                    else if (remainingSubs.Count > 0)
                    {
                        // The not wrapper is rebuilt around the child's remaining part, so the
                        // caller gets a new node.
                        var remaining = new FilterExpression { IsLogicalOperator = true, Operator = op, SubExpressions = remainingSubs };
                        return (remaining, null);
                    }
                    else if (extractedSubs.Count > 0)
                    {
                        var extracted = new FilterExpression { IsLogicalOperator = true, Operator = op, SubExpressions = extractedSubs };
                        return (null, extracted);
                    }
                    // A not with no child left on either side vanishes from both halves.
                    return (null, null);
                }
            }
            else
            {
                // Leaf case: the field name is looked up in the case-ignoring extraction set.
                if (propertiesToExtract.Contains(expr.PropertyName))
                {
                    // Builds a copy rather than renaming in place, since the same leaf may be
                    // referenced by the caller's parsed tree.
                    // The map key is matched ignoring case, as the field was and as FilterMapper renames.
                    if (propertyMap != null && propertyMap.TryGetValue(propertyMap.Keys.FirstOrDefault(k => StringComparer.OrdinalIgnoreCase.Equals(k, expr.PropertyName)) ?? expr.PropertyName, out var columnName))
                    {
                        // The copy keeps operator, value, case flag and full-text marker, and only
                        // the name changes to the mapped column.
                        var mapped = new FilterExpression
                        {
                            PropertyName = columnName,
                            Operator = expr.Operator,
                            Value = expr.Value,
                            IsLogicalOperator = false,
                            CaseInsensitive = expr.CaseInsensitive,
                            IsFullTextSearch = expr.IsFullTextSearch
                        };
                        return (null, mapped);
                    }
                    // With no map, or no key matching the field, the original leaf moves to the
                    // extracted side unchanged.
                    return (null, expr);
                }
                else
                {
                    // A leaf on a field outside the set stays in the remainder as the same object.
                    return (expr, null);
                }
            }

            // A logical node whose operator is not and, or or not lands here and drops out of both
            // halves.
            return (null, null);
        }

        /// <summary>
        /// A node kept whole in the remainder gets its mapped fields renamed, as extracted leaves
        /// are.
        /// </summary>
        private static FilterExpression KeepWhole(FilterExpression expr, IDictionary<string, string>? propertyMap)
        {
            // With a map, FilterMapper.MapExpression supplies the renamed node, and the
            // null-forgiving operator assumes it returns one.
            return propertyMap == null ? expr : FilterMapper.MapExpression(expr, propertyMap)!;
        }

        /// <summary>
        /// Example: [x] gives x itself, while [x, y] gives a new op node over both.
        /// </summary>
        private static FilterExpression? CreateLogical(string op, List<FilterExpression> subs)
        {
            if (subs == null || subs.Count == 0) return null;
            if (subs.Count == 1) return subs[0];

            return new FilterExpression
            {
                IsLogicalOperator = true,
                Operator = op,
                SubExpressions = subs
            };
        }
    }
}
