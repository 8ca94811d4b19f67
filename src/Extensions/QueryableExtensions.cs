using Microsoft.EntityFrameworkCore;
using Mitevex.FilterPagination.Library.Infrastructure.Filtering;
using Mitevex.FilterPagination.Library.Infrastructure.Sorting;
using Mitevex.FilterPagination.Library.Models;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

namespace Mitevex.FilterPagination.Library.Extensions;

/// <summary>
/// Методы расширения для IQueryable, позволяющие применять фильтрацию, сортировку и пагинацию к LINQ-запросам.
/// </summary>
public static class QueryableExtensions
{
    /// <summary>
    /// Применяет фильтрацию, сортировку и пагинацию к IQueryable на основе параметров запроса.
    /// </summary>
    /// <typeparam name="T">Тип элементов в последовательности</typeparam>
    /// <param name="query">Исходный IQueryable</param>
    /// <param name="parameters">Параметры запроса, включая фильтрацию, сортировку и пагинацию</param>
    /// <returns>Результат запроса с примененными фильтрами, сортировкой и пагинацией</returns>
    /// <remarks>
    /// <para>
    /// Метод выполняет следующие операции:
    /// <list type="number">
    ///   <item>
    ///     <description>Применяет фильтрацию, если указано выражение фильтра в параметрах</description>
    ///   </item>
    ///   <item>
    ///     <description>Применяет сортировку, если указано выражение сортировки в параметрах</description>
    ///   </item>
    ///   <item>
    ///     <description>Применяет пагинацию, если она включена в параметрах</description>
    ///   </item>
    /// </list>
    /// </para>
    /// <para>
    /// Пример использования:
    /// <code>
    /// var parameters = new PageQueryParameters
    /// {
    ///     Filter = "Name==Нейтронный датчик;Price&gt;100",
    ///     OrderBy = "Price desc, Name",
    ///     PageNumber = 1,
    ///     PageSize = 20
    /// };
    /// 
    /// var result = await dbContext.Products.ApplyQueryAsync(parameters);
    /// </code>
    /// </para>
    /// </remarks>
    public static async Task<PagedResponse<T>> ApplyQueryAsync<T>(
        this IQueryable<T> query,
        PageQueryParameters parameters)
    {
        // Применяем полнотекстовый поиск, если указан
        if (!string.IsNullOrWhiteSpace(parameters.FullTextSearch) && !string.IsNullOrWhiteSpace(parameters.FullTextSearchField))
        {
            // Создаем выражение фильтра для полнотекстового поиска
            // Кавычка в строке поиска удваивается, чтобы весь текст остался одним значением
            var fullTextFilter = $"{parameters.FullTextSearchField} fts '{parameters.FullTextSearch.Replace("'", "''")}'";

            // Если также указан дополнительный фильтр, объединяем их через and
            if (!string.IsNullOrWhiteSpace(parameters.AdditionalFilter))
            {
                // Each part is wrapped in parentheses, so an "or" inside AdditionalFilter cannot
                // loosen the full-text condition. AdditionalFilter is read only on this path.
                var combinedFilter = $"({fullTextFilter}) and ({parameters.AdditionalFilter})";
                query = query.ApplyFilter(combinedFilter, parameters.CaseInsensitiveFilter);
            }
            else
            {
                query = query.ApplyFilter(fullTextFilter, parameters.CaseInsensitiveFilter);
            }
        }
        // Если полнотекстовый поиск не указан, но есть обычный фильтр, применяем его
        else if (!string.IsNullOrWhiteSpace(parameters.Filter))
        {
            // Filter is used only when full-text search is off. When FullTextSearch and
            // FullTextSearchField are both set, Filter is ignored.
            query = query.ApplyFilter(parameters.Filter, parameters.CaseInsensitiveFilter);
        }

        // An explicit OrderBy always wins. Relevance sort is applied only when OrderBy is empty
        // and full-text search is active.
        if (!string.IsNullOrWhiteSpace(parameters.OrderBy))
        {
            // Sorting uses CaseInsensitive, while filtering and relevance use
            // CaseInsensitiveFilter. The two flags are independent.
            query = query.ApplySort(parameters.OrderBy, parameters.CaseInsensitive);
        }
        else if (parameters.SortByRelevance && !string.IsNullOrWhiteSpace(parameters.FullTextSearch) && !string.IsNullOrWhiteSpace(parameters.FullTextSearchField))
        {
            // Применяем сортировку по релевантности, если указано и есть полнотекстовый поиск
            query = query.ApplyRelevanceSort(parameters.FullTextSearchField, parameters.FullTextSearch, parameters.CaseInsensitiveFilter);
        }

        // Применяем пагинацию
        if (parameters.UseKeysetPagination)
        {
            // Keyset pagination throws when OrderBy is empty, so a relevance-only sort never
            // reaches this branch.
            return await query.ApplyKeysetPaginationAsync(parameters);
        }
        else
        {
            // The count runs on the filtered query before Skip/Take, so the total covers every
            // matching row. It takes a separate round trip. CountAsync and ToListAsync are EF
            // Core's async operators, so the query must come from an EF Core provider.
            var totalCount = await query.CountAsync();
            // PageNumber is 1-based. Page 3 with PageSize 20 skips 40 rows and returns rows 41 to
            // 60.
            var items = await query
                .Skip((parameters.PageNumber - 1) * parameters.PageSize)
                .Take(parameters.PageSize)
                .ToListAsync();

            return new PagedResponse<T>(items, totalCount, parameters.PageNumber, parameters.PageSize);
        }
    }

