using System.Linq.Expressions;
using System.Reflection;

namespace Mitevex.FilterPagination.Library.Infrastructure.Sorting
{
    /// <summary>
    /// Статический класс для построения и применения сортировки к IQueryable коллекциям.
    /// Поддерживает множественную сортировку по нескольким полям с указанием направления (asc/desc).
    /// </summary>
    public static class SortBuilder
    {
        /// <summary>
        /// Применяет сортировку к IQueryable коллекции на основе строки параметров сортировки.
        /// </summary>
        /// <typeparam name="T">Тип элементов коллекции</typeparam>
        /// <param name="query">IQueryable коллекция для сортировки</param>
        /// <param name="orderBy">Строка параметров сортировки в формате "field1 direction,field2 direction" или "field1,field2"</param>
        /// <param name="caseInsensitive">Флаг для регистронезависимой сортировки строковых полей (по умолчанию false)</param>
        /// <returns>Отсортированная IQueryable коллекция</returns>
        /// <exception cref="ArgumentException">Выбрасывается при некорректном направлении сортировки или отсутствии свойства</exception>
        public static IQueryable<T> ApplySort<T>(this IQueryable<T> query, string orderBy, bool caseInsensitive = false)
        {
            // Если параметр сортировки пустой, возвращаем исходную коллекцию без изменений
            if (string.IsNullOrWhiteSpace(orderBy))
                return query;

            // Разбираем строку параметров сортировки на отдельные поля и их направления
            // Формат: "field1 direction,field2 direction" или просто "field1,field2"
            // По умолчанию направление - "asc" (по возрастанию); "-field" - то же, что "field desc"
            var sortFields = orderBy.Split(',')
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p.StartsWith('-') ? $"{p[1..]} desc" : p)
                .Select(p => new
                {
                    Name = p.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0],
                    Direction = p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 1 ? p.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].ToLower() : "asc"
                })
                .ToList();

            // Флаг для отслеживания первого поля сортировки (применяем OrderBy вместо ThenBy)
            bool isFirstSort = true;

            // Обрабатываем каждое поле сортировки последовательно
            foreach (var sortField in sortFields)
            {
                // Валидация направления сортировки - допустимы только "asc" и "desc"
                if (sortField.Direction != "asc" && sortField.Direction != "desc")
                    throw new ArgumentException($"Некорректное направление сортировки: {sortField.Direction}. Допустимые значения: asc, desc");

                // Для первого поля используем OrderBy/OrderByDescending
                // Для последующих полей используем ThenBy/ThenByDescending (вторичная сортировка)
                var sortMethod = isFirstSort ?
                    (sortField.Direction == "asc" ? "OrderBy" : "OrderByDescending") :
                    (sortField.Direction == "asc" ? "ThenBy" : "ThenByDescending");

                // Ищем свойство в типе T по имени (без учета регистра)
                var property = typeof(T).GetProperty(sortField.Name, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                // Lookup ignores case, so "name desc" and "Name desc" resolve to the same
                // property.
                if (property == null)
                    throw new ArgumentException($"Свойство {sortField.Name} не найдено в типе {typeof(T).Name}");

                // Создаем параметр выражения для лямбда-функции x => x.Property
                var parameter = Expression.Parameter(typeof(T), "x");
                Expression propertyAccess = Expression.Property(parameter, property);

                // Обработка Nullable типов для обеспечения совместимости с методами LINQ
                // Если исходное свойство nullable, применяем Coalesce для получения значения по умолчанию
                var actualPropertyType = property.PropertyType;
                // Nullable properties are sorted by Coalesce to the default value, so null rows
                // sort together with zero or false rather than separately.
                var underlyingType = Nullable.GetUnderlyingType(property.PropertyType);
                if (underlyingType != null)
                {
                    // Применяем выражение Coalesce(propertyValue, default(underlyingType))
                    // Это гарантирует, что nullable свойства будут корректно работать с reflection
                    var defaultValue = Expression.Default(underlyingType);
                    // The key type passed to Queryable below must match this expression type,
                    // which is why actualPropertyType switches to the underlying type here.
                    propertyAccess = Expression.Coalesce(propertyAccess, defaultValue);
                    actualPropertyType = underlyingType;
                }

                // Регистронезависимое сравнение для строковых полей
                // Используем ToLower() для приведения строк к нижнему регистру перед сравнением
                if (property.PropertyType == typeof(string) && caseInsensitive)
                {
                    // Applied to the raw property, so a null string value would make the ToLower
                    // call fail when evaluated in memory.
                    var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
                    propertyAccess = Expression.Call(propertyAccess, toLowerMethod!);
                }

                // Создаем лямбда-выражение x => x.PropertyName (после обработки Coalesce для Nullable)
                var lambda = Expression.Lambda(propertyAccess, parameter);

                // Создаем вызов метода сортировки с рефлексией: Queryable.OrderBy(query, x => x.Property)
                // Используем actualPropertyType для корректной работы с Nullable типами
                var orderByCall = Expression.Call(
                    typeof(Queryable),
                    sortMethod,
                    new Type[] { typeof(T), actualPropertyType },
                    query.Expression,
                    lambda);

                // Применяем сортировку к исходному запросу, создавая новый отсортированный запрос
                // Вызов query.Provider.CreateQuery<T>(orderByCall) выполняет сортировку LINQ-запроса
                query = query.Provider.CreateQuery<T>(orderByCall);

                // После первого поля все последующие поля применяем через ThenBy/ThenByDescending
                isFirstSort = false;
            }

            // Each field wraps the previous expression, so the order in the orderBy string is the
            // sort priority.
            return query;
        }
    }
}
