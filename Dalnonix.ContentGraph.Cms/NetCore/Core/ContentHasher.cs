/*
 * Fingerprints serialized content as the CRC-32 of its UTF-8 bytes, Base64-encoded, so two
 * serializations can be compared by a short string.
 */
using System;
using System.IO.Hashing;
using System.Text;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    internal static class ContentHasher
    {
        private static readonly UTF8Encoding Encoding = new();

        private static string CreateHash(string? contentJson)
        {
            if (contentJson is null)
            {
                // Null gives an empty string, which never equals a real hash: the 4 CRC-32 bytes
                // always encode to 8 characters.
                return string.Empty;
            }

            return Convert.ToBase64String(Crc32.Hash(Encoding.GetBytes(contentJson)));
        }

        public static string FromJson(string? json) => CreateHash(json);
    }
}
