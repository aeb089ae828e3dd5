/*
 * Lists the content types eligible for sync: types whose base the content serializer supports,
 * excluding the two system types, and whose names fit a GraphQL-safe identifier pattern. With
 * logging on, allowed types rejected only because of their name are reported as warnings.
 */
using System.Linq;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;
using System.Text.RegularExpressions;

namespace Dalnonix.ContentGraph.Cms.Core
{
    [ServiceConfiguration(typeof(IContentTypeLoader), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentTypeLoader : IContentTypeLoader
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeLoader));
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentSerializer _contentSerializer;
        private readonly ILoggingSender _loggingSender;
        /// <summary>
        /// A name must start with a letter or underscore and continue with letters, digits or
        /// underscores, and \z forbids even a trailing newline. StandardPage and _Teaser match;
        /// 2ColumnPage and News-Item do not.
        /// </summary>
        private static readonly Regex supportedContentTypeNamesRegex = new Regex(@"^[_a-zA-Z][_a-zA-Z0-9]*\z");

        // SysRoot and SysRecycleBin are default Episerver system content types that are not synchronized.
        private readonly string[] systemContentTypes = new[] { "SysRoot", "SysRecycleBin" };

        public ContentTypeLoader(IContentTypeRepository contentTypeRepository, IContentSerializer contentSerializer, ILoggingSender loggingSender)
        {
            _contentTypeRepository = contentTypeRepository;
            _contentSerializer = contentSerializer;
            _loggingSender = loggingSender;
        }

        public ContentType[] GetContentTypes(bool logUnsupportedContentTypes = false)
        {
            // Both filters are deferred, so the listed types are enumerated again by Except below
            // and by ToArray at the end.
            var allowedContentTypes = _contentTypeRepository.List().Where(t =>
                _contentSerializer.SupportedContentBaseTypes.Contains(t.Base.ToString()) &&
                !systemContentTypes.Contains(t.Name));

            var validContentTypes = allowedContentTypes.Where(t =>
                supportedContentTypeNamesRegex.IsMatch(t.Name)
            );

            if (logUnsupportedContentTypes) {
                // Except yields the allowed types that fail the name pattern, using default
                // equality. Each one is written to the local log and sent as a warning.
                allowedContentTypes.Except(validContentTypes).ToList().ForEach(t => {
                    var message = $"Content type with name {t.Name} and Guid {t.GUID} was not synched, because the name is not supported by GraphQL";
                    _logger.Error($"Content type with name {t.Name} and Guid {t.GUID} was not synched, because the name is not supported by GraphQL");
                    _loggingSender.Send(LoggingType.ContentType, message, "", LoggingLevel.Warning);
                });
            }

            return validContentTypes.ToArray();
        }
    }
}
