/*
 * Runs the content type step of a synchronization job. It serializes all content types, sends the
 * JSON to the service and records the step's outcome on the job context when one is present. The
 * stored deploy job state chooses the target: with an active slot the types go to the new
 * deployment, otherwise to the current one. The disabled, empty, sent, canceled and failed paths
 * each log the outcome and report a step status with a response. Exceptions other than
 * cancellation by the caller's token are also forwarded to the logging sender and rethrown.
 */
using Dalnonix.Query.Base;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalnonix.ContentGraph.Cms.Job.ContentSynchronization.Steps;
using Responses = Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public class ContentTypeIndexer : IContentTypeIndexer
    {
        private readonly IClient _client;
        private readonly IContentTypeSerializer _contentTypeSerializer;
        private readonly ILoggingSender _loggingSender;
        private readonly IOptions<Configuration.QueryOptions> _queryOptions;
        private readonly ISmoothDeployJobStore _smoothDeployJobStore;
        private readonly IGraphSynchronizationContextAccessor _synchronizationContextAccessor;
        private readonly ILogger<ContentTypeIndexer> _logger;

        /// <summary>
        /// Resolves the synchronization context accessor from the provider, and GetRequiredService
        /// throws if it is not registered.
        /// </summary>
        public ContentTypeIndexer(
            IServiceProvider serviceProvider,
            IClient client,
            ILoggingSender loggingSender,
            IContentTypeSerializer contentTypeSerializer,
            IOptions<Configuration.QueryOptions> queryOptions,
            ISmoothDeployJobStore smoothDeployJobStore,
            ILogger<ContentTypeIndexer> logger)
            : this(client, loggingSender, contentTypeSerializer, queryOptions, smoothDeployJobStore, logger, serviceProvider.GetRequiredService<IGraphSynchronizationContextAccessor>())
        {
        }

        /// <summary>
        /// Internal overload that takes the accessor directly instead of looking it up.
        /// </summary>
        internal ContentTypeIndexer(
            IClient client,
            ILoggingSender loggingSender,
            IContentTypeSerializer contentTypeSerializer,
            IOptions<Configuration.QueryOptions> queryOptions,
            ISmoothDeployJobStore smoothDeployJobStore,
            ILogger<ContentTypeIndexer> logger,
            IGraphSynchronizationContextAccessor synchronizationContextAccessor)
        {
            _client = client;
            _contentTypeSerializer = contentTypeSerializer;
            _loggingSender = loggingSender;
            _queryOptions = queryOptions;
            _smoothDeployJobStore = smoothDeployJobStore;
            _synchronizationContextAccessor = synchronizationContextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Index all content type with GraphClient.SendContentType.
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token.</param>
        /// <inheritdoc />
        public async Task<Responses.Response> IndexAsync(
            CancellationToken cancellationToken = default)
        {
            _logger.StartSynchronization();

            try
            {
                // Being disabled is returned as an Error response with status 405, not thrown.
                if (!_queryOptions.Value.SynchronizationEnabled)
                {
                    return ContentTypeSynchronizationDisabled();
                }

                var contentTypeResult = await _contentTypeSerializer.SerializeAllContentTypesAsync(cancellationToken);
                // A null result or zero content types ends with a warning response, although the
                // step is still recorded as Failed.
                if (contentTypeResult == null || contentTypeResult.ContentTypes.Count == 0)
                {
                    return NoContentTypesToSynchronize();
                }
                // Converted to a string once, and that string is used both for the stats file and
                // for the send.
                var contentType = contentTypeResult.ToString();

                // When stats are enabled, the payload is also written to a local file before it is
                // sent.
                if (_queryOptions.Value.EnableContentStats)
                {
                    WriteContentType(contentType);
                }

                Responses.Response response;

                // The job state is loaded on every run, so a slot that became active between runs
                // changes the target right away.
                if (_smoothDeployJobStore.LoadJobState().HasActiveSlot)
                {
                    response =
                        await _client.SendContentTypeToNewDeploymentAsync(contentType, cancellationToken);
                }
                else
                {
                    response = await _client.SendContentTypeAsync(contentType, cancellationToken);
                }

                // Records the step only after the send returns. A response that throws while
                // sending goes to the failure handler instead.
                ContentTypeSynchronizationFinished(contentTypeResult, response);

                return response;
            }
            catch (OperationCanceledException e) when (e.CancellationToken.Equals(cancellationToken))
            {
                // Only a cancellation raised with this call's own token ends up here. Cancellation
                // from any other token falls through to the general handler, is recorded as Failed
                // and is rethrown.
                return ContentTypeSynchronizationCanceled();
            }
            catch (Exception exception)
            {
                ContentTypesSynchronizationFailed(exception);

                // Rethrows after the step is recorded, so the caller still sees the original
                // exception and stack.
                throw;
            }
        }

        private void ContentTypeSynchronizationFinished(ContentTypeSerializeResult serializeResult, Responses.Response response)
        {
            _logger.FinishedSynchronization();

            // Only an Error result counts as failure, so a Warning response is recorded as
            // Succeeded.
            var stepStatus = response.Result == Responses.Result.Error
                ? GraphSynchronizationStepStatus.Failed
                : GraphSynchronizationStepStatus.Succeeded;

            var stepContext =
                _synchronizationContextAccessor.GetContext<GraphIndexingJobSynchronizationContext>();
            // The null check skips recording when no indexing job context is active. Example: 12
            // content types and 3 languages are reported as 12 and 3. A null collection counts as
            // 0.
            stepContext?.FinishContentTypeStep(
                stepStatus,
                response,
                serializeResult.ContentTypes?.Count ?? 0,
                serializeResult.Languages?.Count() ?? 0
            );
        }

        private Responses.Response ContentTypeSynchronizationDisabled()
        {
            _logger.SynchronizationIsDisabled();

            var response = new Responses.Response
            {
                Result = Responses.Result.Error,
                Error = new Responses.ResponseError
                {
                    Message = "Content type synchronization is disabled.",
                    Status = 405
                }
            };

            var stepContext = _synchronizationContextAccessor
                .GetContext<GraphIndexingJobSynchronizationContext>();

            // No types were serialized, so both counts are 0.
            stepContext?.FinishContentTypeStep(GraphSynchronizationStepStatus.Failed, response, 0, 0);

            return response;
        }

        private Responses.Response ContentTypeSynchronizationCanceled()
        {
            _logger.CanceledSynchronization();

            var response = new Responses.Response
            {
                Result = Responses.Result.Warning,
                WarningMessage = "Content type synchronization was canceled.",
            };

            var stepContext = _synchronizationContextAccessor
                .GetContext<GraphIndexingJobSynchronizationContext>();

            // Unlike the other early exits, this one records Canceled rather than Failed.
            stepContext?.FinishContentTypeStep(GraphSynchronizationStepStatus.Canceled, response, 0, 0);

            return response;
        }

        private Responses.Response NoContentTypesToSynchronize()
        {
            _logger.NoContentTypesToSynchronize();

            var response = new Responses.Response
            {
                Result = Responses.Result.Warning,
                WarningMessage = "No content types to synchronize.",
            };

            var stepContext = _synchronizationContextAccessor
                .GetContext<GraphIndexingJobSynchronizationContext>();

            // The response is a warning but the step status is Failed, so the job treats an empty
            // type set as an unsuccessful step.
            stepContext?.FinishContentTypeStep(GraphSynchronizationStepStatus.Failed, response, 0, 0);

            return response;
        }

        private void ContentTypesSynchronizationFailed(Exception exception)
        {
            _logger.SynchronizationError(exception);

            // Only the exception message goes into the text. The stack trace is passed to the
            // logging sender separately.
            var errorMessage = $"An error occured during content type synchronization. Exception: {exception.Message}";

            _loggingSender.Send(
                LoggingType.DataSync,
                errorMessage,
                exception.StackTrace,
                LoggingLevel.Error);

            // Unlike the disabled response, no Status code is set here.
            var response = new Responses.Response
            {
                Result = Responses.Result.Error,
                Error = new Responses.ResponseError
                {
                    Message = errorMessage
                }
            };

            var stepContext = _synchronizationContextAccessor
                .GetContext<GraphIndexingJobSynchronizationContext>();

            stepContext?.FinishContentTypeStep(GraphSynchronizationStepStatus.Failed, response, 0, 0);
        }

        private static void WriteContentType(string contentType)
        {
            // The relative path lands in the process's working directory. The name is
            // "ContentType-" plus the local date in yyyy-MM-dd form plus ".json", so a second run
            // on the same day overwrites the first file.
            using (var writer = new StreamWriter($"ContentType-{DateTime.Now:yyyy-MM-dd}.json"))
            {
                writer.Write(contentType);
            }
        }
    }
}
