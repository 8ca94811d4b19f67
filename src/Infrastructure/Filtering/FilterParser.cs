using System.Text;

namespace Mitevex.FilterPagination.Library.Infrastructure.Filtering
{
    /// <summary>
    /// Класс для парсинга строковых выражений фильтрации в дерево выражений FilterExpression.
    /// Поддерживает логические операторы (and, or, not) и скобки с учетом их корректного обрамления.
    /// </summary>
    /// <remarks>
    /// ПРИМЕРЫ КОРРЕКТНЫХ ВЫРАЖЕНИЙ ФИЛЬТРАЦИИ:
    /// 
    /// 1. Простые выражения:
    ///    - "Name eq 'test'" 
    ///    - "Id neq 'start' or 'Description ne test'" 
    ///    - "Value > 100"
    ///    - "Created >= '2024-01-01'"
    /// 
    /// 2. Выражения со скобками:
    ///    - "(Name eq 'test')"
    ///    - "(Name eq 'test') and (Value > 100)"
    /// 
    /// 4. Сложные комбинированные выражения:
    ///    - "((Name eq 'test' and (Value > 100 or Created < '2024-01-01')) or (Status eq 'active'))"
    ///    - "(Name contains 'search' and (Value between 50 and 200 or Priority high)) and (Category != 'archived')"
    /// 
    /// ЗАКРЫВАЮЩИЕ СКОБКИ:
    /// Закрывающие скобки в выражениях должны иметь соответствующие открывающие скобки и корректно обрамлять подвыражения:
    /// 
    /// Корректное обрамление скобками:
    ///    ((A and B) or (C and D))  - каждая скобка имеет пару и корректно обрамляет подвыражение
    ///
    /// 2. Идеально полные (все операторы в скобках):
    ///    ((A and B) or (C and D)) and (E and F)
    ///
    /// 3. Неполные, но корректные:
    ///    (A and B) or (C and D) and E                    - первые скобки корректно обрамляют A and B
    ///
    ///  НЕПРАВИЛЬНЫЕ ТЕСТЫ ДЛЯ ЗАКРЫВАЮЩИХ СКОБОК:
    /// 
    /// 1. Лишняя закрывающая скобка без пары:
    ///    - "(A and B) or C)"                             - скобка после C без пары
    ///    - "A and B) or C"                               - скобка после B без пары
    /// 
    /// 2. Лишняя закрывающая скобка в конце:
    ///    - "(A and B) or C)"                             - нет открывающих скобок после or
    ///    - "(Name eq 'test') and (Value > 100))"        
    /// 
    /// 3. Неправильное обрамление подвыражения:
    ///    - "A and (B) or)"                               - скобка после or без парной открывающей
    ///    - "(A and B) or ) C"                            - скобка после or закрывает группу, но C вне скобок
    /// 
    /// 4. Лишняя закрывающая скобка посередине:
    ///    - "A) and B"                                    - закрывающая скобка в начале
    ///    - "A and) B"                                    - закрывающая скобка после and без пары
    /// 
    /// 5. Несбалансированные скобки внутри:
    ///    - "((Name eq 'test' or (Value > 100) and Status eq 'active'))) and type eq 1"
    ///    - "(Name eq 'test' or (Value > 100))) and type eq 1"
    ///    - "(Name eq 'test') or (Value > 100))"
    /// 
    /// ПРАВИЛА ОБРАМЛЕНИЯ СКОБКАМИ:
    /// - Каждая закрывающая скобка должна иметь соответствующую открывающую
    /// - Подвыражения после операторов (and, or, not) должны быть корректно обрамлены
    /// - Лишние закрывающие скобки без пары вызывают ошибку парсинга
    /// - Выражения могут начинаться после закрытия всех открывающих скобок
    /// - Обрамление "пустых" скобок в конце выражения считается допустимым
    /// </remarks>
    public class FilterParser
    {
        // Поле для хранения информации о необходимости регистронезависимого сравнения
        private bool _caseInsensitive = false;

        public FilterExpression Parse(string filter)
        {
            // Defaults to case-sensitive matching when no flag is given.
            return Parse(filter, false);
        }

