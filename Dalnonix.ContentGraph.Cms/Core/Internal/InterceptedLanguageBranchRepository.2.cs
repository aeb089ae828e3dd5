/*
 * Wraps another ILanguageBranchRepository and passes every call through unchanged, except that
 * saving a disabled branch also schedules closing that language's index on the query service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public class InterceptedLanguageBranchRepository : ILanguageBranchRepository
    {
        private readonly ILanguageBranchRepository _defaultRepository;
        private readonly IClient _client;
        private readonly ITaskRunner _taskRunner;

        /// <summary>
        /// The container interception calls this constructor, which takes the client and task
        /// runner from the service locator, so both must be registered before the first repository
        /// is built.
        /// </summary>
        public InterceptedLanguageBranchRepository(ILanguageBranchRepository defaultLanguage)
            : this(defaultLanguage, ServiceLocator.Current.GetInstance<IClient>(), ServiceLocator.Current.GetInstance<ITaskRunner>())
        {

        }

        public InterceptedLanguageBranchRepository(ILanguageBranchRepository defaultLanguage, IClient client, ITaskRunner taskRunner)
        {
            _defaultRepository = defaultLanguage;
            _client = client;
            _taskRunner = taskRunner;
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
            // The branch is persisted first, so if this save throws, no index close is scheduled.
            _defaultRepository.Save(languageBranch);

            // Only a disabled branch triggers index work; saving an enabled branch, including one
            // being re-enabled, does nothing beyond the save.
            if (!languageBranch.Enabled)
            {
                // The close is handed to the task runner and not awaited here, so Save returns
                // before the index call finishes and its outcome does not reach the caller.
                _taskRunner.RunAsync(async () => {
                    
                    await _client.CloseIndexByLanguageAsync(languageBranch.LanguageID);
                });  
            }
        }

        public LanguageBranch Load(CultureInfo culture)
        {
            return _defaultRepository.Load(culture);
        }
    }
}
