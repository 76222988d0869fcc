/*
 * Example run against the MongoDB server named by the first argument or the MONGO_URL variable. It
 * clears the Book collection, inserts three books, then lists, pages, counts, updates and deletes
 * them, printing each result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelraTro.DataAccess;
using VelraTro.DataAccess.MongoDB;
using VelraTro.Model;
using VelraTro.MongoDB.Core;

// The caller's part: a service collection with logging, the context, the client wrapper and the helper.
var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MONGO_URL");
// The client wrapper is one instance for the whole provider, while the context and helper are
// scoped, so the helper is resolved from a scope below.
using var services = new ServiceCollection()
    .AddLogging(builder => builder.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning))
    .AddScoped<IDataAccessContext, DataAccessContext>()
    .AddSingleton<IMongoClientWrapper>(new MongoClientWrapper(url, true))
    .AddScoped<MongoDBHelper>()
    .BuildServiceProvider();

await using var scope = services.CreateAsyncScope();
var db = scope.ServiceProvider.GetRequiredService<MongoDBHelper>();

// An empty filter document matches every book, so each run starts from an empty collection.
await db.DeleteAsync<Book>("{}");
for (var i = 1; i <= 3; i++)
{
    var id = await db.InsertAsync<long, Book>(new Book { Id = i, Title = $"Book {i}", Pages = 100 * i });
    Console.WriteLine($"inserted {id}");
}

foreach (var book in db.GetList<Book, Book>(predicate: b => b.Pages > 0, orderby: "{Id:1}"))
{
    Console.WriteLine($"listed {book.Id}: {book.Title}, {book.Pages} pages");
}

// Page 2 of size 2 in Id order holds only book 3, while RecordCount is the full total, 3.
var page = db.GetPaged<Book, Book>(2, 2, "{}", "{Id:1}");
Console.WriteLine($"page 2 of size 2: {string.Join(", ", page.Items.Select(b => b.Title))}; total {page.RecordCount}");
Console.WriteLine($"count: {db.Count<Book>(new { })}");
Console.WriteLine($"updated Book 1: {db.Update<Book>(new { Title = "Book one" }, new { Id = 1L })} -> {db.Get<long, Book, Book>(1).Title}");
Console.WriteLine($"deleted Book 3: {db.Delete<Book>(3L)}; count now {db.Count<Book>(new { })}");

public class Book : IDataEntity
{
    public long Id { get; set; }
    public string Title { get; set; }
    public int Pages { get; set; }
    public DateTime CreateTime { get; set; }
}
