/*
 * Wraps the container's default language branch repository and passes every call through to it
 * unchanged. The one exception is Save: after the default save it starts a background call telling
 * the query client to handle the index for that language ID. The call passes the branch's enabled
 * flag. Delete and the load and list methods send nothing to the client.
 */
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Dalnonix.Query.Synchronizer.Core
{
    public class InterceptedLanguageBranchRepository : ILanguageBranchRepository
    {
        private readonly ILanguageBranchRepository _defaultRepository;
        private readonly IClient _client;

        public InterceptedLanguageBranchRepository(ILanguageBranchRepository defaultLanguage)
        {
            _defaultRepository = defaultLanguage;
            // The client is resolved once, when the wrapper is built, and is reused by every later
            // Save.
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
            // Runs only after the default save returns without throwing. Enabling or disabling a
            // language thus reaches the client, but Save neither waits for the call nor sees its
            // errors.
            _ = Task.Run(() => _client.HandleIndexByLanguageAsync(languageBranch.LanguageID, languageBranch.Enabled));
        }

        public LanguageBranch Load(CultureInfo culture)
        {
            return _defaultRepository.Load(culture);
        }
    }
}
