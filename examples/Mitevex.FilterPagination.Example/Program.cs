/*
 * Seeds an in-memory shop with six products and shows three ways to query it through the library.
 * The first is one offset page with a filter, sort and page number. The second is keyset pages,
 * walked forward with NextKey and back with PrevKey. The third splits a client-side field name out
 * of the filter text into a predicate, which is applied with Where before the rest of the query
 * runs.
 */
using Microsoft.EntityFrameworkCore;
using Mitevex.FilterPagination.Library.Extensions;
using Mitevex.FilterPagination.Library.Infrastructure.Filtering;
using Mitevex.FilterPagination.Library.Models;

using var db = new ShopContext();
db.Products.AddRange(
    new Product { Name = "Saw", Price = 45m, Category = "Tools" },
    new Product { Name = "Hammer", Price = 15m, Category = "Tools" },
    new Product { Name = "Drill", Price = 60m, Category = "Tools" },
    new Product { Name = "Kite", Price = 25m, Category = "Toys" },
    new Product { Name = "Ball", Price = 8m, Category = "Toys" },
    new Product { Name = "Puzzle", Price = 12.5m, Category = "Toys" });
db.SaveChanges();

// Offset page: filter, sort and page in one call.
var page = await db.Products.ApplyQueryAsync(new PageQueryParameters
{
    Filter = "Price gt 10 and not (Name startswith 'H')",
    OrderBy = "Price desc",
    PageNumber = 1,
    PageSize = 3
});
// Price above 10 without names starting with H leaves Drill 60, Saw 45, Kite 25 and Puzzle 12.5 in
// descending order, so page 1 of size 3 should hold the first three, with a total of 4 over 2
// pages.
Print("Offset page 1", page);

// Keyset pages: forward with NextKey, then back with PrevKey.
var keyset = new PageQueryParameters { UseKeysetPagination = true, OrderBy = "Category,Name", PageSize = 2 };
var first = await db.Products.ApplyQueryAsync(keyset);
Print("Keyset page 1", first);
// The same parameters object is reused, and the key copied from the last response is what moves
// the next request one page on.
keyset.NextKey = first.NextKey;
// This projected page holds anonymous items, not Product, so it cannot go through Print and is
// written out directly.
var second = await db.Products.ApplyQueryAsync(keyset, p => new { p.Name, p.Category });
Console.WriteLine($"Keyset page 2: {string.Join(", ", second.Items)} (next {second.NextKey}, prev {second.PrevKey})");
// NextKey is cleared so that only PrevKey steers this request back to the page before the second
// one.
keyset.NextKey = null;
keyset.PrevKey = second.PrevKey;
Print("Keyset back to page 1", await db.Products.ApplyQueryAsync(keyset));

// Client names: "group" goes out as a predicate over Category, the rest stays filter text.
var separated = FilterProcessor.Separate<Product>(
    new PageQueryParameters { Filter = "group eq 'toys' and Price lt 20", OrderBy = "Name" },
    new Dictionary<string, string> { ["group"] = "Category" });
// The predicate takes the clause on the mapped "group" name, and the filter text keeps only the
// Price clause.
Console.WriteLine($"Separated: predicate {separated.ComplexPredicate}, filter {separated.CleanedParameters.Filter}");
Print("Separated page", await db.Products.Where(separated.ComplexPredicate!).ApplyQueryAsync(separated.CleanedParameters));

// Keys are printed only for keyset responses, since offset pages are described by their counts and
// page flags alone.
static void Print(string title, PagedResponse<Product> page) =>
    Console.WriteLine($"{title}: {string.Join(", ", page.Items.Select(p => $"{p.Name} {p.Price}"))} " +
        $"(total {page.TotalCount}, pages {page.TotalPages}, next {page.HasNext}, prev {page.HasPrevious}" +
        (page.IsKeyset ? $", NextKey {page.NextKey}, PrevKey {page.PrevKey})" : ")"));

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Category { get; set; } = string.Empty;
}

public class ShopContext : DbContext
{
    public DbSet<Product> Products => Set<Product>();

    /// <summary>
    /// The database name is fixed, so every ShopContext made in this process works on the same
    /// in-memory rows.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseInMemoryDatabase("shop");
}
