using System;
using System.Collections.Generic;
using System.Linq;

namespace VelraTro.Model
{
    /// <summary>
    /// One page of records and the total the query matched.
    /// </summary>
    public class PagedList<T>
    {
        public PagedList(IEnumerable<T> items, int totalCount, int pageSize, int pageIndex) : this(items, pageIndex, pageSize)
        {
            RecordCount = totalCount;
        }

        public PagedList(IEnumerable<T> items, int pageIndex, int pageSize)
        {
            Items = items?.ToList() ?? new List<T>();
            PageIndex = pageIndex;
            PageSize = pageSize;
        }

        public PagedList(IEnumerable<T> items, long total) : this(items, 0, 0)
        {
            RecordCount = (int)total;
        }

        public List<T> Items { get; }
        public int PageIndex { get; }
        public int PageSize { get; }
        public int RecordCount { get; set; }
    }

    /// <summary>
    /// A stored entity: its key and the time it was created.
    /// </summary>
    public interface IDataEntity
    {
        long Id { get; }
        DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// Names the entity's audit and soft-delete members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AttributeMap : Attribute
    {
        public string CreateBy { get; set; }
        public string UpdateBy { get; set; }
        public string UpdateTime { get; set; }
        public string IsDeleted { get; set; }
    }

    /// <summary>
    /// Marks a type for dependency registration.
    /// </summary>
    public interface IDependency
    {
    }
}
