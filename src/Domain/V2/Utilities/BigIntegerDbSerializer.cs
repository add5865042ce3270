/*
 * Converts BigInteger to and from a BSON string in invariant culture, so the text carries no
 * culture-specific signs or separators and parses the same on any machine. Reading calls
 * ReadString, so the stored field must be a BSON string; a number stored under this field does not
 * read through this serializer.
 */
using System.Globalization;
using System.Numerics;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace WelbeRex.Core.Infrastructure.Domain.V2.Utilities
{
    /// <summary>
    /// Stores a BigInteger as its decimal string, so no digit is lost.
    /// </summary>
    public class BigIntegerDbSerializer : SerializerBase<BigInteger>
    {
        public override BigInteger Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            return BigInteger.Parse(context.Reader.ReadString(), CultureInfo.InvariantCulture);
        }

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, BigInteger value)
        {
            context.Writer.WriteString(value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
