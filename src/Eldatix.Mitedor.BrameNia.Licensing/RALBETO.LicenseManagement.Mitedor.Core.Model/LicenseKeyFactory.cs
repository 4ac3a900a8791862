/*
 * Derives strings from text: a Base64 SHA-512 digest without '+' or '/', and a short numeric key
 * built from the seed's hash code.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RALBETO.LicenseManagement.Mitedor.Core.Model
{
	public static class LicenseKeyGenerator
	{
		public static string GenerateHash(string licenseKey)
		{
			var algorithm = SHA512.Create();
			// The 64-byte digest encodes to 88 characters ending in "==", which stay.
			return Convert.ToBase64String(algorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey))).Replace("+", "A").Replace("/", "B");
		}

		public static string GenerateKey(string seed)
		{
			var code = seed.GetHashCode().ToString().Replace("-", "1");
			if (code.Length > 10)
			{
				code = code.Substring(0, 10);
			}

			if (code.Length < 10)
			{
				code = (code + code).Substring(0, 10);
			}


			// Example: hash -12345 becomes "112345", doubled and cut to "1123451123"; key1 "3",
			// key2 "1" give "311234511231".
			var key1 = code[3].ToString().Replace("0", "3");
			var key2 = code[7].ToString().Replace("0", "5");
			var phrase = $"{key1}{code}{key2}";
		     return phrase;
		}
	}
}
