/*
 * Reads documents from MongoDB collections and returns them as lists, with overloads that take a
 * JSON filter string with "@name" placeholders, an object of conditions, or a LINQ predicate. Some
 * overloads also take a result size and a JSON sort string. Every read calls BeginTransaction
 * first and then reads the shared _database and _clientSession fields. When _clientSession is set,
 * each Find runs inside that session. When the requested result type differs from the stored
 * entity type, the documents are read as TEntity and mapped through GetProjection.
 */
using DotNetCore.CAP;
using VelraTro.Common.Database;
using VelraTro.Model;
using VelraTro.MongoDB.Core;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace VelraTro.DataAccess.MongoDB
{
    [Database(DatabaseType.MongoDB)]
    public partial class MongoDBHelper : IDBHelper, IDependency, IDisposable, IAsyncDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Created with an initial and maximum count of one, so at most one caller can hold it at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _connectionLock = new SemaphoreSlim(1, 1);

        private readonly IServiceProvider _provider;
        private readonly IMongoClientWrapper _wrapper;

        /// <summary>
        /// Connection state shared by every read in this instance. The query methods read _database
        /// and _clientSession only after BeginTransaction has run.
        /// </summary>
        private MongoUrl _url;
        private IMongoClient _client;
        private IClientSessionHandle _clientSession;
        private ICapTransaction _capTransaction;
        private IMongoDatabase _database;
        private bool _isRollback;

        /// <summary>
        /// Static, so its value is shared by every MongoDBHelper instance in the process rather
        /// than kept per instance.
        /// </summary>
        private static bool isRegistried;

        private const string providerName = "MongoDB.Driver.MongoClient";

        protected IDataAccessContext Context { get; private set; }

        /// <summary>
        /// The dependencies arrive by constructor injection, and the new helper registers itself on
        /// the context it was given.
        /// </summary>
        public MongoDBHelper(ILogger<MongoDBHelper> logger, IDataAccessContext context, IServiceProvider serviceProvider, IMongoClientWrapper wrapper)
        {
            // 初始化Logger
            this._logger = logger;
            this._wrapper = wrapper;

            // 初始化Provider
            this._provider = serviceProvider;

            // 初始化上下文
            this.Context = context;
            // Gives the context a reference back to this helper, so code holding only the context
            // reaches this instance.
            context.DB = this;
        }

        #region 查

        #region 通用

        #region IEnumerable<TResult> GetList<TEntity, TResult>(string conditions = "", object parameters = default(object))
        /// <summary>
        /// Builds a JSON filter from conditions by filling in placeholders from parameters, then
        /// returns every matching document with no sort or limit.
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(string conditions = "", object parameters = default(object))
        {
            // Runs before _database and _clientSession are read below, so every branch sees the
            // state it leaves.
            BeginTransaction();
            // Substitution needs both inputs. When parameters is null, the conditions text is used
            // exactly as given. When conditions is blank, parameters is ignored.
            if (parameters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                // RouteValueDictionary turns the properties of an anonymous object into key/value
                // pairs. For example, new { id = 5 } yields the pair ("id", 5). Longer names are
                // replaced first, so "@id" cannot rewrite part of "@idList".
                foreach (var item in new RouteValueDictionary(parameters).OrderByDescending(e => e.Key.Length))
                {
                    // Each "@name" placeholder is replaced with the JSON form of its value, so
                    // strings arrive quoted. For example, with {name: @name} and name = "a", the
                    // text becomes {name: "a"}. A null value becomes null.
                    conditions = conditions.Replace("@" + item.Key, item.Value?.ToJson() ?? "null");
                }
            }

            // A blank filter becomes the empty JSON document, which MongoDB treats as matching
            // every document in the collection.
            if (string.IsNullOrWhiteSpace(conditions)) { conditions = "{}"; }

            // Only an exact type match skips projection. A subclass or any other TResult takes the
            // projected path below.
            if (typeof(TResult).Equals(typeof(TEntity)))
            {
                var collection = _database.GetCollection<TResult>(GetTableName<TEntity>());
                // The string filter is parsed by the driver as a JSON filter document. Passing the
                // session makes the read part of that session.
                if (_clientSession == null)
                {
                    return collection.Find(conditions).ToList();
                }
                return collection.Find(_clientSession, conditions).ToList();
            }

            // The collection is typed as the stored entity so the filter applies to its fields.
            // The projection then maps each document to TResult.
            var collection2 = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            var projection = GetProjection<TEntity, TResult>();
            if (_clientSession != null)
            {
                return collection2.Find(_clientSession, conditions).Project(projection).ToList();
            }
            return collection2.Find(conditions).Project(projection).ToList();
        }
        #endregion

        #region IEnumerable<TResult> GetList<TEntity, TResult>(object whereConditions, int? commandTimeout = null)
        /// <summary>
        /// Same two paths as the string overload, but the filter comes from BuildFilterDefinition
        /// on an object of conditions rather than from JSON text. The commandTimeout argument is
        /// not read in this method.
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(object whereConditions, int? commandTimeout = null)
        {
            BeginTransaction();
            if (typeof(TResult).Equals(typeof(TEntity)))
            {
                var collection = _database.GetCollection<TResult>(GetTableName<TEntity>());
                // The filter is built for TResult here, which is the same type as TEntity in this
                // branch.
                var filter = BuildFilterDefinition<TResult>(whereConditions);
                if (_clientSession == null)
                {
                    return collection.Find(filter).ToList();
                }
                return collection.Find(_clientSession, filter).ToList();
            }

            var collection2 = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            var filter2 = BuildFilterDefinition<TEntity>(whereConditions);
            var projection = GetProjection<TEntity, TResult>();
            if (_clientSession != null)
            {
                return collection2.Find(_clientSession, filter2).Project(projection).ToList();
            }
            return collection2.Find(filter2).Project(projection).ToList();
        }
        #endregion

        #region IEnumerable<TResult> GetList<TEntity, TResult>(int size, string orderBy, string conditions = "", object parameters = default(object))
        /// <summary>
        /// Like the unsized string overload, but it sorts by orderBy and caps the result at size
        /// documents.
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(int size, string orderBy, string conditions = "", object parameters = default(object))
        {
            BeginTransaction();
            if (parameters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                foreach (var item in new RouteValueDictionary(parameters).OrderByDescending(e => e.Key.Length))
                {
                    // Same substitution rule as the unsized overload: longer names first, values
                    // JSON-encoded, and null values written as null.
                    conditions = conditions.Replace("@" + item.Key, item.Value?.ToJson() ?? "null");
                }
            }

            if (string.IsNullOrWhiteSpace(conditions)) { conditions = "{}"; }

            if (typeof(TResult).Equals(typeof(TEntity)))
            {
                var collection = _database.GetCollection<TResult>(GetTableName<TEntity>());
                if (_clientSession == null)
                {
                    // When orderBy has no value, null is passed to Sort. Limit(size) is applied
                    // here whatever size is, unlike the predicate overloads, which skip Limit when
                    // size is not positive.
                    return collection.Find(conditions).Sort(orderBy.HasVal() ? orderBy : null).Limit(size).ToList();
                }
                return collection.Find(_clientSession, conditions).Sort(orderBy.HasVal() ? orderBy : null).Limit(size).ToList();
            }

            var collection2 = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            var projection = GetProjection<TEntity, TResult>();
            // On the projected path the Sort call is left out entirely when orderBy has no value,
            // instead of passing null.
            if (orderBy.HasVal())
            {
                if (_clientSession != null)
                {
                    return collection2.Find(_clientSession, conditions).Sort(orderBy).Project(projection).Limit(size).ToList();
                }
                return collection2.Find(conditions).Sort(orderBy).Project(projection).Limit(size).ToList();
            }

            if (_clientSession != null)
            {
                return collection2.Find(_clientSession, conditions).Project(projection).Limit(size).ToList();
            }
            return collection2.Find(conditions).Project(projection).Limit(size).ToList();
        }
        #endregion

        #region IEnumerable<TResult> GetList<TEntity, TResult>(int size, string orderBy, object whereConditions, int? commandTimeout = null)
        /// <summary>
        /// Object-conditions version of the sized read. Sort is added only when orderBy has a
        /// value, and Limit(size) is always applied.
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(int size, string orderBy, object whereConditions, int? commandTimeout = null)
        {
            BeginTransaction();
            if (typeof(TResult).Equals(typeof(TEntity)))
            {
                var filter = BuildFilterDefinition<TResult>(whereConditions);
                var collection = _database.GetCollection<TResult>(GetTableName<TEntity>());
                if (orderBy.HasVal())
                {
                    if (_clientSession == null)
                    {
                        return collection.Find(filter).Sort(orderBy).Limit(size).ToList();
                    }
                    return collection.Find(_clientSession, filter).Sort(orderBy).Limit(size).ToList();
                }

                if (_clientSession == null)
                {
                    return collection.Find(filter).Limit(size).ToList();
                }
                return collection.Find(_clientSession, filter).Limit(size).ToList();
            }

            var collection2 = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            var filter2 = BuildFilterDefinition<TEntity>(whereConditions);
            var projection = GetProjection<TEntity, TResult>();
            // The session check comes before the orderBy check here, the reverse of the entity
            // branch above, but all four combinations produce the same query shapes.
            if (_clientSession != null)
            {
                if (orderBy.HasVal())
                {
                    return collection2.Find(_clientSession, filter2).Sort(orderBy).Project(projection).Limit(size).ToList();
                }
                return collection2.Find(_clientSession, filter2).Project(projection).Limit(size).ToList();
            }

            if (orderBy.HasVal())
            {
                return collection2.Find(filter2).Sort(orderBy).Project(projection).Limit(size).ToList();
            }
            return collection2.Find(filter2).Project(projection).Limit(size).ToList();
        }
        #endregion

        #endregion

        #region Lambda

        #region IEnumerable<TResult> GetList<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "")
        /// <summary>
        /// A size of 0 makes the overload below skip Limit, so every match is returned, sorted only
        /// when orderby has a value.
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "")
        {
            return GetList<TEntity, TResult>(0, predicate, orderby);
        }
        #endregion

        #region IEnumerable<TResult> GetList<TEntity, TResult>(int size, Expression<Func<TEntity, bool>> predicate, string orderby = "")
        /// <summary>
        /// Translates the predicate into a filter and then picks one of eight query shapes. The
        /// choices are: entity or projected result, session or none, sort or none (when orderby has
        /// a value), and limit or none (when size &gt; 0).
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(int size, Expression<Func<TEntity, bool>> predicate, string orderby = "")
        {
            BeginTransaction();
            // The driver translates the expression tree into a MongoDB filter, so the predicate
            // must use only constructs the driver can translate.
            var filter = Builders<TEntity>.Filter.Where(predicate);
            // Typed as TEntity on both paths. The entity branch relies on TResult being TEntity
            // for the cast below.
            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            if (typeof(TResult).Equals(typeof(TEntity)))
            {
                if (orderby.HasVal())
                {
                    if (size > 0)
                    {
                        // ToList yields a List<TEntity>, and because TResult equals TEntity in
                        // this branch the as cast returns that same list. Sort runs before Limit,
                        // so the first size documents follow the requested order, for example
                        // orderby "{ age: -1 }" with size 3 returns the three oldest.
                        return ((_clientSession != null)
                        ? collection.Find(_clientSession, filter)
                        : collection.Find(filter)).Sort(orderby).Limit(size).ToList() as List<TResult>;
                    }

                    return ((_clientSession != null)
                        ? collection.Find(_clientSession, filter)
                        : collection.Find(filter)).Sort(orderby).ToList() as List<TResult>;
                }

                if (size > 0)
                {
                    return ((_clientSession != null)
                        ? collection.Find(_clientSession, filter)
                        : collection.Find(filter)).Limit(size).ToList() as List<TResult>;
                }

                return ((_clientSession != null)
                    ? collection.Find(_clientSession, filter)
                    : collection.Find(filter)).ToList() as List<TResult>;

            }

            // Each projected query applies Sort before Project, so the sort keys refer to TEntity
            // fields rather than to TResult.
            var projection = GetProjection<TEntity, TResult>();
            if (orderby.HasVal())
            {
                if (_clientSession != null)
                {
                    // For example, size 10 with a sort returns at most ten projected results in
                    // sorted order, while size 0 or a negative size drops the Limit call.
                    if (size > 0)
                    {
                        return collection.Find(_clientSession, filter).Sort(orderby).Project(projection).Limit(size).ToList();
                    }

                    return collection.Find(_clientSession, filter).Sort(orderby).Project(projection).ToList();
                }

                if (size > 0)
                {
                    return collection.Find(filter).Sort(orderby).Project(projection).Limit(size).ToList();
                }

                return collection.Find(filter).Sort(orderby).Project(projection).ToList();
            }

            if (_clientSession != null)
            {
                if (size > 0)
                {
                    return collection.Find(_clientSession, filter).Project(projection).Limit(size).ToList();
                }

                return collection.Find(_clientSession, filter).Project(projection).ToList();
            }

            if (size > 0)
            {
                return collection.Find(filter).Project(projection).Limit(size).ToList();
            }

            return collection.Find(filter).Project(projection).ToList();
        }
        #endregion

        #endregion

        #endregion
    }
}
