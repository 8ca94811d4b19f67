/*
 * Turns a condition tree back into filter text. Leaves become "field op value", and or nodes join
 * their children in parentheses, and a not node wraps its first child as "not (...)". Children
 * that write to nothing are dropped, so a null tree, or one with nothing to write, gives null.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Mitevex.FilterPagination.Library.Infrastructure.Filtering
{
    public static class FilterWriter
    {
        public static string? Write(FilterExpression? expr)
        {
            if (expr == null) return null;

            if (expr.IsLogicalOperator)
            {
                if (string.Equals(expr.Operator, "not", StringComparison.OrdinalIgnoreCase))
                {
                    var subString = Write(expr.SubExpressions.FirstOrDefault());
                    // Only the first child is written, and a not whose child writes to nothing
                    // disappears.
                    return !string.IsNullOrEmpty(subString) ? $"not ({subString})" : null;
                }
                else
                {
                    // Some children might be null, filter them out
                    var subs = expr.SubExpressions
                        .Select(Write)
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToList();

                    if (subs.Count == 0) return null;
                    if (subs.Count == 1) return subs[0];

                    // Example: an and over a eq 1 and b eq 'x' writes (a eq 1 and b eq 'x'). The
                    // logical operator is written as stored, while leaf operators are lowercased.
                    return $"({string.Join(" " + expr.Operator + " ", subs)})";
                }
            }
            else
            {
                var valStr = FormatValue(expr.Value);
                string op = expr.Operator.ToLower();

                // A full-text leaf is always written with fts, whatever operator it stores.
                if (expr.IsFullTextSearch || op == "fts")
                {
                    return $"{expr.PropertyName} fts {valStr}";
                }
                else
                {
                    return $"{expr.PropertyName} {op} {valStr}";
                }
            }
        }

        private static string FormatValue(object? value)
        {
            if (value == null) return "null";
            // Single quotes are doubled, so it's becomes 'it''s'.
            if (value is string s) return $"'{s.Replace("'", "''")}'";
            if (value is Guid g) return $"'{g}'";
            if (value is DateTime dt) return $"'{dt:O}'"; // ISO 8601
            if (value is DateTimeOffset dto) return $"'{dto:O}'";
            // Booleans are written lowercase as true or false.
            if (value is bool b) return b.ToString().ToLower();
            // Numbers are written with the invariant culture, so a decimal separator is a dot, as
            // ExpressionBuilder reads it.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
