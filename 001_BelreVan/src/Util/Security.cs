/*
 * Protects and unprotects strings with Windows DPAPI in current-user scope, using entropy rebuilt
 * from the P arrays on each access. EncryptWithCompression pairs with DecryptCompressedString,
 * which gzip the UTF-16 bytes inside the protected blob. EncryptString pairs with DecryptString,
 * which protect the UTF-16 bytes directly. Both decrypt methods return an empty string on any
 * failure, while the encrypt methods return null for null input. The SecureString helpers convert
 * in both directions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace BelreVan.Util
{
	public class Security
	{
		/// <summary>
		/// These arrays are read only through Entropy, which passes each through XorToString.
		/// </summary>
		static uint[] P1 = new uint[] { 0u, 0u, 0u, 0u };
		static uint[] P2 = new uint[] { 0u, 0u };
		static uint[] P3 = new uint[] { 0u, 0u, 0u };
		static uint[] P4 = new uint[] { 0u, 0u, 0u, 0u };
		static uint[] P5 = new uint[] { 0u, 0u, 0u };
		static uint[] P6 = new uint[] { 0u, 0u, 0u, 0u };
		static uint[] P7 = new uint[] { 0u, 0u };

		static byte[] Entropy
		{
			get
			{
				// The seven strings are joined with single spaces and encoded as UTF-16. Protect
				// and Unprotect must receive identical bytes, so changing any array or this format
				// makes earlier output undecryptable.
				var parts = $"{XorToString(P1)} {XorToString(P2)} {XorToString(P3)} {XorToString(P4)} {XorToString(P5)} {XorToString(P6)} {XorToString(P7)}";
				return Encoding.Unicode.GetBytes(parts);
			}
		}

		public static string EncryptString(SecureString input)
		{
			if (input == null)
				return null;
			return Convert.ToBase64String(ProtectedData.Protect(
				Encoding.Unicode.GetBytes(ToInsecureString(input)),
				Entropy,
				DataProtectionScope.CurrentUser));
		}

		public static string DecryptString(string encryptedData)
		{
			try
			{
				if (string.IsNullOrEmpty(encryptedData))
					return string.Empty;

				var decryptedData = ProtectedData.Unprotect(
					Convert.FromBase64String(encryptedData),
					Entropy,
					DataProtectionScope.CurrentUser);
				return Encoding.Unicode.GetString(decryptedData);
			}
			catch
			{
				return string.Empty;
			}
		}

		public static string EncryptWithCompression(string input)
		{
			if (input == null)
				return null;

			byte[] compressedBytes;
			using (var ms = new MemoryStream())
			{
				// leaveOpen keeps ms usable after the gzip stream is disposed, and that disposal
				// flushes the gzip footer before ToArray.
				using (var gzStream = new GZipStream(ms, CompressionMode.Compress, true))
				{
					var b = Encoding.Unicode.GetBytes(input);
					gzStream.Write(b, 0, b.Length);
				}
				compressedBytes = ms.ToArray();
			}

			return Convert.ToBase64String(ProtectedData.Protect(
				compressedBytes,
				Entropy,
				DataProtectionScope.CurrentUser));
		}

		public static string DecryptCompressedString(string encryptedCompressedData)
		{
			try
			{
				if (string.IsNullOrEmpty(encryptedCompressedData))
					return string.Empty;

				var decryptedBytes = ProtectedData.Unprotect(
					Convert.FromBase64String(encryptedCompressedData),
					Entropy,
					DataProtectionScope.CurrentUser);

				using (var inputStream = new MemoryStream(decryptedBytes))
				using (var gzStream = new GZipStream(inputStream, CompressionMode.Decompress))
				using (var outputStream = new MemoryStream())
				{
					gzStream.CopyTo(outputStream);
					// Decodes as UTF-16 to match the encoding used by EncryptWithCompression.
					return Encoding.Unicode.GetString(outputStream.ToArray());
				}
			}
			catch
			{
				return string.Empty;
			}
		}

		public static SecureString ToSecureString(string input)
		{
			if (input == null)
				return null;

			var secure = new SecureString();
			foreach (var c in input)
			{
				secure.AppendChar(c);
			}

			// The returned value becomes read-only, so callers cannot append to it.
			secure.MakeReadOnly();
			return secure;
		}

		public static string ToInsecureString(SecureString input)
		{
			string returnValue = string.Empty;
			// The unmanaged BSTR copy is zeroed and freed in finally, even if the conversion
			// throws.
			var ptr = Marshal.SecureStringToBSTR(input);
			try
			{
				returnValue = Marshal.PtrToStringBSTR(ptr);
			}
			finally
			{
				Marshal.ZeroFreeBSTR(ptr);
			}
			return returnValue;
		}

		private static string XorToString(uint[] input)
		{
			var charArr = new char[input.Length];

			for (var i = 0; i < input.Length; i++)
			{
				// Each element is XORed with the array length before the cast; e.g. a four-element
				// array XORs every value with 4.
				charArr[i] = (char)(input[i] ^ input.Length);
			}

			return new string(charArr);
		}
	}
}
