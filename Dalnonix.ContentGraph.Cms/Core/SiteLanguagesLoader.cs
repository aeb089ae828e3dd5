/*
 * Collects the culture names of every language that exists on any site's start page. Each start
 * page listed by ISiteDefinitionRepository is loaded as PageData through a loader obtained by
 * invoking the ServiceAccessor. Its ExistingLanguages are added to a HashSet, which drops repeats.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Dalnonix.ContentGraph.Cms.Core
{
    [ServiceConfiguration(typeof(ISiteLanguagesLoader), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SiteLanguagesLoader : ISiteLanguagesLoader
    {
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly ServiceAccessor<IContentLoader> _contentLoader;

        public SiteLanguagesLoader(ISiteDefinitionRepository siteDefinitionRepository,
            ServiceAccessor<IContentLoader> contentLoader)
        {
            _siteDefinitionRepository = siteDefinitionRepository;
            _contentLoader = contentLoader;
        }

        public IEnumerable<string> GetSiteLanguages()
        {
            var languages = new HashSet<CultureInfo>();

            var startPages = _siteDefinitionRepository.List().Select(x => x.StartPage);
            foreach (var startPage in startPages)
            {
                var startPageData = _contentLoader.Invoke().Get<PageData>(startPage);
                foreach (var language in startPageData.ExistingLanguages)
                {
                    languages.Add(language);
                }
            }

            // For example, one start page in en and sv plus another in en give "en" and "sv" once
            // each, in an order that follows the HashSet and is not fixed. The Select is lazy, but
            // the set is already filled when the method returns.
            return languages.Select(x => x.Name);
        }
    }
}