        public FilterExpression Parse(string filter, bool caseInsensitive)
        {
            // Сохраняем флаг регистронезависимого сравнения
            _caseInsensitive = caseInsensitive;
            // A blank filter yields an empty comparison node, not null; building a predicate from
            // it fails on the empty property name.
            if (string.IsNullOrWhiteSpace(filter))
                return new FilterExpression();

            // Каждая закрывающая скобка должна иметь открывающую пару левее себя
            // Скобки внутри кавычек относятся к значению и не считаются
            int depth = 0;
            bool inQuotes = false;
            foreach (var c in filter)
            {
                if (c == '\'') inQuotes = !inQuotes;
                else if (inQuotes) continue;
                else if (c == '(') depth++;
                else if (c == ')' && --depth < 0)
                    throw new ArgumentException("Несбалансированные скобки в выражении фильтрации");
            }

            // Проверяем, является ли выражение группой в скобках
            if (filter.StartsWith("("))
            {
                // Находим позицию сразу за закрывающей скобкой, парной к первой открывающей
                int balance = 1;
                // Scanning starts after the first "(" and ends one past the matching ")", so for
                // "(a)" closingParenPos is 3.
                int closingParenPos = 1;
                inQuotes = false;
                for (; balance > 0 && closingParenPos < filter.Length; closingParenPos++)
                {
                    if (filter[closingParenPos] == '\'') inQuotes = !inQuotes;
                    else if (inQuotes) continue;
                    else if (filter[closingParenPos] == '(') balance++;
                    else if (filter[closingParenPos] == ')') balance--;
                }

                // An unclosed group is detected here; an extra closing parenthesis is caught at the
                // top of Parse.
                if (balance != 0)
                {
                    throw new ArgumentException("Несбалансированные скобки в выражении фильтрации");
                }

                // Содержимое скобок без внешних скобок
                var innerFilter = filter.Substring(1, closingParenPos - 2);
                
                // Проверяем, есть ли оператор после закрывающей скобки
                if (closingParenPos < filter.Length)
                {
                    var afterParen = filter.Substring(closingParenPos).Trim();
                    // Only lowercase "and " or "or " after the group are recognized, and the rest
                    // is parsed as one right operand regardless of its own operators.
                    if (afterParen.StartsWith("and ") || afterParen.StartsWith("or "))
                    {
                        // Both sides become one two-element node, so "(A) and B or C" puts "B or
                        // C" under the and.
                        var op = afterParen.StartsWith("and ") ? "and" : "or";
                        var opLength = op.Length + 1; // +1 для пробела
                        var rightExpr = afterParen.Substring(opLength).Trim();
                        return new FilterExpression
                        {
                            IsLogicalOperator = true,
                            Operator = op,
                            CaseInsensitive = caseInsensitive,
                            SubExpressions = new List<FilterExpression>
                            {
                                Parse(innerFilter, caseInsensitive),  // содержимое скобок
                                Parse(rightExpr, caseInsensitive)   // выражение после скобок
                            }
                        };
                    }

                    // Иной текст после группы - ошибка, а не отброшенное условие; пустые скобки в конце допустимы
                    if (afterParen.Trim('(', ')', ' ').Length > 0)
                        throw new ArgumentException("Некорректный формат фильтра");
                }
                
                // Обычный разбор содержимого скобок
                if (innerFilter.Contains(" and ") || innerFilter.Contains(" or "))
                {
                    // When both operators appear, and wins as the split operator and or is handled
                    // inside each part.
                    var parts = SplitByOperator(innerFilter, innerFilter.Contains(" and ") ? " and " : " or ");
                    return new FilterExpression
                    {
                        IsLogicalOperator = true,
                        Operator = innerFilter.Contains(" and ") ? "and" : "or",
                        CaseInsensitive = caseInsensitive,
                        SubExpressions = parts.Select(p => Parse(p, caseInsensitive)).ToList()
                    };
                }

                // Разбираем простое выражение или not (...) внутри скобок
                return Parse(innerFilter, caseInsensitive);
            }

            // Разбираем логические выражения второго уровня (самый низкий приоритет)
            if (filter.Contains(" and ") && SplitByOperator(filter, " and ").Count > 1)
            {
                // Splitting on and before or gives and the lower precedence: "A or B and C" parses
                // as (A or B) and C.
                var parts = SplitByOperator(filter, " and ");
                return new FilterExpression
                {
                    IsLogicalOperator = true,
                    Operator = "and",
                    CaseInsensitive = caseInsensitive,
                    SubExpressions = parts.Select(p => Parse(p, caseInsensitive)).ToList()
                };
            }

            if (filter.Contains(" or ") && SplitByOperator(filter, " or ").Count > 1)
            {
                var parts = SplitByOperator(filter, " or ");
                return new FilterExpression
                {
                    IsLogicalOperator = true,
                    Operator = "or",
                    CaseInsensitive = caseInsensitive,
                    SubExpressions = parts.Select(p => Parse(p, caseInsensitive)).ToList()
                };
            }

            if (filter.StartsWith("not ("))
            {
                // Takes the text between "not (" and the final character, assuming the filter ends
                // with the matching ")".
                var subFilter = filter.Substring(5, filter.Length - 6);
                return new FilterExpression
                {
                    IsLogicalOperator = true,
                    Operator = "not",
                    CaseInsensitive = caseInsensitive,
                    SubExpressions = new List<FilterExpression> { Parse(subFilter, caseInsensitive) }
                };
            }

            // Разбираем простые выражения
            return ParseComparison(filter, caseInsensitive);
        }

