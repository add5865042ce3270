using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace WelbeRex.Core.Infrastructure.Domain.V2
{
    public abstract class BaseEntityV2
    {
        // Stored as an ObjectId in _id, so the driver generates one when a model is inserted without it.
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
    }
}
