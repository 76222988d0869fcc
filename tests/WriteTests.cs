/*
 * Exercises MongoDBHelper's write paths: inserts and the audit fields they fill, partial and
 * whole-entity updates, deletes by entity, key, predicate and condition string, and logical
 * deletes. Most tests start from Seeded. They read results back either through the helper's typed
 * queries or through Stored, which fetches raw BSON so that field presence and BSON types can be
 * checked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Xunit;

namespace VelraTro.DataAccess.MongoDB.Tests
{
    [Collection("mongod")]
    public class WriteTests
    {
        private readonly MongoFixture _fixture;
        private readonly string _database = "w" + Guid.NewGuid().ToString("N");

        public WriteTests(MongoFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Stores people 1 to 4, named P1 to P4, with ages 21 to 24; the update tests derive their
        /// expected ages from these.
        /// </summary>
        private async Task<MongoDBHelper> Seeded()
        {
            var db = _fixture.Helper(_database);
            await db.InsertAsync<long, Person>(Enumerable.Range(1, 4).Select(i => new Person { Id = i, Name = "P" + i, Age = 20 + i }).ToArray());
            return db;
        }

        /// <summary>
        /// Runs a raw aggregate command so the document comes back as stored, without entity
        /// mapping. For Stored&lt;Person&gt;(db, 1), the doubled braces yield {aggregate: 'Person',
        /// pipeline: [{$match: {_id: 1}}], cursor: {}}. Single throws unless exactly one document
        /// matches.
        /// </summary>
        private async Task<BsonDocument> Stored<T>(MongoDBHelper db, long id)
        {
            return (await db.QueryAsync<BsonDocument>($"{{aggregate: '{typeof(T).Name}', pipeline: [{{$match: {{_id: {id}}}}}], cursor: {{}}}}")).Single();
        }

        [Fact]
        public async Task OpenRegistersTheConnectionOnceAndStoresNoNulls()
        {
            var provider = _fixture.Provider(_database);
            var db = provider.GetRequiredService<MongoDBHelper>();
            var context = provider.GetRequiredService<IDataAccessContext>();

            await db.InsertAsync<long, Person>(new Person { Id = 1, Age = 3 });
            Assert.Equal(1, db.Count<Person>(new { Age = 3 }));

            // Insert and Count both ran, yet only one connection setting was recorded.
            var setting = Assert.Single(context.CurrentConnectionStringSettings);
            Assert.Equal("defaultConnection", setting.Name);
            Assert.Contains(_database, setting.ConnectionString);
            Assert.Same(db, context.DB);
            // Name was null on insert, and the raw document has no Name field at all.
            Assert.False((await Stored<Person>(db, 1)).Contains("Name"));
        }

        [Fact]
        public async Task InsertSetsCreateByAndCreateTime()
        {
            var db = _fixture.Helper(_database);
            var before = DateTime.Now.AddSeconds(-1);

            // The single insert returns the key, and the user argument becomes CreateBy.
            Assert.Equal(7L, await db.InsertAsync<long, Order>(new Order { Id = 7, Title = "one" }, "ann"));
            await db.InsertAsync<long, Order>(new[] { new Order { Id = 8 }, new Order { Id = 9 } }, "bob");
            await db.InsertAsync<long, Person>(new Person { Id = 1 }, "ann");
            await db.InsertAsync<long, Person>(new[] { new Person { Id = 2 } });

            var one = db.Get<long, Order, Order>(7L);
            Assert.Equal("ann", one.CreateBy);
            Assert.True(one.CreateTime > before);
            Assert.All(db.GetList<Order, Order>(p => p.Id > 7), o => Assert.Equal("bob", o.CreateBy));
            Assert.All(db.GetList<Order, Order>(p => p.Id > 7), o => Assert.True(o.CreateTime > before));
            Assert.All(db.GetList<Person, Person>(p => p.Id > 0), p => Assert.True(p.CreateTime > before));
        }

        [Fact]
        public async Task UpdateNeverWritesTheKeyAndWritesBlankStringsAsNull()
        {
            var db = await Seeded();

            // Id is ignored, so document 1 keeps its key. The blank Name is stored as BSON null,
            // and Unknown, which Person lacks, is dropped.
            Assert.True(db.Update<Person>(new { Id = 99L, Name = " ", Age = 50, Unknown = 1 }, new { Id = 1L }));
            Assert.True(db.Update<Person>(new { Age = 60 }, p => p.Id > 2));
            // With Unknown dropped, nothing is left to set, so the update reports false.
            Assert.False(db.Update<Person>(new { Unknown = 1 }, new { Id = 1L }));
            // Ids 3 and 4 still match but already hold 60, so false here means no document
            // changed.
            Assert.False(db.Update<Person>(new { Age = 60 }, p => p.Id > 2));

            var first = await Stored<Person>(db, 1);
            Assert.Equal(BsonNull.Value, first["Name"]);
            Assert.Equal(50, first["Age"].ToInt32());
            Assert.Null(db.Get<long, Person, Person>(99L));
            // Person 1 became 50, person 2 kept 22, and persons 3 and 4 became 60, which sorts to
            // 22, 50, 60, 60.
            Assert.Equal(new[] { 22, 50, 60, 60 }, db.GetList<Person, Person>(p => p.Id > 0).Select(p => p.Age).OrderBy(a => a));
        }

        [Fact]
        public async Task UpdateAsyncStoresPlainValues()
        {
            var db = await Seeded();

            Assert.True(await db.UpdateAsync<Person>(new { Name = "Ann", Age = 41 }, new { Id = 1L }));
            Assert.True(await db.UpdateAsync<Person>(new { Age = 42 }, p => p.Id > 2));

            var first = await Stored<Person>(db, 1);
            // These are compared as exact BSON values, so the async update must store a string and
            // a 32-bit integer.
            Assert.Equal(new BsonString("Ann"), first["Name"]);
            Assert.Equal(new BsonInt32(41), first["Age"]);
            Assert.Equal(new[] { 22, 41, 42, 42 }, db.GetList<Person, Person>(p => p.Id > 0).Select(p => p.Age).OrderBy(a => a));
        }

        [Fact]
        public async Task UpdateAsyncReplacesTheEntityAndSetsTheAuditFields()
        {
            var db = _fixture.Helper(_database);
            await db.InsertAsync<long, Order>(new Order { Id = 1, Title = "old" }, "ann");
            var order = db.Get<long, Order, Order>(1L);
            order.Title = "new";

            // 'bob' goes to UpdateBy and UpdateTime is set, while CreateBy still reads 'ann'.
            Assert.True(await db.UpdateAsync(order, "bob"));

            var stored = db.Get<long, Order, Order>(1L);
            Assert.Equal("new", stored.Title);
            Assert.Equal("ann", stored.CreateBy);
            Assert.Equal("bob", stored.UpdateBy);
            Assert.NotNull(stored.UpdateTime);
        }

        [Fact]
        public async Task DeleteByEntityIdPredicateAndConditions()
        {
            var db = await Seeded();
            // Adds ids 5 to 10 with Age 9; the six deletes below remove 1 to 6, leaving 7 to 10.
            await db.InsertAsync<long, Person>(Enumerable.Range(5, 6).Select(i => new Person { Id = i, Age = 9 }).ToArray());

            Assert.True(db.Delete(new Person { Id = 1 }));
            Assert.True(db.Delete<Person>(2L));
            Assert.True(db.Delete<Person>(p => p.Name == "P3"));
            Assert.True(await db.DeleteAsync(new Person { Id = 4 }));
            Assert.True(await db.DeleteAsync<Person>(5L));
            Assert.True(await db.DeleteAsync<Person>(p => p.Id == 6));
            Assert.False(db.Delete<Person>(1L));
            Assert.Equal(4, db.Count<Person>(new { }));

            // ageMby is null, yet the four remaining Age 9 people, stored without Mby, still
            // match, so the count drops to 0.
            Assert.True(await db.DeleteAsync<Person>("{Age: @age, Mby: @ageMby}", new { age = 9, ageMby = (string)null }));
            Assert.Equal(0, db.Count<Person>(new { }));
        }

        [Fact]
        public async Task LogicDeleteSetsTheFlagsAndOnlyAStringUserId()
        {
            var db = await Seeded();

            Assert.True(db.LogicDelete<Person>(1L, "ann"));
            // A non-string user id still marks the document deleted but leaves Mby unset.
            Assert.True(db.LogicDelete<Person>(2L, 5));
            // Person 1 is already deleted, so the repeat changes nothing and returns false.
            Assert.False(db.LogicDelete<Person>(1L, "ann"));

            var first = db.Get<long, Person, Person>(1L);
            var second = db.Get<long, Person, Person>(2L);
            Assert.True(first.IsDeleted);
            Assert.Equal("ann", first.Mby);
            Assert.True(second.IsDeleted);
            Assert.Null(second.Mby);
        }

        [Fact]
        public async Task LogicDeleteAsyncUsesTheAttributeMapOrDeletes()
        {
            var db = await Seeded();
            await db.InsertAsync<long, Order>(new[] { new Order { Id = 1 }, new Order { Id = 2 } }, "ann");

            Assert.True(await db.LogicDeleteAsync(new Order { Id = 1 }, "bob"));
            Assert.True(await db.LogicDeleteAsync<Order>(2L, "cid"));
            Assert.True(await db.LogicDeleteAsync(new Person { Id = 1 }, "bob"));
            Assert.True(await db.LogicDeleteAsync<Person>(2L, "cid"));

            // Orders are still found by their IsDeleted flag, with UpdateBy and UpdateTime filled
            // by the logical delete.
            var orders = db.GetList<Order, Order>(o => o.IsDeleted).OrderBy(o => o.Id).ToList();
            Assert.Equal(new[] { "bob", "cid" }, orders.Select(o => o.UpdateBy));
            Assert.All(orders, o => Assert.NotNull(o.UpdateTime));
            // People 1 and 2 no longer come back from this query; only 3 and 4 remain.
            Assert.Equal(new long[] { 3, 4 }, db.GetList<Person, Person>(p => p.Id > 0).Select(p => p.Id).OrderBy(i => i));
        }
    }
}
