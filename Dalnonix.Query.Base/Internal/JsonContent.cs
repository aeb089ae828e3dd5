/*
 * Request body of a JSON string, sent as UTF-8 with media type application/json and a utf-8
 * charset.
 */
using System.Net.Http;
using System.Text;

namespace Dalnonix.Query.Base.Internal
{
    internal class JsonContent : StringContent
    {
        public const string JsonMediaType = "application/json";

        public JsonContent(string json)
          : base(json, Encoding.UTF8, JsonMediaType)
        {
        }
    }
}
