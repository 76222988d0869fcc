using MongoDB.Driver;

namespace VelraTro.MongoDB.Core
{
    /// <summary>
    /// The client, and the url it was made from, that connect a helper to its server.
    /// </summary>
    public interface IMongoClientWrapper
    {
        MongoUrl Url { get; }
        IMongoClient Client { get; }
        bool IgnoreCase { get; }
    }

    public class MongoClientWrapper : IMongoClientWrapper
    {
        public MongoClientWrapper(string connectionString, bool ignoreCase)
        {
            Url = new MongoUrl(connectionString);
            Client = new MongoClient(Url);
            IgnoreCase = ignoreCase;
        }

        public MongoUrl Url { get; }
        public IMongoClient Client { get; }
        public bool IgnoreCase { get; }
    }
}
