/*
 * Checks how MongoDBHelper behaves when resolved with a transaction open. Writes stay visible only
 * inside the session until commit, and roll back discards them. Disposal commits unless the shared
 * IDataAccessContext holds a failure, and a registered CAP transaction can finish the session
 * instead. Each test builds helpers through the fixture's provider and compares what the
 * transactional helper sees with what a separate fixture helper counts. All providers in one test
 * share that test's database, so later helpers see what earlier ones committed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DotNetCore.CAP;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Xunit;

namespace VelraTro.DataAccess.MongoDB.Tests
{
    [Collection("mongod")]
    public class TransactionTests
    {
        private readonly MongoFixture _fixture;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own database: 't' plus a
        /// GUID without hyphens.
        /// </summary>
        private readonly string _database = "t" + Guid.NewGuid().ToString("N");

        public TransactionTests(MongoFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The caller's outbox transaction: it finishes the session it is given and records how.
        /// </summary>
        private sealed class OutboxTransaction : CapTransactionBase
        {
            public OutboxTransaction() : base(null) { }
            /// <summary>
            /// Set only after the session call returns, so it stays null if committing or aborting
            /// throws.
            /// </summary>
            public string Finished { get; private set; }
            /// <summary>
            /// DbTransaction must hold the MongoDB session by the time a finish method runs, or
            /// this cast throws.
            /// </summary>
            private IClientSessionHandle Session => (IClientSessionHandle)DbTransaction;
            public override void Commit() { Session.CommitTransaction(); Finished = "Commit"; }
            public override async Task CommitAsync(CancellationToken cancellationToken = default) { await Session.CommitTransactionAsync(cancellationToken); Finished = "CommitAsync"; }
            public override void Rollback() { Session.AbortTransaction(); Finished = "Rollback"; }
            public override async Task RollbackAsync(CancellationToken cancellationToken = default) { await Session.AbortTransactionAsync(cancellationToken); Finished = "RollbackAsync"; }
        }

        /// <summary>
        /// The helper and context come from one provider, so an Exception set on this context
        /// decides what that helper's Commit and Dispose do. register can add services, such as an
        /// outbox transaction, before anything is resolved.
        /// </summary>
        private (MongoDBHelper Helper, IDataAccessContext Context) InTransaction(Action<IServiceCollection> register = null)
        {
            var provider = _fixture.Provider(_database, true, register);
            return (provider.GetRequiredService<MongoDBHelper>(), provider.GetRequiredService<IDataAccessContext>());
        }

        /// <summary>
        /// Counts through a separate fixture helper, so writes still pending in an open session are
        /// not counted.
        /// </summary>
        private int Committed() => _fixture.Helper(_database).Count<Person>(new { });

        [Fact]
        public async Task OneSessionTransactionSeesItsOwnWritesUntilCommit()
        {
            var (db, _) = InTransaction();
            var committedActions = 0;

            await db.InsertAsync<long, Person>(new Person { Id = 1 });
            Assert.True(db.Delete<Person>(1L));
            await db.InsertAsync<long, Person>(new Person { Id = 2 });
            // Inside the session, the insert of 1, its delete and the insert of 2 net to one
            // document, while nothing is committed yet.
            Assert.Equal(1, await db.CountAsync<Person>(new { }));
            Assert.Equal(0, Committed());
            Assert.True(db.IsOpenedTransaction);
            // Reading Transaction twice returns the same object.
            Assert.Same(db.Transaction, db.Transaction);
            Assert.NotNull(db.Transaction);

            // The callback runs once after the commit, and afterwards the helper holds no
            // transaction.
            await db.CommitAsync(() => committedActions++);
            Assert.Equal(1, committedActions);
            Assert.Equal(1, Committed());
            Assert.Null(db.Transaction);

            var (sync, _) = InTransaction();
            Assert.True(sync.Update<Person>(new { Age = 5 }, new { Id = 2L }));
            sync.Commit(() => committedActions++);
            Assert.Equal(2, committedActions);
            Assert.Equal(1, _fixture.Helper(_database).Count<Person>(new { Age = 5 }));
        }

        [Fact]
        public async Task RollBackDiscardsTheWrites()
        {
            var (db, _) = InTransaction();
            await db.InsertAsync<long, Person>(new Person { Id = 1 });
            // Commit after RollBack must not throw and must not bring back the discarded insert;
            // the async pair below checks the same.
            db.RollBack();
            db.Commit();

            var (other, _) = InTransaction();
            await other.InsertAsync<long, Person>(new Person { Id = 2 });
            await other.RollBackAsync();
            await other.CommitAsync();

            Assert.Equal(0, Committed());
        }

        [Theory]
        [InlineData(false, null, 1)]
        [InlineData(false, "NotRollBack", 1)]
        [InlineData(false, "Failure", 0)]
        [InlineData(true, null, 1)]
        [InlineData(true, "NotRollBack", 1)]
        [InlineData(true, "Failure", 0)]
        [InlineData(false, "Aborted", 0)]
        [InlineData(true, "Aborted", 0)]
        public async Task DisposeCommitsUnlessTheContextHoldsAFailure(bool async, string exception, int expected)
        {
            var (db, context) = InTransaction();
            await db.InsertAsync<long, Person>(new Person { Id = 1 });
            // null and Aborted leave no failure. NotRollBack still commits (expected 1), and a
            // plain exception makes disposal skip the commit, so the row (true, "Failure", 0)
            // expects nothing stored.
            context.Exception = exception is null or "Aborted" ? null : exception == "NotRollBack" ? new NotRollBackException("kept") : new InvalidOperationException("failed");
            // A commit that fails at disposal is reported to the caller.
            if (exception == "Aborted") ((IClientSessionHandle)db.Transaction).AbortTransaction();

            // Record.ExceptionAsync returns null when disposal throws nothing, which the next
            // assert needs for every row but Aborted.
            var failure = await Record.ExceptionAsync(async () => { if (async) await db.DisposeAsync(); else db.Dispose(); });

            Assert.Equal(exception == "Aborted", failure is InvalidOperationException);
            Assert.Equal(expected, Committed());
            Assert.True(db.IsDisposed);
            Assert.Throws<ObjectDisposedException>(() => db.Count<Person>(new { }));
            await Assert.ThrowsAsync<ObjectDisposedException>(() => db.CountAsync<Person>(new { }));
        }

        [Fact]
        public async Task CommitIsSkippedWhileTheContextHoldsAFailure()
        {
            var (db, context) = InTransaction();
            await db.InsertAsync<long, Person>(new Person { Id = 1 });
            context.Exception = new InvalidOperationException("failed");
            var ran = false;

            // With the failure set, neither Commit runs its callback or stores the insert.
            db.Commit(() => ran = true);
            await db.CommitAsync(() => ran = true);

            Assert.False(ran);
            Assert.Equal(0, Committed());
        }

        [Fact]
        public async Task AnOutboxTransactionFinishesTheSession()
        {
            var syncOutbox = new OutboxTransaction();
            // Registered here as CapTransactionBase and below as ICapTransaction, so both
            // registrations are exercised.
            var (sync, _) = InTransaction(s => s.AddSingleton<CapTransactionBase>(syncOutbox));
            sync.BeginTransaction();
            // No person 1 exists yet, so this update changes nothing; only the route Commit takes
            // is checked.
            sync.Update<Person>(new { Age = 1 }, new { Id = 1L });
            sync.Commit();
            Assert.Equal("Commit", syncOutbox.Finished);

            var asyncOutbox = new OutboxTransaction();
            var (db, _) = InTransaction(s => s.AddSingleton<ICapTransaction>(asyncOutbox));
            await db.InsertAsync<long, Person>(new Person { Id = 1 });
            await db.CommitAsync();
            Assert.Equal("CommitAsync", asyncOutbox.Finished);
            Assert.Equal(1, Committed());

            var rollbackOutbox = new OutboxTransaction();
            var (rolled, _) = InTransaction(s => s.AddSingleton<ICapTransaction>(rollbackOutbox));
            await rolled.InsertAsync<long, Person>(new Person { Id = 2 });
            await rolled.RollBackAsync();
            Assert.Equal("RollbackAsync", rollbackOutbox.Finished);
            // Still 1, because the insert of 2 was aborted through RollbackAsync.
            Assert.Equal(1, Committed());
        }
    }
}
