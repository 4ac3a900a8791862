/*
 * Builds LiteDB BsonMapper rules that store DateTime as its 64-bit ToBinary form, TimeSpan as its
 * tick count, and DateTimeOffset as a two-element array of clock ticks and offset ticks. Each type
 * also gets a nullable variant that maps null in both directions. The Register methods are
 * extension methods that change the given mapper and return it, so they can be chained.
 * CreateDateAndTimeMapper chains all three onto a new mapper.
 */
using System;
using LiteDB;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    public static class BsonMapperFactory
    {
        public static BsonMapper CreateDateAndTimeMapper()
        {
            BsonMapper mapper = new();
            return mapper
                .RegisterDateTime()
                .RegisterTimeSpan()
                .RegisterDateTimeOffset();
        }

        public static BsonMapper RegisterDateTime(this BsonMapper mapper)
        {
            // ToBinary packs both the ticks and the DateTimeKind into one long, so FromBinary
            // restores the kind as well as the time.
            mapper.RegisterType<DateTime>(
                value => value.ToBinary(), bson => DateTime.FromBinary(bson.AsInt64));
            // DateTime? is a separate type to the mapper and needs its own handlers: a missing
            // value serializes to null, and BSON null reads back as null.
            mapper.RegisterType(
                SerializeNullableDateTime, DeserializeNullableDateTime);
            return mapper;
        }

        public static BsonMapper RegisterTimeSpan(this BsonMapper mapper)
        {
            // Stores the raw tick count, so one minute is saved as 600000000.
            mapper.RegisterType<TimeSpan>(
                value => value.Ticks,
                bson => TimeSpan.FromTicks(bson.AsInt64));
            mapper.RegisterType(
                SerializeNullableTimeSpan, DeserializeNullableTimeSpan);
            return mapper;
        }

        public static BsonMapper RegisterDateTimeOffset(this BsonMapper mapper)
        {
            // Both lambdas capture this same mapper, because the value is written and read as a
            // long[] through that mapper.
            mapper.RegisterType(
                value => SerializeDateTimeOffset(value, mapper),
                bson => DeserializeDateTimeOffset(bson, mapper));
            mapper.RegisterType(
                value => SerializeNullableDateTimeOffset(value, mapper),
                bson => DeserializeNullableDateTimeOffset(bson, mapper));
            return mapper;
        }

        private static BsonValue? SerializeNullableDateTime(DateTime? value)
        {
            return value.HasValue ? value.Value.ToBinary() : null;
        }

        private static DateTime? DeserializeNullableDateTime(BsonValue bson)
        {
            return bson.IsNull ? null : DateTime.FromBinary(bson.AsInt64);
        }

        private static BsonValue? SerializeNullableTimeSpan(TimeSpan? value)
        {
            return value.HasValue ? value.Value.Ticks : null;
        }

        private static TimeSpan? DeserializeNullableTimeSpan(BsonValue bson)
        {
            return bson.IsNull ? null : TimeSpan.FromTicks(bson.AsInt64);
        }

        private static BsonValue SerializeDateTimeOffset(DateTimeOffset value, BsonMapper mapper)
        {
            // value.Ticks counts the clock time at the offset, not UTC, so the stored offset is
            // needed to rebuild the same value; an offset of +02:00 is stored as 72000000000.
            long[] surrogate = { value.Ticks, value.Offset.Ticks };
            return mapper.Serialize(surrogate);
        }

        private static DateTimeOffset DeserializeDateTimeOffset(BsonValue bson, BsonMapper mapper)
        {
            var surrogate = mapper.Deserialize<long[]>(bson);
            // Relies on the order written above, with clock ticks first and offset ticks second.
            return new(surrogate[0], TimeSpan.FromTicks(surrogate[1]));
        }

        private static BsonValue? SerializeNullableDateTimeOffset(DateTimeOffset? value, BsonMapper mapper)
        {
            // Reuses the non-null layout, so nullable and plain fields share one stored format.
            return value.HasValue ? SerializeDateTimeOffset(value.Value, mapper) : null;
        }

        private static DateTimeOffset? DeserializeNullableDateTimeOffset(BsonValue bson, BsonMapper mapper)
        {
            return bson.IsNull ? null : DeserializeDateTimeOffset(bson, mapper);
        }
    }
}
