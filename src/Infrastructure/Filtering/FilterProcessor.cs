/*
 * Splits a page query's filters into cleaned parameters plus a separate predicate over T. Every
 * key of propertyMap marks a field to extract. FilterSplitter moves the conditions on those fields
 * out of the query, and ExpressionBuilder turns the extracted tree into a lambda. When nothing is
 * extracted, ComplexPredicate stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Mitevex.FilterPagination.Library.Models;

namespace Mitevex.FilterPagination.Library.Infrastructure.Filtering
{
    public static class FilterProcessor
    {
        public class SeparationResult<T>
        {
            public PageQueryParameters CleanedParameters { get; set; } = new PageQueryParameters();
            public Expression<Func<T, bool>>? ComplexPredicate { get; set; }
        }

        public static SeparationResult<T> Separate<T>(PageQueryParameters parameters, IDictionary<string, string> propertyMap, bool caseInsensitive = true)
        {
            // The map's keys double as the extraction set, so a field is pulled out only if it has
            // a mapping.
            var splitResult = FilterSplitter.Split(parameters, propertyMap.Keys, propertyMap, caseInsensitive);

            Expression<Func<T, bool>>? predicate = null;
            if (splitResult.ExtractedExpression != null)
            {
                predicate = ExpressionBuilder.BuildPredicate<T>(splitResult.ExtractedExpression);
            }

            return new SeparationResult<T>
            {
                CleanedParameters = splitResult.CleanedParameters,
                ComplexPredicate = predicate
            };
        }
    }
}
