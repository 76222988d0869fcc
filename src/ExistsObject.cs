/*
 * Deserializes a MongoDB document into only its Id, skipping other fields.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace VelraTro.DataAccess.MongoDB
{
    [BsonIgnoreExtraElements]
    internal class ExistsObject
    {
        public long Id { get; set; }
    }
}
