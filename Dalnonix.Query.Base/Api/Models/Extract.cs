/*
 * Media extraction: the binary sent (Base64 in JSON) and the text the service extracted from it.
 */
namespace Dalnonix.Query.Base.Api.Models
{
    public class ExtractData
    {
        public byte[] Data { get; set; }
    }

    public class Extract
    {
        public string Content { get; set; }
    }
}
