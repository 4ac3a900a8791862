/*
 * Builds an import container by hand, in the layout ConfigImport reads, and expects a signature
 * from a key other than its own to give InvalidSignature and no config. The IV and key come from
 * ConfigImport's private constants X and Y, read through reflection, so the container decrypts and
 * only the signature check can fail.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
using Eldatix.Mitedor.Common;
using ProtoBuf;

namespace Program.Tests.ClientBackend;

public class ConfigImportTests
{
    [Fact]
    public void SignedConfigWithSignatureNotOfTheKeyIsRefused()
    {
        // The container as ConfigImport reads it: encrypted with the IV and key from its public key's X and Y, holding
        // the config and a signature, here made with a key of this test.
        string PublicKeyPart(string name) =>
            (string)typeof(ConfigImport).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
        // The IV is the first 16 bytes of a 64-byte SHA-512 hash; the key below takes the first 32
        // bytes of another.
        var iv = SHA512.HashData(Encoding.ASCII.GetBytes(PublicKeyPart("X") + "iv")).Take(16).ToArray();
        var key = SHA512.HashData(Encoding.ASCII.GetBytes(PublicKeyPart("Y") + "key")).Take(32).ToArray();
        var configStream = new MemoryStream();
        Serializer.Serialize(configStream, new Config { ConfigId = Guid.NewGuid(), ConfigValidityNumber = 1 });
        var config = configStream.ToArray();
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP521);
        var signature = otherKey.SignData(config, HashAlgorithmName.SHA512);

        var container = new MemoryStream();
        using (var cryptoStream = EncryptedFile.OpenStreamForWrite(container, iv, key))
        using (var writer = new BinaryWriter(cryptoStream))
        {
            // Each part is written length first, as an int, then its bytes.
            writer.Write(config.Length);
            writer.Write(config);
            writer.Write(signature.Length);
            writer.Write(signature);
            writer.Flush();
            // FlushFinalBlock writes the padded last block; the container bytes are read only
            // after both streams close.
            cryptoStream.FlushFinalBlock();
        }

        var result = ConfigImport.CreateAndVerifyFromStream(new MemoryStream(container.ToArray()), out var imported);

        Assert.Equal(ConfigImportResult.InvalidSignature, result);
        Assert.Null(imported);
    }
}
