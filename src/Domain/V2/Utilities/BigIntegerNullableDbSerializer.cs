/*
 * Mirrors BigIntegerDbSerializer for BigInteger?, adding a null branch on each side so that null
 * round-trips as null rather than as a string.
 */
using System.Globalization;
using System.Numerics;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace WelbeRex.Core.Infrastructure.Domain.V2.Utilities
{
    /// <summary>
    /// Stores a nullable BigInteger as its decimal string, and null as BSON null.
    /// </summary>
    public class BigIntegerNullableDbSerializer : SerializerBase<BigInteger?>
    {
        public override BigInteger? Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            // Checks the type before reading. ReadNull consumes the null so the reader moves past
            // the element, which it must do before returning.
            if (context.Reader.GetCurrentBsonType() == BsonType.Null)
            {
                context.Reader.ReadNull();
                return null;
            }
            return BigInteger.Parse(context.Reader.ReadString(), CultureInfo.InvariantCulture);
        }

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, BigInteger? value)
        {
            if (value == null)
            {
                context.Writer.WriteNull();
                return;
            }
            // Past the null return, Value holds the number; 5 × 10^18 is written as
            // "5000000000000000000".
            context.Writer.WriteString(value.Value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
