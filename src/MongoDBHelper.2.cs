/*
 * Implements the paged, query, update, delete, soft-delete and fetch-by-id operations of IDBHelper
 * against MongoDB, with each entity type T mapped to a collection through GetTableName<T>. Filters
 * come from one of three sources: a JSON condition string with @-placeholders, a condition object
 * passed to BuildFilterDefinition, or a LINQ expression given to Builders<T>.Filter.Where. Results
 * are read either straight into the entity type or through a projection from GetProjection. Every
 * database call checks the shared _clientSession field and uses the session overload when it is
 * set. Query, Update, Delete, LogicDelete and Get call BeginTransaction before reaching the
 * collection.
 */
using VelraTro.Common;
using VelraTro.Model;
using Microsoft.AspNetCore.Routing;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace VelraTro.DataAccess.MongoDB
{
    public partial class MongoDBHelper : IDBHelper
    {
        /// <summary>
        /// 分页查询
        /// </summary>
        /// <typeparam name="TEntity">实体</typeparam>
        /// <typeparam name="TResult">映射类型</typeparam>
        /// <param name="pageIndex">第几页</param>
        /// <param name="pageSize">每页几条数据</param>
        /// <param name="conditions">查询条件</param>
        /// <param name="orderby">排序方式</param>
        /// <param name="paramters">参数</param>
        /// <returns>分页集合</returns>
        public PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, string conditions, string orderby, object paramters = null)
        {
            // The total is counted from the raw conditions and parameter object before any
            // substitution here. When it is zero, the page query is skipped. The count covers all
            // pages, not just the one returned.
            int totalCount = Count<TEntity>(conditions, paramters);
            if (totalCount > 0)
            {
                // Placeholders are filled in only when there are both parameters and a condition
                // string. A parameterless condition string is used exactly as written.
                if (paramters != null && !string.IsNullOrWhiteSpace(conditions))
                {
                    // RouteValueDictionary turns the parameter object's public properties, or an
                    // existing dictionary, into name/value pairs.
                    foreach (var param in new RouteValueDictionary(paramters).OrderByDescending(e => e.Key.Length))
                    {
                        // Each "@Name" placeholder is replaced by the value's JSON text, so a
                        // string becomes a quoted literal, a number stays bare and null becomes
                        // null. Replacement is plain text: "@Id" also matches inside "@IdList", so
                        // longer names are replaced first, as Count does.
                        conditions = conditions.Replace($"@{param.Key}", param.Value?.ToJson() ?? "null");
                    }
                }

                // An empty or whitespace condition string is not valid JSON for a filter, so it
                // becomes an empty filter document.
                if (string.IsNullOrWhiteSpace(conditions))
                {
                    // "{}" matches every document. The string converts implicitly to a filter
                    // definition when passed to Find.
                    conditions = "{}";
                }

                // When TResult is the same type as TEntity, documents are read straight into
                // TResult with no projection. Any other TResult goes through GetProjection.
                if (typeof(TResult).Equals(typeof(TEntity)))
                {
                    // The collection is opened typed as TResult but named after TEntity. This is
                    // only valid because the two types are equal in this branch.
                    var collection = _database.GetCollection<TResult>(GetTableName<TEntity>());
                    if (orderby.HasVal())
                    {
                        // The orderby string converts to a sort definition, so it must be a sort
                        // document. pageIndex is 1-based: page 3 with pageSize 20 skips 40
                        // documents and returns at most the next 20, documents 41 to 60.
                        var rsts = (_clientSession == null ? collection.Find(conditions) : collection.Find(_clientSession, conditions))
                                        .Sort(orderby)
                                        .Skip(pageSize * (pageIndex - 1))
                                        .Limit(pageSize)
                                        .ToList();

                        // The page list holds only this page's documents, together with the
                        // overall totalCount from Count.
                        return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                    }
                    else
                    {
                        // With no orderby, MongoDB guarantees no order, so consecutive pages may
                        // overlap or miss documents between calls.
                        var rsts = (_clientSession == null ? collection.Find(conditions) : collection.Find(_clientSession, conditions))
                                        .Skip(pageSize * (pageIndex - 1))
                                        .Limit(pageSize)
                                        .ToList();

                        return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                    }
                }
                else
                {
                    // The collection is typed by the entity. Only the documents returned are
                    // reshaped into TResult.
                    var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
                    // The projection is what turns stored TEntity documents into TResult, so only
                    // the fields it includes reach the result.
                    var projection = GetProjection<TEntity, TResult>();
                    if (orderby.HasVal())
                    {
                        if (_clientSession != null)
                        {
                            // The find command sorts stored documents on the server, so orderby
                            // may name entity fields that the projection leaves out of TResult.
                            var rsts = collection.Find(_clientSession, conditions)
                                                 .Sort(orderby)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                        else
                        {
                            // Same query as the session branch above, run outside any session.
                            var rsts = collection.Find(conditions)
                                                 .Sort(orderby)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                    }
                    else
                    {
                        if (_clientSession != null)
                        {
                            // Without orderby, the projected page follows whatever order the
                            // server returns.
                            var rsts = collection.Find(_clientSession, conditions)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                        else
                        {
                            var rsts = collection.Find(conditions)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                    }
                }
            }
            else
            {
                // With a zero count, no find is issued. A null item list is passed along with the
                // count, page size and index.
                return new PagedList<TResult>(null, totalCount, pageSize, pageIndex);
            }
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <typeparam name="TEntity">实体</typeparam>
        /// <typeparam name="TResult">映射类型</typeparam>
        /// <param name="pageIndex">第几页</param>
        /// <param name="pageSize">每页几条数据</param>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="orderby">排序方式</param>
        /// <returns>分页集合</returns>
        public PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, object whereConditions, string orderby)
        {
            // The total is counted with the same condition object that is later turned into the
            // page filter.
            int totalCount = Count<TEntity>(whereConditions);
            if (totalCount > 0)
            {
                if (typeof(TResult).Equals(typeof(TEntity)))
                {
                    var collection = _database.GetCollection<TResult>(GetTableName<TEntity>());
                    // The filter is built for TResult because the collection in this branch is
                    // typed as TResult, the same type as TEntity.
                    var filter = BuildFilterDefinition<TResult>(whereConditions);
                    if (orderby.HasVal())
                    {
                        // pageIndex is 1-based here too. Page 1 skips nothing, and page 2 with
                        // pageSize 10 skips 10.
                        var rsts = (_clientSession == null ? collection.Find(filter) : collection.Find(_clientSession, filter))
                                     .Sort(orderby)
                                     .Skip(pageSize * (pageIndex - 1))
                                     .Limit(pageSize)
                                     .ToList();

                        return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                    }
                    else
                    {
                        var rsts = (_clientSession == null ? collection.Find(filter) : collection.Find(_clientSession, filter))
                                     .Skip(pageSize * (pageIndex - 1))
                                     .Limit(pageSize)
                                     .ToList();

                        return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                    }
                }
                else
                {
                    var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
                    // In the projected branch, the filter is built against TEntity, because
                    // conditions apply to stored fields before projection.
                    var filter = BuildFilterDefinition<TEntity>(whereConditions);
                    // GetProjection<TEntity, TResult> decides which entity fields become TResult
                    // members.
                    var projection = GetProjection<TEntity, TResult>();
                    if (orderby.HasVal())
                    {
                        if (_clientSession != null)
                        {
                            // The sort runs on the full stored documents, so it can use fields the
                            // projection drops.
                            var rsts = collection.Find(_clientSession, filter)
                                                 .Sort(orderby)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                        else
                        {
                            var rsts = collection.Find(filter)
                                                 .Sort(orderby)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                    }
                    else
                    {
                        if (_clientSession != null)
                        {
                            var rsts = collection.Find(_clientSession, filter)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                        else
                        {
                            // Unsorted projected page read outside a session, with the same skip
                            // arithmetic as the other branches.
                            var rsts = collection.Find(filter)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                    }
                }
            }
            else
            {
                // Nothing matched, so the same empty-page result is built as in the other
                // overloads.
                return new PagedList<TResult>(null, totalCount, pageSize, pageIndex);
            }
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <typeparam name="TEntity">实体</typeparam>
        /// <typeparam name="TResult">映射类型</typeparam>
        /// <param name="pageIndex">第几页</param>
        /// <param name="pageSize">每页几条数据</param>
        /// <param name="predicate">条件表达式</param>
        /// <param name="orderby">排序方式</param>
        /// <returns>分页集合</returns>
        public PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, Expression<Func<TEntity, bool>> predicate, string orderby)
        {
            // The same expression drives both the count and the filter below, so the total and the
            // pages agree on which documents match.
            int totalCount = Count(predicate);
            if (totalCount > 0)
            {
                // The driver translates the expression into a MongoDB filter. Only expressions it
                // can translate are usable here.
                var filter = Builders<TEntity>.Filter.Where(predicate);
                // Unlike the other overloads, the collection is always typed as TEntity, because
                // the filter built from the expression is a TEntity filter.
                var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
                if (typeof(TResult).Equals(typeof(TEntity)))
                {
                    if (orderby.HasVal())
                    {
                        var rsts = (_clientSession == null ? collection.Find(filter) : collection.Find(_clientSession, filter))
                                        .Sort(orderby)
                                        .Skip(pageSize * (pageIndex - 1))
                                        .Limit(pageSize)
                                        .ToList();

                        // rsts is a List<TEntity>, and the compiler cannot prove that equals
                        // List<TResult>. The typeof check above guarantees the same runtime type,
                        // so the as-cast returns the same list rather than null.
                        return new PagedList<TResult>(rsts as List<TResult>, totalCount, pageSize, pageIndex);
                    }
                    else
                    {
                        var rsts = (_clientSession == null ? collection.Find(filter) : collection.Find(_clientSession, filter))
                                        .Skip(pageSize * (pageIndex - 1))
                                        .Limit(pageSize)
                                        .ToList();

                        // Same cast as in the sorted branch, for the unsorted page.
                        return new PagedList<TResult>(rsts as List<TResult>, totalCount, pageSize, pageIndex);
                    }
                }
                else
                {
                    // For a different TResult, the filter stays on TEntity and only the output is
                    // projected.
                    var projection = GetProjection<TEntity, TResult>();
                    if (orderby.HasVal())
                    {
                        if (_clientSession != null)
                        {
                            // Sorted, projected page inside the session. The skip and limit
                            // arithmetic matches the other overloads.
                            var rsts = collection.Find(_clientSession, filter)
                                                 .Sort(orderby)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                        else
                        {
                            var rsts = collection.Find(filter)
                                                 .Sort(orderby)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                    }
                    else
                    {
                        if (_clientSession != null)
                        {
                            var rsts = collection.Find(_clientSession, filter)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                        else
                        {
                            // Unsorted, projected page read outside a session.
                            var rsts = collection.Find(filter)
                                                 .Project(projection)
                                                 .Skip(pageSize * (pageIndex - 1))
                                                 .Limit(pageSize)
                                                 .ToList();

                            return new PagedList<TResult>(rsts, totalCount, pageSize, pageIndex);
                        }
                    }
                }
            }
            else
            {
                // No match, so no page query is run.
                return new PagedList<TResult>(null, totalCount, pageSize, pageIndex);
            }
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="sql">sql</param>
        /// <param name="param">参数</param>
        /// <param name="commandTimeout">timeout</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>影响行数</returns>
        [Obsolete("MongoDB 未实现该方法")]
        public int Execute(string sql, object param = null, int? commandTimeout = default, CommandType? commandType = default)
        {
            // Every call throws. The Obsolete attribute makes callers see a compile-time warning
            // first.
            throw new NotImplementedException();
        }

        /// <summary>
        /// 查询数据
        /// </summary>
        /// <typeparam name="T">返回结果集类型</typeparam>
        /// <param name="sql">查询类型 为空时可以查询整个集合</param>
        /// <param name="param">参数</param>
        /// <param name="buffered">保留参数</param>
        /// <param name="commandTimeout">timeout</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>结果集</returns>
        public IEnumerable<T> Query<T>(string sql, object param = null, bool buffered = false, int? commandTimeout = default, CommandType? commandType = default)
        {
            // BeginTransaction is called before _clientSession is read, so whatever it sets up is
            // in place before the session check below.
            BeginTransaction();
            // A blank sql string means whole documents of T are returned for the filter built from
            // param. A null param leads into BuildFilterDefinition just like any other value.
            if (string.IsNullOrWhiteSpace(sql))
            {
                var collection = _database.GetCollection<T>(GetTableName<T>());
                // The filter comes from param through the same helper the object-condition paging
                // overload uses.
                var filter = BuildFilterDefinition<T>(param);
                return (_clientSession == null ? collection.Find(filter) : collection.Find(_clientSession, filter))
                        .ToList();
            }
            else
            {
                var collection = _database.GetCollection<T>(GetTableName<T>());
                var filter = BuildFilterDefinition<T>(param);
                // A non-blank sql string is not run as SQL. It is handed to GetProjection<T> as
                // the projection spec, so only the fields it selects are loaded into each T.
                var projection = GetProjection<T>(sql);
                if (_clientSession != null)
                {
                    // There is no skip or limit here. Every matching document is loaded into a
                    // list before returning.
                    return collection.Find(_clientSession, filter)
                                     .Project<T>(projection)
                                     .ToList();
                }
                else
                {
                    return collection.Find(filter)
                                     .Project<T>(projection)
                                     .ToList();
                }
            }
        }

        /// <summary>
        /// 返回IDataReader (MongoDB 未实现该方法) 
        /// </summary>
        /// <param name="strSql">查询SQL</param>
        /// <param name="whereConditions">参数</param>
        /// <returns>IDataReade对象集合</returns>
        [Obsolete("MongoDB 未实现该方法")]
        public IDataReader QueryDataSet(string strSql, object whereConditions = null)
        {
            // Always throws. There is no data reader over MongoDB results.
            throw new NotImplementedException();
        }

        /// <summary>
        /// 根据表名更新记录
        /// </summary>
        /// <typeparam name="T">默认实体</typeparam>
        /// <param name="updateParameters">更新参数</param>
        /// <param name="whereConditions">查询条件</param>
        /// <returns>是否成功</returns>
        public bool Update<T>(object updateParameters, object whereConditions)
        {
            // The update definition is built before anything touches the database. If HasVal
            // rejects it, the method returns false without calling BeginTransaction.
            var update = BuildUpdateDefinition<T>(updateParameters);
            if (update.HasVal())
            {
                BeginTransaction();
                var collection = _database.GetCollection<T>(GetTableName<T>());
                // UpdateMany applies the update to every document matching whereConditions, not
                // just the first.
                var result = (_clientSession == null ? collection.UpdateMany(BuildFilterDefinition<T>(whereConditions), update) :
                                                       collection.UpdateMany(_clientSession, BuildFilterDefinition<T>(whereConditions), update));
                // The order of these checks matters: reading ModifiedCount from an unacknowledged
                // result throws, so IsAcknowledged is tested first. Documents that matched but
                // already held the new values are not counted, so such an update returns false.
                return (result.IsAcknowledged && result.ModifiedCount > 0);
            }
            // False here means no update definition was produced, which is different from a write
            // that changed nothing.
            return false;
        }

        /// <summary>
        /// 根据表名更新记录
        /// </summary>
        /// <typeparam name="T">默认实体</typeparam>
        /// <param name="updateParameters">更新参数</param>
        /// <param name="predicate">查询条件</param>
        /// <returns>是否成功</returns>
        public bool Update<T>(object updateParameters, Expression<Func<T, bool>> predicate)
        {
            // The update parameters go through the same builder as the object-condition overload,
            // so both overloads accept the same shape of update.
            var update = BuildUpdateDefinition<T>(updateParameters);
            if (update.HasVal())
            {
                BeginTransaction();
                var collection = _database.GetCollection<T>(GetTableName<T>());
                // The expression is translated into a filter and every matching document is
                // updated.
                var result = (_clientSession == null ? collection.UpdateMany(Builders<T>.Filter.Where(predicate), update) :
                                                       collection.UpdateMany(_clientSession, Builders<T>.Filter.Where(predicate), update));
                // Returns true when at least one document actually changed. A call that matches
                // nothing returns false.
                return (result.IsAcknowledged && result.ModifiedCount > 0);
            }
            return false;
        }

        /// <summary>
        /// 删除一条记录
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="entity">实体</param>
        /// <returns>是否成功</returns>
        public bool Delete<T>(T entity)
        {
            // A null entity is rejected before any database work, because the id filter is built
            // from it.
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // GetIdFilter derives the key filter from the entity instance itself.
            var filter = GetIdFilter(entity);

            BeginTransaction();
            var collection = _database.GetCollection<T>(GetTableName<T>());
            // DeleteOne removes at most one document, even if the filter were to match several.
            var result = (_clientSession == null ? collection.DeleteOne(filter) : collection.DeleteOne(_clientSession, filter));

            // Reading DeletedCount from an unacknowledged result throws, so IsAcknowledged is
            // checked first. Zero deleted, for example when the id no longer exists, returns
            // false.
            return (result.IsAcknowledged && result.DeletedCount > 0);
        }

        /// <summary>
        /// 删除一条记录
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="id">主键ID</param>
        /// <returns>是否成功</returns>
        public bool Delete<T>(object id)
        {
            // The id is turned into a key filter for T, the same way Get and LogicDelete do.
            var filter = GetIdFilter<T>(id);

            BeginTransaction();
            var collection = _database.GetCollection<T>(GetTableName<T>());
            var result = (_clientSession == null ? collection.DeleteOne(filter) : collection.DeleteOne(_clientSession, filter));

            return (result.IsAcknowledged && result.DeletedCount > 0);
        }

        /// <summary>
        /// 删除一条记录
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="predicate">查找条件表达式</param>
        /// <returns>是否成功</returns>
        public bool Delete<T>(Expression<Func<T, bool>> predicate)
        {
            BeginTransaction();
            var collection = _database.GetCollection<T>(GetTableName<T>());
            // Only one document is removed, even when the predicate matches many. The one chosen
            // among several matches is not specified.
            var result = (_clientSession == null ? collection.DeleteOne(Builders<T>.Filter.Where(predicate)) : collection.DeleteOne(_clientSession, Builders<T>.Filter.Where(predicate)));
            return (result.IsAcknowledged && result.DeletedCount > 0);
        }

        /// <summary>
        /// 逻辑删除一条记录
        /// IsDel = 1, ModifyBy，MongoDB 不增加新字段
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="id">主键ID</param>
        /// <param name="userId">操作人ID</param>
        /// <returns>是否成功</returns>
        public bool LogicDelete<T>(object id, object userId = null)
        {
            // Collects only the field names that exist on T, so the update never writes fields the
            // entity type lacks.
            IDictionary<string, object> updateParameters = new Dictionary<string, object>();
            // T must have a public parameterless constructor, or Activator throws. The instance is
            // used only so RouteValueDictionary can list T's public property names.
            var tmp = new RouteValueDictionary(Activator.CreateInstance<T>());
            // Each known flag name present on T is set to true. A type that declares more than one
            // of these names gets all of them set.
            if (tmp.ContainsKey("IsDel"))
            {
                updateParameters.Add("IsDel", true);
            }

            if (tmp.ContainsKey("IsDeleted"))
            {
                updateParameters.Add("IsDeleted", true);
            }

            if (tmp.ContainsKey("IsDelete"))
            {
                updateParameters.Add("IsDelete", true);
            }

            // The user is recorded only when userId is a non-blank string and T has the field. For
            // example, an int 42 is skipped, while "u1" on a type with Mby sets Mby.
            if (userId.HasVal() &&
                userId is string &&
                !string.IsNullOrWhiteSpace(userId.ToString()) &&
                tmp.ContainsKey("Mby"))
            {
                updateParameters.Add("Mby", userId);
            }

            // The same rule applies to ModifyBy. A type with both Mby and ModifyBy gets userId
            // written to both.
            if (userId.HasVal() &&
                userId is string &&
                !string.IsNullOrWhiteSpace(userId.ToString()) &&
                tmp.ContainsKey("ModifyBy"))
            {
                updateParameters.Add("ModifyBy", userId);
            }

            // The target document is chosen by id alone. Other fields play no part in the match.
            var filter = GetIdFilter<T>(id);
            // When T has none of the flag or user fields, updateParameters stays empty, and HasVal
            // on the resulting definition decides whether anything is written.
            var update = BuildUpdateDefinition<T>(updateParameters);
            if (update.HasVal())
            {
                BeginTransaction();
                var collection = _database.GetCollection<T>(GetTableName<T>());
                // UpdateOne changes only the single document with this id.
                var result = (_clientSession == null ? collection.UpdateOne(filter, update) :
                                                       collection.UpdateOne(_clientSession, filter, update));
                // A document whose flags are already true, and whose user fields are unchanged,
                // counts as not modified, so a repeat soft delete returns false.
                return (result.IsAcknowledged && result.ModifiedCount > 0);
            }
            return false;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <typeparam name="TKey">主键Key</typeparam>
        /// <typeparam name="TEntity">实体模型</typeparam>
        /// <typeparam name="TResult">映射实体</typeparam>
        /// <param name="id">主键ID</param>
        /// <returns>单体实例</returns>
        public TResult Get<TKey, TEntity, TResult>(TKey id)
        {
            // The key filter is built for TEntity, since the stored documents have the entity's
            // shape even when TResult differs.
            var filter = GetIdFilter<TEntity>(id);
            BeginTransaction();
            var collection = _database.GetCollection<TEntity>(GetTableName<TEntity>());
            // Limit 1 keeps the server from returning more than one document for the id.
            var options = new FindOptions<TEntity, TResult>()
            {
                Limit = 1,
            };
            // The find reads documents into TResult. No projection is set in the options, so the
            // mapping is left to the driver.
            var task = (_clientSession == null ? collection.FindAsync<TResult>(filter, options) :
                                                 collection.FindAsync<TResult>(_clientSession, filter, options));
            // GetAwaiter().GetResult() blocks the calling thread and rethrows the original
            // exception rather than an AggregateException. When no document matches,
            // FirstOrDefault gives default(TResult), which is null for reference types.
            return task.GetAwaiter().GetResult().FirstOrDefault();
        }
    }
}
