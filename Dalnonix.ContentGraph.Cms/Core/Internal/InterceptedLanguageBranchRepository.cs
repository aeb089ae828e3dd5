/*
 * Wraps the platform's language branch repository so that saving a branch also updates the
 * external index when its enabled state changes. Reads and deletes pass straight to the wrapped
 * repository, and only Save does extra work. A branch going from enabled to disabled queues
 * closing that language's index. A branch going from not enabled, or not stored, to enabled queues
 * sending the list of enabled languages. Both jobs are queued on the task runner after the wrapped
 * save.
 */
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    internal sealed class InterceptedLanguageBranchRepository : ILanguageBranchRepository
    {
        private readonly ILanguageBranchRepository _defaultRepository;
        private readonly IClient _client;
        private readonly IClientInternal _clientInternal;
        private readonly ITaskRunner _taskRunner;
        private readonly ServiceAccessor<ILanguagesResolver> _languagesResolver;
        private readonly ISmoothDeployJobStore _smoothDeployJobStore;

        public InterceptedLanguageBranchRepository(
            ILanguageBranchRepository defaultLanguage,
            IClient client,
            IClientInternal clientInternal,
            ITaskRunner taskRunner,
            ServiceAccessor<ILanguagesResolver> languagesResolver,
            ISmoothDeployJobStore smoothDeployJobStore)
        {
            _defaultRepository = defaultLanguage;
            _client = client;
            _clientInternal = clientInternal;
            _taskRunner = taskRunner;
            _languagesResolver = languagesResolver;
            _smoothDeployJobStore = smoothDeployJobStore;
        }

        public LanguageBranch Load(int id)
            => _defaultRepository.Load(id);

        public IList<LanguageBranch> ListAll()
            => _defaultRepository.ListAll();

        public IList<LanguageBranch> ListEnabled()
            => _defaultRepository.ListEnabled();

        public LanguageBranch LoadFirstEnabledBranch()
            => _defaultRepository.LoadFirstEnabledBranch();

        /// <summary>
        /// Deleting a branch does not touch the index; only Save does.
        /// </summary>
        public void Delete(int languageBranchId)
            => _defaultRepository.Delete(languageBranchId);

        public void Save(LanguageBranch languageBranch)
        {
            // The stored state must be read before the wrapped save, because afterwards it would
            // already match the branch being saved.
            var existingLanguageBranch = Load(CultureInfo.GetCultureInfo(languageBranch.LanguageID));

            // A branch not yet stored loads as null and counts as not enabled, so a new enabled
            // branch is treated as just enabled. Saving with an unchanged state sets neither flag,
            // and only the wrapped save runs.
            var languageBranchIsJustEnabled = existingLanguageBranch?.Enabled != true && languageBranch.Enabled;
            var languageBranchIsJustDisabled = existingLanguageBranch?.Enabled == true && languageBranch.Enabled == false;

            _defaultRepository.Save(languageBranch);

            if (languageBranchIsJustDisabled)
            {
                // The close runs on the task runner with no cancellation token, and Save returns
                // without waiting for it.
                _taskRunner.RunAsync(async () => await _client.CloseIndexByLanguageAsync(languageBranch.LanguageID, default(CancellationToken)) );
                return;
            }

            if (languageBranchIsJustEnabled)
            {
                // The resolver is taken from the accessor here rather than in the constructor. The
                // language list is read after the wrapped save, and blank names are dropped.
                var languages = _languagesResolver.Invoke().GetUsedLanguages().Where(x => !string.IsNullOrWhiteSpace(x));
                // The smooth-deploy job state is loaded inside the queued task, and its
                // active-slot flag is sent with the languages.
                _taskRunner.RunAsync(async () => await _clientInternal.UpdateContentLanguagesAsync(languages, _smoothDeployJobStore.LoadJobState().HasActiveSlot, default(CancellationToken) ));
            }
        }

        public LanguageBranch Load(CultureInfo culture)
            => _defaultRepository.Load(culture);
    }
}
