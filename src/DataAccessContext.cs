using System;
using System.Collections.Generic;
using System.Configuration;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// The state one unit of data access shares with its helper.
    /// </summary>
    public interface IDataAccessContext
    {
        IDBHelper DB { get; set; }
        bool UseTransaction { get; set; }
        Exception Exception { get; set; }
        IList<ConnectionStringSettings> CurrentConnectionStringSettings { get; }
    }

    public class DataAccessContext : IDataAccessContext
    {
        public IDBHelper DB { get; set; }
        public bool UseTransaction { get; set; }
        public Exception Exception { get; set; }
        public IList<ConnectionStringSettings> CurrentConnectionStringSettings { get; } = new List<ConnectionStringSettings>();
    }

    /// <summary>
    /// A failure recorded on the context that still lets the transaction commit.
    /// </summary>
    public class NotRollBackException : Exception
    {
        public NotRollBackException(string message) : base(message) { }
    }
}
