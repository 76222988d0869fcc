/*
 * Runs read queries against MongoDB and returns lists or one page of results. Each method calls
 * BeginTransactionAsync, opens the collection named by GetTableName for the entity type, and
 * builds a filter from one of three sources: an object (through BuildFilterDefinition), a lambda,
 * or JSON text with "@name" placeholders. It then runs FindAsync inside _clientSession when that
 * field is set, and without a session otherwise. When TResult differs from TEntity, GetProjection
 * supplies a projection so documents are read straight into TResult. The paged query runs its page
 * find and its count one after the other over the same filter text.
 */
using VelraTro.Common;
using VelraTro.Model;
using VelraTro.MongoDB.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelraTro.DataAccess.MongoDB
{
    public partial class MongoDBHelper : IDBHelper, IDependency, IDisposable, IAsyncDisposable
    {
        #region IDBHelper

        /// <summary>
        /// 一览
        /// </summary>
        /// <typeparam name="TEntity">表类型</typeparam>
        /// <param name="whereConditions">条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>一览</returns>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(object whereConditions, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new()
        {
            // This runs before _clientSession is read below, so the choice between the session and
            // non-session overloads sees whatever state this call leaves.
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

            var filters = BuildFilterDefinition<TEntity>(whereConditions);

            // When both type arguments are the same, null options are passed, so there is no
            // projection, sort or limit and every matching document comes back.
            if (typeof(TEntity).Equals(typeof(TResult)))
            {
                return _clientSession != null
                    ? (await collection.FindAsync<TResult>(_clientSession, filters, null, cancellationToken).ConfigureAwait(false)).ToList()
                    : (await collection.FindAsync<TResult>(filters, null, cancellationToken).ConfigureAwait(false)).ToList();
            }

            // A different result type gets only a projection here; this overload never sorts or
            // limits.
            var options = new FindOptions<TEntity, TResult>
            {
                Projection = GetProjection<TEntity, TResult>()
            };

            return _clientSession != null
                ? (await collection.FindAsync(_clientSession, filters, options, cancellationToken).ConfigureAwait(false)).ToList()
                : (await collection.FindAsync(filters, options, cancellationToken).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// 取得Top N 的记录 指定顺序
        /// add 方法用法：Where().And().Or().commonCondition(尾指存储过程参数名称全部需要以"@"符号开头)
        ///                                                示例："and $createTime  &gt;=@$$createTime"
        ///                    
        /// </summary>
        /// <typeparam name="TEntity">表类型</typeparam>
        /// <param name="predicate">条件</param>
        /// <param name="orderby">顺序</param>        
        /// <param name="size">行数N</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>N条记录</returns>
        public async Task<IEnumerable<TResult>> GetListTopAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby, int size, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new()
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

            // options stays null when orderby is blank, size is not positive and the types match,
            // and the driver then uses its defaults. Each block below creates options on first
            // need or adds to the existing one. For example, orderby "{createTime:-1}" with size
            // 10 and matching types gives Sort and Limit but no Projection.
            FindOptions<TEntity, TResult> options = null;
            if (!string.IsNullOrWhiteSpace(orderby))
            {
                if (options == null)
                    options = new FindOptions<TEntity, TResult>
                    {
                        Sort = orderby
                    };
                else
                    options.Sort = orderby;
            }
            // A size of zero or less leaves Limit unset, so all matches are returned rather than
            // none.
            if (size > 0)
            {
                if (options == null)
                    options = new FindOptions<TEntity, TResult>
                    {
                        Limit = size
                    };
                else
                    options.Limit = size;
            }
            // Projection is the last setting added, so it joins any Sort or Limit already set
            // rather than replacing them.
            if (!typeof(TEntity).Equals(typeof(TResult)))
            {
                if (options == null)
                    options = new FindOptions<TEntity, TResult>
                    {
                        Projection = GetProjection<TEntity, TResult>()
                    };
                else
                    options.Projection = GetProjection<TEntity, TResult>();
            }

            // Filter.Where turns the lambda into a query filter, so the predicate must use only
            // members and operators the driver can translate.
            return _clientSession != null
                ? (await collection.FindAsync(_clientSession, Builders<TEntity>.Filter.Where(predicate), options, cancellationToken).ConfigureAwait(false)).ToList()
                : (await collection.FindAsync(Builders<TEntity>.Filter.Where(predicate), options, cancellationToken).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// 取得Top N 的记录 指定顺序
        /// add 方法用法：Where().And().Or().commonCondition(尾指存储过程参数名称全部需要以"@"符号开头)
        ///                                                示例："and $createTime  &gt;=@$$createTime"
        ///                    
        /// </summary>
        /// <typeparam name="TEntity">表类型</typeparam>
        /// <param name="parameters">参数</param>
        /// <param name="conditions">条件</param>
        /// <param name="orderBy">顺序</param>        
        /// <param name="size">行数N</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>N条记录</returns>
        public async Task<IEnumerable<TResult>> GetListTopAsync<TEntity, TResult>(object parameters, string conditions, string orderBy, int size, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new()
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

            //转换动态参数
            if (parameters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                // This uses the same "@name" to JSON text substitution as the paged query.
                // Null-valued parameters become null.
                foreach (var item in new Microsoft.AspNetCore.Routing.RouteValueDictionary(parameters).OrderByDescending(e => e.Key.Length))
                {
                    // ToJson writes a string value with its quotes, so name = "bob" turns
                    // "{name:@name}" into "{name:\"bob\"}" and the placeholder should not be
                    // quoted in the text.
                    conditions = conditions.Replace($"@{item.Key}", item.Value?.ToJson() ?? "null");
                }
            }

            // If conditions is blank it becomes "{}", the empty filter that matches every
            // document. Non-blank conditions with null parameters keep any "@name" text
            // unreplaced.
            if (string.IsNullOrWhiteSpace(conditions))
                conditions = "{}";

            // Options are built the same way as in the lambda overload: null unless a sort, a
            // positive size or a projection is needed.
            FindOptions<TEntity, TResult> options = null;
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                if (options == null)
                    options = new FindOptions<TEntity, TResult>
                    {
                        Sort = orderBy
                    };
                else
                    options.Sort = orderBy;
            }
            if (size > 0)
            {
                if (options == null)
                    options = new FindOptions<TEntity, TResult>
                    {
                        Limit = size
                    };
                else
                    options.Limit = size;
            }
            if (!typeof(TEntity).Equals(typeof(TResult)))
            {
                if (options == null)
                    options = new FindOptions<TEntity, TResult>
                    {
                        Projection = GetProjection<TEntity, TResult>()
                    };
                else
                    options.Projection = GetProjection<TEntity, TResult>();
            }

            // The conditions and orderBy strings are parsed as JSON by the driver's implicit
            // string conversions, so malformed text fails here rather than earlier.
            var cursor = _clientSession != null
                ? await collection.FindAsync<TResult>(_clientSession, conditions, options, cancellationToken).ConfigureAwait(false)
                : await collection.FindAsync<TResult>(conditions, options, cancellationToken).ConfigureAwait(false);

            // ToList reads the cursor to the end, so the whole result is in memory before
            // returning.
            return cursor?.ToList();
        }

        /// <summary>
        /// 取得Top N 的记录 指定顺序 
        /// </summary>
        /// <typeparam name="TEntity">表类型</typeparam>
        /// <param name="whereConditions">条件</param>
        /// <param name="size">N</param>
        /// <param name="orderBy">顺序</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>记录列表</returns>
        public async Task<IEnumerable<TResult>> GetListTopAsync<TEntity, TResult>(object whereConditions, int size, string orderBy = null, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new()
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

            // The filter comes from the shared builder, the same one GetListAsync uses for its
            // object conditions.
            var filters = BuildFilterDefinition<TEntity>(whereConditions);

            // Unlike the overloads above, Limit is set to size without a greater-than-zero check.
            var options = new FindOptions<TEntity, TResult>
            {
                Limit = size
            };

            // Sort is only set when ObjectExtentions.HasVal accepts orderBy.
            if (ObjectExtentions.HasVal(orderBy))
                options.Sort = orderBy;
            if (!typeof(TEntity).Equals(typeof(TResult)))
                options.Projection = GetProjection<TEntity, TResult>();

            var cursor = _clientSession != null
                ? await collection.FindAsync<TResult>(_clientSession, filters, options, cancellationToken).ConfigureAwait(false)
                : await collection.FindAsync<TResult>(filters, options, cancellationToken).ConfigureAwait(false);

            return cursor?.ToList();
        }

        #endregion

        #region Logic Methods

        /// <summary>
        /// 分页获取记录集,返回精简对象
        /// </summary>
        /// <typeparam name="TEntity">表类型</typeparam>
        /// <param name="conditions">条件</param>
        /// <param name="paramters">参数</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="orderby">排序</param>          
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>分页列表</returns>
        public async Task<PagedList<TResult>> GetPagedListAsync<TEntity, TResult>(string conditions, object paramters, int pageIndex, int pageSize, string orderby, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new()
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

            // Out-of-range paging is clamped: pageIndex 0 becomes 1, and pageSize 50000 becomes
            // 10000 while 0 becomes 1, so the Skip arithmetic below never goes negative.
            pageIndex = Math.Max(pageIndex, 1);
            pageSize = Math.Max(1, Math.Min(pageSize, 10000));
            // record is filled from the count query further down.
            var record = 0;

            //转化参数
            if (paramters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                // Each "@name" in the text is replaced by the JSON of the matching property, so
                // {"age":{"$gte":@age}} with age = 5 becomes {"age":{"$gte":5}}. Replacement is
                // plain text and runs longest key first, so a key that is a prefix of another (@a
                // and @ab) cannot rewrite the longer one. Null values become null in the query
                // text.
                foreach (var item in new Microsoft.AspNetCore.Routing.RouteValueDictionary(paramters).OrderByDescending(e => e.Key.Length))
                {
                    conditions = conditions.Replace($"@{item.Key}", item.Value?.ToJson() ?? "null");
                }
            }

            // Blank conditions become "{}", so both the page query and the count cover the whole
            // collection.
            if (string.IsNullOrWhiteSpace(conditions))
                conditions = "{}";

            // load records
            var recordsTask = Task.Run(async () =>
            {
                // Skip is derived from the clamped values. For example, pageIndex 3 and pageSize
                // 20 give Skip 40 and Limit 20, which returns matches 41 to 60 in sort order.
                var options = new FindOptions<TEntity, TResult>
                {
                    Skip = (pageIndex - 1) * pageSize,
                    Limit = pageSize,
                };

                // Without orderby no sort is sent, so the order of the pages follows whatever
                // order the server returns.
                if (!string.IsNullOrWhiteSpace(orderby))
                    options.Sort = orderby;

                // The projection is only added when the result type differs from the entity type,
                // as in the other queries.
                if (!typeof(TEntity).Equals(typeof(TResult)))
                    options.Projection = GetProjection<TEntity, TResult>();

                // The closure reads _clientSession when the task runs, not when it is created.
                var cursor = _clientSession != null
                    ? await collection.FindAsync<TResult>(_clientSession, conditions, options, cancellationToken).ConfigureAwait(false)
                    : await collection.FindAsync<TResult>(conditions, options, cancellationToken).ConfigureAwait(false);

                // The page is read fully into a list inside the task, so recordsTask holds a
                // finished list or null.
                return cursor?.ToList();
            });

            // load record count, once the page query is done: the client session, when present,
            // is not thread-safe, so the two must not use it at the same time.
            await recordsTask.ConfigureAwait(false);
            // The count reuses the same conditions text without Skip or Limit, so it gives the
            // total number of matches, not the size of this page.
            var recordCountTask = Task.Run(async () =>
            {
                // CountDocumentsAsync returns a long; the cast to int wraps for totals above
                // int.MaxValue.
                return (int)(_clientSession != null
                    ? (await collection.CountDocumentsAsync(_clientSession, conditions, null, cancellationToken).ConfigureAwait(false))
                    : (await collection.CountDocumentsAsync(conditions, null, cancellationToken).ConfigureAwait(false)));
            });

            // The page query has finished; its result is read in the next statement.
            record = await recordCountTask.ConfigureAwait(false);

            // A null page result becomes an empty list. The PagedList gets the clamped pageIndex
            // and pageSize, not the values the caller passed in.
            var paged = new PagedList<TResult>(await recordsTask ?? new List<TResult>(), pageIndex, pageSize)
            {
                RecordCount = record
            };

            return paged;
        }

        #endregion
    }
}
