/*
 * Collects the languages that exist on the start page of every defined site and returns their
 * culture names, for example "en" and "sv". The HashSet removes duplicates, so a language shared
 * by several sites or start pages appears once. The content loader is obtained through its
 * accessor on each lookup.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Dalnonix.Query.Synchronizer.Core
{
    [ServiceConfiguration(typeof(ISiteLanguagesLoader), Lifecycle = ServiceInstanceScope.Transient)]
    public class SiteLanguagesLoader : ISiteLanguagesLoader
    {
        private readonly ISiteDefinitionRepository _siteDefinitionRepository;
        private readonly ServiceAccessor<IContentLoader> _contentLoader;

        public SiteLanguagesLoader(
            ISiteDefinitionRepository siteDefinitionRepository,
            ServiceAccessor<IContentLoader> contentLoader)
        {
            _siteDefinitionRepository = siteDefinitionRepository;
            _contentLoader = contentLoader;
        }

        public IEnumerable<string> GetSiteLanguages()
        {
            var languages = new HashSet<System.Globalization.CultureInfo>();

            foreach (var startPageId in _siteDefinitionRepository.List().Select(x => x.StartPage))
            {
                foreach (var lang in _contentLoader().Get<EPiServer.Core.PageData>(startPageId).ExistingLanguages)
                {
                    languages.Add(lang);
                }
            }

            return languages.Select(x => x.Name);
        }
    }
}
