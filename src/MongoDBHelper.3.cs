/*
 * Reads, counts and existence checks against MongoDB collections, plus the connection, transaction
 * and cleanup life cycle of this helper. Every query first calls BeginTransaction, which opens the
 * client and database lazily. When Context.UseTransaction is set, the first query also starts one
 * client session with a transaction, and later queries pass that session along. Commit or Dispose
 * then commits that shared session, unless Context holds an exception other than
 * NotRollBackException. RollBack aborts it and sets a flag, so that later commits are skipped.
 */
using VelraTro.MongoDB.Core;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using MongoDB.Bson;
using MongoDB.Driver;
using DotNetCore.CAP;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Text.Json;

using VelraTro.DataAccess;
using VelraTro.DataAccess.MongoDB;

namespace VelraTro.DataAccess.MongoDB
{
    public partial class MongoDBHelper : IDBHelper
    {
        public TResult Get<TEntity, TResult>(object whereConditions, string orderBy, int? commandTimeout = null)
        {
            // GetList gets 1 as its first argument. FirstOrDefault then yields the first item, or
            // default for an empty list. A null list also returns default.
            IEnumerable<TResult> result = GetList<TEntity, TResult>(1, orderBy, whereConditions, commandTimeout);
            if (result != null) return result.FirstOrDefault();
            return default;
        }

        [Obsolete("MongoDB 未实现该方法")]
        public TResult Get<TResult>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            // Every call throws NotImplementedException, and the Obsolete attribute flags uses of
            // this overload at build time.
            throw new NotImplementedException();
        }

        public TResult Get<TEntity, TResult>(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate, string orderby = "")
        {
            // Opens the connection and, if configured, joins or starts the shared session before
            // the collection is read.
            BeginTransaction();

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            FindOptions<TEntity, TResult> findOptions;
            // The string is converted implicitly to a JSON sort definition, such as "{ CreateTime:
            // -1 }". A blank string leaves Sort unset, so MongoDB returns any one match.
            if (!string.IsNullOrWhiteSpace(orderby))
            {
                findOptions = new FindOptions<TEntity, TResult>
                {
                    Limit = 1,
                    Sort = orderby
                };
            }
            else
            {
                findOptions = new FindOptions<TEntity, TResult>
                {
                    Limit = 1
                };
            }
            // Queries inside an active session must pass it explicitly, or they would run outside
            // the transaction.
            var cursor = _clientSession == null
                ? collection.FindAsync(Builders<TEntity>.Filter.Where(predicate), findOptions)
                : collection.FindAsync(_clientSession, Builders<TEntity>.Filter.Where(predicate), findOptions);
            // Blocks on the async find, then takes the first document of the cursor, or default
            // when nothing matched.
            return cursor.GetAwaiter().GetResult().FirstOrDefault();
        }

        public int Count<T>(string conditions, object parameters = null)
        {
            BeginTransaction();

            var collection = _database.GetCollection<T>(GetTableName<T>());

            // Placeholders are substituted by plain text replacement, longest key first, so a key
            // that is a prefix of another (@id and @idx) cannot rewrite part of the longer one.
            if (parameters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                // RouteValueDictionary turns an anonymous object's public properties, or a
                // dictionary's entries, into key/value pairs.
                var obj = new Microsoft.AspNetCore.Routing.RouteValueDictionary(parameters);
                foreach (var item in obj.OrderByDescending(e => e.Key.Length))
                {
                    // Each value is written as JSON, so a string 5 becomes "5", an integer 5 stays
                    // 5 and null becomes null inside the filter text.
                    conditions = conditions.Replace($"@{item.Key}", item.Value?.ToJson() ?? "null");
                }
            }

            // An empty filter document matches every document. For example, "{ Age: @age }" with
            // age = 30 becomes "{ Age: 30 }", and no conditions at all counts the whole
            // collection.
            if (string.IsNullOrWhiteSpace(conditions)) conditions = "{}";

            var count = _clientSession == null
                ? collection.CountDocuments(conditions)
                : collection.CountDocuments(_clientSession, conditions);

            return (int)count;
        }

        public int Count<T>(object whereConditions)
        {
            BeginTransaction();

            var collection = _database.GetCollection<T>(GetTableName<T>());
            // The condition object is turned into a typed filter by BuildFilterDefinition, in the
            // same way as the other object-based queries.
            var filter = BuildFilterDefinition<T>(whereConditions);

            var count = _clientSession == null
                ? collection.CountDocuments(filter)
                : collection.CountDocuments(_clientSession, filter);

            return (int)count;
        }

        public int Count<T>(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            BeginTransaction();

            var collection = _database.GetCollection<T>(GetTableName<T>());

            var count = _clientSession == null
                ? collection.CountDocuments(Builders<T>.Filter.Where(predicate))
                : collection.CountDocuments(_clientSession, Builders<T>.Filter.Where(predicate));

            return (int)count;
        }

        [Obsolete("MongoDB 未实现该方法")]
        public int Count(string strSql, object whereConditions = null)
        {
            // Always throws NotImplementedException; there is no SQL path for MongoDB.
            throw new NotImplementedException();
        }

        public bool Exists<T>(string conditions, object parameters = null)
        {
            // Fetches at most one row projected into ExistsObject and lets HasVal decide whether
            // anything came back, so no full document is needed.
            return GetList<T, ExistsObject>(1, string.Empty, conditions, parameters).HasVal();
        }

