/*
 * Runs counts, reads, pages, inserts, updates, deletes and raw command documents against MongoDB
 * for entity types, using the collection that GetTableName gives for each type. The data methods
 * await BeginTransactionAsync before touching the database. Each then uses the driver overload
 * that takes _clientSession when one is set, and the plain overload otherwise. Filters come in
 * three forms: JSON text whose "@name" placeholders are filled in by text replacement, an object
 * that BuildFilterDefinition converts, or a LINQ predicate handed to the driver. Reads into a
 * separate TResult fetch only the entity fields whose names match TResult's properties. OpenAsync
 * creates the database handle once under a lock, and four overloads that take SQL text are marked
 * Obsolete and throw NotSupportedException.
 */
using VelraTro.DataAccess.MongoDB;
using VelraTro.Model;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Convert = System.Convert;

namespace VelraTro.DataAccess.MongoDB
{
    public partial class MongoDBHelper : IDBHelper, IDependency, IDisposable, IAsyncDisposable
    {
        #region Private Method

        /// <summary>
        /// Gets the projection.
        /// </summary>
        /// <typeparam name="TEntity">The type of the t entity.</typeparam>
        /// <param name="fieldNames">The field names.</param>
        /// <returns>ProjectionDefinition&lt;TEntity&gt;.</returns>
        private global::MongoDB.Driver.ProjectionDefinition<TEntity> GetProjection<TEntity>(string fieldNames)
        {
            // Collects one Include projection for each entity property whose name appears in
            // fieldNames, then merges them into a single projection.
            var projections = new List<global::MongoDB.Driver.ProjectionDefinition<TEntity>>();
            var type = typeof(TEntity);
            var properyFields = fieldNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The loop walks TEntity's public instance properties rather than fieldNames, so a
            // requested name that matches no property is dropped silently, and each included name
            // keeps TEntity's spelling.
            foreach (var propery in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
            {
                // Field names are matched case-insensitively against property names. The split trims
                // each name and drops empty entries from repeated commas.
                if (properyFields.Contains(propery.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // For fieldNames "id, name" and properties Id and Name, this adds
                    // Include("Id") and Include("Name"); MongoDB still returns _id unless it is
                    // excluded.
                    projections.Add(global::MongoDB.Driver.Builders<TEntity>.Projection.Include(propery.Name));
                }
            }

            // Returns null when nothing matched, for example an empty fieldNames or a TResult that
            // shares no property names with TEntity. Every caller tests for null and then runs the
            // find without any projection.
            return projections.Count > 0 ? global::MongoDB.Driver.Builders<TEntity>.Projection.Combine(projections) : null;
        }

        /// <summary>
        /// Builds the case-insensitive set of names that makes a parameter count as an entity
        /// field: each public instance property name, plus the BsonElement element name wherever a
        /// property carries that attribute.
        /// </summary>
        private HashSet<string> GetEntityPropertyNames<T>()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                set.Add(property.Name);

                // GetCustomAttribute returns null when the property has no BsonElement attribute,
                // so such properties add only their own name.
                var attributes = property.GetCustomAttribute<global::MongoDB.Bson.Serialization.Attributes.BsonElementAttribute>();
                // An element name that is already in the set, ignoring case, is not added a second
                // time; for example, a BsonElement("id") on property Id adds nothing new.
                if (attributes != null && !set.Contains(attributes.ElementName))
                {
                    set.Add(attributes.ElementName);
                }
            }
            return set;
        }

        /// <summary>
        /// QueryAsync uses this for insert, delete and update command documents. It returns an
        /// empty sequence whatever the server replies, so the reply's document counts are not
        /// passed back.
        /// </summary>
        private async Task<IEnumerable<T>> ExecuteNonqueryAsync<T>(BsonDocument command, CancellationToken cancellationToken = default)
        {
            // A write command reads nothing back.
            await RunCommandAsync(command, cancellationToken).ConfigureAwait(false);
            return Enumerable.Empty<T>();
        }

        /// <summary>
        /// Runs a count command and wraps its "n" value, converted to T, in a one-element sequence.
        /// For the reply {n: 7, ok: 1} with T = long, the result is [7L].
        /// </summary>
        private async Task<IEnumerable<T>> ExecuteCountedAsync<T>(BsonDocument command, CancellationToken cancellationToken = default)
        {
            var reply = await RunCommandAsync(command, cancellationToken).ConfigureAwait(false);
            // MapToDotNetValue turns the BSON number into an int, long or double. Indexing throws
            // when the reply has no "n" field, and ChangeType throws when the number cannot
            // convert to T.
            return new[] { (T)Convert.ChangeType(BsonTypeMapper.MapToDotNetValue(reply["n"]), typeof(T)) };
        }

        /// <summary>
        /// Deserializes each document of an aggregate reply into T.
        /// </summary>
        private async Task<IEnumerable<T>> ExecuteAggregateAsync<T>(BsonDocument command, CancellationToken cancellationToken = default)
        {
            var reply = await RunCommandAsync(command, cancellationToken).ConfigureAwait(false);
            // Only cursor.firstBatch is read and no getMore is issued, so the result holds at most
            // the documents of the first batch the server returned.
            return reply["cursor"]["firstBatch"].AsBsonArray.Select(e => global::MongoDB.Bson.Serialization.BsonSerializer.Deserialize<T>(e.AsBsonDocument)).ToList();
        }

