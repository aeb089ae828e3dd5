using System.Collections.Generic;
using System.Globalization;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;

namespace Dalnonix.Query.Synchronizer.Core
{
    /// <summary>
    /// Decorates the default repository; every call passes through, and only Save adds behaviour.
    /// </summary>
    public class InterceptedLanguageBranchRepository : ILanguageBranchRepository
    {
        private readonly ILanguageBranchRepository _defaultRepository;
        private readonly IClient _client;

        public InterceptedLanguageBranchRepository(ILanguageBranchRepository defaultLanguage)
        {
            _defaultRepository = defaultLanguage;
            // Resolved from the service locator because the interception factory passes only the
            // wrapped repository.
            _client = ServiceLocator.Current.GetInstance<IClient>();
        }

        /// <summary>
        /// Loads a language branch by id.
        /// </summary>
        /// <param name="id">Id of the language branch.</param>
        /// <returns>Found language branch.</returns>
        public LanguageBranch Load(int id)
        {
            return _defaultRepository.Load(id);
        }

        /// <summary>
        /// Gets all language branches from the data store.
        /// </summary>
        /// <returns>All language branches available in the data store.</returns>
        public IList<LanguageBranch> ListAll()
        {
            return _defaultRepository.ListAll();
        }

        /// <summary>
        /// Gets all enabled language branches from the data store.
        /// </summary>
        /// <returns>All enabled language branches available in the data store.</returns>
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
            // Called after the default save, so the index service is told only about a language
            // that was stored. Not awaited; its errors do not reach the caller.
            _client.HandleIndexByLanguageAsync(languageBranch.LanguageID, languageBranch.Enabled);
        }

        public LanguageBranch Load(CultureInfo culture)
        {
            return _defaultRepository.Load(culture);
        }
    }
}
