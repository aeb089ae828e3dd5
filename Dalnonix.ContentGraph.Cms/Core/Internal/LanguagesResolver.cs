/*
 * Returns the culture names of the enabled language branches, with repeats removed by the hash
 * set; blank names are not filtered here, which the intercepted repository does itself.
 */
using EPiServer.DataAbstraction;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public class LanguagesResolver : ILanguagesResolver
    {
        private readonly ILanguageBranchRepository _languageBranchRepository;

        public LanguagesResolver(ILanguageBranchRepository languageBranchRepository)
        {
            _languageBranchRepository = languageBranchRepository;
        }

        public IEnumerable<string> GetUsedLanguages()
            => _languageBranchRepository.ListEnabled().Select(l => l.Culture.Name).ToHashSet();
    }
}