        /// <summary>
        /// Shared by the three command helpers above. The command is sent to _database as a whole,
        /// so the collection it names is the one inside the document, not one taken from
        /// GetTableName.
        /// </summary>
        private async Task<BsonDocument> RunCommandAsync(BsonDocument command, CancellationToken cancellationToken)
        {
            // The command document runs as it stands, inside the session when one is open.
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            return _clientSession != null
                   ? await _database.RunCommandAsync<BsonDocument>(_clientSession, command, cancellationToken: cancellationToken).ConfigureAwait(false)
                   : await _database.RunCommandAsync<BsonDocument>(command, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        #endregion Private Method

        #region Public Method

        /// <summary>
        /// Registers the driver's IgnoreIfNull convention pack, so members whose value is null are
        /// left out when documents are serialized.
        /// </summary>
        public static void SetConvention()
        {
            // isRegistried keeps this method from registering the pack more than once.
            if (!isRegistried)
            {
                var pack = global::MongoDB.Bson.Serialization.Conventions.IgnoreIfNullConventionPack.Instance;
                // The filter returns true, so the pack applies to every type. ConventionRegistry
                // is static, so the registration is process-wide and affects class maps that are
                // built after this call.
                global::MongoDB.Bson.Serialization.Conventions.ConventionRegistry.Register("IgnoreIfNull", pack, (type) => { return true; });

                isRegistried = true;
            }
        }

        /// <summary>
        /// Counts the documents that match a JSON filter string after placeholder substitution. A
        /// null or blank conditions counts the whole collection.
        /// </summary>
        public async Task<int> CountAsync<T>(string conditions, object parameters = null, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<T>(GetTableName<T>());

            if (parameters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                // RouteValueDictionary turns the parameters object, such as an anonymous object or
                // a dictionary, into name/value pairs, which are then ordered so that longer keys
                // come first.
                foreach (var item in new Microsoft.AspNetCore.Routing.RouteValueDictionary(parameters).OrderByDescending(e => e.Key.Length))
                {
                    // A null parameter's "@key" placeholder becomes null.
                    if (item.Value == null)
                    {
                        conditions = conditions.Replace("@" + item.Key, "null");
                        continue;
                    }
                    // Substitution is plain text replacement of "@" + key with the value's JSON
                    // form. Longer keys go first, so a key that is a prefix of another cannot
                    // rewrite part of the longer placeholder.
                    conditions = conditions.Replace("@" + item.Key, item.Value.ToJson());
                }
            }

            // Conditions that arrive blank, or are still blank after substitution, become "{}",
            // the empty filter that matches every document.
            if (string.IsNullOrWhiteSpace(conditions))
            {
                conditions = "{}";
            }

            if (_clientSession != null)
            {
                // The string converts implicitly to a JSON filter definition, which the driver
                // parses. CountDocumentsAsync returns a long, which the cast narrows to int.
                return (int)await collection.CountDocumentsAsync(_clientSession, conditions, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            return (int)await collection.CountDocumentsAsync(conditions, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        [Obsolete("MongoDB 未实现该方法")]
        public Task<int> CountAsync(string strSql, object whereConditions = null, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Counts with the filter that BuildFilterDefinition builds from whereConditions. The
        /// object-based list, paged and update methods use the same builder.
        /// </summary>
        public async Task<int> CountAsync<T>(object whereConditions, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<T>(GetTableName<T>());
            var filter = BuildFilterDefinition<T>(whereConditions);
            if (_clientSession != null)
            {
                return (int)await collection.CountDocumentsAsync(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            return (int)await collection.CountDocumentsAsync(filter, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        public async Task<int> CountAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<T>(GetTableName<T>());
            // Builders.Filter.Where translates the predicate through the driver's LINQ provider; a
            // predicate the provider cannot translate fails when the filter is rendered for the
            // server.
            var total = _clientSession != null
                        ? await collection.CountDocumentsAsync(_clientSession, global::MongoDB.Driver.Builders<T>.Filter.Where(predicate), cancellationToken: cancellationToken).ConfigureAwait(false)
                        : await collection.CountDocumentsAsync(global::MongoDB.Driver.Builders<T>.Filter.Where(predicate), cancellationToken: cancellationToken).ConfigureAwait(false);

            // Convert.ToInt32 throws OverflowException for a count above int.MaxValue.
            return Convert.ToInt32(total);
        }

        /// <summary>
        /// Deletes at most one document, the one selected by GetIdFilter from the entity. Returns
        /// true only when the server acknowledged the write and removed a document, so an id with
        /// no match gives false.
        /// </summary>
        public async Task<bool> DeleteAsync<T>(T entity, CancellationToken cancellationToken = default)
        {
            // The null check runs before BeginTransactionAsync, so a null entity fails before the
            // session step is reached.
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            var filter = GetIdFilter<T>(entity);
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<T>(GetTableName<T>());
            global::MongoDB.Driver.DeleteResult result = _clientSession != null
                                                 ? await collection.DeleteOneAsync(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false)
                                                 : await collection.DeleteOneAsync(filter, cancellationToken).ConfigureAwait(false);
            // IsAcknowledged is false under an unacknowledged write concern, and in that case the
            // method reports false whatever happened on the server.
            return result.IsAcknowledged && result.DeletedCount > 0;
        }

        /// <summary>
        /// Works like the entity overload, except that GetIdFilter is given the raw id value
        /// instead of an entity.
        /// </summary>
        public async Task<bool> DeleteAsync<T>(object id, CancellationToken cancellationToken = default)
        {
            var filter = GetIdFilter<T>(id);
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<T>(GetTableName<T>());
            global::MongoDB.Driver.DeleteResult result = _clientSession != null
                                                 ? await collection.DeleteOneAsync(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false)
                                                 : await collection.DeleteOneAsync(filter, cancellationToken).ConfigureAwait(false);
            return result.IsAcknowledged && result.DeletedCount > 0;
        }

        /// <summary>
        /// Unlike the predicate overload, this one removes every matching document through
        /// DeleteManyAsync. Blank conditions become "{}", which removes every document in the
        /// collection.
        /// </summary>
        public async Task<bool> DeleteAsync<T>(string conditions, object parameters = null, CancellationToken cancellationToken = default)
        {
            if (parameters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                // Uses the same substitution as CountAsync: a null value becomes the literal null,
                // any other value becomes its JSON text, and longer keys are replaced first.
                foreach (var item in new Microsoft.AspNetCore.Routing.RouteValueDictionary(parameters).OrderByDescending(e => e.Key.Length))
                {
                    if (item.Value == null)
                    {
                        conditions = conditions.Replace("@" + item.Key, "null");
                        continue;
                    }
                    conditions = conditions.Replace("@" + item.Key, item.Value.ToJson());
                }
            }

            if (string.IsNullOrWhiteSpace(conditions))
            {
                conditions = "{}";
            }
         
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<T>(GetTableName<T>());
            var result = _clientSession != null
                         ? await collection.DeleteManyAsync(_clientSession, conditions, cancellationToken: cancellationToken).ConfigureAwait(false)
                         : await collection.DeleteManyAsync(conditions, cancellationToken).ConfigureAwait(false);
            // Returns true when at least one document was removed and the write was acknowledged.
            return result.IsAcknowledged && result.DeletedCount > 0;
        }

        /// <summary>
        /// DeleteOneAsync removes only the first matching document, even when the predicate matches
        /// many; the string overload above removes them all.
        /// </summary>
        public async Task<bool> DeleteAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<T>(GetTableName<T>());
            var result = _clientSession != null
                         ? await collection.DeleteOneAsync(_clientSession, global::MongoDB.Driver.Builders<T>.Filter.Where(predicate), cancellationToken: cancellationToken).ConfigureAwait(false)
                         : await collection.DeleteOneAsync(global::MongoDB.Driver.Builders<T>.Filter.Where(predicate), cancellationToken).ConfigureAwait(false);
            return result.IsAcknowledged && result.DeletedCount > 0;
        }

        /// <summary>
        /// Obsolete overload that takes SQL text and throws NotSupportedException whenever it is
        /// called.
        /// </summary>
        [Obsolete("MongoDB 未实现该方法")]
        public Task<int> ExecuteAsync(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Finds a document by id and deserializes it straight into TResult, with no projection.
        /// Any stored field that TResult lacks reaches the deserializer as an extra element, which
        /// the driver rejects unless TResult's class map ignores extra elements.
        /// </summary>
        public async Task<TResult> GetAsync<TKey, TEntity, TResult>(TKey id, CancellationToken cancellationToken = default)
        {
            var filter = GetIdFilter<TEntity>(id);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            // FirstOrDefault on the cursor gives default(TResult) when no document has the id.
            return _clientSession != null
                   ? (await collection.FindAsync<TResult>(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false)).FirstOrDefault(cancellationToken)
                   : (await collection.FindAsync<TResult>(filter, cancellationToken: cancellationToken).ConfigureAwait(false)).FirstOrDefault(cancellationToken);
        }
  
        /// <summary>
        /// Calls the size-limited object overload with size 1, so orderBy decides which of several
        /// matches is returned.
        /// </summary>
        public async Task<TResult> GetAsync<TEntity, TResult>(object whereConditions, string orderBy, int? commandTimeout = null, CancellationToken cancellationToken = default)
        {
            var lst = await GetListAsync<TEntity, TResult>(1, orderBy, whereConditions, commandTimeout).ConfigureAwait(false);
            // Whether the list is null or empty, a missing match comes back as default(TResult).
            return lst == null ? default : lst.FirstOrDefault();
        }

        /// <summary>
        /// Obsolete overload that takes SQL text and throws NotSupportedException whenever it is
        /// called.
        /// </summary>
        [Obsolete("MongoDB 未实现该方法")]
        public Task<IDataReader> QueryDataSetAsync(string strSql, object whereConditions = null, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Obsolete overload that takes SQL text and throws NotSupportedException whenever it is
        /// called.
        /// </summary>
        [Obsolete("MongoDB 未实现该方法")]
        public Task<TResult> GetAsync<TResult>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns every document that matches a JSON filter string, projected to TResult's
        /// property names when any of them match TEntity's. With the defaults, the filter is "{}"
        /// and the whole collection is returned.
        /// </summary>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(string conditions = "", object parameters = null, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

            if (parameters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                foreach (var item in new Microsoft.AspNetCore.Routing.RouteValueDictionary(parameters).OrderByDescending(e => e.Key.Length))
                {
                    if (item.Value == null)
                    {
                        conditions = conditions.Replace("@" + item.Key, "null");
                        continue;
                    }

                    // GetEntityPropertyNames rebuilds its set by reflection for each parameter on
                    // each call. A property or BsonElement name qualifies only when the value's
                    // runtime type is exactly System.String.
                    if (GetEntityPropertyNames<TEntity>().Contains(item.Key)
                       && string.Equals(item.Value.GetType().FullName, "System.String"))
                    {
                        // A string parameter whose name matches an entity property or BsonElement
                        // name is replaced wherever "@" + key appears, so {Name:@Name, Age:5} with
                        // "abc" becomes {Name:"abc", Age:5}.
                        conditions = conditions.Replace("@" + item.Key, item.Value.ToJson());
                    }
                    else
                    {
                        // Other parameters are replaced wherever "@" + key appears as plain text.
                        // Longer keys go first, so a key that is a prefix of another (for example
                        // @Id and @IdList) cannot rewrite the start of the longer placeholder.
                        conditions = conditions.Replace("@" + item.Key, item.Value.ToJson());
                    }
                }
            }

            // A conditions string that is still blank here becomes the match-all filter "{}".
            if (string.IsNullOrWhiteSpace(conditions))
            {
                conditions = "{}";
            }

            // Without global::, MongoDB here resolves to this project's
            // VelraTro.DataAccess.MongoDB namespace, so Query is a project type, not the driver's.
            // A placeholder with no matching parameter is still in the text as written when it is
            // parsed here.
            var filter = MongoDB.Query.Deserialize<TEntity>(conditions);

            IAsyncCursor<TResult> result = null;

            // The field list is TResult's property names joined with ", ", and GetProjection
            // splits and trims them again. For TResult {Id, Name} and TEntity {Id, Name, Age},
            // only Id and Name are fetched.
            var projection = GetProjection<TEntity>(string.Join(", ", typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty).Select(e => e.Name)));
            // When the projection is null, the full document is deserialized into TResult.
            if (projection == null)
            {
                result = _clientSession != null
                         ? await collection.FindAsync<TResult>(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync<TResult>(filter, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            else
            {
                result = _clientSession != null
                         ? await collection.FindAsync(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection }, cancellationToken: cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection }, cancellationToken).ConfigureAwait(false);
            }

            // ToEnumerable wraps the cursor lazily: documents are pulled only while the caller
            // enumerates, and the driver allows the sequence to be enumerated only once.
            return result?.ToEnumerable(cancellationToken) ?? null;
        }

        /// <summary>
        /// Object-filter version without a limit or sort, returning all matches with the same
        /// TResult projection rule.
        /// </summary>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(object whereConditions, int? commandTimeout = null, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            // BuildFilterDefinition turns whereConditions into the filter before the projection is
            // worked out.
            var filter = BuildFilterDefinition<TEntity>(whereConditions);

            var projection = GetProjection<TEntity>(string.Join(", ", typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty).Select(e => e.Name)));

            IAsyncCursor<TResult> result = null;
            if (projection == null)
            {
                result = _clientSession != null
                         ? await collection.FindAsync<TResult>(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync<TResult>(filter, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            else
            {
                result = _clientSession != null
                         ? await collection.FindAsync(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection }, cancellationToken: cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection }, cancellationToken).ConfigureAwait(false);
            }

            return result?.ToEnumerable(cancellationToken) ?? null;
        }

        /// <summary>
        /// Passes size 0 to the limited overload. The server treats a Limit of 0 as no limit, so
        /// every match is returned.
        /// </summary>
        public Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "", CancellationToken cancellationToken = default)
        {
            return GetListAsync<TEntity, TResult>(0, predicate, orderby, cancellationToken);
        }

        /// <summary>
        /// Returns up to size matches of the predicate, sorted when orderby is not blank. Skip is
        /// always 0, so the first size documents in sort order come back, and a size of 0 returns
        /// all of them.
        /// </summary>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, Expression<Func<TEntity, bool>> predicate, string orderby = "", CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            var projection = GetProjection<TEntity>(string.Join(", ", typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty).Select(e => e.Name)));

            IAsyncCursor<TResult> cursor = null;
            if (projection == null)
            {
                // Four calls cover the combinations of session or no session and sort or no sort.
                // Sort.FormatString builds the sort from orderby and passes _wrapper.IgnoreCase
                // through.
                cursor = _clientSession != null
                         ? (string.IsNullOrWhiteSpace(orderby)
                            ? await collection.FindAsync<TResult>(_clientSession, predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync<TResult>(_clientSession, predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false))
                         : (string.IsNullOrWhiteSpace(orderby)
                            ? await collection.FindAsync<TResult>(predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync<TResult>(predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false));
            }
            else
            {
                // The same four combinations as above, with the projection added to each call's
                // options.
                cursor = _clientSession != null
                         ? (string.IsNullOrWhiteSpace(orderby)
                            ? await collection.FindAsync(_clientSession, predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync(_clientSession, predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false))
                         : (string.IsNullOrWhiteSpace(orderby)
                            ? await collection.FindAsync(predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync(predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false));
            }

            // The result is the driver's one-time, lazily read cursor sequence.
            return cursor.ToEnumerable(cancellationToken) ?? null;
        }

        /// <summary>
        /// String-filter version with a size limit and an optional sort. Placeholders are filled in
        /// as in the unlimited string overload before the text is parsed into a filter.
        /// </summary>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, string orderBy, string conditions = "", object parameters = null, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            if (parameters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                // Uses the same substitution: the literal null for null values, the JSON text for
                // all others, and longer keys first, so @IdList is replaced before @Id.
                foreach (var item in new Microsoft.AspNetCore.Routing.RouteValueDictionary(parameters).OrderByDescending(e => e.Key.Length))
                {
                    if (item.Value == null)
                    {
                        conditions = conditions.Replace("@" + item.Key, "null");
                        continue;
                    }

                    if (GetEntityPropertyNames<TEntity>().Contains(item.Key)
                        && string.Equals(item.Value.GetType().FullName, "System.String"))
                    {
                        conditions = conditions.Replace("@" + item.Key, item.Value.ToJson());
                    }
                    else
                    {
                        conditions = conditions.Replace("@" + item.Key, item.Value.ToJson());
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(conditions))
            {
                conditions = "{}";
            }

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            // By this point the text must be a complete filter document; the MongoDB prefix again
            // names this project's Query type.
            var filter = MongoDB.Query.Deserialize<TEntity>(conditions);

            IAsyncCursor<TResult> cursor = null;

            var projection = GetProjection<TEntity>(string.Join(", ", typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty).Select(e => e.Name)));
            if (projection == null)
            {
                // Limit is size and Skip is 0, so for size 10 the first ten matches come back, in
                // orderBy order when orderBy is given.
                cursor = _clientSession != null
                        ? (string.IsNullOrWhiteSpace(orderBy)
                            ? await collection.FindAsync<TResult>(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync<TResult>(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0, Sort = Sort.FormatString(orderBy, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false))
                         : (string.IsNullOrWhiteSpace(orderBy)
                            ? await collection.FindAsync<TResult>(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync<TResult>(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0, Sort = Sort.FormatString(orderBy, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false));
            }
            else
            {
                cursor = _clientSession != null
                        ? (string.IsNullOrWhiteSpace(orderBy)
                            ? await collection.FindAsync(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0, Sort = Sort.FormatString(orderBy, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false))
                         : (string.IsNullOrWhiteSpace(orderBy)
                            ? await collection.FindAsync(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0, Sort = Sort.FormatString(orderBy, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false));
            }

            // The cursor is returned as a lazy, single-pass sequence.
            return cursor?.ToEnumerable(cancellationToken) ?? null;
        }

        /// <summary>
        /// Object-filter version of the limited list. It applies the same projection, limit and
        /// sort rules as the string version.
        /// </summary>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, string orderBy, object whereConditions, int? commandTimeout = null, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            var filter = BuildFilterDefinition<TEntity>(whereConditions);

            IAsyncCursor<TResult> cursor = null;

            var projection = GetProjection<TEntity>(string.Join(", ", typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty).Select(e => e.Name)));
            if (projection == null)
            {
                cursor = _clientSession != null
                        ? (string.IsNullOrWhiteSpace(orderBy)
                            ? await collection.FindAsync<TResult>(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync<TResult>(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0, Sort = Sort.FormatString(orderBy, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false))
                         : (string.IsNullOrWhiteSpace(orderBy)
                            ? await collection.FindAsync<TResult>(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync<TResult>(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = size, Skip = 0, Sort = Sort.FormatString(orderBy, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false));
            }
            else
            {
                cursor = _clientSession != null
                        ? (string.IsNullOrWhiteSpace(orderBy)
                            ? await collection.FindAsync(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0, Sort = Sort.FormatString(orderBy, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false))
                         : (string.IsNullOrWhiteSpace(orderBy)
                            ? await collection.FindAsync(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0 }, cancellationToken).ConfigureAwait(false)
                            : await collection.FindAsync(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = size, Skip = 0, Sort = Sort.FormatString(orderBy, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false));
            }

            return cursor?.ToEnumerable(cancellationToken) ?? null;
        }

        /// <summary>
        /// Counts the matches first and then fetches a single page. Both steps use the same filter,
        /// so total covers every match while the list holds only the page.
        /// </summary>
        public async Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, string conditions, string orderby, object paramters = null, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());

            if (paramters != null && !string.IsNullOrWhiteSpace(conditions))
            {
                // Placeholders are filled in exactly as in the string list overloads before the
                // filter is parsed.
                foreach (var item in new Microsoft.AspNetCore.Routing.RouteValueDictionary(paramters).OrderByDescending(e => e.Key.Length))
                {
                    if (item.Value == null)
                    {
                        conditions = conditions.Replace("@" + item.Key, "null");
                        continue;
                    }

                    if (GetEntityPropertyNames<TEntity>().Contains(item.Key)
                        && string.Equals(item.Value.GetType().FullName, "System.String"))
                    {
                        conditions = conditions.Replace("@" + item.Key, item.Value.ToJson());
                    }
                    else
                    {
                        conditions = conditions.Replace("@" + item.Key, item.Value.ToJson());
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(conditions))
            {
                conditions = "{}";
            }

            var filter = MongoDB.Query.Deserialize<TEntity>(conditions);
            // total stays a long and is passed to PagedList as is.
            var total = _clientSession != null
                        ? await collection.CountDocumentsAsync(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false)
                        : await collection.CountDocumentsAsync(filter, cancellationToken: cancellationToken).ConfigureAwait(false);
            // With no matches, an empty page with total 0 is returned at once and the find is
            // skipped.
            if (total <= 0)
            {
                return new PagedList<TResult>(new List<TResult>(), 0);
            }

            IAsyncCursor<TResult> cursor;
            // The same TResult-to-TEntity projection rule as the list methods.
            var fieldNames = string.Join(", ", typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty).Select(e => e.Name));
            var projection = GetProjection<TEntity>(fieldNames);
            if (projection == null)
            {
                // Skip is (pageIndex - 1) * pageSize, so pages are numbered from 1: pageIndex 3
                // with pageSize 20 skips 40 documents and returns documents 41 to 60. orderby is
                // passed to Sort.FormatString without the blank check the list overloads make.
                cursor = _clientSession != null
                         ? await collection.FindAsync<TResult>(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync<TResult>(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                cursor = _clientSession != null
                         ? await collection.FindAsync(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false);
            }

            // ToListAsync reads the whole page into memory, and PagedList is then built from it
            // together with the total counted earlier.
            return new PagedList<TResult>(await cursor.ToListAsync(cancellationToken), total);
        }

        /// <summary>
        /// Object-filter version of the paged read. BuildFilterDefinition's filter drives both the
        /// count and the page.
        /// </summary>
        public async Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, object whereConditions, string orderby, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            var filter = BuildFilterDefinition<TEntity>(whereConditions);
            var total = _clientSession != null
                        ? await collection.CountDocumentsAsync(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false)
                        : await collection.CountDocumentsAsync(filter, cancellationToken: cancellationToken).ConfigureAwait(false);

            // With no matches, an empty page is returned and the find is skipped.
            if (total <= 0)
            {
                return new PagedList<TResult>(new List<TResult>(), 0);
            }

            IAsyncCursor<TResult> cursor;

            var fieldNames = string.Join(", ", typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty).Select(e => e.Name));
            var projection = GetProjection<TEntity>(fieldNames);
            if (projection == null)
            {
                // Pages are numbered from 1: Skip = (pageIndex - 1) * pageSize, so pageIndex 1
                // starts at the first document.
                cursor = _clientSession != null
                         ? await collection.FindAsync<TResult>(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync<TResult>(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                cursor = _clientSession != null
                         ? await collection.FindAsync(_clientSession, filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync(filter, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false);
            }

            return new PagedList<TResult>(await cursor.ToListAsync(cancellationToken), total);
        }

        /// <summary>
        /// Predicate version of the paged read. The predicate is translated once for the count and
        /// again for the find.
        /// </summary>
        public async Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, Expression<Func<TEntity, bool>> predicate, string orderby, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            var total = _clientSession != null
                        ? await collection.CountDocumentsAsync(_clientSession, global::MongoDB.Driver.Builders<TEntity>.Filter.Where(predicate), cancellationToken: cancellationToken).ConfigureAwait(false)
                        : await collection.CountDocumentsAsync(global::MongoDB.Driver.Builders<TEntity>.Filter.Where(predicate), cancellationToken: cancellationToken).ConfigureAwait(false);

            // With no matches, an empty page is returned and the find is skipped.
            if (total <= 0)
            {
                return new PagedList<TResult>(new List<TResult>(), 0);
            }

            IAsyncCursor<TResult> cursor;
            var fieldNames = string.Join(", ", typeof(TResult).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty).Select(e => e.Name));
            var projection = GetProjection<TEntity>(fieldNames);
            if (projection == null)
            {
                // The find uses the same paging arithmetic as the other paged overloads: pageIndex
                // 2 with pageSize 15 skips 15 documents and returns at most 15.
                cursor = _clientSession != null
                         ? await collection.FindAsync<TResult>(_clientSession, predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync<TResult>(predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                cursor = _clientSession != null
                         ? await collection.FindAsync(_clientSession, predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false)
                         : await collection.FindAsync(predicate, new global::MongoDB.Driver.FindOptions<TEntity, TResult> { Projection = projection, Limit = pageSize, Skip = (pageIndex - 1) * pageSize, Sort = Sort.FormatString(orderby, _wrapper.IgnoreCase) }, cancellationToken).ConfigureAwait(false);
            }

            return new PagedList<TResult>(await cursor.ToListAsync(cancellationToken), total);
        }

        /// <summary>
        /// Sets the creator field when the type's AttributeMap names one and cby is given, stamps
        /// CreateTime, inserts the document, and returns entity.Id converted to TKey.
        /// </summary>
        public async Task<TKey> InsertAsync<TKey, T>(T entity, object cby = null, CancellationToken cancellationToken = default) where T : VelraTro.Model.IDataEntity
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // The AttributeMap is read from the entity's runtime type, while the batch insert
            // reads typeof(T); for an entity of a derived type the two can differ.
            if (entity.GetType().GetCustomAttributes(true).FirstOrDefault(a => a is AttributeMap) is AttributeMap attributes
                && attributes != null && cby != null && !string.IsNullOrWhiteSpace(attributes.CreateBy))
            {
                // The property is looked up on typeof(T) by the name the attribute gives. If no
                // such property exists, GetProperty returns null and the call throws; if cby has
                // the wrong type for the property, SetValue throws.
                typeof(T).GetProperty(attributes.CreateBy).SetValue(entity, cby);
            }

            // CreateTime is set to the local DateTime.Now on every insert, whether or not a
            // creator was set; the driver's default DateTime serialization stores it as a UTC BSON
            // date.
            entity.CreateTime = DateTime.Now;

            var collection = _database.GetCollection<T>(GetTableName<T>());
            if (_clientSession != null)
            {
                await collection.InsertOneAsync(_clientSession, entity, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await collection.InsertOneAsync(entity, cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            // Id is read after the insert, so an id that the driver generated during
            // InsertOneAsync is the one returned. ChangeType throws when the Id value cannot
            // convert to TKey.
            return (TKey)Convert.ChangeType(entity.Id, typeof(TKey));
        }

        /// <summary>
        /// Batch insert that stamps the creation fields on every element and returns no ids.
        /// </summary>
        public async Task InsertAsync<TKey, T>(T[] entities, object cby = null, CancellationToken cancellationToken = default) where T : VelraTro.Model.IDataEntity
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // All entities in the batch share one timestamp, set as in the single insert whether
            // or not CreateBy is.
            var when = DateTime.Now;
            foreach (var entity in entities) entity.CreateTime = when;

            // The AttributeMap is read from typeof(T), so every element gets the creator field
            // named by the declared element type's map.
            if (typeof(T).GetCustomAttributes(true).FirstOrDefault(a => a is AttributeMap) is AttributeMap attributes
                && attributes != null && cby != null && !string.IsNullOrWhiteSpace(attributes.CreateBy))
            {
                foreach (var entity in entities)
                {
                    // Every entity in the batch receives the same cby value.
                    typeof(T).GetProperty(attributes.CreateBy).SetValue(entity, cby);
                }
            }

            var collection = _database.GetCollection<T>(GetTableName<T>());
            if (_clientSession != null)
            {
                // InsertManyAsync inserts in order by default: when one document fails, for
                // example on a duplicate key, the documents before it stay stored, the rest are
                // not inserted, and the call throws.
                await collection.InsertManyAsync(_clientSession, entities, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await collection.InsertManyAsync(entities, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Soft-deletes when the entity type's AttributeMap names all three of IsDeleted, UpdateBy
        /// and UpdateTime; otherwise the document is removed outright with DeleteOne.
        /// </summary>
        public async Task<bool> LogicDeleteAsync<T>(T entity, object userId = null, CancellationToken cancellationToken = default)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            var filter = GetIdFilter<T>(entity);
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // All three attribute names must be non-blank. A map that names only IsDeleted still
            // leads to a hard delete.
            if (entity.GetType().GetCustomAttributes(true).FirstOrDefault(a => a is AttributeMap) is AttributeMap attributes
                && !string.IsNullOrWhiteSpace(attributes.IsDeleted) &&
                !string.IsNullOrWhiteSpace(attributes.UpdateBy) &&
                !string.IsNullOrWhiteSpace(attributes.UpdateTime))
            {
                // The field names are strings taken from the attribute, so they must match the
                // stored element names. A null userId sets UpdateBy to null.
                var update = global::MongoDB.Driver.Builders<T>.Update.Set(attributes.IsDeleted, true).Set(attributes.UpdateBy, userId).Set(attributes.UpdateTime, DateTime.Now);
                // IsUpsert is false, so an id that matches no document creates nothing.
                var result = _clientSession != null
                             ? await _database.GetCollection<T>(GetTableName<T>()).UpdateOneAsync(_clientSession, filter, update, new global::MongoDB.Driver.UpdateOptions { IsUpsert = false }, cancellationToken).ConfigureAwait(false)
                             : await _database.GetCollection<T>(GetTableName<T>()).UpdateOneAsync(filter, update, new global::MongoDB.Driver.UpdateOptions { IsUpsert = false }, cancellationToken).ConfigureAwait(false);

                // ModifiedCount counts only documents that changed. Because UpdateTime gets a
                // fresh DateTime.Now on each call, a matched document normally counts as modified.
                return result.IsAcknowledged && result.ModifiedCount > 0;
            }
            else
            {
                // Fallback when the map lacks one of the three names: the matched document is
                // physically deleted.
                global::MongoDB.Driver.DeleteResult result = _clientSession != null
                                                 ? await _database.GetCollection<T>(GetTableName<T>()).DeleteOneAsync(_clientSession, filter, cancellationToken: cancellationToken).ConfigureAwait(false)
                                                 : await _database.GetCollection<T>(GetTableName<T>()).DeleteOneAsync(filter, cancellationToken).ConfigureAwait(false);

                return result.IsAcknowledged && result.DeletedCount > 0;
            }
        }

        /// <summary>
        /// Same as the entity overload, except that GetIdFilter is given the raw id and the
        /// AttributeMap is read from typeof(T).
        /// </summary>
        public async Task<bool> LogicDeleteAsync<T>(object id, object userId = null, CancellationToken cancellationToken = default)
        {
            var filter = GetIdFilter<T>(id);
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            if (typeof(T).GetCustomAttributes(true).FirstOrDefault(a => a is AttributeMap) is AttributeMap attributes
                && !string.IsNullOrWhiteSpace(attributes.IsDeleted) &&
                !string.IsNullOrWhiteSpace(attributes.UpdateBy) &&
                !string.IsNullOrWhiteSpace(attributes.UpdateTime))
            {
                // Sets the deleted flag to true and records who made the change and when, as in
                // the entity overload.
                var update = global::MongoDB.Driver.Builders<T>.Update.Set(attributes.IsDeleted, true).Set(attributes.UpdateBy, userId).Set(attributes.UpdateTime, DateTime.Now);
                var result = _clientSession != null
                             ? await _database.GetCollection<T>(GetTableName<T>()).UpdateOneAsync(_clientSession, filter, update, new global::MongoDB.Driver.UpdateOptions { IsUpsert = false }, cancellationToken).ConfigureAwait(false)
                             : await _database.GetCollection<T>(GetTableName<T>()).UpdateOneAsync(filter, update, new global::MongoDB.Driver.UpdateOptions { IsUpsert = false }, cancellationToken).ConfigureAwait(false);

                return result.IsAcknowledged && result.ModifiedCount > 0;
            }
            else
            {
                // Hard delete used when the type's map does not name all three soft-delete fields.
                global::MongoDB.Driver.DeleteResult result = _clientSession != null
                                                 ? await _database.GetCollection<T>(GetTableName<T>()).DeleteOneAsync(_clientSession, filter, new global::MongoDB.Driver.DeleteOptions(), cancellationToken).ConfigureAwait(false)
                                                 : await _database.GetCollection<T>(GetTableName<T>()).DeleteOneAsync(filter, cancellationToken).ConfigureAwait(false);

                return result.IsAcknowledged && result.DeletedCount > 0;
            }
        }

        /// <summary>
        /// Treats sql as a MongoDB command document: RouteValue.Format first fills in param, then
        /// the text is parsed as BSON and dispatched according to which command key it holds.
        /// </summary>
        public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            sql = RouteValue.Format(sql, param);

            // Text that is not valid extended JSON after formatting makes the deserializer throw
            // before any dispatch.
            var document = global::MongoDB.Bson.Serialization.BsonSerializer.Deserialize<global::MongoDB.Bson.BsonDocument>(sql);
            // Keys are tested in the order find, insert, delete, update, count, aggregate, and the
            // first one present wins, so a document holding both insert and count runs as a write.
            if (document.Contains("find"))
            {
                // For find, the string under the key is used as the filter text for
                // GetListAsync<T, T>, with the collection taken from T. The literal "({})",
                // compared ignoring case, means all documents, and AsString throws when the value
                // is not a string.
                return "({})".Equals(document["find"].AsString, StringComparison.OrdinalIgnoreCase)
                       ? await GetListAsync<T, T>(cancellationToken: cancellationToken).ConfigureAwait(false)
                       : await GetListAsync<T, T>(document["find"].AsString, cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            if (document.Contains("insert"))
            {
                // Insert commands run as given through RunCommandAsync and yield an empty
                // sequence.
                return await ExecuteNonqueryAsync<T>(document, cancellationToken).ConfigureAwait(false);
            }

            if (document.Contains("delete"))
            {
                return await ExecuteNonqueryAsync<T>(document, cancellationToken).ConfigureAwait(false);
            }

            if (document.Contains("update"))
            {
                return await ExecuteNonqueryAsync<T>(document, cancellationToken).ConfigureAwait(false);
            }

            if (document.Contains("count"))
            {
                // The count command's reply "n" is returned as a single T.
                return await ExecuteCountedAsync<T>(document, cancellationToken).ConfigureAwait(false);
            }

            if (document.Contains("aggregate"))
            {
                // Aggregate commands return only the first batch of results, deserialized as T.
                return await ExecuteAggregateAsync<T>(document, cancellationToken).ConfigureAwait(false);
            }

            // A document with none of these keys returns default, which for this return type is
            // null rather than an empty sequence.
            return default;
        }

        /// <summary>
        /// Replaces the whole stored document that matches the entity's id. Before that, the
        /// updater and update-time fields named by the AttributeMap are set when mby is given.
        /// </summary>
        public async Task<bool> UpdateAsync<T>(T entity, object mby = null, CancellationToken cancellationToken = default)
        {
            var filter = GetIdFilter<T>(entity);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // mby must be non-null and the map must name both UpdateBy and UpdateTime; if either
            // condition fails, neither field is touched.
            if (typeof(T).GetCustomAttributes(true).FirstOrDefault(a => a is AttributeMap) is AttributeMap attributes
              && attributes != null && mby != null && !string.IsNullOrWhiteSpace(attributes.UpdateBy) && !string.IsNullOrWhiteSpace(attributes.UpdateTime))
            {
                typeof(T).GetProperty(attributes.UpdateBy).SetValue(entity, mby);
                // UpdateTime is set to the local DateTime.Now, through reflection on T's property
                // of that name.
                typeof(T).GetProperty(attributes.UpdateTime).SetValue(entity, DateTime.Now);
            }

            // ReplaceOneAsync replaces the entire document with the entity, so fields the entity
            // does not carry are dropped. With no upsert option, an id that matches nothing
            // inserts nothing.
            global::MongoDB.Driver.ReplaceOneResult result = _clientSession != null
                                                     ? await _database.GetCollection<T>(GetTableName<T>()).ReplaceOneAsync(_clientSession, filter, entity).ConfigureAwait(false)
                                                     : await _database.GetCollection<T>(GetTableName<T>()).ReplaceOneAsync(filter, entity).ConfigureAwait(false);

            // ModifiedCount is 0 when the replacement equals the stored document, so an unchanged
            // entity passed without mby reports false even though it matched.
            return result.IsAcknowledged && result.ModifiedCount > 0;
        }

        /// <summary>
        /// Builds one $set per public property of T whose exact name is a key of updateParameters,
        /// then applies the update to every document that matches whereConditions.
        /// </summary>
        public async Task<bool> UpdateAsync<T>(object updateParameters, object whereConditions, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // Round-tripping through System.Text.Json turns any object, anonymous ones included,
            // into name/JsonElement pairs. The default options keep the C# property names, and the
            // dictionary matches keys case-sensitively.
            var jstr = JsonSerializer.Serialize(updateParameters);
            var fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jstr);
            // An empty BsonDocument converts implicitly to an UpdateDefinition and is the starting
            // point each Set chains onto.
            global::MongoDB.Driver.UpdateDefinition<T> update = new BsonDocument();
            foreach (var item in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(e => fields.ContainsKey(e.Name)))
            {
                // Each JsonElement is deserialized to the property's own type, so {"Age":"5"} for
                // an int Age throws a JsonException. Keys that match no property of T are ignored.
                update = update.Set(item.Name, fields[item.Name].Deserialize(item.PropertyType));
            }

            // The filter comes from the same BuildFilterDefinition used by the object-based reads.
            var filter = BuildFilterDefinition<T>(whereConditions);
            // UpdateManyAsync changes every match. The options are null, so no upsert takes place.
            var result = _clientSession != null
                         ? await _database.GetCollection<T>(GetTableName<T>()).UpdateManyAsync(_clientSession, filter, update, null, cancellationToken).ConfigureAwait(false)
                         : await _database.GetCollection<T>(GetTableName<T>()).UpdateManyAsync(filter, update, null, cancellationToken).ConfigureAwait(false);
            // Returns true when at least one document actually changed.
            return result.IsAcknowledged && result.ModifiedCount > 0;
        }

        /// <summary>
        /// Predicate version of the partial update. It builds the $set list the same way and
        /// updates every document the predicate matches.
        /// </summary>
        public async Task<bool> UpdateAsync<T>(object updateParameters, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        {
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var jstr = JsonSerializer.Serialize(updateParameters);
            var fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jstr);
            global::MongoDB.Driver.UpdateDefinition<T> update = new BsonDocument();
            foreach (var item in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(e => fields.ContainsKey(e.Name)))
            {
                update = update.Set(item.Name, fields[item.Name].Deserialize(item.PropertyType));
            }

            // The driver translates the predicate into the filter for UpdateManyAsync.
            var result = _clientSession != null
                         ? await _database.GetCollection<T>(GetTableName<T>()).UpdateManyAsync(_clientSession, predicate, update, null, cancellationToken).ConfigureAwait(false)
                         : await _database.GetCollection<T>(GetTableName<T>()).UpdateManyAsync(predicate, update, null, cancellationToken).ConfigureAwait(false);
            return result.IsAcknowledged && result.ModifiedCount > 0;
        }

        #endregion Public Method

        #region Public for MongoDB Features

        /// <summary>
        /// Creates the database handle at most once. Concurrent callers are serialized by
        /// _connectionLock, so only the first caller to get the lock finds _database null and
        /// initializes it.
        /// </summary>
        public virtual async Task OpenAsync(CancellationToken cancellationToken = default)
        {
            // A disposed helper throws before waiting on the lock; the exception names _wrapper.
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(_wrapper));
            }

            // The wait happens before the try, so if cancellation stops it, WaitAsync throws and
            // Release is not called for a lock that was never taken.
            await _connectionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_database == null)
                {
                    await InitializeDatabaseAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // Release runs even when initialization throws, so later callers can retry.
                _connectionLock.Release();
            }
        }

        #endregion

        #region Private for MongoDB Features

        /// <summary>
        /// Registers the conventions, then fills _url, _client and _database only where each is
        /// still null, so values set earlier are kept. The awaited completed task means the method
        /// finishes synchronously.
        /// </summary>
        private async Task InitializeDatabaseAsync(CancellationToken cancellationToken = default)
        {
            await Task.CompletedTask.ConfigureAwait(false);

            // SetConvention runs before any collection is used here, so class maps built after
            // this point pick up IgnoreIfNull.
            SetConvention();

            if (_url == null)
            {
                // When no URL was set, the wrapper's URL is recorded in Context's connection
                // string settings under "defaultConnection" and is then adopted as _url.
                Context.CurrentConnectionStringSettings.Add(new System.Configuration.ConnectionStringSettings("defaultConnection", _wrapper.Url.ToString()));
                _url = _wrapper.Url;
            }
            // Logs the URL text once per initialization.
            _logger.LogInformation("MongoDB连接已打开: {Url}", _url.ToString());

            if (_client == null)
            {
                // An existing _client is kept; only a missing one is taken from the wrapper.
                _client = _wrapper.Client;
            }

            if (_database == null)
            {
                // The database name comes from the URL. GetDatabase makes no server round trip, so
                // connection problems first appear on the first command.
                _database = _client.GetDatabase(_url.DatabaseName);
            }
        }

        #endregion

   }
}
