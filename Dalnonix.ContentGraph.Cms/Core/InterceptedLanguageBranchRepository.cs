/*
 * Wraps the platform's ILanguageBranchRepository so that saving a language as disabled also closes
 * that language's index through IClient. Every read, delete and save is passed straight to the
 * wrapped repository, and only Save adds an extra step. LanguageBranchInitialization installs the
 * wrapper through container interception.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core
{
    public class InterceptedLanguageBranchRepository : ILanguageBranchRepository
    {
        private readonly ILanguageBranchRepository _defaultRepository;
        private readonly IClient _client;

        /// <summary>
        /// The interception supplies only the wrapped repository, so this constructor gets IClient
        /// from the global service locator.
        /// </summary>
        public InterceptedLanguageBranchRepository(ILanguageBranchRepository defaultLanguage) : this(defaultLanguage, ServiceLocator.Current.GetInstance<IClient>())
        {
        }

        public InterceptedLanguageBranchRepository(ILanguageBranchRepository defaultLanguage, IClient client)
        {
            _defaultRepository = defaultLanguage;
            _client = client;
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

            // This runs after the wrapped Save, so a save that throws never closes the index.
            // Every save of a disabled branch closes the index again, even if the branch was
            // already disabled. The call blocks until the async close finishes and uses a token
            // that is never cancelled.
            if (!languageBranch.Enabled)
            {
                _client.CloseIndexByLanguageAsync(languageBranch.LanguageID, new CancellationToken()).GetAwaiter().GetResult();
            }
        }

        public LanguageBranch Load(CultureInfo culture)
        {
            return _defaultRepository.Load(culture);
        }
    }
}
