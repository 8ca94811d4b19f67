using Mitevex.FilterPagination.Library.Models;

namespace Mitevex.FilterPagination.Library.Infrastructure.Sorting
{
    /// <summary>
    /// Статический класс для разделения параметров сортировки на параметры,
    /// которые можно применить на уровне SQL-запроса через EF Core (SetSortFromQuery),
    /// и параметры, которые должны быть извлечены для обработки на клиенте вручную.
    /// </summary>
    public static class SortProcessor
    {
        /// <summary>
        /// Результат разделения параметров сортировки
        /// </summary>
        public class SeparationResult
        {
            /// <summary>
            /// Очищенные параметры запроса (без извлеченных полей сортировки)
            /// </summary>
            public PageQueryParameters CleanedParameters { get; set; } = new PageQueryParameters();

            /// <summary>
            /// Словарь извлеченных полей сортировки с направлениями (fieldName -> direction)
            /// </summary>
            public Dictionary<string, string> ExtractedSortFields { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Разделяет параметры сортировки: поля из списка propertiesToExtract извлекаются для клиентской обработки,
        /// остальные остаются для обработки на уровне БД через SetSortFromQuery.
        /// </summary>
        /// <param name="parameters">Исходные параметры запроса</param>
        /// <param name="propertiesToExtract">Список имен свойств, которые нужно извлечь для ручной обработки</param>
        /// <returns>Результат разделения с очищенными параметрами и извлеченными полями</returns>
        public static SeparationResult Separate(PageQueryParameters parameters, IEnumerable<string> propertiesToExtract)
        {
            // Matching ignores case, so "Name" in the request is extracted when "name" is listed.
            var propertiesSet = new HashSet<string>(propertiesToExtract, StringComparer.OrdinalIgnoreCase);
            var extractedSortFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // The original parameters object is returned as is here, not a copy, so callers share
            // it with the result.
            if (string.IsNullOrWhiteSpace(parameters.OrderBy))
            {
                return new SeparationResult
                {
                    CleanedParameters = parameters,
                    ExtractedSortFields = extractedSortFields
                };
            }

            // Парсим строку сортировки
            var sortFields = parameters.OrderBy.Split(',')
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                // "-field" is read as "field desc", as SortBuilder reads it.
                .Select(p => p.StartsWith('-') ? $"{p[1..]} desc" : p)
                .Select(p =>
                {
                    // As in SortBuilder, repeated spaces are dropped here, so "Name  desc" still
                    // yields a direction.
                    var parts = p.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return new
                    {
                        Name = parts[0],
                        Direction = parts.Length > 1 ? parts[1].ToLower() : "asc"
                    };
                })
                .ToList();

            var sqlOrderByParts = new List<string>();

            // Order of the remaining fields is kept, so database sort priority is unchanged after
            // extraction.
            foreach (var field in sortFields)
            {
                // Проверяем, содержится ли поле в списке полей для извлечения
                if (propertiesSet.Contains(field.Name))
                {
                    // Сохраняем поле для клиентской обработки (имя приводится к нижнему регистру)
                    extractedSortFields[field.Name.ToLower()] = field.Direction;
                }
                else
                {
                    // Добавляем обратно в SQL сортировку (направление asc не указывается)
                    sqlOrderByParts.Add(field.Direction == "asc" ? field.Name : $"{field.Name} {field.Direction}");
                }
            }

            // Формируем новый параметр OrderBy из оставшихся полей
            var cleanedOrderBy = sqlOrderByParts.Count > 0 ? string.Join(",", sqlOrderByParts) : null;

            // Создаем очищенные параметры, сохраняя остальные параметры
            var cleanedParameters = new PageQueryParameters
            {
                PageNumber = parameters.PageNumber,
                PageSize = parameters.PageSize,
                OrderBy = cleanedOrderBy,
                Filter = parameters.Filter,
                UseKeysetPagination = parameters.UseKeysetPagination,
                NextKey = parameters.NextKey,
                PrevKey = parameters.PrevKey,
                CaseInsensitive = parameters.CaseInsensitive,
                CaseInsensitiveFilter = parameters.CaseInsensitiveFilter,
                SortByRelevance = parameters.SortByRelevance,
                // Копируем устаревшие свойства для полной совместимости
                FullTextSearch = parameters.FullTextSearch,
                FullTextSearchField = parameters.FullTextSearchField,
                AdditionalFilter = parameters.AdditionalFilter
            };

            // Every property is copied into a new object, so changes to the cleaned parameters
            // never reach the caller's instance.
            return new SeparationResult
            {
                CleanedParameters = cleanedParameters,
                ExtractedSortFields = extractedSortFields
            };
        }

        /// <summary>
        /// Разделяет параметры сортировки с учетом маппинга свойств между разными моделями.
        /// Поддерживает полную совместимость с устаревшими свойствами FullTextSearch, FullTextSearchField и AdditionalFilter
        /// за счет копирования всех свойств в очищенные параметры. Также учитывает параметры UseKeysetPagination, NextKey и PrevKey для cursor пагинации.
        /// </summary>
        /// <param name="parameters">Исходные параметры запроса</param>
        /// <param name="propertyMap">Словарь маппинга имен свойств (клиентское имя -> серверное имя)</param>
        /// <returns>Результат разделения с очищенными параметрами и извлеченными полями</returns>
        public static SeparationResult Separate(PageQueryParameters parameters, IDictionary<string, string> propertyMap)
        {
            // Сначала выполняем обычное разделение на основе ключей словаря
            var result = Separate(parameters, propertyMap.Keys);

            // Теперь преобразуем извлеченные поля, если они есть в словаре маппинга
            var mappedExtractedFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Keys here are already lowercased client names, so lookup back into the map must
            // ignore case.
            foreach (var kvp in result.ExtractedSortFields)
            {
                var mapped = propertyMap.FirstOrDefault(m =>
                    m.Key.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase)).Value;

                // An empty or missing mapped name keeps the client name instead of producing an
                // empty key.
                if (!string.IsNullOrEmpty(mapped))
                {
                    // Server names are lowercased too, keeping extracted keys in one casing for
                    // callers that look them up.
                    mappedExtractedFields[mapped.ToLower()] = kvp.Value;
                }
                else
                {
                    mappedExtractedFields[kvp.Key] = kvp.Value;
                }
            }

            return new SeparationResult
            {
                CleanedParameters = result.CleanedParameters,
                ExtractedSortFields = mappedExtractedFields
            };
        }
    }
}