        public bool Exists<T>(object whereConditions)
        {
            return Get<T, ExistsObject>(whereConditions, string.Empty).HasVal();
        }

        public bool Exists<T>(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            return Get<T, ExistsObject>(predicate, "").HasVal();
        }

        public void Open()
        {
            // A disposed helper has already released its session, so opening again is refused.
            if (IsDisposed) throw new ObjectDisposedException(nameof(_wrapper));

            SetConvention();

            // The connection string is registered under "defaultConnection" and the URL is cached
            // only once. The client and database below are likewise reused after the first call,
            // though the log line runs on every call.
            if (_url == null)
            {
                Context.CurrentConnectionStringSettings.Add(new System.Configuration.ConnectionStringSettings("defaultConnection", _wrapper.Url.ToString()));
                _url = _wrapper.Url;
            }
            _logger.LogInformation("MongoDB连接已打开: {Url}", _url.ToString());

            if (_client == null) _client = _wrapper.Client;

            if (_database == null) _database = _client.GetDatabase(_url.DatabaseName);
        }

        public void BeginTransaction()
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(_wrapper));
            Open();

            // The null check makes later calls reuse the same session, so all work in one scope
            // shares a single transaction.
            if (Context.UseTransaction && _clientSession == null)
            {
                _clientSession = _client.StartSession();
                _clientSession.StartTransaction();
                // When a CAP transaction is registered, it is handed the session as its
                // DbTransaction. Outbox messages are then written and committed together with the
                // data.
                _capTransaction = _provider.GetService<CapTransactionBase>();
                if (_capTransaction != null)
                {
                    _capTransaction.DbTransaction = _clientSession;
                }
                _logger.LogInformation("MongoDB事务已开始");
            }
        }

        /// <summary>
        /// Exposes the session only while a transaction is running; before it starts or after
        /// commit/abort it is null.
        /// </summary>
        public object Transaction => _clientSession?.IsInTransaction == true ? _clientSession : null;

        public bool IsOpenedTransaction => _clientSession != null && _clientSession.IsInTransaction;

        public virtual void Commit(Action action = null)
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(_wrapper));

            try
            {
                // Does nothing after a rollback or when no session was started. If Context holds
                // another exception, nothing is committed here either, and the session is left for
                // Dispose to roll back.
                if (!_isRollback && _clientSession != null)
                {
                    // 发生异常，并不需要提交事务
                    if (Context.Exception == null || Context.Exception is NotRollBackException)
                    {
                        _logger.LogInformation("开始提交数据事务");

                        // With CAP present its Commit is used instead of committing the session
                        // directly.
                        if (_capTransaction != null)
                        {
                            _capTransaction.Commit();
                        }
                        else
                        {
                            _clientSession.CommitTransaction();
                        }

                        // The callback runs only after a successful commit, never when the commit
                        // is skipped or throws.
                        if (action != null) action?.Invoke();

                        _logger.LogInformation("数据事务提交成功");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "提交事务时发生错误: {ErrorMessage}", ex.Message);
                // The original error is kept as the inner exception.
                throw new Exception("提交事务失败", ex);
            }
        }

        public void RollBack()
        {
            // After disposal there is no session left to abort, so the call returns quietly rather
            // than throwing.
            if (IsDisposed) return;

            try
            {
                if (!_isRollback)
                {
                    // The flag is set before aborting, so repeated RollBack calls and later
                    // Commit/Dispose skip the transaction even if the abort itself fails.
                    _isRollback = true;
                    _logger.LogInformation("开始回滚事务");

                    if (_capTransaction != null)
                    {
                        _capTransaction.Rollback();
                    }
                    else if (_clientSession != null)
                    {
                        _clientSession.AbortTransaction();
                    }

                    _logger.LogInformation("事务回滚成功");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "回滚事务时发生错误: {ErrorMessage}", ex.Message);
                throw new Exception("回滚事务失败", ex);
            }
        }

        public bool IsDisposed { get; protected set; }

        public void Dispose()
        {
            if (IsDisposed) return;

            try
            {
                // A transaction still pending at disposal is committed, the same as Commit, unless
                // a rollback already happened.
                if (!_isRollback && _clientSession != null)
                {
                    // 发生异常，并不需要提交事务
                    if (Context.Exception == null || Context.Exception is NotRollBackException)
                    {
                        _logger.LogInformation("开始释放资源并提交数据事务");

                        if (_capTransaction != null)
                        {
                            _capTransaction.Commit();
                        }
                        else
                        {
                            _clientSession.CommitTransaction();
                        }
                    }
                    else
                    {
                        // Context holds an exception that is not a NotRollBackException, so the
                        // pending work is aborted instead of committed.
                        RollBack(); // 发生异常，回滚未提交事务
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so a failed commit is not taken for saved work;
                // the finally block still releases the outbox transaction and the session.
                _logger.LogError(ex, "处置资源时发生错误: {ErrorMessage}", ex.Message);
                throw;
            }
            finally
            {
                _capTransaction?.Dispose();
                _clientSession?.Dispose();
                // Set in finally, so even a failed commit marks the helper disposed and a second
                // Dispose returns at once.
                IsDisposed = true;
                _logger.LogInformation("MongoDB连接资源已释放");
            }
        }
    }
}
