using System;
using System.Linq;
using Microsoft.AspNetCore.Routing;
using MongoDB.Bson;

namespace VelraTro.DataAccess.MongoDB
{
    public static class Sort
    {
        /// <summary>
        /// Blank text gives null (no sort). A JSON sort document is kept as it is; the form
        /// "Name desc, Age" becomes {Name:-1, Age:1}. ignoreCase says whether asc and desc are
        /// read ignoring case.
        /// </summary>
        public static string FormatString(string orderby, bool ignoreCase)
        {
            if (string.IsNullOrWhiteSpace(orderby)) return null;
            if (orderby.TrimStart().StartsWith("{")) return orderby;

            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var sort = new BsonDocument();
            foreach (var words in orderby.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(e => e.Length > 0))
            {
                sort[words[0]] = words.Length > 1 && "desc".Equals(words[1], comparison) ? -1 : 1;
            }
            return sort.ToJson();
        }
    }

    public static class Query
    {
        /// <summary>
        /// Reads the filter text as a BSON document filter.
        /// </summary>
        public static global::MongoDB.Driver.FilterDefinition<T> Deserialize<T>(string text)
        {
            return BsonDocument.Parse(text);
        }
    }

    public static class RouteValue
    {
        /// <summary>
        /// Replaces each "@name" in the text, longest name first, with the JSON form of the
        /// parameter's value, or null. A null param leaves the text as it is.
        /// </summary>
        public static string Format(string text, object param)
        {
            if (param == null) return text;
            foreach (var item in new RouteValueDictionary(param).OrderByDescending(e => e.Key.Length))
            {
                text = text.Replace("@" + item.Key, item.Value?.ToJson() ?? "null");
            }
            return text;
        }
    }
}
