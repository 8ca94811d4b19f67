/*
 * Tests keyset pagination over the seeded items. Pages are walked forward under orders on
 * nullable, enum and bool fields and a leading-minus descending form, and stepping back is checked
 * too. Other tests cover a plain unwrapped key with a projection, the JSON keys returned,
 * case-insensitive keys with null or case-tied names, and the errors raised for a missing order or
 * an unreadable key.
 */
using Mitevex.FilterPagination.Library.Extensions;
using Mitevex.FilterPagination.Library.Models;

namespace Mitevex.FilterPagination.Library.Tests
{
    public class KeysetTests
    {
        [Theory]
        [InlineData("Rating desc,Name")]
        [InlineData("Kind desc,Name")]
        [InlineData("OnSale desc,Price")]
        [InlineData("-Price")]
        public async Task ForwardWalkFollowsSortAndStepsBack(string orderBy)
        {
            using var db = TestDb.Create();
            var parameters = new PageQueryParameters { UseKeysetPagination = true, OrderBy = orderBy, PageSize = 3 };
            var pages = new List<PagedResponse<Item>>();
            // The walk stops at four pages so that a HasNext that never clears cannot loop
            // forever; seven items at three per page should give pages of 3, 3 and 1.
            do
            {
                pages.Add(await db.Items.ApplyQueryAsync(parameters));
                parameters.NextKey = pages[^1].NextKey;
            } while (pages[^1].HasNext && pages.Count < 4);

            // ApplySort gives the whole table in the same order, which the concatenated pages must
            // reproduce exactly.
            var expected = db.Items.ApplySort(orderBy).Select(i => i.Id).ToArray();
            Assert.Equal(expected, pages.SelectMany(p => p.Items).Select(i => i.Id));
            Assert.Equal(3, pages.Count);

            parameters.NextKey = null;
            // The last page's PrevKey should return the page before it, which is the second page
            // collected.
            parameters.PrevKey = pages[^1].PrevKey;
            var back = await db.Items.ApplyQueryAsync(parameters);
            Assert.Equal(pages[1].Items.Select(i => i.Id), back.Items.Select(i => i.Id));
        }

        [Fact]
        public async Task PlainKeyWithProjection()
        {
            using var db = TestDb.Create();
            // A bare "Drill" is accepted as the Name key, so the page starts after Drill with
            // Hammer and Kite (ids 2 and 3). NextKey and PrevKey come back as JSON holding the
            // last and first names on the page.
            var page = await db.Items.ApplyKeysetPaginationAsync(
                new PageQueryParameters { OrderBy = "Name", PageSize = 2, NextKey = "Drill" }, i => i.Id);

            Assert.Equal(new[] { 2, 3 }, page.Items);
            Assert.Equal(("{\"Name\":\"Kite\"}", "{\"Name\":\"Hammer\"}"), (page.NextKey, page.PrevKey));
        }

        [Theory]
        [InlineData("Name", "{\"Name\":null}", new[] { 4, 5, 2 })]
        [InlineData("Name,Id", "{\"Name\":\"Saw\",\"Id\":1}", new[] { 7 })]
        public async Task CaseInsensitiveNextKeyOfNullOrCaseTiedName(string orderBy, string nextKey, int[] expected)
        {
            using var db = TestDb.Create();
            // Renaming item 7 to "saw" ties it with "Saw" when case is ignored, so the Id tiebreak
            // in the second case decides that only item 7 follows Saw/1.
            db.Items.Find(7)!.Name = "saw";
            db.SaveChanges();
            var page = await db.Items.ApplyKeysetPaginationAsync(
                new PageQueryParameters { OrderBy = orderBy, CaseInsensitive = true, PageSize = 3, NextKey = nextKey });

            Assert.Equal(expected, page.Items.Select(i => i.Id));
        }

        [Fact]
        public async Task KeysetWithoutOrderByOrWithUnreadableKeyThrows()
        {
            using var db = TestDb.Create();

            // Keyset paging has no order to build keys from without OrderBy, and "abc" cannot be
            // read as a Price key; both cases are rejected.
            await Assert.ThrowsAsync<ArgumentException>(() => db.Items.ApplyKeysetPaginationAsync(new PageQueryParameters()));
            await Assert.ThrowsAsync<ArgumentException>(() => db.Items.ApplyKeysetPaginationAsync(
                new PageQueryParameters { OrderBy = "Price", NextKey = "abc" }));
        }
    }
}
