using System;

namespace VelraTro.Common.Database
{
    public enum DatabaseType
    {
        MongoDB
    }

    /// <summary>
    /// Names the kind of database a helper serves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DatabaseAttribute : Attribute
    {
        public DatabaseAttribute(DatabaseType databaseType)
        {
            DatabaseType = databaseType;
        }

        public DatabaseType DatabaseType { get; }
    }
}
