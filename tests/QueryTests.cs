/*
 * Integration tests for the helper's read side against the stub server: lists, top, paging, single
 * get, count, exists, raw commands and table naming. xUnit makes a new class instance per test,
 * and each instance picks a fresh database name, so no data is shared between tests. Seeded
 * inserts the same five people, ids 1 to 5 with ages 30, 25, 30, 40 and 20, and Ids reads each
 * result's Id dynamically so Person and PersonName results compare alike.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using Xunit;

namespace VelraTro.DataAccess.MongoDB.Tests
{
    [Collection("mongod")]
    public class QueryTests
    {
        private readonly MongoFixture _fixture;
        private readonly string _database = "q" + Guid.NewGuid().ToString("N");

        public QueryTests(MongoFixture fixture)
        {
            _fixture = fixture;
        }

        private async Task<MongoDBHelper> Seeded()
        {
            var db = _fixture.Helper(_database);
            await db.InsertAsync<long, Person>(new[]
            {
                new Person { Id = 1, Name = "Ann", Age = 30 },
                new Person { Id = 2, Name = "Bob", Age = 25 },
                new Person { Id = 3, Name = "Cid", Age = 30 },
                new Person { Id = 4, Name = "Dan", Age = 40 },
                new Person { Id = 5, Name = "Eve", Age = 20 },
            });
            return db;
        }

        /// <summary>
        /// An item with no Id property throws at run time through the dynamic binder.
        /// </summary>
        private static long[] Ids(IEnumerable items) => items.Cast<dynamic>().Select(e => (long)e.Id).ToArray();

        [Fact]
        public async Task ListByFilterTextSubstitutesStringAndNumberParameters()
        {
            var db = await Seeded();

            // The null nameBy parameter stands for null in the filter, which matches all the
            // seeded people because none has Mby set.
            Assert.Equal(new long[] { 2 }, Ids(db.GetList<Person, Person>("{Name: @name, Mby: @nameBy}", new { name = "Bob", nameBy = (string)null })));
            // Ages 30 to 40 match ids 1, 3 and 4. Sorted Age descending, 4 comes first and then
            // one of the two age-30 people, which the assertion expects to be 1.
            var names = db.GetList<Person, PersonName>(2, "{Age:-1}", "{Age: {$gte: @age, $lte: @ageMax}}", new { age = 30, ageMax = 40 }).ToList();
            Assert.Equal(new long[] { 4, 1 }, Ids(names));
            Assert.Equal("Dan", names[0].Name);
            // An empty order text with size 5 still returns both age-30 people, and the result is
            // sorted before comparing because no order was asked for.
            Assert.Equal(new long[] { 1, 3 }, Ids(db.GetList<Person, Person>(5, "", "{Age: @age}", new { age = 30 }).OrderBy(e => e.Id)));
            var asyncNames = (await db.GetListAsync<Person, PersonName>("{Name:@Name, Age:@Age}", new { Name = "Ann", Age = 30 })).ToList();
            Assert.Equal(new long[] { 1 }, Ids(asyncNames));
            Assert.Equal("Ann", asyncNames[0].Name);
            // The word form "Age desc, _id" gives the same 4, 1, with _id breaking the age-30 tie
            // ascending.
            Assert.Equal(new long[] { 4, 1 }, Ids(await db.GetListAsync<Person, Person>(2, "Age desc, _id", "{Age: {$gte: @age, $lte: @ageMax}}", new { age = 30, ageMax = 40 })));
            Assert.Equal(new long[] { 3, 1 }, Ids(await db.GetListTopAsync<Person, Person>(new { age = 30, ageBy = (string)null }, "{Age: @age, Mby: @ageBy}", "{_id:-1}", 5)));
        }

        [Fact]
        public async Task ListByConditionObject()
        {
            var db = await Seeded();

            Assert.Equal(new long[] { 1, 3 }, Ids(db.GetList<Person, Person>(new { Age = 30 }).OrderBy(e => e.Id)));
            Assert.Equal(new long[] { 3 }, Ids(db.GetList<Person, PersonName>(1, "{_id:-1}", new { Age = 30 })));
            Assert.Equal(2, (await db.GetListAsync<Person, Person>(new { Age = 30 }, commandTimeout: null)).Count());
            Assert.Equal(2, (await db.GetListAsync<Person, PersonName>(new { Age = 30 }, System.Threading.CancellationToken.None)).Count());
            // A null top returns every match, and top 1 keeps only the first in {_id:-1} order.
            Assert.Equal(new long[] { 3, 1 }, Ids(await db.GetListAsync<Person, Person>(new { Age = 30 }, "{_id:-1}", top: null)));
            Assert.Equal(new long[] { 3 }, Ids(await db.GetListAsync<Person, Person>(new { Age = 30 }, "{_id:-1}", top: 1)));
            Assert.Equal(new long[] { 3 }, Ids(await db.GetListAsync<Person, PersonName>(1, "_id desc", new { Age = 30 })));
            Assert.Equal(new long[] { 1 }, Ids(await db.GetListTopAsync<Person, Person>(new { Age = 30 }, 1, "{_id:1}")));
        }

        [Fact]
        public async Task ListByConditionObjectMatchesBlankStringAsNull()
        {
            var db = await Seeded();
            await db.InsertAsync<long, Person>(new Person { Id = 6, Age = 50 });

            // A blank Name in the condition object matches a person stored without a Name, so only
            // id 6, inserted without one, comes back.
            Assert.Equal(new long[] { 6 }, Ids(db.GetList<Person, Person>(new { Name = " " })));
        }

        [Fact]
        public async Task ListByPredicate()
        {
            var db = await Seeded();

            // Ages below 40 sorted by Age then _id give 20 (5), 25 (2), 30 (1) and 30 (3).
            Assert.Equal(new long[] { 5, 2, 1, 3 }, Ids(db.GetList<Person, Person>(p => p.Age < 40, "{Age:1, _id:1}")));
            Assert.Equal(new long[] { 4 }, Ids(db.GetList<Person, PersonName>(1, p => p.Age > 20, "{Age:-1}")));
            Assert.Equal(4, (await db.GetListAsync<Person, Person>(p => p.Age < 40)).Count());
            Assert.Equal(new long[] { 4, 1 }, Ids(await db.GetListAsync<Person, PersonName>(2, p => p.Age > 20, "Age desc, _id asc")));
            Assert.Equal(new long[] { 5, 2 }, Ids(await db.GetListTopAsync<Person, Person>(p => p.Age < 40, "{Age:1}", 2)));
        }

        [Fact]
        public async Task OrderTextIsReadAsJsonOrAsNamesWithDirections()
        {
            var db = await Seeded();

            var json = await db.GetListAsync<Person, Person>(0, p => p.Age > 0, "{Age:-1, _id:-1}");
            // Size 0 returns all five records, and both order forms, including upper-case DESC,
            // sort Age descending then _id descending: 4, 3, 1, 2, 5.
            var words = await db.GetListAsync<Person, Person>(0, p => p.Age > 0, "Age DESC, _id desc");
            Assert.Equal(new long[] { 4, 3, 1, 2, 5 }, Ids(json));
            Assert.Equal(new long[] { 4, 3, 1, 2, 5 }, Ids(words));
        }

        [Fact]
        public async Task PagingReturnsThePageAndTheTotal()
        {
            var db = await Seeded();
            // The array is dynamic because the pages are PagedList of two different item types.
            var pages = new dynamic[]
            {
                db.GetPaged<Person, Person>(2, 2, "{Age: {$gte: @age, $lte: @ageMax}}", "{_id:1}", new { age = 0, ageMax = 40 }),
                db.GetPaged<Person, PersonName>(2, 2, new { }, "{_id:1}"),
                db.GetPaged<Person, Person>(2, 2, p => p.Age > 0, "{_id:1}"),
                await db.GetPagedAsync<Person, Person>(2, 2, "{Age: {$gte: @age, $lte: @ageMax}}", "_id", new { age = 0, ageMax = 40 }),
                await db.GetPagedAsync<Person, PersonName>(2, 2, new { }, "{_id:1}"),
                await db.GetPagedAsync<Person, Person>(2, 2, p => p.Age > 0, "_id asc"),
                await db.PagedListAsync<Person, Person>("{Age: {$gte: @age, $lte: @ageMax}}", new { age = 0, ageMax = 40 }, 2, 2, "{_id:1}"),
                await db.PagedListAsync<Person, PersonName>(new { }, 2, 2, "{_id:1}"),
                await db.PagedListAsync<Person, Person>(p => p.Age > 0, 2, 2, "{_id:1}"),
            };

            // Each overload asks for page 2 of size 2 in _id order, giving ids 3 and 4, while
            // RecordCount 5 counts every match, not just the page.
            foreach (var page in pages)
            {
                Assert.Equal(new long[] { 3, 4 }, Ids((IEnumerable)page.Items));
                Assert.Equal(5, (int)page.RecordCount);
            }

            // Age 30 matches ids 1 and 3, so page 2 of size 1 is id 3, and RecordCount 2 is the
            // total match count.
            var paged = await db.GetPagedListAsync<Person, PersonName>("{Age: @age, Mby: @ageBy}", new { age = 30, ageBy = (string)null }, 2, 1, "{_id:1}");
            Assert.Equal(new long[] { 3 }, Ids(paged.Items));
            Assert.Equal(2, paged.RecordCount);
            // No match gives an empty Items list, here with a null order.
            Assert.Empty((await db.GetPagedAsync<Person, Person>(1, 2, new { Age = 99 }, null)).Items);
            Assert.Empty(db.GetPaged<Person, Person>(1, 2, new { Age = 99 }, null).Items);
        }

        [Fact]
        public async Task GetReadsOneRecord()
        {
            var db = await Seeded();

            Assert.Equal("Bob", db.Get<long, Person, Person>(2L).Name);
            // The first record in {_id:-1} order among the age-30 people is 3.
            Assert.Equal(3, db.Get<Person, Person>(new { Age = 30 }, "{_id:-1}").Id);
            Assert.Equal(4, db.Get<Person, Person>(p => p.Age > 20, "{Age:-1}").Id);
            Assert.Equal("Bob", (await db.GetAsync<long, Person, Person>(2L)).Name);
            Assert.Equal(1, (await db.GetAsync<Person, Person>(new { Age = 30 }, "{_id:1}")).Id);
            Assert.Equal(5, (await db.GetAsync<Person, Person>(p => p.Age < 40, "{Age:1}")).Id);
            // A missing key or an empty match gives null rather than throwing.
            Assert.Null(db.Get<long, Person, Person>(9L));
            Assert.Null(await db.GetAsync<Person, Person>(p => p.Age > 90, ""));
        }

        [Fact]
        public async Task CountAndExists()
        {
            var db = await Seeded();

            // Ages 30 to 40 cover ids 1, 3 and 4, so the count is 3.
            Assert.Equal(3, db.Count<Person>("{Age: {$gte: @age, $lte: @ageMax}}", new { age = 30, ageMax = 40 }));
            Assert.Equal(2, db.Count<Person>(new { Age = 30 }));
            Assert.Equal(4, db.Count<Person>(p => p.Age > 20));
            // Age at least 30 matches ids 1, 3 and 4, and the null ageBy matches all of them
            // because none has Mby set.
            Assert.Equal(3, await db.CountAsync<Person>("{Age: {$gte: @age}, Mby: @ageBy}", new { age = 30, ageBy = (string)null }));
            Assert.Equal(2, await db.CountAsync<Person>(new { Age = 30 }));
            Assert.Equal(4, await db.CountAsync<Person>(p => p.Age > 20));

            Assert.True(db.Exists<Person>("{Name: @name}", new { name = "Ann" }));
            Assert.True(db.Exists<Person>(new { Name = "Ann" }));
            Assert.True(db.Exists<Person>(p => p.Name == "Ann"));
            Assert.True(await db.ExistsAsync<Person>("{Name:@Name}", new { Name = "Ann" }));
            Assert.True(await db.ExistsAsync<Person>(new { Name = "Ann" }));
            Assert.True(await db.ExistsAsync<Person>(p => p.Name == "Ann"));

            Assert.False(db.Exists<Person>("{Name: @name}", new { name = "Zed" }));
            Assert.False(db.Exists<Person>(new { Name = "Zed" }));
            Assert.False(db.Exists<Person>(p => p.Name == "Zed"));
            Assert.False(await db.ExistsAsync<Person>("{Name:@Name}", new { Name = "Zed" }));
            Assert.False(await db.ExistsAsync<Person>(new { Name = "Zed" }));
            Assert.False(await db.ExistsAsync<Person>(p => p.Name == "Zed"));
        }

        [Fact]
        public async Task QueryReturnsOnlyTheListedFields()
        {
            var db = await Seeded();

            await db.InsertAsync<long, Person>(new Person { Id = 6, Name = "Fay", Age = 50 });

            // Only Name and Age are filled, so CreateTime keeps its default, and a null field list
            // returns all six records.
            var person = Assert.Single(db.Query<Person>("Name, Age", new { Id = 6L }));
            Assert.Equal("Fay", person.Name);
            Assert.Equal(50, person.Age);
            Assert.Equal(default, person.CreateTime);
            Assert.Equal(6, db.Query<Person>(null).Count());
        }

        [Fact]
        public async Task QueryAsyncRunsEachCommandKind()
        {
            var db = await Seeded();

            Assert.Equal(5, (await db.QueryAsync<Person>("{find: '({})'}")).Count());
            Assert.Equal(new long[] { 2 }, Ids(await db.QueryAsync<Person>("{find: '{Name: @name}'}", new { name = "Bob" })));

            // Write commands return an empty list, so their effect is checked by reading id 9
            // back.
            Assert.Empty(await db.QueryAsync<Person>("{insert: 'Person', documents: [{_id: 9, Name: @name, Age: @age}]}", new { name = "Zed", age = 60 }));
            Assert.Equal(60, db.Get<long, Person, Person>(9L).Age);
            Assert.Empty(await db.QueryAsync<Person>("{update: 'Person', updates: [{q: {_id: 9}, u: {$set: {Age: 61}}}]}"));
            Assert.Equal(61, db.Get<long, Person, Person>(9L).Age);
            Assert.Empty(await db.QueryAsync<Person>("{delete: 'Person', deletes: [{q: {_id: 9}, limit: 1}]}"));
            Assert.Null(db.Get<long, Person, Person>(9L));

            // count yields one long: ages 30 to 40 give 3. The aggregate returns one document with
            // the Age sum 30+25+30+40+20 = 145.
            Assert.Equal(3L, Assert.Single(await db.QueryAsync<long>("{count: 'Person', query: {Age: {$gte: @age, $lte: @ageMax}}}", new { age = 30, ageMax = 40 })));
            var total = Assert.Single(await db.QueryAsync<BsonDocument>("{aggregate: 'Person', pipeline: [{$group: {_id: null, total: {$sum: '$Age'}}}], cursor: {}}"));
            Assert.Equal(145, total["total"].ToInt32());
            // A command that returns no records, such as ping, gives null rather than an empty
            // list.
            Assert.Null(await db.QueryAsync<Person>("{ping: 1}"));
        }

        [Fact]
        public void TableNameIsTheClassNameOrTheTableAttribute()
        {
            var db = _fixture.Helper(_database);

            Assert.Equal("Person", db.GetTableName<Person>());
            // The Table attribute's schema and name are joined with nothing between them: crm plus
            // Items.
            Assert.Equal("crmItems", db.GetTableName<TableItem>());
        }
    }
}
