namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Derives the AES seeds (IV and key) of the cut file entries from their seed texts.
    /// </summary>
    internal static class CutFileStuff
    {
        /// <summary>
        /// Returns <paramref name="length"/> bytes, from <paramref name="offset"/> on, of the SHA-512 hash of
        /// <paramref name="text"/> (at most 64 bytes in all).
        /// </summary>
        internal static byte[] GetSeed(int offset, int length, string text)
        {
            var hash = SHA512.HashData(Encoding.UTF8.GetBytes(text));
            return hash.AsSpan(offset, length).ToArray();
        }
    }
}
