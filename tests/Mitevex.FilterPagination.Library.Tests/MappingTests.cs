/*
 * Tests how client field names are turned into entity properties. FilterMapper rewrites filter
 * text so that ApplyQuery reads it back. FilterProcessor.Separate moves mapped clauses into a
 * predicate and leaves the rest as filter text, and rows must match the unsplit filter.
 * SortProcessor.Separate pulls sort fields out either by a list of names or by a name map.
 */
using Mitevex.FilterPagination.Library.Extensions;
using Mitevex.FilterPagination.Library.Infrastructure.Filtering;
using Mitevex.FilterPagination.Library.Infrastructure.Sorting;
using Mitevex.FilterPagination.Library.Models;

namespace Mitevex.FilterPagination.Library.Tests
{
    public class MappingTests
    {
        [Fact]
        public async Task MappedFilterIsReadBackByApplyQuery()
        {
            // A doubled quote inside 'O''N' stands for one quote, so the three clauses match
            // O'Neil doll (6), Saw (1) and Kite (3).
            var filter = FilterMapper.Map("title startswith 'O''N' or title endswith 'w' or title contains 'it'",
                new Dictionary<string, string> { ["title"] = "Name" });
            using var db = TestDb.Create();
            var page = await db.Items.ApplyQueryAsync(new PageQueryParameters { Filter = filter, OrderBy = "Id" });

            Assert.Equal(new[] { 1, 3, 6 }, page.Items.Select(i => i.Id));
        }

        [Theory]
        [InlineData("cat eq 'Toys' and Price lt 30", true, new[] { 3, 4 })]
        [InlineData("cat eq 'Toys' or Price gt 40", false, new[] { 1, 3, 4, 5, 6 })]
        [InlineData("not (cat eq 'Tools' and Price gt 15)", false, new[] { 2, 3, 4, 6, 7 })]
        [InlineData("Cat eq 'Toys' and TITLE contains 'l'", true, new[] { 4, 6 })]
        public async Task SeparatedFilterGivesRowsOfOriginal(string filter, bool extracted, int[] expected)
        {
            // "cat" maps to a navigation path, so item 7, which has no category, never matches a
            // category clause.
            var result = FilterProcessor.Separate<Item>(new PageQueryParameters { Filter = filter, OrderBy = "Id" },
                new Dictionary<string, string> { ["cat"] = "Category.Name", ["title"] = "Name" });
            using var db = TestDb.Create();
            // A null predicate means nothing was extracted, and the whole filter then stays in the
            // cleaned parameters.
            var query = result.ComplexPredicate == null ? db.Items : db.Items.Where(result.ComplexPredicate);
            var page = await query.ApplyQueryAsync(result.CleanedParameters);

            // Only the and-joined cases yield a predicate; or and not keep everything as text. The
            // "Cat" and "TITLE" case shows map keys are matched regardless of case.
            Assert.Equal(extracted, result.ComplexPredicate != null);
            Assert.Equal(expected, page.Items.Select(i => i.Id));
        }

        [Fact]
        public void SortFieldsSeparatedByListAndByMap()
        {
            var parameters = new PageQueryParameters { OrderBy = "Price desc, title, Name" };

            // Only "title" is listed, so it is removed with the default direction "asc", and the
            // cleaned order is rejoined without spaces.
            var listed = SortProcessor.Separate(parameters, new[] { "title" });
            Assert.Equal("Price desc,Name", listed.CleanedParameters.OrderBy);
            Assert.Equal("asc", listed.ExtractedSortFields["title"]);

            // The map removes Price and records its direction under the lowercased target name
            // "cost", while the unmapped "title" stays in the cleaned order.
            var mapped = SortProcessor.Separate(parameters, new Dictionary<string, string> { ["Price"] = "Cost" });
            Assert.Equal("title,Name", mapped.CleanedParameters.OrderBy);
            Assert.Equal("desc", mapped.ExtractedSortFields["cost"]);
        }
    }
}
