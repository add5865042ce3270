/*
 * Builds the database handle for the service and maps each entity type to its collection. A static
 * constructor runs once per process, before any instance is used. It registers custom serializers
 * for BigInteger, nullable BigInteger and DateTime, turns off discriminators for string-keyed
 * dictionaries, and omits null members on write for every type. The instance constructor chooses
 * the database, and DbSet resolves collections from it.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Numerics;
using System.Reflection;
using WelbeRex.Core.Infrastructure.Domain;
using WelbeRex.Core.Infrastructure.Domain.V2;
using WelbeRex.Core.Infrastructure.Domain.V2.Utilities;
using Microsoft.Extensions.Options;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;

namespace WelbeRex.Core.Infrastructure.DocumentDB
{
    public class DocumentDBContext : IDocumentDBContext
    {
        static DocumentDBContext()
        {
            BsonSerializer.RegisterSerializer(typeof(BigInteger), new BigIntegerDbSerializer());
            BsonSerializer.RegisterSerializer(typeof(BigInteger?), new BigIntegerNullableDbSerializer());
            BsonSerializer.RegisterSerializer(typeof(DateTime), new DateTimeDbSerializer());

            BsonSerializer.RegisterDiscriminatorConvention(typeof(System.Collections.Generic.IDictionary<string, object>),
                new NoDiscriminatorConvention());

            var conventionPack = new ConventionPack {new IgnoreIfNullConvention(true)};
            ConventionRegistry.Register("IgnoreIfNullConvention", conventionPack, t => true);
        }

        public DocumentDBContext(IOptions<DocumentDbSettingsModel> dbSettings, string appName = "TestProject")
        {
            var dbName = dbSettings.Value.Name;

            var settings = MongoClientSettings.FromConnectionString(dbSettings.Value.Connection);
            settings.ApplicationName = appName;
            settings.RetryWrites = false;
            // When the connection string names an authentication source other than admin, that
            // source replaces the configured Name as the database.
            if (settings.Credential != null && settings.Credential.Source != "admin")
            {
                dbName = settings.Credential.Source;
            }

            var client = new MongoClient(settings);
            _database = client.GetDatabase(dbName);
        }

        public IMongoCollection<T> DbSet<T>() where T : BaseEntityV2
        {
            // T must carry a TableAttribute, whose Name becomes the collection name; without the
            // attribute, reading Name throws.
            var name = typeof(T).GetCustomAttribute<TableAttribute>(false).Name;
            return _database.GetCollection<T>(name);
        }

        private readonly IMongoDatabase _database;
    }
}
