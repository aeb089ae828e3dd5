/*
 * Subclasses the content API URL resolver service only to switch the supplied ContentApiOptions to
 * absolute URLs.
 */
using EPiServer.ContentApi.Core.Configuration;
using EPiServer.ContentApi.Core.Internal;
using EPiServer.Web.Routing;

namespace Dalnonix.ContentGraph.Cms.NetCore.Workarounds;

// Needed to ForceAbsolute to get complete url from published content link, this can be
// used to get a location of an image block uploaded on `Assets`
internal class ContentGraphUrlResolverService : UrlResolverService
{
    public ContentGraphUrlResolverService(IUrlResolver urlResolver, ContentApiOptions options) : base(urlResolver, options)
    {
        // This runs after the base constructor has already received the same options object.
        options.ForceAbsolute = true;
    }
}
