/*
 * Finds which content languages are in use by listing the versions of every content item below the
 * root page and collecting their language branches. The scan stops early once every enabled
 * language has been seen.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Constants = Dalnonix.ContentGraph.Cms.Configuration.Internal.Constants;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public class LanguagesResolver : ILanguagesResolver
    {
        private readonly ILanguageBranchRepository _languageBranchRepository;
        private readonly IContentProviderManager _contentProviderManager;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly QueryOptions _ogOptions;

        public LanguagesResolver(
            ILanguageBranchRepository languageBranchRepository, 
            IContentProviderManager contentProviderManager, 
            IContentVersionRepository contentVersionRepository,
            IOptions<QueryOptions> ogOptionsAccessor)
        {
            _languageBranchRepository = languageBranchRepository;
            _contentProviderManager = contentProviderManager;
            _contentVersionRepository = contentVersionRepository;
            _ogOptions = ogOptionsAccessor.Value;
        }

        public IEnumerable<string> GetUsedLanguages()
        {
            // Collects all descendants of the root page; their versions are then listed using the
            // sync mode from the options.
            var refs = _contentProviderManager.GetChildrenRecursive(ContentReference.RootPage);
            var coreContentVersions = _contentVersionRepository.List(refs, _ogOptions.ContentVersionSyncMode);

            // Holds the culture names of enabled branches, for example "en" and "sv", and serves
            // only the early-exit check.
            var availableLanguages = _languageBranchRepository
                .ListEnabled()
                .Select(l => l.Culture.Name)
                .ToHashSet();

            var usedLanguages = new HashSet<string>();

            foreach (var result in coreContentVersions)
            {
                // A version with an empty language branch is not counted as a language.
                if (result.LanguageBranch == "")
                {
                    continue;
                }

                // Stops scanning as soon as every enabled language has been found; e.g. with 3
                // enabled languages, the loop ends once all 3 of them have occurred.
                if (usedLanguages.Add(result.LanguageBranch) && availableLanguages.IsSubsetOf(usedLanguages))
                {
                    //if we have added all available languages, we can return.
                    return availableLanguages;
                }
            }

            // Reached when some enabled language never occurred. The set can also hold branches
            // that are not enabled: with {en, sv} enabled and versions en, fr, en, the result is
            // {en, fr}.
            return usedLanguages;
        }
    }
}