    /// <summary>
    /// Применяет фильтрацию, сортировку и пагинацию к IQueryable на основе параметров запроса с проекцией.
    /// </summary>
    /// <typeparam name="TSource">Тип элементов в исходной последовательности</typeparam>
    /// <typeparam name="TResult">Тип элементов в результирующей последовательности</typeparam>
    /// <param name="query">Исходный IQueryable</param>
    /// <param name="parameters">Параметры запроса, включая фильтрацию, сортировку и пагинацию</param>
    /// <param name="selector">Выражение проекции для преобразования элементов</param>
    /// <returns>Результат запроса с примененными фильтрами, проекцией, сортировкой и пагинацией</returns>
    /// <remarks>
    /// <para>
    /// Метод выполняет следующие операции:
    /// <list type="number">
    ///   <item>
    ///     <description>Применяет фильтрацию, если указано выражение фильтра в параметрах</description>
    ///   </item>
    ///   <item>
    ///     <description>Применяет сортировку, если указано выражение сортировки в параметрах</description>
    ///   </item>
    ///   <item>
    ///     <description>Применяет пагинацию, если она включена в параметрах</description>
    ///   </item>
    ///   <item>
    ///     <description>Применяет выражение проекции для преобразования элементов</description>
    ///   </item>
    /// </list>
    /// </para>
    /// <para>
    /// Пример использования:
    /// <code>
    /// var parameters = new PageQueryParameters
    /// {
    ///     Filter = "Name==Нейтронный датчик;Price&gt;100",
    ///     OrderBy = "Price desc, Name",
    ///     PageNumber = 1,
    ///     PageSize = 20
    /// };
    /// 
    /// var result = await dbContext.Products.ApplyQueryAsync(parameters, p => new ProductDto 
    /// { 
    ///     Id = p.Id, 
    ///     Name = p.Name, 
    ///     Price = p.Price 
    /// });
    /// </code>
    /// </para>
    /// </remarks>
    public static async Task<PagedResponse<TResult>> ApplyQueryAsync<TSource, TResult>(
        this IQueryable<TSource> query,
        PageQueryParameters parameters,
        Expression<Func<TSource, TResult>> selector)
    {
        // The null selector is rejected before any filter is built or the database is queried.
        if (selector == null)
            throw new ArgumentNullException(nameof(selector));

        // Применяем полнотекстовый поиск, если указан
        if (!string.IsNullOrWhiteSpace(parameters.FullTextSearch) && !string.IsNullOrWhiteSpace(parameters.FullTextSearchField))
        {
            // Создаем выражение фильтра для полнотекстового поиска
            // Кавычка в строке поиска удваивается, чтобы весь текст остался одним значением
            var fullTextFilter = $"{parameters.FullTextSearchField} fts '{parameters.FullTextSearch.Replace("'", "''")}'";

            // Если также указан дополнительный фильтр, объединяем их через and
            if (!string.IsNullOrWhiteSpace(parameters.AdditionalFilter))
            {
                // This overload applies the same precedence as the one above: full-text search
                // over Filter, and OrderBy over relevance.
                var combinedFilter = $"({fullTextFilter}) and ({parameters.AdditionalFilter})";
                query = query.ApplyFilter(combinedFilter, parameters.CaseInsensitiveFilter);
            }
            else
            {
                query = query.ApplyFilter(fullTextFilter, parameters.CaseInsensitiveFilter);
            }
        }
        // Если полнотекстовый поиск не указан, но есть обычный фильтр, применяем его
        else if (!string.IsNullOrWhiteSpace(parameters.Filter))
        {
            query = query.ApplyFilter(parameters.Filter, parameters.CaseInsensitiveFilter);
        }

        if (!string.IsNullOrWhiteSpace(parameters.OrderBy))
        {
            query = query.ApplySort(parameters.OrderBy, parameters.CaseInsensitive);
        }
        else if (parameters.SortByRelevance && !string.IsNullOrWhiteSpace(parameters.FullTextSearch) && !string.IsNullOrWhiteSpace(parameters.FullTextSearchField))
        {
            // Применяем сортировку по релевантности, если указано и есть полнотекстовый поиск
            query = query.ApplyRelevanceSort(parameters.FullTextSearchField, parameters.FullTextSearch, parameters.CaseInsensitiveFilter);
        }

        // Применяем пагинацию
        if (parameters.UseKeysetPagination)
        {
            // Key values for the cursor are read from TSource. The selector is applied only after
            // the rows are loaded.
            return await query.ApplyKeysetPaginationAsync(parameters, selector);
        }
        else
        {
            var totalCount = await query.CountAsync();
            // Select comes after Skip/Take, so sorting and paging work on TSource members and only
            // the page rows are projected.
            var items = await query
                .Skip((parameters.PageNumber - 1) * parameters.PageSize)
                .Take(parameters.PageSize)
                .Select(selector)
                .ToListAsync();

            return new PagedResponse<TResult>(items, totalCount, parameters.PageNumber, parameters.PageSize);
        }
    }

