/*
 * Holds a 32-bit CRC of content JSON so serializations can be compared without keeping the text.
 */
using System;
using System.IO.Hashing;
using System.Text;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    internal class ContentHash
    {
        private int _value;

        private ContentHash(string contentJson)
        {
            _value = CreateHash(contentJson);
        }

        private int CreateHash(string contentJson)
        {
            // The four CRC-32 bytes of the UTF-8 text are read as one int; almost any change to
            // the text alters it.
            return BitConverter.ToInt32(Crc32.Hash(new UTF8Encoding().GetBytes(contentJson)));
        }

        public static ContentHash FromJson(string json)
        {
            return new ContentHash(json);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ContentHash other)) return false;
            return _value == other._value;
        }
    }
}
