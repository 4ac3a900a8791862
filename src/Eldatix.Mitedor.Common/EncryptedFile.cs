using System;
using System.IO;
using System.Security.Cryptography;

namespace Eldatix.Mitedor.Common;

/// <summary>
/// AES (CBC) encrypted files and streams: iv is 16 bytes, key 16, 24 or 32 bytes. The last block is padded with
/// zeros, which a reader of text trims off. Disposing the returned stream disposes the underlying stream.
/// </summary>
public static class EncryptedFile
{
    /// <summary>
    /// A file name that does not reveal the original one: the hex SHA-256 of it.
    /// </summary>
    public static string GenerateHashedFileName(string fileName)
    {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fileName))).ToLowerInvariant();
    }

    public static CryptoStream ReadFile(string path, byte[] iv, byte[] key)
    {
        return ReadStream(File.OpenRead(path), iv, key);
    }

    public static CryptoStream ReadStream(Stream stream, byte[] iv, byte[] key)
    {
        using var aes = CreateAes(iv, key);
        return new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read);
    }

    public static CryptoStream OpenFileForWrite(string path, byte[] iv, byte[] key, FileMode fileMode)
    {
        return OpenStreamForWrite(new FileStream(path, fileMode, FileAccess.Write), iv, key);
    }

    public static CryptoStream OpenStreamForWrite(Stream stream, byte[] iv, byte[] key)
    {
        using var aes = CreateAes(iv, key);
        return new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write);
    }

    private static Aes CreateAes(byte[] iv, byte[] key)
    {
        var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.Zeros;
        aes.Key = key;
        aes.IV = iv;
        return aes;
    }
}
