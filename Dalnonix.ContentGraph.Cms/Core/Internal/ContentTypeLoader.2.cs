/*
 * Decides which CMS content types take part in synchronization. A type is kept when its base type
 * is in the serializer's SupportedContentBaseTypes, it is not one of the two system types, and its
 * name is a valid GraphQL name. Types dropped only for their name can be reported as warnings.
 * GetDescendants builds on the same filtered list to find types derived from a given one.
 */
using System.Linq;
using System.Text.RegularExpressions;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    [ServiceConfiguration(typeof(IContentTypeLoader), Lifecycle = ServiceInstanceScope.Transient)]
    public class ContentTypeLoader : IContentTypeLoader
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeLoader));
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentSerializer _contentSerializer;
        private readonly ILoggingSender _loggingSender;

        /// <summary>
        /// Excluded by exact name even when their base type is supported.
        /// </summary>
        private readonly string[] systemContentTypes = new[] { "SysRoot", "SysRecycleBin" };

        //This is based on naming convention of GraphQL: https://spec.graphql.org/June2018/#sec-Names
        private static readonly Regex supportedContentTypeNamesRegex = new Regex(@"^[_a-zA-Z][_a-zA-Z0-9]*\z");

        public ContentTypeLoader(IContentTypeRepository contentTypeRepository, IContentSerializer contentSerializer, ILoggingSender loggingSender)
        {
            _contentTypeRepository = contentTypeRepository;
            _contentSerializer = contentSerializer;
            _loggingSender = loggingSender;
        }

        public ContentType[] GetContentTypes(bool logUnsupportedContentTypes = false)
        {
            var supportedContentTypes =
                _contentTypeRepository.List()
                    .Where(t => _contentSerializer.SupportedContentBaseTypes.Contains(t.Base.ToString()) && !systemContentTypes.Contains(t.Name));

            // The \z anchor matches only at the very end, so a name with a trailing newline is
            // rejected; for example Article_2 passes, while 2Article and My-Page fail.
            var result = supportedContentTypes.Where(t => supportedContentTypeNamesRegex.Match(t.Name).Success);

            if (logUnsupportedContentTypes)
            {
                // Except yields the types that passed the base type and system checks but failed
                // the name check; each one is warned locally and sent as a Meta warning.
                supportedContentTypes.Except(result).ToList().ForEach(t =>
                {
                    var message = $"Content type with name {t.Name} and Guid {t.GUID} was not synchronized, because the name is not supported by GraphQL";

                    _logger.Warning(message);
                    _loggingSender.Send(LoggingType.Meta, message, "", LoggingLevel.Warn);
                });
            }

            return result.ToArray();
        }

        public ContentType[] GetDescendants(ContentType ancestor)
        {
            // Calls GetContentTypes without logging and returns the supported types whose model
            // type is assignable to the ancestor's, excluding the ancestor itself; it returns
            // nothing when the ancestor has no model type, and types without a model type never
            // match.
            return GetContentTypes()
                .Where(t => t != ancestor && ancestor.ModelType != null && ancestor.ModelType.IsAssignableFrom(t.ModelType))
                .ToArray();
        }
    }
}
