/*
 * Returns one page of documents from the MongoDB collection mapped to TEntity, through three
 * overloads that differ only in how the filter is given: a JSON query string with @-placeholders,
 * a conditions object, or a LINQ predicate. Each overload first counts matches with CountAsync and
 * returns an empty PagedList without a find when the count is zero. Otherwise it pages with Skip
 * and Limit, applies an optional sort, projects to TResult when that type differs from TEntity,
 * and runs the find inside _clientSession when one is set.
 */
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
        public async Task<PagedList<TResult>> PagedListAsync<TEntity, TResult>(string conditions, object paramters = null, int pageIndex = 1, int pageSize = 10, string orderby = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var count = await CountAsync<TEntity>(conditions, paramters, cancellationToken).ConfigureAwait(false);
            if (count > 0)
            {
                var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

                if (null != paramters && !string.IsNullOrWhiteSpace(conditions))
                {
                    // RouteValueDictionary turns the parameters object into name/value pairs.
                    // ToJson keeps the query valid JSON: new { Id = 5 } turns "{ _id: @Id }" into
                    // "{ _id: 5 }", and a string value gets quoted.
                    var rvd = new RouteValueDictionary(paramters);
                    foreach (var item in rvd.OrderByDescending(e => e.Key.Length))
                    {
                        // A null value becomes null. Replace is plain text matching, so longer keys
                        // go first: a key that is a prefix of another key (for example "@Id" and
                        // "@IdList") would otherwise rewrite part of the longer placeholder.
                        conditions = conditions.Replace($"@{item.Key}", item.Value?.ToJson() ?? "null");
                    }
                }

                // A blank condition string becomes the empty filter "{}", which matches every
                // document.
                if (string.IsNullOrWhiteSpace(conditions))
                {
                    conditions = "{}";
                }

                // Skip is derived from a 1-based pageIndex: pageIndex 3 with pageSize 10 gives
                // Skip 20 and Limit 10, so documents 21 to 30 are returned.
                var options = new FindOptions<TEntity, TResult>
                {
                    Skip = (pageIndex - 1) * pageSize,
                    Limit = pageSize
                };
                if (orderby.HasVal())
                {
                    // The string is used directly as the sort definition, so it must be a sort
                    // document such as "{ CreateTime: -1 }".
                    options.Sort = orderby;
                }

                // When TResult is TEntity no projection is set and whole documents are returned.
                if (!typeof(TEntity).Equals(typeof(TResult)))
                {
                    options.Projection = GetProjection<TEntity, TResult>();
                }

                // With a client session the find runs inside it, so the read sees the same session
                // state as other calls that use _clientSession.
                var cursor = await (null != _clientSession ? collection.FindAsync(_clientSession, conditions, options, cancellationToken) : collection.FindAsync(conditions, options, cancellationToken)).ConfigureAwait(false);
                // ToList drains the cursor into memory. The PagedList gets the total match count,
                // not the page length.
                return new PagedList<TResult>(cursor?.ToList(cancellationToken), count, pageSize, pageIndex);
            }

            // A zero count gives a PagedList with null items, and no find is sent.
            return new PagedList<TResult>(null, count, pageSize, pageIndex);
        }

        public async Task<PagedList<TResult>> PagedListAsync<TEntity, TResult>(object whereConditions, int pageIndex = 1, int pageSize = 10, string orderby = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var count = await CountAsync<TEntity>(whereConditions, cancellationToken).ConfigureAwait(false);
            if (count > 0)
            {
                var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

                // BuildFilterDefinition receives the same conditions object that CountAsync was
                // given, so the count matches the set being paged.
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
            // The predicate is passed to CountAsync and is also turned into a filter through
            // Filter.Where. It must therefore be an expression that the driver can translate.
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

                // Filter.Where is built separately for each branch. The two branches differ only
                // in whether the session is passed.
                var cursor = await (null != _clientSession ? collection.FindAsync(_clientSession, Builders<TEntity>.Filter.Where(predicate), options, cancellationToken) : collection.FindAsync(Builders<TEntity>.Filter.Where(predicate), options, cancellationToken)).ConfigureAwait(false);
                return new PagedList<TResult>(cursor?.ToList(cancellationToken), count, pageSize, pageIndex);
            }

            return new PagedList<TResult>(null, count, pageSize, pageIndex);
        }
    }
}
