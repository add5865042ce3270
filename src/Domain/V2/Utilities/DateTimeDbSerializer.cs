using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace WelbeRex.Core.Infrastructure.Domain.V2.Utilities
{
    /// <summary>
    /// Stores a DateTime as a BSON date. A value of Unspecified kind is taken as UTC rather than
    /// shifted by the machine's time zone; values are read back as UTC.
    /// </summary>
    public class DateTimeDbSerializer : SerializerBase<DateTime>
    {
        public override DateTime Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            return BsonUtils.ToDateTimeFromMillisecondsSinceEpoch(context.Reader.ReadDateTime());
        }

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                : value.ToUniversalTime();
            context.Writer.WriteDateTime(BsonUtils.ToMillisecondsSinceEpoch(utc));
        }
    }
}
