/*
 * Wraps the platform's language branch repository, passing every read and delete straight through
 * to it. After a save, it asks the ContentGraph client to handle indexing for that language
 * according to the branch's Enabled flag. The client is taken from the service locator once, when
 * the wrapper is constructed, so it must be registered before the repository is first resolved.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Core;
using Dalnonix.ContentGraph.Core.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Core
{
    /// <summary>
    /// Intercepts the Episerver Language branch repository to keep all language branch data in sync with 3rd party services
    /// </summary>
    public class InterceptedLanguageBranchRepository : ILanguageBranchRepository
    {
        private readonly ILanguageBranchRepository _defaultRepository;
        private readonly IClient _client;

        public InterceptedLanguageBranchRepository(ILanguageBranchRepository defaultLanguage)
        {
            _defaultRepository = defaultLanguage;
            _client = ServiceLocator.Current.GetInstance<IClient>();
        }

        public LanguageBranch Load(int id)
        {
            return _defaultRepository.Load(id);
        }

        public IList<LanguageBranch> ListAll()
        {
            return _defaultRepository.ListAll();
        }

        public IList<LanguageBranch> ListEnabled()
        {
            return _defaultRepository.ListEnabled();
        }

        public LanguageBranch LoadFirstEnabledBranch()
        {
            return _defaultRepository.LoadFirstEnabledBranch();
        }

        public void Delete(int languageBranchId)
        {
            _defaultRepository.Delete(languageBranchId);
        }

        public void Save(LanguageBranch languageBranch)
        {
            _defaultRepository.Save(languageBranch);
            // Started on the thread pool and not awaited, so Save returns as soon as the default
            // repository has stored the branch; if that store throws, the indexing call is never
            // started.
            Task.Run(() => _client.HandleIndexByLanguageAsync(languageBranch.LanguageID, languageBranch.Enabled));
        }

        public LanguageBranch Load(CultureInfo culture)
        {
            return _defaultRepository.Load(culture);
        }
    }
}
