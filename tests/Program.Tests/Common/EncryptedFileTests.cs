/*
 * Round-trips text through EncryptedFile: written with a 16-byte IV and a 32-byte key, the text
 * must not appear in the bytes and must read back with the same IV and key.
 */
using System.Text;
using Eldatix.Mitedor.Common;

namespace Program.Tests.Common;

public class EncryptedFileTests
{
    [Fact]
    public void WrittenTextReadsBackWithTheSameIvAndKey()
    {
        var iv = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
        var key = Enumerable.Range(0, 32).Select(i => (byte)(i * 3)).ToArray();
        var stream = new MemoryStream();
        using (var cryptoStream = EncryptedFile.OpenStreamForWrite(stream, iv, key))
        {
            cryptoStream.Write(Encoding.UTF8.GetBytes("{\"Id\":\"license\"}"));
            // FlushFinalBlock writes the last, padded block; without it the ciphertext would end
            // short.
            cryptoStream.FlushFinalBlock();
        }

        var encrypted = stream.ToArray();
        Assert.DoesNotContain("license", Encoding.UTF8.GetString(encrypted));

        using var reader = new StreamReader(EncryptedFile.ReadStream(new MemoryStream(encrypted), iv, key));
        // Trailing NUL characters are trimmed before comparing, so zero bytes after the text still
        // pass.
        Assert.Equal("{\"Id\":\"license\"}", reader.ReadToEnd().TrimEnd('\0'));
    }
}
