/*
 * Lists the languages in use across all sites. It loads each site's start page as PageData and
 * collects the cultures of its existing language versions. It returns their culture names, such as
 * "en" or "sv".
 */
using EPiServer;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalnonix.Query.Synchronizer.Core
{
    [ServiceConfiguration(typeof(ISiteLanguagesLoader), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SiteLanguagesLoader : ISiteLanguagesLoader
    {
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly IContentLoader _contentLoader;
        public SiteLanguagesLoader(ISiteDefinitionRepository siteDefinitionRepository, IContentLoader contentLoader)
        {
            _siteDefinitionRepository = siteDefinitionRepository;
            _contentLoader = contentLoader;
        }

        public IEnumerable<string> GetSiteLanguages()
        {
            // A HashSet keeps each culture once, so a language shared by several start pages
            // appears once in the result.
            var languages = new HashSet<CultureInfo>();
            var startPages = _siteDefinitionRepository.List().Select(x => x.StartPage);
            foreach (var startPage in startPages)
            {
                var startPageData = _contentLoader.Get<EPiServer.Core.PageData>(startPage);
                foreach (var language in startPageData.ExistingLanguages)
                {
                    languages.Add(language);
                }
            }
            // The set is filled eagerly. Only the projection to names is deferred until the caller
            // enumerates it.
            return languages.Select(x => x.Name);
        }
    }
}
