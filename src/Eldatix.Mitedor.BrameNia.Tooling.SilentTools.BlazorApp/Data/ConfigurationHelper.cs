/*
 * Derives repeatable byte arrays from a fixed seed table. The static constructor fills the table
 * once. GetSeed hashes the caller's salt and index with SHA-512 to pick a start offset in the seed
 * and an iteration count, then stretches the picked bytes with PBKDF2. Equal index, length and
 * salt always yield equal bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public static class ConfigurationHelper
{
    private static readonly ReadOnlyCollection<ReadOnlyMemory<byte>> seeds;
    static ConfigurationHelper()
    {
        const int seedCount = 1;
        var list = new List<ReadOnlyMemory<byte>>(seedCount);
        // SetCount creates the single slot so seed0 can refer to it; assigning seed0 below fills
        // the list in place.
        CollectionsMarshal.SetCount(list, seedCount);
        var span = CollectionsMarshal.AsSpan(list);
        ref var seed0 = ref span[0];
        var data = new List<byte>();
        data.AddRange(Guid.Parse("00000000-0000-0000-0000-000000000001").ToByteArray());
        data.AddRange(Guid.Parse("00000000-0000-0000-0000-000000000002").ToByteArray());
        data.AddRange(Guid.Parse("00000000-0000-0000-0000-000000000003").ToByteArray());
        data.AddRange(Guid.Parse("00000000-0000-0000-0000-000000000004").ToByteArray());
        data.AddRange(Guid.Parse("00000000-0000-0000-0000-000000000005").ToByteArray());
        data.AddRange(Guid.Parse("00000000-0000-0000-0000-000000000006").ToByteArray());
        data.AddRange(Guid.Parse("00000000-0000-0000-0000-000000000007").ToByteArray());
        data.AddRange(Guid.Parse("00000000-0000-0000-0000-000000000008").ToByteArray());
        seed0 = new ReadOnlyMemory<byte>(data.ToArray());
        seeds = new ReadOnlyCollection<ReadOnlyMemory<byte>>(list);
    }
    public static byte[] GetSeed(int index, int length, string salt)
    {
        // Only index 0 exists, so any other index throws ArgumentOutOfRangeException from the
        // collection.
        var seedLength = seeds[index].Length;
        byte[] saltBytes = Encoding.UTF8.GetBytes(salt).Concat(BitConverter.GetBytes(index)).ToArray();
        byte[] hash = SHA512.HashData(saltBytes);
        byte[] inputBytes = new byte[length];
        // The first four hash bytes, read as an unsigned number, are reduced modulo the seed
        // length (eight GUIDs, 128 bytes); for example, 300 gives offset 44.
        long fileNameOffset = BitConverter.ToUInt32(hash.ToArray(), 0) % seedLength;
        byte[] seedBytes = seeds[index].ToArray();
        for (int i = 0; i < length; i++)
        {
            // Indexes wrap, so a length above 128 repeats seed bytes.
            inputBytes[i] = seedBytes[(fileNameOffset + i) % seedLength];
        }

        // Iterations range from 1 to 16; a hash byte of 37 gives 37 % 16 + 1 = 6.
        var iterations = hash[index % hash.Length] % 16 + 1;
        using var rdb = new Rfc2898DeriveBytes(inputBytes, hash, iterations, HashAlgorithmName.SHA1);
        return rdb.GetBytes(length);
    }
}
