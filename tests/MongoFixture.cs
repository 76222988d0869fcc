/*
 * Shared xUnit fixture that runs a local stub server under node and builds helpers against it,
 * plus the entity types the tests store. Test classes in the mongod collection share one fixture
 * instance, so the server starts once. Helper and Provider build a fresh service provider on each
 * call but reuse one client wrapper per database name.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.DataAccess;
using VelraTro.DataAccess.MongoDB;
using VelraTro.Model;
using VelraTro.MongoDB.Core;
using Xunit;

namespace VelraTro.DataAccess.MongoDB.Tests
{
    /// <summary>
    /// Starts stubs/mongod on a free port for the whole test run, and stops it at the end.
    /// </summary>
    public sealed class MongoFixture : IDisposable
    {
        private readonly Process _server;
        private readonly ConcurrentDictionary<string, IMongoClientWrapper> _wrappers = new ConcurrentDictionary<string, IMongoClientWrapper>();

        public MongoFixture()
        {
            var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/mongod/server.js"));
            // The script is passed 0. The first line it prints is read, and the text after its
            // last colon is taken as the port, so the constructor waits until the server has
            // printed it.
            _server = Process.Start(new ProcessStartInfo("node", $"\"{script}\" 0") { RedirectStandardOutput = true });
            Port = _server.StandardOutput.ReadLine().Split(':').Last();
        }

        public string Port { get; }

        /// <summary>
        /// Makes the helper as a caller does: a service provider with logging, the context, the
        /// client wrapper for one database, and the helper.
        /// </summary>
        public MongoDBHelper Helper(string database, bool useTransaction = false, Action<IServiceCollection> register = null)
        {
            return Provider(database, useTransaction, register).GetRequiredService<MongoDBHelper>();
        }

        public IServiceProvider Provider(string database, bool useTransaction = false, Action<IServiceCollection> register = null)
        {
            var services = new ServiceCollection()
                .AddLogging()
                .AddScoped<IDataAccessContext>(_ => new DataAccessContext { UseTransaction = useTransaction })
                .AddSingleton(_wrappers.GetOrAdd(database, d => new MongoClientWrapper($"mongodb://127.0.0.1:{Port}/{d}?directConnection=true", true)))
                .AddScoped<MongoDBHelper>();
            // register runs after the defaults are added, so its registrations come last and win
            // when a single service of that type is resolved.
            register?.Invoke(services);
            return services.BuildServiceProvider();
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }
    }

    [CollectionDefinition("mongod")]
    public class MongoCollection : ICollectionFixture<MongoFixture>
    {
    }

    public class Person : IDataEntity
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public string Mby { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class PersonName
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Order names its audit and deleted-flag members through AttributeMap, unlike Person.
    /// </summary>
    [AttributeMap(CreateBy = nameof(CreateBy), UpdateBy = nameof(UpdateBy), UpdateTime = nameof(UpdateTime), IsDeleted = nameof(IsDeleted))]
    public class Order : IDataEntity
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public string CreateBy { get; set; }
        public string UpdateBy { get; set; }
        public DateTime? UpdateTime { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime CreateTime { get; set; }
    }

    [Table("Items", Schema = "crm")]
    public class TableItem
    {
        public long Id { get; set; }
    }
}
