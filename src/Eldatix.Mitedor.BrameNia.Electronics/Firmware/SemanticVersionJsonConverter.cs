/*
 * Lets System.Text.Json read and write NuGet SemanticVersion values as JSON strings. Reading
 * parses the string token, and writing emits ToFullString, which keeps prerelease labels and build
 * metadata.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System;
using System.Text;
using NuGet.Versioning;

namespace Eldatix.Mitedor.BrameNia.Electronics.Firmware
{
    internal class SemanticVersionJsonConverter : JsonConverter<SemanticVersion>
    {
        public override SemanticVersion Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Text that is not a valid version makes SemanticVersion.Parse throw, so
            // deserialization fails.
            return SemanticVersion.Parse(reader.GetString());
        }

        public override void Write(
            Utf8JsonWriter writer,
            SemanticVersion value,
            JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToFullString());
        }
    }
}
