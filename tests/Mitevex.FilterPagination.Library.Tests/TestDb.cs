/*
 * Defines the entity model and an in-memory EF Core context used by every test, seeded with seven
 * items. Create gives each call its own database name, so tests never share rows. The data holds
 * the edge cases the tests rely on: two items with null Rating, one item with no category and a
 * lowercase name, and prices and dates chosen so that filters and sorts have predictable results.
 */
using Microsoft.EntityFrameworkCore;

namespace Mitevex.FilterPagination.Library.Tests
{
    public enum Kind { Tool, Toy }

    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public int? Rating { get; set; }
        public Kind Kind { get; set; }
        public bool OnSale { get; set; }
        public DateTime Created { get; set; }
        public Category? Category { get; set; }
    }

    public class TestDb : DbContext
    {
        public DbSet<Item> Items => Set<Item>();

        /// <summary>
        /// The constructor is private, so Create, which also seeds the data, is the only way to get
        /// a context.
        /// </summary>
        private TestDb(DbContextOptions<TestDb> options) : base(options) { }

        /// <summary>
        /// A fresh in-memory database with seven items, six of them in two categories.
        /// </summary>
        public static TestDb Create()
        {
            // A new Guid as the database name keeps each context's in-memory store separate.
            var db = new TestDb(new DbContextOptionsBuilder<TestDb>()
                .UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
            // Each category object is shared by its items, so they are saved as one row per
            // category.
            var tools = new Category { Name = "Tools" };
            var toys = new Category { Name = "Toys" };
            db.Items.AddRange(
                new Item { Id = 1, Name = "Saw", Price = 45m, Rating = 4, Kind = Kind.Tool, Created = new DateTime(2024, 1, 5), Category = tools },
                new Item { Id = 2, Name = "Hammer", Price = 15m, OnSale = true, Kind = Kind.Tool, Created = new DateTime(2024, 1, 8), Category = tools },
                new Item { Id = 3, Name = "Kite", Price = 25m, Rating = 4, Kind = Kind.Toy, Created = new DateTime(2024, 2, 1), Category = toys },
                new Item { Id = 4, Name = "Ball", Price = 8m, Rating = 5, OnSale = true, Kind = Kind.Toy, Created = new DateTime(2024, 3, 10), Category = toys },
                new Item { Id = 5, Name = "Drill", Price = 60m, Kind = Kind.Tool, Created = new DateTime(2024, 1, 20), Category = tools },
                new Item { Id = 6, Name = "O'Neil doll", Price = 35m, Rating = 3, Kind = Kind.Toy, Created = new DateTime(2024, 8, 1), Category = toys },
                new Item { Id = 7, Name = "puzzle", Price = 12.5m, Rating = 2, OnSale = true, Kind = Kind.Toy, Created = new DateTime(2024, 5, 5) });
            // The rows are saved before returning, so queries on the new context see all seven
            // items.
            db.SaveChanges();
            return db;
        }
    }
}
