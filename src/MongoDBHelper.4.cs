/*
 * Turns entity types and loosely typed parameter objects into MongoDB driver definitions:
 * collection names, id filters, equality filters, $set updates and projections. Parameters arrive
 * either as an IDictionary<string, object> or as any object whose public properties
 * RouteValueDictionary reads into name/value pairs. Attributes are matched by type name rather
 * than by type identity, so any attribute class named TableAttribute or KeyAttribute qualifies.
 * The id property is the first property that carries such a key attribute or is named Id in any
 * casing.
 */
using VelraTro.MongoDB.Core;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace VelraTro.DataAccess.MongoDB
{
    public partial class MongoDBHelper : IDBHelper
    {
        public string GetTableName<T>()
        {
            var type = typeof(T);
            var tableName = type.Name;
            var tableAttr = type.GetCustomAttributes(true).FirstOrDefault
            (
                attr => attr.GetType().Name == typeof(System.ComponentModel.DataAnnotations.Schema.TableAttribute).Name
            );
            // Name is required. When Schema is present it is prefixed with no separator, so Schema
            // "dbo" and Name "Users" give "dboUsers". Without a usable attribute the CLR type name
            // is kept.
            if (null != tableAttr && !string.IsNullOrWhiteSpace(((dynamic)tableAttr).Name)) tableName = string.IsNullOrWhiteSpace(((dynamic)tableAttr).Schema) ? ((dynamic)tableAttr).Name : $"{((dynamic)tableAttr).Schema}{((dynamic)tableAttr).Name}";

            return tableName;
        }

        private FilterDefinition<T> GetIdFilter<T>(T value)
        {
            var idProperty = typeof(T).GetPropertiesCache().FirstOrDefault(p =>
                    p.GetCustomAttributes(true).Any(attr => attr.GetType().Name == typeof(System.ComponentModel.DataAnnotations.KeyAttribute).Name) ||
                    p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)
                );

            var id = idProperty.GetValue(value);
            // An ObjectId id targets the stored _id field. Any other id is matched against the
            // property's own name, and a null id matches BsonNull.
            return id is ObjectId ? Builders<T>.Filter.Eq("_id", id ?? BsonNull.Value) : Builders<T>.Filter.Eq(idProperty.Name, id ?? BsonNull.Value);
        }

        private FilterDefinition<T> GetIdFilter<T>(object value)
        {
            var idProperty = typeof(T).GetPropertiesCache().FirstOrDefault(p =>
                    p.GetCustomAttributes(true).Any(attr => attr.GetType().Name == typeof(System.ComponentModel.DataAnnotations.KeyAttribute).Name) ||
                    p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)
                );

            // Makes the same choice as the overload above, but it is driven by the supplied value
            // instead of a property read. The id property's name is used only for values that are
            // not an ObjectId.
            return value is ObjectId ? Builders<T>.Filter.Eq("_id", value ?? BsonNull.Value) : Builders<T>.Filter.Eq(idProperty.Name, value ?? BsonNull.Value);
        }

        private FilterDefinition<T> BuildFilterDefinition<T>(object filter)
        {
            if (null == filter) return Builders<T>.Filter.Empty;
            var items = new List<FilterDefinition<T>>() { };
            var dic = filter as IDictionary<string, object> ?? new Microsoft.AspNetCore.Routing.RouteValueDictionary(filter);
            foreach (var item in dic)
            {
                // Null values are skipped, so they never constrain the query. A whitespace-only
                // string, however, becomes an equality test against null.
                if (null != item.Value)
                {
                    var propertyName = item.Key;
                    // Any ObjectId value is treated as an _id match whatever its key, so { OwnerId
                    // = someObjectId } filters on _id.
                    if (item.Value is ObjectId) propertyName = "_id";
                    items.Add
                    (
                        Builders<T>.Filter.Eq(propertyName, item.Value is string str ? string.IsNullOrWhiteSpace(str) ? null : item.Value : item.Value)
                    );
                }
            }

            // All conditions are ANDed together. An input that is empty or all null yields the
            // empty filter, which matches every document.
            return items.Any() ? Builders<T>.Filter.And(items) : Builders<T>.Filter.Empty;
        }

        private UpdateDefinition<T> BuildUpdateDefinition<T>(object updateParameters)
        {
            // Returns null rather than an empty update when nothing applies, and it does the same
            // at the end when no key survives.
            if (null == updateParameters) return null;
            var items = new List<UpdateDefinition<T>>() { };
            var dic = updateParameters as IDictionary<string, object> ?? new Microsoft.AspNetCore.Routing.RouteValueDictionary(updateParameters);
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var idProperty = properties.FirstOrDefault(p => p.GetCustomAttribute<System.ComponentModel.DataAnnotations.KeyAttribute>() != null || p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
            foreach (var item in dic)
            {
                if (null != item.Value)
                {
                    var propertyName = item.Key;
                    // ObjectId values and the id property are never set, so document identity is
                    // left unchanged.
                    if (item.Value is ObjectId) continue;
                    if (null == idProperty || !idProperty.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Keys are matched without regard to case and rewritten to the property's
                        // declared casing. Keys with no matching property are dropped silently.
                        var property = properties.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
                        if (property != null)
                            items.Add
                            (
                                Builders<T>.Update.Set(property.Name, item.Value is string str ? string.IsNullOrWhiteSpace(str) ? null : item.Value : item.Value)
                            );
                    }
                }
            }

            return items.Any() ? Builders<T>.Update.Combine(items) : null;
        }

        private ProjectionDefinition<TEntity, TResult> GetProjection<TEntity, TResult>()
        {
            var projection = Builders<TEntity>.Projection;
            var items = new List<ProjectionDefinition<TEntity>>() { };
            var resultType = typeof(TResult);
            var entityPropertyNames = GetEntityPropertyNames<TEntity>();
            var properties = resultType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var property in properties)
            {
                // Only result properties that also exist on the entity, ignoring case, are
                // included. For example, TResult { Name, Total } over an entity that has only Name
                // projects Name alone.
                if (entityPropertyNames.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                {
                    items.Add(projection.Include(property.Name));
                }
            }

            // Returns null instead of an empty projection when no names overlap.
            return items.Count > 0 ? projection.Combine(items) : null;
        }
    }
}
