/*
 * One document sent to _doc/{Id}: its JSON, language routing and the optional hash version and
 * version fragments of the path.
 */
namespace Dalnonix.Query.Base.Api.Models.Internal
{
    public class SendDocOptions
    {
        public string Id { get; set; }
        public string LanguageRouting { get; set; }
        public string HashVersion { get; set; }
        public string Version { get; set; }
        public string DocContent { get; set; }
    }
}
