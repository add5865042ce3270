/*
 * Hands out the MongoDB collection for each entity type derived from BaseEntityV2.
 */
using MongoDB.Driver;
using WelbeRex.Core.Infrastructure.Domain.V2;

namespace WelbeRex.Core.Infrastructure.DocumentDB
{
    public interface IDocumentDBContext
    {
        IMongoCollection<T> DbSet<T>() where T : BaseEntityV2;
    }
}
