using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace BelreVan.Util
{
    public class WinHash
    {
        /// <summary>The NTLM hash of a password: MD4 of its UTF-16LE bytes, as upper-case hex.</summary>
        public static string Ntlm(string password)
        {
            var bytes = Encoding.Unicode.GetBytes(password);
            var md4 = new MD4Digest();
            md4.BlockUpdate(bytes, 0, bytes.Length);
            var hash = new byte[md4.GetDigestSize()];
            md4.DoFinal(hash, 0);
            return BitConverter.ToString(hash).Replace("-", string.Empty);
        }
    }
}
