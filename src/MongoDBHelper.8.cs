using VelraTro.Model;
using Microsoft.AspNetCore.Routing;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using DotNetCore.CAP;

namespace VelraTro.DataAccess.MongoDB
{
    public partial class MongoDBHelper : IDBHelper, IDependency, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Pages are 1-based: Skip = (pageIndex - 1) * pageSize, so pageIndex 3 with pageSize 10
        /// skips 20 records and returns at most 10.
        /// </summary>
        public async Task<PagedList<TResult>> PagedListAsync<TEntity, TResult>(string conditions, object paramters = null, int pageIndex = 1, int pageSize = 10, string orderby = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The total is counted first, so when nothing matches no find query is sent and the
            // page comes back with a null item list.
            var count = await CountAsync<TEntity>(conditions, paramters, cancellationToken).ConfigureAwait(false);
            if (count > 0)
            {
                var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

                if (null != paramters && !string.IsNullOrWhiteSpace(conditions))
                {
                    // Each public property of the parameter object becomes a key, and every "@Key"
                    // in the filter text is replaced by the JSON form of its value.
                    var rvd = new RouteValueDictionary(paramters);
                    foreach (var item in rvd)
                    {
                        // A null value is not substituted, so its "@Key" placeholder stays in the
                        // filter text as written.
                        if (null != item.Value)
                        {
                            // Replace is plain text matching, so a key that is a prefix of another
                            // key (for example "@Id" and "@IdList") also rewrites part of the
                            // longer placeholder.
                            conditions = conditions.Replace($"@{item.Key}", item.Value.ToJson());
                        }
                    }
                }

                // An empty or blank filter is turned into "{}", which matches every document in
                // the collection.
                if (string.IsNullOrWhiteSpace(conditions))
                {
                    conditions = "{}";
                }

                var options = new FindOptions<TEntity, TResult>
                {
                    Skip = (pageIndex - 1) * pageSize,
                    Limit = pageSize
                };
                if (orderby.HasVal())
                {
                    options.Sort = orderby;
                }

                // A projection is added only when the result type differs from the entity type;
                // when they are the same, whole documents are returned.
                if (!typeof(TEntity).Equals(typeof(TResult)))
                {
                    options.Projection = GetProjection<TEntity, TResult>();
                }

                // Inside an open client session the query runs on that session, so it also sees
                // the session's uncommitted writes.
                var cursor = await (null != _clientSession ? collection.FindAsync(_clientSession, conditions, options, cancellationToken) : collection.FindAsync(conditions, options, cancellationToken)).ConfigureAwait(false);
                return new PagedList<TResult>(cursor?.ToList(cancellationToken), count, pageSize, pageIndex);
            }

            return new PagedList<TResult>(null, count, pageSize, pageIndex);
        }

        public async Task<PagedList<TResult>> PagedListAsync<TEntity, TResult>(object whereConditions, int pageIndex = 1, int pageSize = 10, string orderby = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var count = await CountAsync<TEntity>(whereConditions, cancellationToken).ConfigureAwait(false);
            if (count > 0)
            {
                var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

                var filter = BuildFilterDefinition<TEntity>(whereConditions);

                var options = new FindOptions<TEntity, TResult>
                {
                    Skip = (pageIndex - 1) * pageSize,
                    Limit = pageSize
                };
                if (orderby.HasVal())
                {
                    options.Sort = orderby;
                }

                if (!typeof(TEntity).Equals(typeof(TResult)))
                {
                    options.Projection = GetProjection<TEntity, TResult>();
                }

                var cursor = await (null != _clientSession ? collection.FindAsync(_clientSession, filter, options, cancellationToken) : collection.FindAsync(filter, options, cancellationToken)).ConfigureAwait(false);
                return new PagedList<TResult>(cursor?.ToList(cancellationToken), count, pageSize, pageIndex);
            }

            return new PagedList<TResult>(null, count, pageSize, pageIndex);
        }

        public async Task<PagedList<TResult>> PagedListAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, int pageIndex = 1, int pageSize = 10, string orderby = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var count = await CountAsync(predicate, cancellationToken).ConfigureAwait(false);
            if (count > 0)
            {
                var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

                var options = new FindOptions<TEntity, TResult>
                {
                    Skip = (pageIndex - 1) * pageSize,
                    Limit = pageSize
                };
                if (orderby.HasVal())
                {
                    options.Sort = orderby;
                }

                if (!typeof(TEntity).Equals(typeof(TResult)))
                {
                    options.Projection = GetProjection<TEntity, TResult>();
                }

                var cursor = await (null != _clientSession ? collection.FindAsync(_clientSession, Builders<TEntity>.Filter.Where(predicate), options, cancellationToken) : collection.FindAsync(Builders<TEntity>.Filter.Where(predicate), options, cancellationToken)).ConfigureAwait(false);
                return new PagedList<TResult>(cursor?.ToList(cancellationToken), count, pageSize, pageIndex);
            }

            return new PagedList<TResult>(null, count, pageSize, pageIndex);
        }

        public async Task<bool> LogicDeleteAsync<T>(object id, object userId, CancellationToken cancellationToken = default(CancellationToken))
        {
            var dict = new Dictionary<string, object>();
            // T needs a public parameterless constructor; a fresh instance is used only to find
            // out which flag and audit property names the type has.
            var rvd = new RouteValueDictionary(Activator.CreateInstance<T>());
            // Every delete flag the type has is set to true, so a type with both IsDel and
            // IsDeleted gets both updated.
            if (rvd.ContainsKey("IsDel")) { dict.Add("IsDel", true); }
            if (rvd.ContainsKey("IsDeleted")) { dict.Add("IsDeleted", true); }
            if (rvd.ContainsKey("IsDelete")) { dict.Add("IsDelete", true); }
            // The user is recorded only when userId is a non-blank string; any other type is
            // ignored.
            if (userId.HasVal() && userId is string && !string.IsNullOrWhiteSpace(userId.ToString()) && rvd.ContainsKey("Mby")) { dict.Add("Mby", userId); }
            if (userId.HasVal() && userId is string && !string.IsNullOrWhiteSpace(userId.ToString()) && rvd.ContainsKey("ModifyBy")) { dict.Add("ModifyBy", userId); }

            var update = BuildUpdateDefinition<T>(dict);
            // If the type has none of these properties, no update is built and the method returns
            // false without touching the database.
            if (update.HasVal())
            {
                var filter = GetIdFilter<T>(id);
                // The transaction is started before the update so that the write runs on the
                // session checked on the next lines.
                await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                var collection = _database.GetCollection<T>(GetTableName<T>());
                var result = null != _clientSession ? await collection.UpdateOneAsync(_clientSession, filter, update, null, cancellationToken).ConfigureAwait(false) : await collection.UpdateOneAsync(filter, update, null, cancellationToken).ConfigureAwait(false);
                // Success needs an acknowledged write that actually changed a document, so a
                // missing id or a record already flagged gives false.
                return result.IsAcknowledged && result.ModifiedCount > 0;
            }
            return false;
        }
    }
}
