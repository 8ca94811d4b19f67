/*
 * Tests the query path end to end on a fresh seeded database per call. It covers offset pages with
 * counts and projections, the filter language with nulls, enums, dates, navigation paths, grouping
 * and case options, and filter values read the same under a culture other than the invariant one.
 * It also covers rejection of malformed filters, parse and write round trips, sorting with nulls
 * and direction words, paging an already built query, and the legacy full-text search properties.
 */
using System.Globalization;
using Mitevex.FilterPagination.Library.Extensions;
using Mitevex.FilterPagination.Library.Infrastructure.Filtering;
using Mitevex.FilterPagination.Library.Models;

namespace Mitevex.FilterPagination.Library.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// Each call builds its own database, so no test sees rows changed by another.
        /// </summary>
        private static async Task<int[]> Ids(PageQueryParameters parameters)
        {
            using var db = TestDb.Create();
            var page = await db.Items.ApplyQueryAsync(parameters);
            return page.Items.Select(i => i.Id).ToArray();
        }

        [Fact]
        public async Task OffsetPageFiltersSortsAndCounts()
        {
            using var db = TestDb.Create();
            var page = await db.Items.ApplyQueryAsync(new PageQueryParameters
            {
                Filter = "Price gt 10", OrderBy = "Price desc", PageNumber = 2, PageSize = 2
            });

            // Price above 10 keeps six items; in descending order they are 5, 1, 6, 3, 2, 7, so
            // page 2 of size 2 is 6 and 3, out of 3 pages.
            Assert.Equal(new[] { 6, 3 }, page.Items.Select(i => i.Id));
            Assert.Equal((6, 3, true, true), (page.TotalCount, page.TotalPages, page.HasNext, page.HasPrevious));
        }

        [Fact]
        public async Task OffsetPageWithProjection()
        {
            using var db = TestDb.Create();
            var page = await db.Items.ApplyQueryAsync(new PageQueryParameters
            {
                Filter = "Price gt 10", OrderBy = "Price desc", PageNumber = 2, PageSize = 2
            }, i => i.Name);

            // The projection applies to the items only, and TotalCount still counts all six
            // filtered rows.
            Assert.Equal(new[] { "O'Neil doll", "Kite" }, page.Items);
            Assert.Equal(6, page.TotalCount);
        }

        /// <summary>
        /// "Kind eq Toy" compares an enum by its unquoted name. "Name lt 'C'" keeps only Ball
        /// because lowercase "puzzle" sorts after uppercase letters. "Category.Name ne null" drops
        /// item 7, which has no category. A ')' inside quotes does not end a group.
        /// </summary>
        [Theory]
        [InlineData("Kind eq Toy and Price lt 30", false, new[] { 3, 4, 7 })]
        [InlineData("Category.Name eq 'Tools' and not (Name startswith 'H')", false, new[] { 1, 5 })]
        [InlineData("Rating eq null", false, new[] { 2, 5 })]
        [InlineData("Created ge '2024-03-01' or Name endswith 'w'", false, new[] { 1, 4, 6, 7 })]
        [InlineData("(Name contains 'i' or Price gt 50) and Rating ne null", false, new[] { 3, 6 })]
        [InlineData("Name eq 'SAW'", true, new[] { 1 })]
        [InlineData("Price lt 20 or (Category.Name eq 'Toys' and Price gt 30)", false, new[] { 2, 4, 6, 7 })]
        [InlineData("not (Name contains 'a' or Rating eq null)", false, new[] { 3, 6, 7 })]
        [InlineData("Name lt 'C'", false, new[] { 4 })]
        [InlineData("Name gt 's'", true, new[] { 1 })]
        [InlineData("Category.Name ne null", true, new[] { 1, 2, 3, 4, 5, 6 })]
        [InlineData("(Name eq 'Kite :) and more' or Name eq 'Ball')", false, new[] { 4 })]
        [InlineData("(not (Name contains 'a'))", false, new[] { 3, 5, 6, 7 })]
        public async Task FilterLanguageReturnsMatchingRows(string filter, bool caseInsensitive, int[] expected)
        {
            var ids = await Ids(new PageQueryParameters { Filter = filter, CaseInsensitiveFilter = caseInsensitive, OrderBy = "Id" });

            Assert.Equal(expected, ids);
        }

        [Fact]
        public async Task FilterValuesReadAlikeInAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German culture uses a comma for decimals and day-first dates. 12.5 still selects
            // items 4 and 7. '01/08/2024' matches item 2 (January 8), not item 6 (August 1), so
            // values are read month-first whatever the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(new[] { 4, 7 }, await Ids(new PageQueryParameters { Filter = "Price le 12.5", OrderBy = "Id" }));
                Assert.Equal(new[] { 2 }, await Ids(new PageQueryParameters { Filter = "Created eq '01/08/2024'" }));
                var written = FilterWriter.Write(new FilterExpression { PropertyName = "Price", Operator = "le", Value = 12.5m });
                Assert.Equal(new[] { 4, 7 }, await Ids(new PageQueryParameters { Filter = written, OrderBy = "Id" }));
            }
            finally
            {
                // The culture is restored in finally so that a failed assertion does not leak
                // de-DE into other tests.
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Each case has unbalanced or stray parentheses, a comparison with no value, or an
        /// uppercase AND.
        /// </summary>
        [Theory]
        [InlineData("(A and B) or C)")]
        [InlineData("A and B) or C")]
        [InlineData("(Name eq 'test') and (Value > 100))")]
        [InlineData("A and (B) or)")]
        [InlineData("(A and B) or ) C")]
        [InlineData("A) and B")]
        [InlineData("A and) B")]
        [InlineData("((Name eq 'test' or (Value > 100) and Status eq 'active'))) and type eq 1")]
        [InlineData("(Name eq 'test' or (Value > 100))) and type eq 1")]
        [InlineData("(Name eq 'test') or (Value > 100))")]
        [InlineData("(Name eq 'test'")]
        [InlineData("Name eq")]
        [InlineData("(Name eq 'test') AND (Value > 100)")]
        public void MalformedFilterThrows(string filter)
        {
            Assert.Throws<ArgumentException>(() => new FilterParser().Parse(filter));
        }

        [Fact]
        public void NestedFilterParsesAndWritesBack()
        {
            var tree = new FilterParser().Parse("((Name eq 'test' and (Value > 100 or Created < '2024-01-01')) or (Status eq 'active'))");

            // The writer quotes every value, so 100 comes back as '100'. A group holding a single
            // comparison loses its parentheses, while groups around and/or are kept.
            Assert.Equal("((Name eq 'test' and (Value > '100' or Created < '2024-01-01')) or Status eq 'active')", FilterWriter.Write(tree));
        }

        [Fact]
        public void QuotedValueSurvivesWriteAndParse()
        {
            var parser = new FilterParser();
            // Writing doubles the embedded quote again, so parsing the written text yields the
            // same single-quoted value.
            var tree = parser.Parse(FilterWriter.Write(parser.Parse("Name eq 'O''Neil'"))!);

            Assert.Equal(("Name", "eq", "O'Neil"), (tree.PropertyName, tree.Operator, (string)tree.Value!));
        }

        [Fact]
        public void SortByFieldsWithNullableAndDirection()
        {
            using var db = TestDb.Create();

            // With Rating descending, Kite and Saw tie at 4 and are ordered by name. Null ratings
            // (Drill, Hammer) come last. The lowercase "name" is accepted, but the direction word
            // "up" is not.
            Assert.Equal(new[] { 4, 3, 1, 6, 7, 5, 2 }, db.Items.ApplySort("Rating desc, name").Select(i => i.Id).ToArray());
            Assert.Throws<ArgumentException>(() => db.Items.ApplySort("Name up"));
        }

        [Fact]
        public async Task PageOfBuiltQuery()
        {
            using var db = TestDb.Create();
            // Seven rows at three per page give 3 pages, and page 3 holds only item 7.
            var page = await db.Items.OrderBy(i => i.Id).ToPagedResponseAsync(3, 3);

            Assert.Equal(new[] { 7 }, page.Items.Select(i => i.Id));
            Assert.Equal((7, 3, false, true), (page.TotalCount, page.TotalPages, page.HasNext, page.HasPrevious));
        }

#pragma warning disable CS0618 // the legacy search properties are the job under test
        /// <summary>
        /// Names containing "a" are Saw, Hammer and Ball; the extra filter Price below 20 keeps
        /// Hammer and Ball.
        /// </summary>
        [Theory]
        [InlineData("a", "Price lt 20", new[] { 2, 4 })]
        [InlineData("O'Neil", "Price lt 50", new[] { 6 })]
        public async Task LegacyFullTextSearchWithAdditionalFilter(string search, string additionalFilter, int[] expected)
        {
            var ids = await Ids(new PageQueryParameters
            {
                FullTextSearch = search, FullTextSearchField = "Name", AdditionalFilter = additionalFilter, OrderBy = "Id"
            });

            Assert.Equal(expected, ids);
        }

        [Fact]
        public async Task RelevanceSortPutsShorterTextFirst()
        {
            // The same three matches are ranked by shorter text first: Saw (3 letters), Ball (4),
            // Hammer (6).
            var ids = await Ids(new PageQueryParameters { FullTextSearch = "a", FullTextSearchField = "Name", SortByRelevance = true });

            Assert.Equal(new[] { 1, 4, 2 }, ids);
        }
#pragma warning restore CS0618
    }
}
