/*
 * Decrypts a configuration stream, checks its embedded signature against a fixed P-521 public key
 * and, on success, deserializes the protobuf Config and any type-specific payload it carries. The
 * two constants feed both steps: they seed the decryption IV and key and form the public key's
 * coordinates. GetPassword and CheckValidTime are extensions for the Config that
 * CreateAndVerifyFromStream returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ProtoBuf;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Configuration;
public static class ConfigImport
{
    #region Static Fields

    // A P-521 public key made here, its private half kept nowhere: no config verifies, every signed config is refused
    const string X = "AERvX/nawQU0bT613dEyrVchcwD5eEKl7v4Y8oC/b+m5wxFC6g/nP8ZwMTQZwZUQo4vtJyVId+ynaXk/QbPhTTm4";
    /// <summary>
    /// Y is also the Y coordinate of the public point, and with "key" appended it seeds the
    /// decryption key.
    /// </summary>
    const string Y = "AK6uH0oI2JpTRF3TW5qSesW/nFtABUD4Mi/mlftD+Zfz45+zxFrzUlJQB9judd2V4vipf+twP2Zz79jSD+Iw/Yey";

    #endregion

    #region Public Methods

	/// <summary>
    /// Create cleartext stream and verify the configuration from input stream
    /// </summary>
    /// <param name="inputStream">Input stream</param>
    /// <param name="configuration">Configuration</param>
    /// <returns>Configuration result</returns>
    public static ConfigImportResult CreateAndVerifyFromStream(Stream inputStream,
                                                               out Config? configuration)
    {
        ConfigImportResult result = ConfigImportResult.NotSet;
        configuration = null;

        // The IV is the first 16 bytes of the SHA-512 digest of X followed by "iv", so every file
        // uses the same IV.
        byte[]? iv = SHA512.HashData(Encoding.ASCII.GetBytes(X + "iv"))
            .Take(16)
            .ToArray();

        // SHA-512 yields 64 bytes, so Take(32) here and Take(16) above always get their full
        // count.
        byte[]? key = SHA512.HashData(Encoding.ASCII.GetBytes(Y + "key"))
            .Take(32)
            .ToArray();

        // Encrypted
        using (BinaryReader? enc = new BinaryReader(EncryptedFile.ReadStream(inputStream, iv, key)))
        {
            // The decrypted layout is a 32-bit length, the config bytes, a 32-bit length and the
            // signature bytes. Only ProtoException becomes a status. A stream too short for a
            // length prefix or a negative length throws out of the method.
            try
            {
                // Clear Config part
                var configLength = enc.ReadInt32();
                var conf = enc.ReadBytes(configLength);

                // public signature
                var signatureLength = enc.ReadInt32();
                var signature = enc.ReadBytes(signatureLength);

                // The signature covers only the serialized config bytes, and they are parsed only
                // after it verifies.
                if (VerifySignature(conf, signature))
                {
                    configuration = Serializer.Deserialize<Config>(new ReadOnlySpan<byte>(conf));
                    // Specific data is decoded only when SpecificConfigIdMap knows the GUID and
                    // SpecificBytes is non-empty. An unknown GUID still ends in Success, with
                    // SpecificConfig left as the main deserialization set it.
                    if (configuration.SpecificConfigTypeGuid.HasValue)
                    {
                        if (SpecificConfigIdMap.IdMap.TryGetValue(configuration.SpecificConfigTypeGuid.Value, out var specificFileType))
                        {
                            if (configuration.SpecificBytes?.Length > 0)
                            {
                                using var stream = new MemoryStream(configuration.SpecificBytes);
                                configuration.SpecificConfig = (ISpecificConfig)Serializer.Deserialize(specificFileType, stream)!;
                            }
                        }
                    }
                    result = ConfigImportResult.Success;
                }
                else
                {
                    result = ConfigImportResult.InvalidSignature;
                }
            }
            catch (ProtoException)
            {
                result = ConfigImportResult.InvalidFormat;
            }
            // Every path that reaches here has set Success, InvalidSignature or InvalidFormat, so
            // NotSet is not returned.
            return result;
        }
    }

    /// <summary>
    /// Use public key to verify signature of provided data and signature
    /// </summary>
    /// <param name="dataBytes">Data to verify</param>
    /// <param name="signatureBytes">Signature to verify</param>
    /// <returns>More or less mathematical truth</returns>
    public static bool VerifySignature(byte[] dataBytes, byte[] signatureBytes)
    {
        // Static in code as X509 and Asymmetrics uses these points of ECCPublicKeyBlob (Just to avoid PEM/Certificate format)
        var x = Convert.FromBase64String(X);
        var y = Convert.FromBase64String(Y);

        // The point carries no private key, so this instance can only verify.
        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP521,
            Q = new ECPoint
            {
                X = x,
                Y = y
            }
        };

        using var ecc = ECDsa.Create(parameters);

        // VerifyData hashes with SHA-512 and by default expects the IEEE P1363 r-then-s signature
        // form, not DER. A mismatch returns false.
        return ecc.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA512);
    }

    public static string GetPassword(this Config configuration)
    {
        // A missing ConfigId falls back to the default Guid, so all such configs share one
        // password. The 64-byte digest encodes to 88 Base64 characters, so Substring(0, 6) always
        // fits and keeps 36 bits.
        return Convert.ToBase64String(SHA512.HashData(configuration.ConfigId.GetValueOrDefault().ToByteArray())).Substring(0, 6);
    }

    public static bool CheckValidTime(this Config configuration)
    {
        // The bounds are inclusive, so a time equal to ValidFrom or ValidTo passes. DateTime
        // comparison ignores Kind, so the stored values must be UTC.
        if (configuration.ValidFrom != null && DateTime.UtcNow < configuration.ValidFrom)
        {
            return false;
        }

        if (configuration.ValidTo != null && DateTime.UtcNow > configuration.ValidTo)
        {
            return false;
        }

        // A config is refused while the local clock reads earlier than its LastModified time.
        if (configuration.LastModified != null && DateTime.UtcNow < configuration.LastModified)
        {
            return false;
        }

        return true;
    }
    #endregion
}
