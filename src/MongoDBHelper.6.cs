/*
 * Runs a MongoDB client session and transaction for the helper, and reads data through it.
 * BeginTransactionAsync opens the connection and, when the context asks for transactions, starts
 * one session on first use. If a CAP transaction is registered, it gets that session too, and then
 * CAP does the commit and rollback. CommitAsync, RollBackAsync and DisposeAsync share the session,
 * the CAP transaction, the _isRollback flag and IsDisposed. They use Context.Exception to decide
 * between commit and abort. The shown query method calls BeginTransactionAsync first, so later
 * calls reuse the same session instead of starting a new one.
 */
using DotNetCore.CAP;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Routing;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using VelraTro.Common;
using VelraTro.Model;
using VelraTro.MongoDB.Core;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.DataAccess.MongoDB
{
    public partial class MongoDBHelper : IDBHelper
    {
        /// <summary>
        /// A session is started only when UseTransaction is on and none exists yet, so repeated
        /// calls leave the running transaction alone. With UseTransaction off, only OpenAsync runs
        /// and queries go without a session.
        /// </summary>
        public virtual async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(_wrapper));
            }

            await OpenAsync(cancellationToken).ConfigureAwait(false);

            //启动事务
            if (Context.UseTransaction && _clientSession == null)
            {
                _clientSession = await _client.StartSessionAsync(null, cancellationToken).ConfigureAwait(false);
                _clientSession.StartTransaction();

                //CAP事务
                var ctx = _provider.GetService<ICapTransaction>();
                // When CAP is registered, it gets this session as its DbTransaction, so its work
                // is bound to the same MongoDB transaction and the commit and rollback paths below
                // go through CAP.
                if (ctx != null)
                {
                    _capTransaction = ctx;
                    _capTransaction.DbTransaction = _clientSession;
                }
            }
        }

        /// <summary>
        /// Commits only when no rollback has happened, a session exists and Context.Exception is
        /// null or a NotRollBackException. In any other case it returns without doing anything.
        /// </summary>
        public virtual async Task CommitAsync(Action action = null, CancellationToken cancellationToken = default)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(_wrapper));
            }

            try
            {
                if (!_isRollback && _clientSession != null)
                {
                    // A NotRollBackException marks a failure that should still keep the work, so
                    // it commits just as if there were no exception.
                    if (Context.Exception == null || Context.Exception is NotRollBackException)
                    {
                        _logger.LogInformation($"开始提交数据事务");

                        //是否使用CAP分布式事务
                        if (_capTransaction != null)
                        {
                            // With CAP in use, CAP commits the session it was given at begin, so
                            // the session is not committed directly here as well.
                            await _capTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await _clientSession.CommitTransactionAsync(cancellationToken).ConfigureAwait(false);
                        }

                        // The callback runs only after the commit returns. If the commit throws,
                        // the callback is skipped and the error is logged and rethrown.
                        action?.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "提交事务时发生错误: {ErrorMessage}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns quietly once disposed instead of throwing, so it can still be reached from
        /// cleanup paths.
        /// </summary>
        public virtual async Task RollBackAsync(CancellationToken cancellationToken = default)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                if (!_isRollback)
                {
                    // The flag is set before the abort runs. If the abort throws, later calls to
                    // CommitAsync and DisposeAsync still see the rollback and will not try to
                    // commit.
                    _isRollback = true;

                    //是否使用CAP分布式事务
                    if (_capTransaction != null)
                    {
                        await _capTransaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else if (_clientSession != null)
                    {
                        await _clientSession.AbortTransactionAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "回滚事务时发生错误: {ErrorMessage}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Ends the transaction that is still open, by the same test as CommitAsync. Work that no
        /// one committed or rolled back is committed when the context holds no real exception, and
        /// rolled back otherwise.
        /// </summary>
        public virtual async ValueTask DisposeAsync()
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                if (!_isRollback && _clientSession != null)
                {
                    if (Context.Exception == null || Context.Exception is NotRollBackException)
                    {
                        _logger.LogInformation("开始释放资源并提交数据事务");

                        //是否使用CAP分布式事务
                        if (_capTransaction != null)
                        {
                            await _capTransaction.CommitAsync(default).ConfigureAwait(false);
                        }
                        else
                        {
                            await _clientSession.CommitTransactionAsync(default).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // The context holds a real failure here, so the work is discarded through
                        // the same flag-guarded path that callers use.
                        await RollBackAsync(default).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so a failed commit is not taken for saved work;
                // the cleanup in finally still runs.
                _logger.LogError(ex, "处置资源时发生错误: {ErrorMessage}", ex.Message);
                throw;
            }
            finally
            {
                // Runs even after the rethrow above, so the CAP transaction, session and lock are
                // released whether the commit succeeded or failed.
                _capTransaction?.Dispose();

                //释放数据会话
                if (_clientSession != null)
                {
                    _clientSession.Dispose();
                    _clientSession = null;
                }

                // After this, BeginTransactionAsync and CommitAsync throw ObjectDisposedException,
                // and RollBackAsync and DisposeAsync return at once.
                IsDisposed = true;
                _connectionLock?.Dispose();
            }
        }

        #region 获取集合表信息

        /// <summary>
        /// 获取集合/表信息
        /// </summary>
        /// <typeparam name="TEntity">返回结果类型</typeparam>
        public virtual async Task<bool> ExistsAsync<TEntity>(string conditions, object parameters, CancellationToken cancellationToken = default)
        {
            // Asks for at most one row, projected to ExistsObject, and returns true when HasVal
            // holds for the resulting list.
            return (await GetListAsync<TEntity, ExistsObject>(1, string.Empty, conditions, parameters, cancellationToken).ConfigureAwait(false)).HasVal();
        }

        /// <summary>
        /// 获取集合/表信息
        /// </summary>
        /// <typeparam name="TEntity">返回结果类型</typeparam>
        public virtual async Task<bool> ExistsAsync<TEntity>(object whereConditions, CancellationToken cancellationToken = default)
        {
            return (await GetAsync<TEntity, ExistsObject>(whereConditions, string.Empty, cancellationToken: cancellationToken).ConfigureAwait(false)).HasVal();
        }

        /// <summary>
        /// 获取集合/表信息
        /// </summary>
        /// <typeparam name="TEntity">返回结果类型</typeparam>
        public virtual async Task<bool> ExistsAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            return (await GetAsync<TEntity, ExistsObject>(predicate, string.Empty, cancellationToken).ConfigureAwait(false)).HasVal();
        }
        #endregion

        #region 获取数据方法
        /// <summary>
        /// 获取一条数据
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回结果类型</typeparam>
        public virtual async Task<TResult> GetAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

            // At most one document is read. A non-blank orderby is taken as a sort definition
            // string; for example, "{ CreatedAt: -1 }" returns the newest match first.
            var findOptions = string.IsNullOrWhiteSpace(orderby) ? new FindOptions<TEntity, TResult> { Limit = 1 } : new FindOptions<TEntity, TResult> { Limit = 1, Sort = orderby };

            // Passing the session makes the read part of the open transaction, so it sees writes
            // made earlier in the same session.
            var cursor = _clientSession != null ? await collection.FindAsync(_clientSession, Builders<TEntity>.Filter.Where(predicate), findOptions, cancellationToken).ConfigureAwait(false) : await collection.FindAsync(Builders<TEntity>.Filter.Where(predicate), findOptions, cancellationToken).ConfigureAwait(false);
            // When nothing matches, this gives default(TResult), for example null for a class, and
            // the Exists overloads read that as false.
            return cursor.FirstOrDefault(cancellationToken);
        }
        #endregion

        #region 获取列表数据
        /// <summary>
        /// 获取列表数据
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回结果类型</typeparam>
        public virtual async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(object whereConditions, string orderby, int? top = null, CancellationToken cancellationToken = default)
        {
            // When top is not given, 0 is passed as the count, which sets no limit.
            return await GetListAsync<TEntity, TResult>(top.HasValue ? top.Value : 0, orderby, whereConditions, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        #endregion
    }
}