    /// <summary>
    /// Применяет фильтрацию к IQueryable на основе строки фильтра.
    /// </summary>
    /// <typeparam name="T">Тип элементов в последовательности</typeparam>
    /// <param name="query">Исходный IQueryable</param>
    /// <param name="filter">Строка фильтра в формате "Поле==Значение,Поле>Значение"</param>
    /// <returns>Отфильтрованный IQueryable</returns>
    public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, string filter)
    {
        return query.ApplyFilter(filter, false);
    }

    /// <summary>
    /// Применяет фильтрацию к IQueryable на основе строки фильтра с возможностью регистронезависимого сравнения.
    /// </summary>
    /// <typeparam name="T">Тип элементов в последовательности</typeparam>
    /// <param name="query">Исходный IQueryable</param>
    /// <param name="filter">Строка фильтра в формате "Поле==Значение,Поле>Значение"</param>
    /// <param name="caseInsensitive">Если true, сравнение строк будет регистронезависимым</param>
    /// <returns>Отфильтрованный IQueryable</returns>
    public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, string filter, bool caseInsensitive)
    {
        // A null or whitespace filter returns the query unchanged without parsing.
        if (string.IsNullOrWhiteSpace(filter))
            return query;

        var filterParser = new FilterParser();
        var filterExpression = filterParser.Parse(filter, caseInsensitive);
        var predicate = ExpressionBuilder.BuildPredicate<T>(filterExpression);
        // Each call adds another Where, so repeated filters combine with AND.
        return query.Where(predicate);
    }

    /// <summary>
    /// Применяет сортировку к IQueryable на основе строки сортировки.
    /// </summary>
    /// <typeparam name="T">Тип элементов в последовательности</typeparam>
    /// <param name="query">Исходный IQueryable</param>
    /// <param name="orderBy">Строка сортировки в формате "Поле,-Поле2,Поле3 desc"</param>
    /// <param name="caseInsensitive">Если true, игнорирует регистр при сравнении строк</param>
    /// <returns>Отсортированный IQueryable</returns>
    public static IQueryable<T> ApplySort<T>(this IQueryable<T> query, string orderBy, bool caseInsensitive = false)
    {
        if (string.IsNullOrWhiteSpace(orderBy))
            return query;

        return SortBuilder.ApplySort(query, orderBy, caseInsensitive);
    }

    /// <summary>
    /// Преобразует IQueryable в PagedResponse.
    /// </summary>
    /// <param name="query">Исходный запрос</param>
    /// <param name="pageNumber">Номер страницы</param>
    /// <param name="pageSize">Размер страницы</param>
    /// <returns>PagedResponse с данными и метаинформацией</returns>
    public static async Task<PagedResponse<T>> ToPagedResponseAsync<T>(
        this IQueryable<T> query,
        int pageNumber,
        int pageSize)
    {
        var totalCount = await query.CountAsync();
        // Same 1-based arithmetic as above: page 1 skips 0 rows.
        var items = await query
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return new PagedResponse<T>(items, totalCount, pageNumber, pageSize);
    }

    /// <summary>
    /// Применяет сортировку по релевантности к IQueryable на основе строки поиска.
    /// </summary>
    /// <typeparam name="T">Тип элементов в последовательности</typeparam>
    /// <param name="query">Исходный IQueryable</param>
    /// <param name="searchField">Имя свойства, по которому выполняется поиск</param>
    /// <param name="searchTerm">Строка поиска</param>
    /// <param name="caseInsensitive">Если true, игнорирует регистр при поиске</param>
    /// <returns>Отсортированный IQueryable по релевантности</returns>
    public static IQueryable<T> ApplyRelevanceSort<T>(
        this IQueryable<T> query,
        string searchField,
        string searchTerm,
        bool caseInsensitive = false)
    {
        // Создаем параметр выражения для типа T
        var parameter = Expression.Parameter(typeof(T), "x");

        // Получаем свойство из типа T
        var property = Expression.Property(parameter, searchField);

        // Создаем выражение для приведения свойства к строке, если необходимо
        Expression propertyExpression = property;

        // Lowering both the column and the term makes IndexOf below match regardless of case.
        if (caseInsensitive && property.Type == typeof(string))
        {
            // Вызываем метод ToLower для строки
            var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
            propertyExpression = Expression.Call(property, toLowerMethod!);
        }

        // Создаем выражения для расчета релевантности
        var lengthProperty = typeof(string).GetProperty("Length");
        // searchField must name a string property. Length and IndexOf are string members, and
        // binding them to another type throws while the tree is built.
        var indexOfMethod = typeof(string).GetMethod("IndexOf", new[] { typeof(string) });

        // Создаем константу для поиска с учетом регистра
        Expression searchTermConstant = Expression.Constant(searchTerm);

        // Если включена нечувствительность к регистру, используем ToLower для константы
        if (caseInsensitive)
        {
            var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
            // The term is lowered inside the tree, so the same ToLower applies to the term and the
            // column.
            searchTermConstant = Expression.Call(Expression.Constant(searchTerm), toLowerMethod!);
        }

        // Создаем выражения для длины свойства
        var propertyLength = Expression.Property(propertyExpression, lengthProperty!);

        // Создаем выражение для вызова IndexOf на свойстве (уже приведенном к нижнему регистру, если нужно)
        var indexOfCall = Expression.Call(
            propertyExpression,
            indexOfMethod!,
            new Expression[] { searchTermConstant });

        // Создаем выражения для сортировки: сначала по длине строки, затем по позиции первого вхождения
        var lengthExpression = Expression.Lambda<Func<T, int>>(propertyLength, parameter);
        // For the term "ab", the values "abc" (length 3, index 0), "xab" (3, 1) and "abcd" (4, 0)
        // sort as abc, xab, abcd: shorter values first, then earlier matches. A value without the
        // term gets index -1 and sorts before matches of the same length.
        var indexOfExpression = Expression.Lambda<Func<T, int>>(indexOfCall, parameter);

        // Применяем OrderBy и ThenBy, которые провайдер переводит в SQL
        return query.OrderBy(lengthExpression).ThenBy(indexOfExpression);
    }

    /// <summary>
    /// Применяет keyset-пагинацию к запросу, используя PrevKey и NextKey из параметров запроса.
    /// </summary>
    /// <typeparam name="T">Тип элементов в последовательности</typeparam>
    /// <param name="query">Исходный IQueryable</param>
    /// <param name="parameters">Параметры запроса, включая ключи пагинации</param>
    /// <returns>Результат с keyset-пагинацией</returns>
    public static async Task<PagedResponse<T>> ApplyKeysetPaginationAsync<T>(
        this IQueryable<T> query,
        PageQueryParameters parameters)
    {
        // Проверяем, указан ли OrderBy
        var orderByExpression = parameters.OrderBy;
        if (string.IsNullOrWhiteSpace(orderByExpression))
        {
            // The cursor consists of the values of the sort fields, so without OrderBy there is
            // nothing to position on.
            throw new ArgumentException("OrderBy обязателен для keyset-пагинации", nameof(parameters.OrderBy));
        }

        // Разбиваем orderBy на список полей с направлениями
        var orderFields = orderByExpression.Split(',')
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            // Поле с минусом впереди ("-Поле") сортируется по убыванию, как "Поле desc"
            .Select(x => x.StartsWith('-') ? $"{x[1..]} desc" : x)
            .ToArray();

        // "Price desc, -Name, " becomes ["Price desc", "Name desc"]. Empty entries are dropped, so
        // an OrderBy of just "," ends up here.
        if (orderFields.Length == 0)
        {
            throw new ArgumentException("OrderBy должен содержать хотя бы одно поле", nameof(parameters.OrderBy));
        }

        // Определяем, идет ли пагинация вперед или назад
        var isBackward = !string.IsNullOrEmpty(parameters.PrevKey);

        // Определяем, какой ключ использовать для позиционирования курсора
        var keyString = isBackward ? parameters.PrevKey : parameters.NextKey;

        // Пытаемся десериализовать ключ в зависимости от формата (JSON или plain value)
        Dictionary<string, object>? keyDict = null;
        // PrevKey wins when both keys are set. With neither key, no cursor filter is added and
        // reading starts at the beginning of the order.
        if (!string.IsNullOrEmpty(keyString))
        {
            // This may return null or an empty dictionary. In both cases no cursor filter is
            // applied.
            keyDict = TryDeserializeKey<T>(keyString, orderFields);
        }

        // Если ключ указан, применяем фильтр на основе ключа
        if (keyDict != null && keyDict.Count > 0)
        {
            // The comparisons are strict. The sort fields together must identify a row uniquely;
            // otherwise rows tied with the key on every field are skipped at the page boundary.
            var filterExpression = BuildFilterExpression<T>(keyDict, orderFields, isBackward, parameters.CaseInsensitive);
            query = query.Where(filterExpression);
        }

        // Применяем сортировку. Для обратного направления меняем направление сортировки
        if (isBackward)
        {
            // Меняем направление сортировки для обратного движения
            // Для каждого поля инвертируем направление сортировки
            var reversedOrderFields = orderFields.Select(field =>
            {
                var parts = field.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var fieldName = parts[0];
                // "Price desc" becomes "Price asc", and "Name" or "Name asc" becomes "Name desc".
                // Reading in reverse lets Take return the rows nearest the cursor.
                var direction = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase) ? "asc" : "desc";
                return $"{fieldName} {direction}";
            }).ToArray();

            // The reversed order is undone in memory after the fetch.
            query = query.ApplySort(string.Join(",", reversedOrderFields), parameters.CaseInsensitive);
        }
        else
        {
            // Для прямого направления применяем сортировку как есть
            query = query.ApplySort(string.Join(",", orderFields), parameters.CaseInsensitive);
        }

        // Ограничиваем количество записей
        var pageSize = parameters.PageSize;
        // With pageSize 20, 21 rows are fetched. The 21st only signals that more rows exist and is
        // dropped.
        var itemsToFetch = pageSize + 1; // Получаем на 1 запись больше, чтобы проверить, есть ли следующая страница

        var items = await query.Take(itemsToFetch).ToListAsync();

        // Определяем, есть ли следующая и предыдущая страницы
        string? resultNextKey = null;
        string? resultPrevKey = null;

        // Извлекаем имена полей, по которым происходит сортировка (без направления ASC/DESC)
        var keyFieldNames = orderFields.Select(f => f.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]).ToArray();

        // More than pageSize rows means further rows exist beyond this page in the reading
        // direction.
        if (items.Count > pageSize)
        {
            // Получаем ключи для текущей страницы
            // Первый элемент на странице (но не первый всего результата)
            var firstItemOnCurrentPage = items[0];
            // Последний элемент, который будет на текущей странице (pageSize-й, не последний всего результата)
            var lastItemOnCurrentPage = items[pageSize - 1];

            // Before the reversal at the end, items[0] is the row nearest the cursor and ends up
            // last on the page, while items[pageSize - 1] ends up first. That is why NextKey is
            // taken from items[0] and PrevKey from items[pageSize - 1].
            if (isBackward)
            {
                // При движении назад: NextKey - это last элемент текущей страницы (позиция для будущего запроса "вперед")
                // PrevKey - это first элемент текущей страницы (позиция для будущего запроса "назад")
                resultNextKey = SerializeKeyValues<T>(firstItemOnCurrentPage, keyFieldNames);
                resultPrevKey = SerializeKeyValues<T>(lastItemOnCurrentPage, keyFieldNames);
            }
            else
            {
                // При движении вперед: NextKey - это last элемент текущей страницы (позиция для будущего запроса "вперед")
                // PrevKey - это first элемент текущей страницы (позиция для будущего запроса "назад")
                resultNextKey = SerializeKeyValues<T>(lastItemOnCurrentPage, keyFieldNames);
                resultPrevKey = SerializeKeyValues<T>(firstItemOnCurrentPage, keyFieldNames);

                // Если это была первая страница (то есть NextKey был пустым), 
                // то у нас не может быть предыдущей страницы
                if (string.IsNullOrEmpty(parameters.NextKey))
                {
                    // The first page is recognised only by an empty NextKey, so a forward request
                    // without a key never returns a PrevKey.
                    resultPrevKey = null;
                }
            }

            // Убираем лишний элемент
            items = items.Take(pageSize).ToList();
        }
        else if (items.Count > 0)
        {
            // Если результатов меньше, чем запрашивали, значит это крайняя страница
            var firstItemOnCurrentPage = items[0];

            // pageSize rows or fewer means the end in the reading direction has been reached.
            // Going backward, that is the start of the order. items[0] becomes the last row after
            // the reversal, so it supplies NextKey.
            if (isBackward) // Движение назад к началу
            {
                // При движении назад к началу:
                // NextKey - это last элемент текущей страницы (позиция для будущего запроса "вперед")
                // PrevKey - null (мы достигли начала, больше нет предыдущих страниц)
                resultNextKey = SerializeKeyValues<T>(firstItemOnCurrentPage, keyFieldNames);
                resultPrevKey = null;
            }
            else // Движение вперед или первый запрос
            {
                // При движении вперед или первом запросе:
                // NextKey - null (это последняя страница)
                // PrevKey - first элемент текущей страницы, если страница не первая
                resultNextKey = null;
                // Going forward, there is no further page. A PrevKey is issued only when the
                // request itself carried a NextKey.
                resultPrevKey = string.IsNullOrEmpty(parameters.NextKey) ? null : SerializeKeyValues<T>(firstItemOnCurrentPage, keyFieldNames);
            }
        }

        // При обратном перемещении, нужно перевернуть результаты обратно, чтобы они были в правильном порядке
        if (isBackward)
        {
            // The reversal happens in place, after the keys were taken, and restores the OrderBy
            // order.
            items.Reverse();
        }

        // Создаем результат, указав, что используется keyset-пагинация
        var totalCount = 0; // Не считаем общее количество для keyset-пагинации
        // TotalCount 0 and PageNumber 0 mark a keyset result. When no rows were read, both keys
        // stay null.
        return new PagedResponse<T>(items, totalCount, 0, pageSize, true, resultNextKey, resultPrevKey);
    }

    /// <summary>
    /// Пытается десериализовать ключ в различные форматы (JSON или простое значение).
    /// </summary>
    private static Dictionary<string, object>? TryDeserializeKey<T>(string keyJson, string[] orderFields)
    {
        // Сначала пробуем десериализовать как JSON
        try
        {
            // Only a JSON object fits this shape. Text such as 42 or abc throws JsonException and
            // goes to the catch. The literal null yields null here, so no cursor filter is
            // applied.
            var jsonDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(keyJson);
            if (jsonDict == null)
                return null;

            var dict = new Dictionary<string, object>();
            foreach (var kvp in jsonDict)
            {
                // Находим соответствующее поле для получения типа
                var propertyInfo = typeof(T).GetProperty(kvp.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Properties are matched ignoring case, but the dictionary keeps the key as
                // written. The cursor filter looks keys up by the OrderBy spelling with the
                // default ordinal comparer, so key names must match OrderBy exactly.
                // SerializeKeyValues writes those spellings. Names not found on T are dropped.
                if (propertyInfo != null)
                {
                    var propertyType = propertyInfo.PropertyType;
                    var deserializedValue = DeserializeJsonValue(kvp.Value, propertyType);
                    // A null string value is stored as null. For value types DeserializeJsonValue
                    // never returns null.
                    dict[kvp.Key] = deserializedValue!;
                }
            }
            return dict;
        }
        catch (Exception)
        {
            // Если не удалось десериализовать как JSON, пробуем как простое значение
            // Для простого формата (не JSON) считаем, что ключ соответствует первому полю сортировки
            try
            {
                // This path is reached on any exception above, including a JSON value of the wrong
                // kind for its property. The whole key string is then read as one plain value for
                // the first sort field; "Price desc" gives "Price".
                var firstOrderField = orderFields[0].Split(' ', StringSplitOptions.None)[0];
                var propertyInfo = typeof(T).GetProperty(firstOrderField, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                // Пробуем привести ключ к нужному типу
                if (propertyInfo != null)
                {
                    var propertyType = propertyInfo.PropertyType;
                    object propertyValue;

                    // Специальная обработка для строковых типов
                    if (propertyType == typeof(string))
                    {
                        // For a string field the raw text is taken as is, with no quote removal.
                        propertyValue = keyJson;
                    }
                    else
                    {
                        // Пытаемся привести к типу свойства
                        try
                        {
                            // "42" for an int field gives 42. If JSON reading fails,
                            // Convert.ChangeType parses with the current culture.
                            propertyValue = JsonSerializer.Deserialize(keyJson, propertyType)!;
                        }
                        catch
                        {
                            // Если не получается десериализовать, пробуем прямое приведение
                            propertyValue = Convert.ChangeType(keyJson, propertyType);
                        }
                    }

                    // A plain key fills only the first sort field. With two or more OrderBy
                    // fields, building the cursor filter throws for the missing values.
                    return new Dictionary<string, object>
                    {
                        { firstOrderField, propertyValue }
                    };
                }
            }
            catch (Exception ex)
            {
                // Ключ, который не удалось прочитать, - ошибка запроса, а не первая страница
                throw new ArgumentException($"Не удалось прочитать ключ пагинации: {keyJson}", ex);
            }
        }

        // Reached when the first sort field is not a property of T. No cursor filter is applied.
        return null;
    }

    /// <summary>
    /// Десериализует значение JsonElement в указанный тип.
    /// </summary>
    private static object? DeserializeJsonValue(JsonElement element, Type targetType)
    {
        // Учитываем nullable типы
        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

        // null в ключе читаем как значение по умолчанию, как его сортирует SortBuilder
        if (element.ValueKind == JsonValueKind.Null)
            return underlyingType.IsValueType ? Activator.CreateInstance(underlyingType) : null;

        // Обработка базовых типов напрямую
        if (underlyingType == typeof(int))
            return element.GetInt32();
        // Each typed getter throws when the JSON kind differs, for example "5" as a string for an
        // int field. TryDeserializeKey catches that.
        if (underlyingType == typeof(long))
            return element.GetInt64();
        if (underlyingType == typeof(string))
            return element.GetString();
        if (underlyingType == typeof(decimal))
            return element.GetDecimal();
        if (underlyingType == typeof(double))
            return element.GetDouble();
        if (underlyingType == typeof(float))
            return element.GetSingle();
        // GetDateTime and GetDateTimeOffset need ISO 8601 text, which JsonSerializer writes by
        // default.
        if (underlyingType == typeof(DateTime))
            return element.GetDateTime();
        if (underlyingType == typeof(bool))
            return element.GetBoolean();
        if (underlyingType == typeof(Guid))
            return element.GetGuid();
        if (underlyingType == typeof(short))
            return element.GetInt16();
        if (underlyingType == typeof(byte))
            return element.GetByte();
        // Types not listed here, such as enums, go to JsonSerializer below. With default options
        // an enum is read from the number that serialization wrote.
        if (underlyingType == typeof(DateTimeOffset))
            return element.GetDateTimeOffset();

        // Для остальных типов используем стандартную десериализацию
        return JsonSerializer.Deserialize(element.GetRawText(), underlyingType);
    }

    /// <summary>
    /// Сериализует значения свойств объекта в Dictionary по именам полей ключа и возвращает JSON строку.
    /// </summary>
    private static string SerializeKeyValues<T>(T item, string[] keyFieldNames)
    {
        // Values are serialized by their runtime types, and null becomes JSON null, for example
        // {"Price":100,"Id":7}.
        var keyDictionary = new Dictionary<string, object?>();

        foreach (var fieldName in keyFieldNames)
        {
            // Names not found on T are skipped rather than reported.
            var propertyInfo = typeof(T).GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (propertyInfo != null)
            {
                var value = propertyInfo.GetValue(item);
                // The value is stored under the OrderBy spelling rather than the property's
                // declared name, so lookups by OrderBy name find it after a round trip.
                keyDictionary[fieldName] = value;
            }
        }

        return JsonSerializer.Serialize(keyDictionary);
    }

    /// <summary>
    /// Применяет keyset-пагинацию к запросу с проекцией, используя PrevKey и NextKey из параметров запроса.
    /// </summary>
    /// <typeparam name="TSource">Тип элементов в исходной последовательности</typeparam>
    /// <typeparam name="TResult">Тип элементов в результирующей последовательности</typeparam>
    /// <param name="query">Исходный IQueryable</param>
    /// <param name="parameters">Параметры запроса, включая ключи пагинации</param>
    /// <param name="selector">Выражение проекции</param>
    /// <returns>Результат с keyset-пагинацией и проекцией</returns>
    public static async Task<PagedResponse<TResult>> ApplyKeysetPaginationAsync<TSource, TResult>(
        this IQueryable<TSource> query,
        PageQueryParameters parameters,
        Expression<Func<TSource, TResult>> selector)
    {
        if (selector == null)
            throw new ArgumentNullException(nameof(selector));

        // Проверяем, указан ли OrderBy
        var orderByExpression = parameters.OrderBy;
        if (string.IsNullOrWhiteSpace(orderByExpression))
        {
            throw new ArgumentException("OrderBy обязателен для keyset-пагинации", nameof(parameters.OrderBy));
        }

        // Разбиваем orderBy на список полей с направлениями
        var orderFields = orderByExpression.Split(',')
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            // Поле с минусом впереди ("-Поле") сортируется по убыванию, как "Поле desc"
            .Select(x => x.StartsWith('-') ? $"{x[1..]} desc" : x)
            .ToArray();

        if (orderFields.Length == 0)
        {
            throw new ArgumentException("OrderBy должен содержать хотя бы одно поле", nameof(parameters.OrderBy));
        }

        // Определяем, идет ли пагинация вперед или назад
        var isBackward = !string.IsNullOrEmpty(parameters.PrevKey);

        // Определяем, какой ключ использовать для позиционирования курсора
        var keyString = isBackward ? parameters.PrevKey : parameters.NextKey;

        // Пытаемся десериализовать ключ в зависимости от формата (JSON или plain value)
        Dictionary<string, object>? keyDict = null;
        if (!string.IsNullOrEmpty(keyString))
        {
            keyDict = TryDeserializeKey<TSource>(keyString, orderFields);
        }

        // Если ключ указан, применяем фильтр на основе ключа
        if (keyDict != null && keyDict.Count > 0)
        {
            var filterExpression = BuildFilterExpression<TSource>(keyDict, orderFields, isBackward, parameters.CaseInsensitive);
            query = query.Where(filterExpression);
        }

        // Применяем сортировку. Для обратного направления меняем направление сортировки
        if (isBackward)
        {
            // Меняем направление сортировки для обратного движения
            // Для каждого поля инвертируем направление сортировки
            var reversedOrderFields = orderFields.Select(field =>
            {
                var parts = field.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var fieldName = parts[0];
                var direction = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase) ? "asc" : "desc";
                return $"{fieldName} {direction}";
            }).ToArray();

            query = query.ApplySort(string.Join(",", reversedOrderFields), parameters.CaseInsensitive);
        }
        else
        {
            // Для прямого направления применяем сортировку как есть
            query = query.ApplySort(string.Join(",", orderFields), parameters.CaseInsensitive);
        }

        // Ограничиваем количество записей
        var pageSize = parameters.PageSize;
        var itemsToFetch = pageSize + 1; // Получаем на 1 запись больше, чтобы проверить, есть ли следующая страница

        // Full TSource rows are loaded, because the key values are read from TSource members.
        var items = await query.Take(itemsToFetch).ToListAsync();

        // Определяем, есть ли следующая и предыдущая страницы (для keyset-пагинации)
        string? resultNextKey = null;
        string? resultPrevKey = null;

        // Извлекаем имена полей, по которым происходит сортировка (без направления ASC/DESC)
        var keyFieldNames = orderFields.Select(f => f.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]).ToArray();

        if (items.Count > pageSize)
        {
            // Получаем ключи для текущей страницы
            // Первый элемент на странице (но не первый всего результата)
            var firstItemOnCurrentPage = items[0];
            // Последний элемент, который будет на текущей странице (pageSize-й, не последний всего результата)
            var lastItemOnCurrentPage = items[pageSize - 1];

            if (isBackward)
            {
                // При движении назад: NextKey - это last элемент текущей страницы (позиция для будущего запроса "вперед")
                // PrevKey - это first элемент текущей страницы (позиция для будущего запроса "назад")
                resultNextKey = SerializeKeyValues<TSource>(firstItemOnCurrentPage, keyFieldNames);
                resultPrevKey = SerializeKeyValues<TSource>(lastItemOnCurrentPage, keyFieldNames);
            }
            else
            {
                // При движении вперед: NextKey - это last элемент текущей страницы (позиция для будущего запроса "вперед")
                // PrevKey - это first элемент текущей страницы (позиция для будущего запроса "назад")
                resultNextKey = SerializeKeyValues<TSource>(lastItemOnCurrentPage, keyFieldNames);
                resultPrevKey = SerializeKeyValues<TSource>(firstItemOnCurrentPage, keyFieldNames);

                // Если это была первая страница (то есть NextKey был пустым), 
                // то у нас не может быть предыдущей страницы
                if (string.IsNullOrEmpty(parameters.NextKey))
                {
                    resultPrevKey = null;
                }
            }

            // Убираем лишний элемент
            items = items.Take(pageSize).ToList();
        }
        else if (items.Count > 0)
        {
            // Если результатов меньше, чем запрашивали, значит это крайняя страница
            var firstItemOnCurrentPage = items[0];

            if (isBackward) // Движение назад к началу
            {
                // При движении назад к началу:
                // NextKey - это last элемент текущей страницы (позиция для будущего запроса "вперед")
                // PrevKey - null (мы достигли начала, больше нет предыдущих страниц)
                resultNextKey = SerializeKeyValues<TSource>(firstItemOnCurrentPage, keyFieldNames);
                resultPrevKey = null;
            }
            else // Движение вперед или первый запрос
            {
                // При движении вперед или первом запросе:
                // NextKey - null (это последняя страница)
                // PrevKey - first элемент текущей страницы, если страница не первая
                resultNextKey = null;
                resultPrevKey = string.IsNullOrEmpty(parameters.NextKey) ? null : SerializeKeyValues<TSource>(firstItemOnCurrentPage, keyFieldNames);
            }
        }

        // При обратном перемещении, нужно перевернуть результаты обратно, чтобы они были в правильном порядке
        if (isBackward)
        {
            items.Reverse();
        }

        // Применяем проекцию
        var compiledSelector = selector.Compile();
        // The selector runs in memory on the loaded entities and is not translated by the
        // provider. It is compiled again on every call.
        var projectedItems = items.Select(compiledSelector).ToList();

        // Создаем результат, указав, что используется keyset-пагинация
        var totalCount = 0; // Не считаем общее количество для keyset-пагинации
        return new PagedResponse<TResult>(
            projectedItems,
            totalCount,
            0,
            pageSize,
            true,
            resultNextKey,
            resultPrevKey);
    }

    /// <summary>
    /// Строит фильтр для keyset-пагинации на основе ключа и полей сортировки.
    /// </summary>
    private static Expression<Func<T, bool>> BuildFilterExpression<T>(
        Dictionary<string, object> keyDict, string[] orderFields, bool isBackward, bool caseInsensitive)
    {
        var parameter = Expression.Parameter(typeof(T), "x");

        // With a single field the tuple form would reduce to the same comparison, so that case is
        // built directly.
        if (orderFields.Length == 1)
        {
            // Простой случай: только одно поле для сортировки
            return BuildSingleFieldFilter<T>(parameter, keyDict, orderFields[0], isBackward, caseInsensitive);
        }
        else
        {
            // Сложный случай: несколько полей для сортировки - строим кортеж
            return Expression.Lambda<Func<T, bool>>(
                BuildTupleComparison<T>(parameter, keyDict, orderFields, isBackward, caseInsensitive, 0),
                parameter);
        }
    }

    /// <summary>
    /// Строит фильтр для одного поля сортировки.
    /// </summary>
    private static Expression<Func<T, bool>> BuildSingleFieldFilter<T>(
        ParameterExpression param, Dictionary<string, object> keyDict, string orderField, bool isBackward, bool caseInsensitive)
    {
        var parts = orderField.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var fieldName = parts[0];
        var isDesc = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);

        // The property is found ignoring case, but the key value below must be stored under
        // exactly this spelling.
        var propertyInfo = typeof(T).GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (propertyInfo == null)
        {
            throw new InvalidOperationException($"Свойство '{fieldName}' не найдено в типе {typeof(T).Name}");
        }

        var property = ToComparableKey(Expression.Property(param, propertyInfo), caseInsensitive);

        // Получаем значение из ключа
        if (!keyDict.TryGetValue(fieldName, out var value))
        {
            throw new InvalidOperationException($"Значение ключа для поля '{fieldName}' не найдено.");
        }

        // Преобразуем значение к нужному типу; null строкового поля оставляем как есть
        if (value != null && value.GetType() != property.Type)
        {
            try
            {
                // This maps values onto the normalized field type. For example, an enum becomes
                // its underlying number and true becomes 1, matching ToComparableKey.
                value = Convert.ChangeType(value, property.Type);
            }
            catch (Exception ex)
            {
                throw new InvalidCastException($"Ошибка приведения значения ключа '{fieldName}' к типу {property.Type}. Значение: {value}", ex);
            }
        }

        // При регистронезависимой сортировке значение ключа сравниваем в нижнем регистре, как и поле
        if (caseInsensitive && value is string text)
        {
            // The column side was lowered by ToComparableKey. Lowering only one side would compare
            // mixed cases.
            value = text.ToLower();
        }

        // The constant is typed as the normalized field. It can be null only for a string field.
        var constant = Expression.Constant(value, property.Type);

        // Для строковых сравнений используем CompareTo
        Expression comparison;
        if (property.Type == typeof(string))
        {
            // Expression.LessThan and GreaterThan throw for string, which defines no comparison
            // operators. The order is therefore expressed as CompareTo against 0.
            var compareToMethod = typeof(string).GetMethod("CompareTo", new[] { typeof(string) });
            if (compareToMethod == null)
            {
                throw new InvalidOperationException("Метод CompareTo не найден для string.");
            }

            var compareResult = Expression.Call(property, compareToMethod, constant);

            if (!isBackward)
            {
                // Прямое направление движения: для сортировки по убыванию ищем элементы "меньше" ключа,
                // для сортировки по возрастанию - элементы "больше" ключа
                comparison = isDesc
                    ? Expression.LessThan(compareResult, Expression.Constant(0))  // Для desc: <0 значит меньше ключа
                    : Expression.GreaterThan(compareResult, Expression.Constant(0)); // Для asc: >0 значит больше ключа
            }
            else
            {
                // Обратное направление движения (нажали "назад"): инвертируем все
                comparison = isDesc
                    ? Expression.GreaterThan(compareResult, Expression.Constant(0))  // Для desc: >0 значит больше ключа при обратном движении
                    : Expression.LessThan(compareResult, Expression.Constant(0));    // Для asc: <0 значит меньше ключа при обратном движении
            }
        }
        else
        {
            // Для обычных типов используем операторы сравнения
            if (!isBackward)
            {
                // Прямое направление движения (из начала к концу)
                comparison = isDesc
                    ? Expression.LessThan(property, constant)     // Для desc - ищем "меньше" ключа
                    : Expression.GreaterThan(property, constant); // Для asc - ищем "больше" ключа
            }
            else
            {
                // Обратное направление движения (из конца к началу)
                comparison = isDesc
                    ? Expression.GreaterThan(property, constant)  // Для desc при обратном - ищем "больше" ключа
                    : Expression.LessThan(property, constant);    // Для asc при обратном - ищем "меньше" ключа
            }
        }

        return Expression.Lambda<Func<T, bool>>(comparison, param);
    }

    /// <summary>
    /// Строит более сложное условие для нескольких полей сортировки с использованием лексикографического сравнения.
    /// </summary>
    private static Expression BuildTupleComparison<T>(
        ParameterExpression param, Dictionary<string, object> keyDict, string[] orderFields, bool isBackward, bool caseInsensitive, int level)
    {
        // level indexes orderFields. The recursion goes one field deeper per call and stops at the
        // last field.
        var parts = orderFields[level].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var fieldName = parts[0];
        var isDesc = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);

        var propertyInfo = typeof(T).GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (propertyInfo == null)
        {
            throw new InvalidOperationException($"Свойство '{fieldName}' не найдено в типе {typeof(T).Name}");
        }

        var property = ToComparableKey(Expression.Property(param, propertyInfo), caseInsensitive);

        // Получаем значение из ключа
        if (!keyDict.TryGetValue(fieldName, out var value))
        {
            throw new InvalidOperationException($"Значение ключа для поля '{fieldName}' не найдено.");
        }

        // Преобразуем значение к нужному типу; null строкового поля оставляем как есть
        if (value != null && value.GetType() != property.Type)
        {
            try
            {
                value = Convert.ChangeType(value, property.Type);
            }
            catch (Exception ex)
            {
                throw new InvalidCastException($"Ошибка приведения значения ключа '{fieldName}' к типу {property.Type}. Значение: {value}", ex);
            }
        }

        // При регистронезависимой сортировке значение ключа сравниваем в нижнем регистре, как и поле
        if (caseInsensitive && value is string text)
        {
            value = text.ToLower();
        }

        var constant = Expression.Constant(value, property.Type);

        // Строим выражение сравнения для текущего поля
        Expression comparison;
        if (property.Type == typeof(string))
        {
            var compareToMethod = typeof(string).GetMethod("CompareTo", new[] { typeof(string) });
            if (compareToMethod == null)
            {
                throw new InvalidOperationException("Метод CompareTo не найден для string.");
            }

            var compareResult = Expression.Call(property, compareToMethod, constant);

            if (!isBackward)
            {
                // Прямое направление движения
                comparison = isDesc
                    ? Expression.LessThan(compareResult, Expression.Constant(0))  // Для desc - укладывать влево
                    : Expression.GreaterThan(compareResult, Expression.Constant(0)); // Для asc - укладывать вправо
            }
            else
            {
                // Обратное направление движения
                comparison = isDesc
                    ? Expression.GreaterThan(compareResult, Expression.Constant(0))  // Для desc при обратном - укладывать вправо
                    : Expression.LessThan(compareResult, Expression.Constant(0));    // Для asc при обратном - укладывать влево
            }
        }
        else
        {
            // Для обычных типов используем операторы сравнения
            if (!isBackward)
            {
                comparison = isDesc
                    ? Expression.LessThan(property, constant)     // desc - левее ключа
                    : Expression.GreaterThan(property, constant); // asc - правее ключа
            }
            else
            {
                comparison = isDesc
                    ? Expression.GreaterThan(property, constant)  // При обратном - desc - правее ключа
                    : Expression.LessThan(property, constant);    // При обратном - asc - левее ключа
            }
        }

        // Если это последнее поле, то просто возвращаем условие для этого поля
        if (level == orderFields.Length - 1)
        {
            // The last field gets only the strict comparison. For "Price desc, Id" and the key
            // {Price:100, Id:7}, a forward read builds Price < 100 || (Price == 100 && Id > 7). A
            // backward read flips both signs.
            return comparison;
        }

        // Строим условие для равенства текущего поля
        Expression equalityComparison;
        if (property.Type == typeof(string))
        {
            var compareToMethod = typeof(string).GetMethod("CompareTo", new[] { typeof(string) });
            if (compareToMethod == null)
            {
                throw new InvalidOperationException("Метод CompareTo не найден для string.");
            }

            var equalityResult = Expression.Call(property, compareToMethod, constant);
            equalityComparison = Expression.Equal(equalityResult, Expression.Constant(0));
        }
        else
        {
            // Equality uses the same normalized field and constant as the comparison, so nulls,
            // enums and bools tie consistently.
            equalityComparison = Expression.Equal(property, constant);
        }

        // Строим выражение для следующих полей
        var restComparison = BuildTupleComparison<T>(param, keyDict, orderFields, isBackward, caseInsensitive, level + 1);

        // Комбинируем: (условие_для_текущего_поля) || (текущее_поле == ключ && условие_для_следующих_полей)
        return Expression.OrElse(
            comparison,
            Expression.AndAlso(equalityComparison, restComparison));
    }

    /// <summary>
    /// Приводит поле ключа к виду, в котором его можно сравнивать так же, как его сортирует SortBuilder.
    /// </summary>
    private static Expression ToComparableKey(Expression property, bool caseInsensitive)
    {
        // Nullable-поле сравниваем так же, как его сортирует SortBuilder: null как значение по умолчанию
        var underlyingType = Nullable.GetUnderlyingType(property.Type);
        // The Nullable check must run first. A Nullable enum or Nullable bool reports neither
        // IsEnum nor typeof(bool) until it is unwrapped.
        if (underlyingType != null)
        {
            // A null row compares as the default value, for example a null int? as 0. This matches
            // how DeserializeJsonValue reads a null key, so null and 0 tie.
            property = Expression.Coalesce(property, Expression.Default(underlyingType));
        }

        // Для enum и bool нет операторов сравнения: enum сравниваем как его число, bool - как 1 / 0
        if (property.Type.IsEnum)
        {
            // An enum is compared as its number, so the order follows the numeric values, not the
            // names.
            property = Expression.Convert(property, Enum.GetUnderlyingType(property.Type));
        }
        else if (property.Type == typeof(bool))
        {
            // bool has no comparison operators in expression trees. With false as 0 and true as 1,
            // false sorts first.
            property = Expression.Condition(property, Expression.Constant(1), Expression.Constant(0));
        }
        // Строки при регистронезависимой сортировке SortBuilder сравнивает в нижнем регистре
        else if (caseInsensitive && property.Type == typeof(string))
        {
            // The column is lowered to match the lowered key value.
            property = Expression.Call(property, typeof(string).GetMethod("ToLower", Type.EmptyTypes)!);
        }

        return property;
    }
}
