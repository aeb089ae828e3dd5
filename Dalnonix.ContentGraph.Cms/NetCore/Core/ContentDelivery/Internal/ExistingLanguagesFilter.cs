/*
 * Adds to a content model the languages in which its content exists, each with a canonical URL for
 * that language. It does this only during content graph conversion, and languages already on the
 * model are kept without duplicates.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using System;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentDelivery.Internal
{
    [ServiceConfiguration(typeof(IContentApiModelFilter), Lifecycle = ServiceInstanceScope.Transient)]
    public class ExistingLanguagesFilter : IContentApiModelFilter
    {
        private readonly IContentLoader _contentLoader;
        private readonly IUrlResolver _urlResolver;

        /// <summary>
        /// Used when the filter is created without injection; the dependencies come from the global
        /// service locator.
        /// </summary>
        public ExistingLanguagesFilter()
            : this(ServiceLocator.Current.GetInstance<IContentLoader>(), ServiceLocator.Current.GetInstance<IUrlResolver>())
        {
        }

        public ExistingLanguagesFilter(
            IContentLoader contentLoader,
            IUrlResolver urlResolver)
        {
            _contentLoader = contentLoader;
            _urlResolver = urlResolver;
        }

        public void Filter(ContentApiModel contentApiModel, ConverterContext converterContext)
        {
            if (converterContext is not ContentGraphConverterContext)
            {
                return;
            }
            // A missing model, link or id, or an id of 0, leaves the model untouched.
            if (contentApiModel?.ContentLink?.Id is null or 0)
            {
                return;
            }

            if (!_contentLoader.TryGet(contentApiModel.ContentLink.ToContentReference(), out IContent content))
            {
                return;
            }

            // Content that is not localizable, or that has no language list, adds nothing.
            if (content is not ILocalizable localizable || localizable.ExistingLanguages is null)
            {
                return;
            }

            // Existing entries are preserved; a null list is first replaced with an empty one.
            contentApiModel.ExistingLanguages ??= new System.Collections.Generic.List<LanguageModel>();
            foreach (var languageBranch in localizable.ExistingLanguages)
            {
                // Names are compared ignoring case, so an existing "EN" entry blocks adding "en".
                if (!contentApiModel.ExistingLanguages.Any(l => l.Name.Equals(languageBranch.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // The URL is resolved for the version-less reference in the branch's language.
                    // ForceCanonical makes it the canonical address.
                    contentApiModel.ExistingLanguages.Add(new ContentLanguageModel
                    {
                        DisplayName = languageBranch.DisplayName,
                        Name = languageBranch.Name,
                        Link = _urlResolver.GetUrl(content.ContentLink.ToReferenceWithoutVersion(), languageBranch.Name, new UrlResolverArguments { ForceCanonical = true })
                    });
                }
            }
        }

        public Type HandledContentApiModel => typeof(ContentApiModel);
    }
}
