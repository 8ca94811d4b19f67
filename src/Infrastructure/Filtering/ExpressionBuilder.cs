using System.Globalization;
using System.Linq.Expressions;

namespace Mitevex.FilterPagination.Library.Infrastructure.Filtering
{
    public static class ExpressionBuilder
    {
        public static Expression<Func<T, bool>> BuildPredicate<T>(FilterExpression filter)
        {
            // Создаем параметр выражения для лямбда-функции
            var parameter = Expression.Parameter(typeof(T), "x");
            // Строим тело выражения
            Expression body = BuildExpressionBody(filter, parameter);
            
            // Создаем лямбда-выражение x => body
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        private static Expression BuildExpressionBody(FilterExpression filter, ParameterExpression parameter)
        {
            if (filter.IsLogicalOperator)
            {
                return BuildLogicalExpression(filter, parameter);
            }
            else
            {
                return BuildComparisonExpression(filter, parameter);
            }
        }

        private static Expression BuildLogicalExpression(FilterExpression filter, ParameterExpression parameter)
        {
            // An empty and/or list would make Aggregate throw without a clear message, so it is
            // rejected up front.
            if (filter.SubExpressions == null || !filter.SubExpressions.Any())
                throw new ArgumentException("Логический оператор должен иметь подвыражения");

            // Aggregate folds left, so three parts become ((a AND b) AND c); short-circuit forms
            // keep the query translatable.
            return filter.Operator.ToLower() switch
            {
                "and" => filter.SubExpressions
                    .Select(e => BuildExpressionBody(e, parameter))
                    .Aggregate(Expression.AndAlso),
                "or" => filter.SubExpressions
                    .Select(e => BuildExpressionBody(e, parameter))
                    .Aggregate(Expression.OrElse),
                "not" => filter.SubExpressions.Count == 1 
                    ? Expression.Not(BuildExpressionBody(filter.SubExpressions[0], parameter))
                    : throw new ArgumentException("Оператор NOT должен иметь ровно одно подвыражение"),
                _ => throw new ArgumentException($"Неподдерживаемый логический оператор: {filter.Operator}")
            };
        }

        private static Expression BuildComparisonExpression(FilterExpression filter, ParameterExpression parameter)
        {
            if (string.IsNullOrEmpty(filter.PropertyName))
                throw new ArgumentException("Имя свойства не может быть пустым");

            // Получаем выражение для свойства или вложенного свойства
            Expression property = GetPropertyExpression(parameter, filter.PropertyName);
            
            var operatorLower = filter.Operator.ToLower();

            Expression constant;

            // Приводим Property к типу string для строковых операций
            if ((operatorLower == "contains" || operatorLower == "startswith" || operatorLower == "endswith" || operatorLower == "fts") && property.Type != typeof(string))
            {
                // Non-string properties are compared as their ToString text for string operators,
                // e.g. an int 42 matched with contains "4".
                var toStringMethod = typeof(object).GetMethod("ToString");
                property = Expression.Call(property, toStringMethod!);
                // Создаем константу с типом string
                constant = Expression.Constant(filter.Value?.ToString() ?? string.Empty, typeof(string));
            }
            else
            {
                // Преобразуем значение к типу свойства
                constant = Expression.Constant(
                    ConvertValue(filter.Value, property.Type),
                    property.Type);
            }

            // Применяем регистронезависимое сравнение если включено
            if (filter.CaseInsensitive && property.Type == typeof(string) && filter.Value != null)
            {
                // Only reached for string properties with a value, so gt and lt in the
                // case-insensitive branch compare lowered strings, and null stays a plain comparison.
                return BuildCaseInsensitiveComparisonExpression(filter, property, constant);
            }

            return operatorLower switch
            {
                "eq" => Expression.Equal(property, constant),
                "ne" => Expression.NotEqual(property, constant),
                "gt" => BuildOrderComparison(Expression.GreaterThan, property, constant),
                "ge" => BuildOrderComparison(Expression.GreaterThanOrEqual, property, constant),
                "lt" => BuildOrderComparison(Expression.LessThan, property, constant),
                "le" => BuildOrderComparison(Expression.LessThanOrEqual, property, constant),
                "contains" => BuildContainsExpression(property, constant),
                "startswith" => BuildStartsWithExpression(property, constant),
                "endswith" => BuildEndsWithExpression(property, constant),
                "fts" => BuildFullTextSearchExpression(property, constant),
                _ => throw new ArgumentException($"Неподдерживаемый оператор сравнения: {filter.Operator}")
            };
        }

        private static Expression BuildCaseInsensitiveComparisonExpression(FilterExpression filter, Expression property, Expression constant)
        {
            var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
            var loweredProperty = Expression.Call(property, toLowerMethod!);
            var loweredConstant = Expression.Call(constant, toLowerMethod!);

            return filter.Operator.ToLower() switch
            {
                "eq" => Expression.Equal(loweredProperty, loweredConstant),
                "ne" => Expression.NotEqual(loweredProperty, loweredConstant),
                "contains" => BuildContainsExpression(loweredProperty, loweredConstant),
                "startswith" => BuildStartsWithExpression(loweredProperty, loweredConstant),
                "endswith" => BuildEndsWithExpression(loweredProperty, loweredConstant),
                "fts" => BuildContainsExpression(loweredProperty, loweredConstant),
                "gt" => BuildOrderComparison(Expression.GreaterThan, loweredProperty, loweredConstant),
                "ge" => BuildOrderComparison(Expression.GreaterThanOrEqual, loweredProperty, loweredConstant),
                "lt" => BuildOrderComparison(Expression.LessThan, loweredProperty, loweredConstant),
                "le" => BuildOrderComparison(Expression.LessThanOrEqual, loweredProperty, loweredConstant),
                _ => throw new ArgumentException($"Неподдерживаемый оператор сравнения: {filter.Operator}")
            };
        }

        /// <summary>
        /// Strings have no order operators, so their CompareTo result is compared with 0 instead,
        /// as the keyset filter does; other types are compared directly.
        /// </summary>
        private static Expression BuildOrderComparison(Func<Expression, Expression, BinaryExpression> compare, Expression property, Expression constant)
        {
            if (property.Type != typeof(string))
                return compare(property, constant);

            var compareToMethod = typeof(string).GetMethod("CompareTo", new[] { typeof(string) });
            return compare(Expression.Call(property, compareToMethod!, constant), Expression.Constant(0));
        }

        /// <summary>
        /// Each dot segment is a property access, so "Category.Name" becomes x.Category.Name; an
        /// unknown segment throws.
        /// </summary>
        private static Expression GetPropertyExpression(Expression parameter, string propertyName)
        {
            // Поддержка вложенных свойств через точку (например, Category.Name)
            return propertyName.Split('.').Aggregate(parameter, (acc, prop) => Expression.Property(acc, prop));
        }

        private static object? ConvertValue(object? value, Type targetType)
        {
            // A missing value becomes null for reference types and nullable types, and the type
            // default otherwise, e.g. 0 for int.
            if (value == null)
            {
                // Для nullable типов и ссылочных типов возвращаем null
                if (!targetType.IsValueType)
                {
                    return null;
                }
                
                // Для значимых типов возвращаем значение по умолчанию
                return Activator.CreateInstance(targetType);
            }

            // Проверяем, является ли тип nullable
            var underlyingType = Nullable.GetUnderlyingType(targetType);
            var actualTargetType = underlyingType ?? targetType;

            // Дополнительная проверка: если значение равно строке "null" (без учета регистра),
            // обрабатываем как nullable значение для безопасного преобразования
            if (value.ToString()?.ToLower() == "null")
            {
                if (!targetType.IsValueType)
                {
                    return null;
                }
                
                // Для значимых типов возвращаем значение по умолчанию
                return Activator.CreateInstance(targetType);
            }

            // Обрабатываем enum типы
            if (actualTargetType.IsEnum)
            {
                // Enum names are matched with case sensitivity, and numeric strings are also
                // accepted.
                return Enum.Parse(actualTargetType, value.ToString()!);
            }

            // Обрабатываем даты
            if (actualTargetType == typeof(DateTime))
            {
                if (value is string dateStr)
                {
                    // Parsing uses the invariant culture, so the same date text reads alike on every
                    // machine.
                    return DateTime.Parse(dateStr, CultureInfo.InvariantCulture);
                }
            }

            // Обрабатываем строчный тип DateTimeOffset
            if (actualTargetType == typeof(DateTimeOffset))
            {
                if (value is string dateStr)
                {
                    return DateTimeOffset.Parse(dateStr, CultureInfo.InvariantCulture);
                }
            }

            // Обрабатываем строчный тип
            if (actualTargetType == typeof(string))
            {
                return value.ToString();
            }

            // Обрабатываем числовые типы
            if (actualTargetType == typeof(decimal))
            {
                // Number parsing also uses the invariant culture, so the decimal separator is a dot.
                return decimal.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            }

            if (actualTargetType == typeof(int))
            {
                return int.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            }

            if (actualTargetType == typeof(double))
            {
                return double.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            }

            if (actualTargetType == typeof(float))
            {
                return float.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            }

            // Обрабатываем Guid
            if (actualTargetType == typeof(Guid))
            {
                return Guid.Parse(value.ToString()!);
            }

            // Для nullable типов создаем экземпляр nullable типа с приведенным значением
            if (underlyingType != null)
            {
                var convertedValue = Convert.ChangeType(value, underlyingType);
                // Only reached for nullable types not handled above, such as long?, wrapping the
                // converted value in the nullable type.
                return Activator.CreateInstance(targetType, convertedValue);
            }

            // Для остальных типов используем прямое преобразование
            return Convert.ChangeType(value, actualTargetType);
        }

        private static Expression BuildContainsExpression(Expression property, Expression constant)
        {
            // Создаем выражение для строки
            // Например: x => x.Name.Contains(constantValue)
            var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
            return Expression.Call(property, containsMethod!, constant);
        }

        private static Expression BuildStartsWithExpression(Expression property, Expression constant)
        {
            // Создаем выражение для строки
            // Например: x => x.Name.StartsWith(constantValue)
            var startsWithMethod = typeof(string).GetMethod("StartsWith", new[] { typeof(string) });
            return Expression.Call(property, startsWithMethod!, constant);
        }

        private static Expression BuildEndsWithExpression(Expression property, Expression constant)
        {
            // Создаем выражение для строки
            // Например: x => x.Name.EndsWith(constantValue)
            var endsWithMethod = typeof(string).GetMethod("EndsWith", new[] { typeof(string) });
            return Expression.Call(property, endsWithMethod!, constant);
        }

        private static Expression BuildFullTextSearchExpression(Expression property, Expression constant)
        {
            // Для полнотекстового поиска используем Contains как базовую реализацию
            var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
            // Same call as contains; "fts" has no separate matching behavior.
            return Expression.Call(property, containsMethod!, constant);
        }
    }
}
