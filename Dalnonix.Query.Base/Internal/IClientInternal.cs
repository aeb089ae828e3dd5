/*
 * The calls of the service client that the module makes beside IClient: journal models and the
 * content languages of the index.
 */
using Dalnonix.Query.Base.Api.Models.Internal;
using Dalnonix.Query.Base.Api.Responses;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Query.Base.Internal
{
    public interface IClientInternal
    {
        Task<ValueResponse<IndexingJournalModel>> GetJournalDataModelAsync(string journalId, CancellationToken cancellationToken = default);
        Task<Response> UpdateContentLanguagesAsync(IEnumerable<string> languages, bool useNewSlot, CancellationToken cancellationToken = default);
    }
}
