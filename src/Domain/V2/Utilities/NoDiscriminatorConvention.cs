/*
 * Makes the driver write no type tag into documents and always deserialize them as the declared
 * type, so an instance of a subclass reads back as its base type.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization.Conventions;

namespace WelbeRex.Core.Infrastructure.Domain.V2.Utilities
{
    /// <summary>
    /// Writes no discriminator and always reads the nominal type.
    /// </summary>
    public class NoDiscriminatorConvention : IDiscriminatorConvention
    {
        public string ElementName => null;

        public Type GetActualType(IBsonReader bsonReader, Type nominalType)
        {
            return nominalType;
        }

        public BsonValue GetDiscriminator(Type nominalType, Type actualType)
        {
            return null;
        }
    }
}
