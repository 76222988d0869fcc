using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace VelraTro.DataAccess
{
    public static class ObjectExtentions
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropertiesCache = new ConcurrentDictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// False for null, a blank string and an empty sequence; true otherwise.
        /// </summary>
        public static bool HasVal(this object value)
        {
            if (value == null) return false;
            if (value is string text) return !string.IsNullOrWhiteSpace(text);
            if (value is IEnumerable items) return items.Cast<object>().Any();
            return true;
        }

        /// <summary>
        /// The public instance properties of the type, read once per type.
        /// </summary>
        public static PropertyInfo[] GetPropertiesCache(this Type type)
        {
            return PropertiesCache.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance));
        }
    }
}