        /// <summary>
        /// Разбирает простое выражение сравнения вида "Свойство оператор значение".
        /// </summary>
        /// <param name="filter">Строка простого выражения</param>
        /// <param name="caseInsensitive">Флаг регистронезависимого сравнения</param>
        /// <returns>Выражение сравнения</returns>
        private static FilterExpression ParseComparison(string filter, bool caseInsensitive)
        {
            // Splits on single spaces, so a double space creates empty parts and shifts the
            // operator position.
            var parts = filter.Split(' ');
            
            // Needs at least property, operator and value; "Name eq" throws.
            if (parts.Length < 3)
                throw new ArgumentException("Некорректный формат фильтра");

            var propertyName = parts[0];
            var @operator = parts[1];
            // Remaining words are rejoined, so quoted values may contain spaces, e.g. 'New York'.
            var value = string.Join(" ", parts.Skip(2));

            // Убираем кавычки из значения
            if (value.StartsWith("'") && value.EndsWith("'"))
            {
                // Only one pair of enclosing single quotes is stripped; a doubled inner quote, as
                // FilterWriter writes it, reads back as one.
                value = value.Substring(1, value.Length - 2).Replace("''", "'");
            }

            // Проверяем, является ли значение строкой "null" (без учета регистра)
            // В этом случае возвращаем значение null для правильной фильтрации
            if (value.ToLower() == "null")
            {
                // Both quoted and bare null become a real null value here.
                return new FilterExpression
                {
                    PropertyName = propertyName,
                    Operator = @operator,
                    Value = null,
                    CaseInsensitive = caseInsensitive
                };
            }

            return new FilterExpression
            {
                PropertyName = propertyName,
                Operator = @operator,
                Value = value,
                CaseInsensitive = caseInsensitive
            };
        }

        /// <summary>
        /// Разделяет строку фильтра на части по указанному оператору с учетом вложенности скобок.
        /// </summary>
        /// <param name="filter">Строка фильтра</param>
        /// <param name="operator">Оператор для разделения (" and " или " or ")</param>
        /// <returns>Список частей выражения, разделенных оператором</returns>
        private static List<string> SplitByOperator(string filter, string @operator)
        {
            var parts = new List<string>();
            var currentPart = new StringBuilder();
            // Operators inside parentheses are not split on, so "(A and B) and C" gives two parts.
            int balance = 0; // Счетчик открытых скобок
            bool inQuotes = false; // Внутри значения в кавычках
            int opLength = @operator.Length;

            for (int i = 0; i < filter.Length; i++)
            {
                // Внутри кавычек ни скобки, ни операторы не ищем, просто добавляем символ
                if (filter[i] == '\'') inQuotes = !inQuotes;
                if (inQuotes)
                {
                    currentPart.Append(filter[i]);
                    continue;
                }

                // Проверяем на открывающую скобку
                if (filter[i] == '(')
                {
                    balance++;
                    currentPart.Append(filter[i]);
                    continue;
                }

                // Проверяем на закрывающую скобку
                if (filter[i] == ')')
                {
                    balance--;
                    currentPart.Append(filter[i]);
                    continue;
                }

                // Внутри скобок (balance > 0) оператор не ищем, просто добавляем символ
                if (balance > 0)
                {
                    currentPart.Append(filter[i]);
                    continue;
                }

                // Если мы не внутри скобок (balance == 0), проверяем, не является ли текущая позиция оператором
                if (i <= filter.Length - opLength)
                {
                    var potentialOp = filter.Substring(i, opLength);
                    
                    // Разделители " and " и " or " содержат пробелы, поэтому достаточно простого сравнения
                    if (potentialOp == @operator)
                    {
                        parts.Add(currentPart.ToString().Trim());
                        currentPart.Clear();
                        // Skips past the operator text, so its spaces are not appended to the next
                        // part.
                        i += opLength - 1; // -1 потому что цикл сам инкрементирует i
                        continue;
                    }
                }

                currentPart.Append(filter[i]);
            }

            // A trailing operator leaves no empty last part, but a leading one adds an empty first
            // part.
            if (currentPart.Length > 0)
            {
                parts.Add(currentPart.ToString().Trim());
            }

            return parts;
        }
    }
}
