/*
 * Builds the PreviewUrlHandlerContext for a generated URL. It returns null when the request is
 * outside edit and preview mode or has no content link.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.DataAbstraction;
using EPiServer.Web;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview;

internal sealed class PreviewUrlHandlerContextFactory
{
    private readonly IContentVersionRepository _contentVersionRepository;

    public PreviewUrlHandlerContextFactory(IContentVersionRepository contentVersionRepository)
    {
        _contentVersionRepository = contentVersionRepository;
    }

    internal PreviewUrlHandlerContext Create(UrlGeneratorEventArgs args)
    {
        if (!args.Context.ContextMode.EditOrPreview())
        {
            return null;
        }

        ContentReference cr = args.Context.ContentLink;

        if (ContentReference.IsNullOrEmpty(cr))
        {
            return null;
        }

        // A link without a version (WorkID 0) is swapped for the language's common draft when one
        // exists, e.g. 42 in "en" may become 42_105. Without a language the link stays unversioned
        // and the context gets the invariant culture.
        if (cr.WorkID == 0 && args.Context.Language != null)
        {
            ContentVersion version = _contentVersionRepository.LoadCommonDraft(args.Context.ContentLink, args.Context.Language.Name);

            if (version != null)
            {
                cr = version.ContentLink;
            }
        }

        return new PreviewUrlHandlerContext(cr, args.Context.Language ?? CultureInfo.InvariantCulture, args.Context.ContextMode,
            args.Context.Url.Uri);
    }
}
