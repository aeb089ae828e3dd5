/*
 * Runs a content synchronization and reports on indexing jobs. Start takes each distinct content
 * root from the registered index targets, expands it to its descendants, lists their content
 * versions in the used languages filtered by the configured sync mode, and passes them to the
 * content indexer; site definitions are indexed afterwards. Whether the run finished, finished
 * with errors, was canceled or failed is written to the synchronization context when one exists.
 * SendIndexingJobResult reports the journal IDs of successful stream responses under a job id,
 * GetStatusAsync polls that job until it ends, and GetJournalsAsync fetches journals one at a
 * time. Every write to the context goes through a null-conditional call, so it does nothing when
 * there is no context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.ContentGraph.Cms.NetCore.ContentStats;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Models.Internal;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.Query.Base.Internal;

namespace Dalnonix.ContentGraph.Cms.Services.Internal
{
	internal sealed class ContentIndexingJobService : IContentIndexingJobService
	{
		private readonly IEnumerable<IIndexTarget> _indexTargets;
		private readonly IContentVersionRepository _contentVersionRepository;
		private readonly IContentIndexer _contentIndexer;
		private readonly IClient _client;
		private readonly IClientInternal _clientInternal;
		private readonly ILoggingSender _loggingSender;
		private readonly IOptions<QueryOptions> _queryOption;
		private readonly ISiteDefinitionIndexer _siteDefinitionIndexer;
		private readonly ILanguagesResolver _languagesResolver;
		private readonly ILogger<ContentIndexingJobService> _logger;
		private readonly IContentStatsReportBuilder _statsReportBuilder;
		private readonly IContentChildrenResolver _contentChildrenResolver;
		private readonly IGraphSynchronizationContextAccessor _synchronizationContextAccessor;

		public ContentIndexingJobService(IContentIndexer contentIndexer,
			ISiteDefinitionIndexer siteDefinitionIndexer,
			IClient client,
			IClientInternal clientInternal,
			ILoggingSender loggingSender,
			IContentVersionRepository contentVersionRepository,
			ILanguagesResolver languagesResolver,
			IOptions<QueryOptions> queryOption,
			ILogger<ContentIndexingJobService> logger,
			IEnumerable<IIndexTarget> indexTargets, 
			IGraphSynchronizationContextAccessor synchronizationContextAccessor,
			IContentStatsReportBuilder statsReportBuilder,
			IContentChildrenResolver contentChildrenResolver)
		{
			_contentIndexer = contentIndexer;
			_siteDefinitionIndexer = siteDefinitionIndexer;
			_client = client;
			_clientInternal = clientInternal;
			_loggingSender = loggingSender;
			_contentVersionRepository = contentVersionRepository;
			_languagesResolver = languagesResolver;
			_queryOption = queryOption;
			_logger = logger;
			_indexTargets = indexTargets;
			_synchronizationContextAccessor = synchronizationContextAccessor;
			_statsReportBuilder = statsReportBuilder;
			_contentChildrenResolver = contentChildrenResolver;
		}

		/// <summary>
		/// Returns every response gathered across all roots plus the site definition result. If the
		/// caller's token cancels the run, a single Canceled response is returned instead of an
		/// exception. Any other exception is recorded as a failure and then rethrown.
		/// </summary>
		public async Task<IEnumerable<Response>> Start(CancellationToken cancellationToken = default)
		{
			_logger.StartSynchronization();
			
			try
			{
				var results = new List<Response>();

				// Distinct means two targets that share a root index that root only once.
				var contentReferences = _indexTargets.Select(x => x.ContentRoot).Distinct();
				foreach (var contentLink in contentReferences)
				{
					// Roots are indexed one after another, so an exception from one root stops the
					// roots after it.
					var indexingResult =
						await Index(_contentChildrenResolver.GetChildrenRecursive(contentLink), cancellationToken);
					results.AddRange(indexingResult);
				}

				// Site definitions are indexed only after all content; a null result is left out
				// of the results.
				var siteDefinitionResult = await _siteDefinitionIndexer.IndexAsync(cancellationToken);
				if (siteDefinitionResult != null)
				{
					results.Add(siteDefinitionResult);
				}

				// The stats CSV is built only when the option is enabled and a context exists, and
				// only on a run that completes.
				if (_queryOption.Value.EnableContentStats && _synchronizationContextAccessor.Context != null)
				{
					_statsReportBuilder.BuildCSV(_synchronizationContextAccessor.Context.JobStats);
				}

				ContentSynchronizationFinished(results);
				return results;
			}
			catch (OperationCanceledException exception) when (exception.CancellationToken.Equals(cancellationToken))
			{
				// Only a cancellation raised for this call's token reaches this handler; a
				// cancellation from any other token falls to the general handler, which marks the
				// run failed and rethrows.
				return new List<Response>
				{
					ContentSynchronizationCanceled()
				};
			}
			catch(Exception exception)
			{
				ContentSynchronizationFailed(exception);
				throw;
			}
		}

		private void ContentSynchronizationFinished(IEnumerable<Response> results)
		{
			_logger.FinishedSynchronization();

			// A single Error response among all the results is enough to mark the step
			// FinishedWithErrors.
			var status = results.Any(r => r.Result == Result.Error)
				? GraphSynchronizationStepStatus.FinishedWithErrors
				: GraphSynchronizationStepStatus.Finished;

			_synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()?.FinishContentStep(status, results);
		}

		private Response ContentSynchronizationCanceled()
		{
			_logger.CanceledSynchronization();

			var response = new Response
			{
				Result = Result.Canceled,
				WarningMessage = "Content synchronization was canceled."
			}; 

			_synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()?.FinishContentStep(GraphSynchronizationStepStatus.Canceled, new List<Response> { response });

			return response;
		}

		private void ContentSynchronizationFailed(Exception exception)
		{
			_logger.SynchronizationError(exception);

			// The same text goes both to the logging sender and into the error response stored on
			// the context.
			var message = $"An error occured during content synchronization. Exception: {exception.Message}";
			_loggingSender.Send(LoggingType.ContentGraphCmsFramework,
				message,
				exception.StackTrace, LoggingLevel.Critical);

			var response = new Response
			{
				Result = Result.Error,
				Error = new ResponseError
				{
					Message = message
				}
			};

			_synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()?.FinishContentStep(GraphSynchronizationStepStatus.Failed, new List<Response> { response });
		}

		/// <summary>
		/// Only ValueResponse&lt;StreamResponse&gt; items that succeeded and carry a value
		/// contribute a journal ID. On success the returned value is the number of journal IDs
		/// sent; for example, 3 successes and 2 errors push 3 IDs and return 3.
		/// </summary>
		public async Task<ValueResponse<int>> SendIndexingJobResult(Id indexingJobId, IEnumerable<Response> results, CancellationToken cancellationToken = default)
		{
			var resultItems = results.OfType<ValueResponse<StreamResponse>>()
				.Where(response => response is { Result: Result.Success, Value: not null })
				.Select(valueResponse => new IndexingJobResultItem
			{
				JournalId = valueResponse.Value!.JournalId
			}).ToList();

			// When nothing qualifies, for example when every response failed, no push is made and
			// Success with 0 is returned.
			if(resultItems.Count == 0)
			{
				return new ValueResponse<int>
				{
					Result = Result.Success,
					Value = 0
				};
			}
			
			_logger.NewScheduledJobId(indexingJobId);

			var indexingResult = await _client.PushIndexingJobResult(new IndexingJobResultModel
			{
				Id = indexingJobId,
				Details = resultItems
			}, cancellationToken);

			// The pattern is false for a null result as well, so a null result takes the error
			// path below.
			if (indexingResult is { Result: Result.Success })
			{
				return new ValueResponse<int>
				{
					Result = Result.Success,
					Value = resultItems.Count
				};
			}

			var journalIdsString = string.Join(", ", resultItems.Select(m => m.JournalId));
			// The whole service response is serialized so its error details appear in the log and
			// in the logging sender message.
			var exceptionString = JsonConvert.SerializeObject(indexingResult);

			_logger.FailedSendingJournals(indexingJobId, journalIdsString, exceptionString);

			string message = $"An exception occurred while sending indexingJobId ({indexingJobId}) to journal with journalIds: {journalIdsString}";
			_loggingSender.Send(LoggingType.ContentGraphCmsFramework, message, exceptionString, LoggingLevel.Critical);

			return new ValueResponse<int>
			{
				Result = Result.Error,
				Error = new ResponseError
				{
					Status = 500,
					Message = message
				}
			};
		}

		/// <summary>
		/// An outer loop counts exceptions against numberOfRetry, and each exception waits
		/// sleepOnFailure. An inner loop polls every intervalCheck and counts error responses in
		/// resultErrorRetry, which is never reset. A Succeeded or Failed status ends the polling.
		/// </summary>
		public async Task<ValueResponse<IndexingJobStatusModel>> GetStatusAsync(
			Id jobId,
			int numberOfRetry,
			TimeSpan intervalCheck,
			TimeSpan sleepOnFailure,
			CancellationToken cancellationToken = default)
		{
			var lastErrorMessage = string.Empty;

			int resultErrorRetry = 0;
			int retry = 0;
			// This runs up to numberOfRetry + 1 times. The counter only moves after an exception,
			// or after cancellation ends the inner loop, because any other exit from the inner
			// loop returns from the method.
			while (retry <= numberOfRetry)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}

				try
				{
					// With numberOfRetry = 2, error responses raise resultErrorRetry to 1, then 2,
					// and the third error response returns. Separately, three exceptions end the
					// outer loop and fall to the final error below.
					while (!cancellationToken.IsCancellationRequested)
					{
						var result = await _client.GetIndexingJobStatusAsync(jobId, cancellationToken);

						if (result is { Result: Result.Success, Value: not null })
						{
							var status = result.Value.Status;

							// Both terminal statuses return Result.Success, so the caller must
							// read Value.Status to tell a failed job from a succeeded one.
							if (status is IndexingJobStatus.Succeeded or IndexingJobStatus.Failed)
							{
								if (result.Value!.FailingJournals.Any())
								{
									_logger.FailingJournals(result.Value.FailingJournals, result.Value.TotalJournalIds, result.Value.SucceededJournalIds, result.Value.FailedJournalIds, result.Value.QueuedJournalIds);
								}

								return new ValueResponse<IndexingJobStatusModel>
								{
									Result = Result.Success,
									Value = result.Value
								};
							}

							// A non-terminal status is recorded as journal progress before the
							// next poll.
							_synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>()?.UpdateJournalStatus(result.Value);
						}
						else
						{
							lastErrorMessage = result.Error?.Message;
							_logger.GetStatusFailed(jobId, lastErrorMessage ?? string.Empty);

							// A 404 returns at once with a generic message, without using any
							// retries.
							if (result.Error?.Status == 404)
							{
								return new ValueResponse<IndexingJobStatusModel>
								{
									Result = Result.Error,
									Error = new ResponseError
									{
										Message = "There were some issues during content synchronization. Please check log file for more details."
									}
								};
							}

							if (resultErrorRetry >= numberOfRetry)
							{
								var errorResult = new ValueResponse<IndexingJobStatusModel>
								{
									Result = result.Result,
									Error = new ResponseError
									{
										Message = lastErrorMessage ?? string.Empty
									},
									Value = result.Value ?? new IndexingJobStatusModel()
								};

								// The error text is copied into the model too, so callers that
								// only read Value still see it.
								errorResult.Value.Error = lastErrorMessage;
								return errorResult;
							}

							resultErrorRetry++;
						}

						await Task.Delay(intervalCheck, cancellationToken);
					}
				}
				catch (Exception exception)
				{
					// Message and stack trace together become the error reported if the retries
					// run out.
					lastErrorMessage = exception.Message + exception.StackTrace;
					_logger.GetStatusFailedWithRetry(jobId, retry + 1, numberOfRetry);
					// If cancellation caused the exception, this delay uses the same token and
					// throws, so the cancellation leaves the method instead of reaching the final
					// return.
					await Task.Delay(sleepOnFailure, cancellationToken);
				}

				retry++;
			}

			// Reached when the outer retries are exhausted or cancellation is seen at the top of
			// the loop; the model status is set to Error.
			return new ValueResponse<IndexingJobStatusModel>
			{
				Result = Result.Error,
				Error = new ResponseError
				{
					Message = lastErrorMessage ?? string.Empty
				},
				Value = new IndexingJobStatusModel
				{
					Status = IndexingJobStatus.Error,
					Error = lastErrorMessage
				}
			};
		}

		/// <summary>
		/// Expands the links into version references for all used languages and indexes them.
		/// Error, Success and Canceled responses are kept and any other result is dropped. Each
		/// error message is rewritten to include the original status and message.
		/// </summary>
		public async Task<IEnumerable<Response>> Index(IEnumerable<ContentReference> contentLinks, CancellationToken cancellationToken = default)
		{
			var languages = _languagesResolver.GetUsedLanguages().Select(x => new System.Globalization.CultureInfo(x));
			var contentReferences = GetContentReferences(contentLinks, languages);
			var indexingResult = await _contentIndexer.IndexAsync(contentReferences, true, cancellationToken);

			var errorResponses = indexingResult.Where(r => r.Result is Result.Error or Result.Success or Result.Canceled)
				.Select(r =>
				{
					if (r.Result == Result.Error)
					{
						r.Error ??= new ResponseError();
						// The interpolation reads the old message before it is replaced; for
						// example, Status 400 with message "bad" becomes "An error while sync
						// content. Status: 400, message: bad.".
						r.Error.Message = $"An error while sync content. Status: {r.Error?.Status}, message: {r.Error?.Message}.";
					}
					return r;
				});

			// ToList runs the mutating Select exactly once; left lazy, every enumeration by a
			// caller would wrap the message again.
			return errorResponses.ToList();
		}

		/// <summary>
		/// Runs lazily, when the indexer enumerates it. A link whose content is missing contributes
		/// no references instead of stopping the run, but only ContentNotFoundException is absorbed
		/// this way.
		/// </summary>
		private IEnumerable<ContentReference> GetContentReferences(IEnumerable<ContentReference> contentLinks, IEnumerable<System.Globalization.CultureInfo> languages)
		{
			return contentLinks
				.Select(contentLink =>
				{
					try
					{
						// The sync mode decides which version statuses count, so one link can
						// yield several references, one for each matching version and language.
						return _contentVersionRepository
							.List(contentLink,
								v => _queryOption.Value.ContentVersionSyncMode.IsStatusSupported(v.Status), languages)
							.Select(m => m.ContentLink)
							.ToList();
					}
					catch (ContentNotFoundException)
					{
						return new List<ContentReference>();
					}
				})
				.SelectMany(m => m);
		}

		/// <summary>
		/// Fetches journals sequentially. If any fetch fails, the whole result is Error, with the
		/// failure messages joined by ", " and no values returned. Otherwise null values are
		/// dropped, and an empty ID list gives Success with an empty array.
		/// </summary>
		public async Task<ValueResponse<IEnumerable<IndexingJournalModel>>> GetJournalsAsync(IEnumerable<string> journalIds, CancellationToken cancellationToken = default)
		{
			var journalData = new List<ValueResponse<IndexingJournalModel>>();
			foreach (var journalId in journalIds)
			{
				var result = await _clientInternal.GetJournalDataModelAsync(journalId, cancellationToken);
				journalData.Add(result);
			}

			// The same object is returned on both the error path and the success path, despite its
			// name.
			var errorResult = new ValueResponse<IEnumerable<IndexingJournalModel>>();

			if (journalData.Any(x => x.Result == Result.Error))
			{
				errorResult.Result = Result.Error;
				errorResult.Error = new ResponseError
				{
					Message = string.Join(", ", journalData.Where(x => x.Result == Result.Error).Select(x => x.Error?.Message))
				};

				return errorResult;
			}

			errorResult.Result = Result.Success;
			errorResult.Value = journalData.Where(x => x.Value != null).Select(x => x.Value!).ToArray();

			return errorResult;
		}
	}

    [ServiceConfiguration(typeof(IContentTypeIndexingJobService), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentTypeIndexingJobService : IContentTypeIndexingJobService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ContentTypeIndexingJobService));

        private IContentTypeIndexer _contentTypeIndexer;

        public ContentTypeIndexingJobService(IContentTypeIndexer contentTypeIndexer)
        {
            _contentTypeIndexer = contentTypeIndexer;
        }

        public Response Start(CancellationToken cancellationToken = default)
        {
            // Blocks on the async indexer because this interface is synchronous; the calling
            // thread is held until content types are sent.
            return _contentTypeIndexer.IndexAsync(cancellationToken).GetAwaiter().GetResult();
        }
    }
}
