/*
 * Declares the data-access helper as families of overloads: list, top, paged, single get, count,
 * exists, raw command, insert, update, delete and logic delete. Most families take three filter
 * shapes, each in sync and async forms: filter text with @name parameters, a condition object
 * whose properties are matched, or a predicate over the entity. TEntity decides which records are
 * searched and TResult the type each one is read back as, so the tests read Person records as the
 * narrower PersonName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using VelraTro.Model;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// The data-access helper's public contract, reached by code holding the context through context.DB.
    /// </summary>
    public interface IDBHelper : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Read-only state, with Transaction exposed as a plain object.
        /// </summary>
        object Transaction { get; }
        bool IsOpenedTransaction { get; }
        bool IsDisposed { get; }

        /// <summary>
        /// Commit takes an optional action, and each of the three transaction steps has an async
        /// twin taking a cancellation token.
        /// </summary>
        void Open();
        void BeginTransaction();
        void Commit(Action action = null);
        void RollBack();
        Task BeginTransactionAsync(CancellationToken cancellationToken = default);
        Task CommitAsync(Action action = null, CancellationToken cancellationToken = default);
        Task RollBackAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// In the tests the name is the class name, Person for Person, or a [Table] attribute's
        /// schema and name joined, crmItems for Items in crm.
        /// </summary>
        string GetTableName<T>();

        IEnumerable<TResult> GetList<TEntity, TResult>(string conditions = "", object parameters = default(object));
        IEnumerable<TResult> GetList<TEntity, TResult>(object whereConditions, int? commandTimeout = null);
        /// <summary>
        /// Size caps the number returned after sorting, and in the tests a size of 0 returns every
        /// match. orderBy is either a JSON sort document such as {Age:-1} or words such as Age
        /// desc, _id, where a name without desc sorts ascending.
        /// </summary>
        IEnumerable<TResult> GetList<TEntity, TResult>(int size, string orderBy, string conditions = "", object parameters = default(object));
        IEnumerable<TResult> GetList<TEntity, TResult>(int size, string orderBy, object whereConditions, int? commandTimeout = null);
        IEnumerable<TResult> GetList<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "");
        IEnumerable<TResult> GetList<TEntity, TResult>(int size, Expression<Func<TEntity, bool>> predicate, string orderby = "");
        Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(string conditions = "", object parameters = null, CancellationToken cancellationToken = default);
        Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(object whereConditions, int? commandTimeout = null, CancellationToken cancellationToken = default);
        Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "", CancellationToken cancellationToken = default);
        Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, Expression<Func<TEntity, bool>> predicate, string orderby = "", CancellationToken cancellationToken = default);
        Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, string orderBy, string conditions = "", object parameters = null, CancellationToken cancellationToken = default);
        Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, string orderBy, object whereConditions, int? commandTimeout = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// top plays the part of size here: null returns every match in orderby order, and 1 keeps
        /// only the first.
        /// </summary>
        Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(object whereConditions, string orderby, int? top = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Passing a CancellationToken as the second argument binds this overload rather than the
        /// commandTimeout one, and both types need a parameterless constructor.
        /// </summary>
        Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(object whereConditions, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new();
        /// <summary>
        /// Top overloads put size after the order. The text form takes its parameters object before
        /// the conditions text, the reverse of the list overloads, and the object form's orderBy
        /// may be left null.
        /// </summary>
        Task<IEnumerable<TResult>> GetListTopAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby, int size, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new();
        Task<IEnumerable<TResult>> GetListTopAsync<TEntity, TResult>(object parameters, string conditions, string orderBy, int size, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new();
        Task<IEnumerable<TResult>> GetListTopAsync<TEntity, TResult>(object whereConditions, int size, string orderBy = null, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new();

        /// <summary>
        /// pageIndex counts from 1. Over ids 1 to 5 in _id order, page 2 of size 2 holds ids 3 and
        /// 4, and RecordCount is 5, the whole match count rather than the page's. No match gives an
        /// empty Items list.
        /// </summary>
        PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, string conditions, string orderby, object paramters = null);
        PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, object whereConditions, string orderby);
        PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, Expression<Func<TEntity, bool>> predicate, string orderby);
        Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, string conditions, string orderby, object paramters = null, CancellationToken cancellationToken = default);
        Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, object whereConditions, string orderby, CancellationToken cancellationToken = default);
        Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, Expression<Func<TEntity, bool>> predicate, string orderby, CancellationToken cancellationToken = default);
        /// <summary>
        /// PagedListAsync puts the filter first and defaults to page 1 of 10, while
        /// GetPagedListAsync takes every argument in order and needs parameterless constructors.
        /// </summary>
        Task<PagedList<TResult>> PagedListAsync<TEntity, TResult>(string conditions, object paramters = null, int pageIndex = 1, int pageSize = 10, string orderby = null, CancellationToken cancellationToken = default(CancellationToken));
        Task<PagedList<TResult>> PagedListAsync<TEntity, TResult>(object whereConditions, int pageIndex = 1, int pageSize = 10, string orderby = null, CancellationToken cancellationToken = default(CancellationToken));
        Task<PagedList<TResult>> PagedListAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, int pageIndex = 1, int pageSize = 10, string orderby = null, CancellationToken cancellationToken = default(CancellationToken));
        Task<PagedList<TResult>> GetPagedListAsync<TEntity, TResult>(string conditions, object paramters, int pageIndex, int pageSize, string orderby, CancellationToken cancellationToken = default)
            where TEntity : new()
            where TResult : new();

        /// <summary>
        /// Get returns the first record in orderBy order, or null when nothing matches: the age-30
        /// people ordered {_id:-1} give 3. The key overload finds the record whose Id equals the
        /// key.
        /// </summary>
        TResult Get<TKey, TEntity, TResult>(TKey id);
        TResult Get<TEntity, TResult>(object whereConditions, string orderBy, int? commandTimeout = null);
        TResult Get<TResult>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null);
        TResult Get<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "");
        Task<TResult> GetAsync<TKey, TEntity, TResult>(TKey id, CancellationToken cancellationToken = default);
        Task<TResult> GetAsync<TEntity, TResult>(object whereConditions, string orderBy, int? commandTimeout = null, CancellationToken cancellationToken = default);
        Task<TResult> GetAsync<TResult>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default);
        Task<TResult> GetAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby, CancellationToken cancellationToken = default);

        /// <summary>
        /// Count and Exists take the same filter shapes as the list overloads. The string-only
        /// Count and CountAsync are not tied to an entity type.
        /// </summary>
        int Count<T>(string conditions, object parameters = null);
        int Count<T>(object whereConditions);
        int Count<T>(Expression<Func<T, bool>> predicate);
        int Count(string strSql, object whereConditions = null);
        Task<int> CountAsync<T>(string conditions, object parameters = null, CancellationToken cancellationToken = default);
        Task<int> CountAsync(string strSql, object whereConditions = null, CancellationToken cancellationToken = default);
        Task<int> CountAsync<T>(object whereConditions, CancellationToken cancellationToken = default);
        Task<int> CountAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);

        bool Exists<T>(string conditions, object parameters = null);
        bool Exists<T>(object whereConditions);
        bool Exists<T>(Expression<Func<T, bool>> predicate);
        Task<bool> ExistsAsync<TEntity>(string conditions, object parameters, CancellationToken cancellationToken = default);
        Task<bool> ExistsAsync<TEntity>(object whereConditions, CancellationToken cancellationToken = default);
        Task<bool> ExistsAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

        int Execute(string sql, object param = null, int? commandTimeout = default, CommandType? commandType = default);
        Task<int> ExecuteAsync(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Query&lt;T&gt; reads a field list such as "Name, Age" with a condition object, and
        /// unlisted fields keep their defaults. A null list returns whole records.
        /// </summary>
        IEnumerable<T> Query<T>(string sql, object param = null, bool buffered = false, int? commandTimeout = default, CommandType? commandType = default);
        /// <summary>
        /// QueryAsync runs one command document instead. Writes give an empty list, count gives one
        /// number, and a command returning no records, such as ping, gives null.
        /// </summary>
        Task<IEnumerable<T>> QueryAsync<T>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default);
        IDataReader QueryDataSet(string strSql, object whereConditions = null);
        Task<IDataReader> QueryDataSetAsync(string strSql, object whereConditions = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// The single insert returns the new record's key as TKey, while the array form returns
        /// none.
        /// </summary>
        Task<TKey> InsertAsync<TKey, T>(T entity, object cby = null, CancellationToken cancellationToken = default) where T : IDataEntity;
        Task InsertAsync<TKey, T>(T[] entities, object cby = null, CancellationToken cancellationToken = default) where T : IDataEntity;

        /// <summary>
        /// updateParameters holds the fields to set, and whereConditions or the predicate picks the
        /// records, as in setting Title where Id is 1.
        /// </summary>
        bool Update<T>(object updateParameters, object whereConditions);
        bool Update<T>(object updateParameters, Expression<Func<T, bool>> predicate);
        Task<bool> UpdateAsync<T>(T entity, object mby = null, CancellationToken cancellationToken = default);
        Task<bool> UpdateAsync<T>(object updateParameters, object whereConditions, CancellationToken cancellationToken = default);
        Task<bool> UpdateAsync<T>(object updateParameters, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);

        /// <summary>
        /// With T given, an argument of type T binds the entity overload, and anything else, such
        /// as a long key, binds the id overload. The text form with {} matches every record.
        /// </summary>
        bool Delete<T>(T entity);
        bool Delete<T>(object id);
        bool Delete<T>(Expression<Func<T, bool>> predicate);
        Task<bool> DeleteAsync<T>(T entity, CancellationToken cancellationToken = default);
        Task<bool> DeleteAsync<T>(object id, CancellationToken cancellationToken = default);
        Task<bool> DeleteAsync<T>(string conditions, object parameters = null, CancellationToken cancellationToken = default);
        Task<bool> DeleteAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);

        /// <summary>
        /// Logic-delete forms take a key or an entity and an optional user id.
        /// </summary>
        bool LogicDelete<T>(object id, object userId = null);
        Task<bool> LogicDeleteAsync<T>(T entity, object userId = null, CancellationToken cancellationToken = default);
        Task<bool> LogicDeleteAsync<T>(object id, object userId = null, CancellationToken cancellationToken = default);
    }
}
