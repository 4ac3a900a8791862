/*
 * Converts blob entries to and from byte arrays and reads typed values out of entries keyed by id.
 * Writing runs every entry through one BlobWriter in the given order. GetBlobEntries and
 * GetBlobVersion read with a BlobReader from the start of the bytes. GetBlobEntries can change the
 * version kept in the static BlobDataSpecification when the first entry holds it. The GetValue and
 * GetValueOrNull lookups return a value only when the entry's type is exactly BlobEntry<T>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    public static class BlobEntryExtensions
    {
        public static byte[] GetBytes(this IBlobEntry blobEntry)
        {
            // The parameterless writer is expected to write to a MemoryStream; otherwise the cast
            // below throws InvalidCastException. ToArray runs before the using disposes the
            // writer.
            using var blobWriter = new BlobWriter();
            blobWriter.Write(blobEntry);
            return ((MemoryStream)blobWriter.BaseStream).ToArray();
        }
        
        public static byte[] GetBytes(this IEnumerable<IBlobEntry> blobEntries)
        {
            using var blobWriter = new BlobWriter();
            foreach (var blobEntry in blobEntries)
            {
                blobWriter.Write(blobEntry);
            }

            return ((MemoryStream)blobWriter.BaseStream).ToArray();
        }

        /// <summary>
        /// Places the specification's own bytes at offset 0 of an array of fullBlobLength and fills
        /// the rest. CopyTo throws ArgumentException if the specification is longer than
        /// fullBlobLength.
        /// </summary>
        public static byte[] GetBytes(this IBlobSpecification blobSpecification, uint fullBlobLength, byte defaultValue = 0xFF)
        {
            var result = new byte[fullBlobLength];
            var bytes = blobSpecification.GetBytes();
            bytes.CopyTo(result, 0);
            // A new byte array is already all zero, so a default of 0 needs no loop. With 5
            // specification bytes, a length of 8 and 0xFF, indices 5 to 7 become 0xFF.
            if (defaultValue != 0)
            {
                for (var i = bytes.Length; i < result.Length; i++)
                {
                    result[i] = defaultValue;
                }
            }
            return result;
        }

        public static void WriteToStream(this IEnumerable<IBlobEntry> blobEntries, System.IO.Stream output)
        {
            using var blobWriter = new BlobWriter(output);
            foreach (var blobEntry in blobEntries)
            {
                blobWriter.Write(blobEntry);
            }
        }
        
        public static List<IBlobEntry> GetBlobEntries(byte[] byteArray)
        {
            var result = new List<IBlobEntry>();
            using var blobReader = new BlobReader(byteArray);
            // Only the first entry is checked for the version id; a version entry later in the
            // bytes is added like any other.
            if (blobReader.ReadBlobEntry(out var blobEntry))
            {
                if (blobEntry.Id == BlobDataSpecification.BLOB_ID_VERSION)
                {
                    if (blobEntry is BlobEntryInt blobEntryInt)
                    {
                        Log.Write(LogLevel.Debug, $"Changing blob version from {BlobDataSpecification.CurrentVersion} to {blobEntryInt.Value} from GetBlobEntries()");
                        // The version is changed before the remaining entries are read. It is not
                        // restored, so it stays in BlobDataSpecification after this method
                        // returns.
                        BlobDataSpecification.ChangeVersionToRead(blobEntryInt.Value);
                    }
                }

                result.Add(blobEntry);
            }

            while (blobReader.ReadBlobEntry(out var nextBlobEntry))
            {
                result.Add(nextBlobEntry);
            }

            return result;
        }

        /// <summary>
        /// Reads the first entry of the blob byte array and returns its value as the blob version.
        /// The blob version id value will be stored in blob id entry 10; otherwise -1 is returned.
        /// </summary>
        public static int GetBlobVersion(byte[] byteArray)
        {
            var result = -1;
            using var blobReader = new BlobReader(byteArray);

            if (blobReader.ReadBlobEntry(out var blobEntry) && blobEntry.Id == BlobDataSpecification.BLOB_ID_VERSION)
            {
                if (blobEntry is BlobEntryInt blobEntryInt)
                {
                    result = blobEntryInt.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Empty marker types: C# overloads cannot differ by generic constraint alone, so the two
        /// GetValueOrNull overloads take these as distinct optional parameter types whose argument
        /// is never read.
        /// </summary>
        public class RequireStruct<T> where T : struct
        {
        }

        public class RequireClass<T> where T : class
        {
        }

        public static T GetValue<T>(this IDictionary<ushort, IBlobEntry> dictionary, ushort id)
        {
            if (dictionary.TryGetValue(id, out var blobEntry))
            {
                // The match is on the exact closed type BlobEntry<T>, so asking for a type other
                // than the one stored gives the same default and warning as a missing id.
                if (blobEntry is BlobEntry<T> blobEntryT)
                {
                    return blobEntryT.Value;
                }
            }

            // The warning names the id's key from BlobIdTypeMap when the map has the id, else
            // "unknown".
            Log.Write(LogLevel.Warning, $"Could not find Blob id in dictionary: {id}, {(BlobDataSpecification.BlobIdTypeMap.TryGetValue(id, out var mapEntry) ? (object)mapEntry.Key : "unknown")}");
            return default;
        }

        public static T GetValue<T>(this IBlobEntry genericBlobEntry)
        {
            // Unlike the dictionary overload, a null entry or a type mismatch returns default with
            // no log.
            if (genericBlobEntry is BlobEntry<T> blobEntry)
            {
                return blobEntry.Value;
            }

            return default;
        }

        /// <summary>
        /// Restricts the function to only accept a value type parameter.
        /// </summary>
        public static T? GetValueOrNull<T>(this IDictionary<ushort, IBlobEntry> dictionary, ushort id, RequireStruct<T>? missing = null) where T : struct
        {
            if (dictionary.TryGetValue(id, out var blobEntry))
            {
                if (blobEntry is BlobEntry<T> blobEntryT)
                {
                    return blobEntryT.Value;
                }
            }

            Log.Write(LogLevel.Warning, $"Could not find Blob id in dictionary: {id}, {(BlobDataSpecification.BlobIdTypeMap.TryGetValue(id, out var mapEntry) ? (object)mapEntry.Key : "unknown")}");
            // Returning null lets callers tell a missing or mistyped entry from a stored zero,
            // which the dictionary GetValue cannot do for value types.
            return null;
        }

        /// <summary>
        /// Restricts the function to only accept a referring parameter. The determination of nullability is left to the calling code.
        /// </summary>
        public static T? GetValueOrNull<T>(this IDictionary<ushort, IBlobEntry> dictionary, ushort id, RequireClass<T>? missing = null) where T : class
        {
            if (dictionary.TryGetValue(id, out var blobEntry))
            {
                if (blobEntry is BlobEntry<T> blobEntryT)
                {
                    return blobEntryT.Value;
                }
            }

            Log.Write(LogLevel.Warning, $"Could not find Blob id in dictionary: {id}, {(BlobDataSpecification.BlobIdTypeMap.TryGetValue(id, out var mapEntry) ? (object)mapEntry.Key : "unknown")}");
            return null;
        }
    }
}
