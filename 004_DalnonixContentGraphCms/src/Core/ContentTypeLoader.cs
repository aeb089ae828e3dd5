/*
 * Chooses which CMS content types are eligible for sync. GetContentTypes keeps types whose base
 * type is in ContentSerializer.SupportedContentBaseTypes and that are not the system root or
 * recycle bin. It then keeps only the names that the GraphQL name pattern accepts. Each supported
 * type rejected for its name is logged and reported through LoggingSender with level None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.DataAbstraction;
using System.Text.RegularExpressions;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Core;

namespace Dalnonix.ContentGraph.Cms.Core
{
    [ServiceConfiguration(typeof(IContentTypeLoader), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentTypeLoader : IContentTypeLoader
    {
        protected static readonly ILogger _logger = LogManager.GetLogger(typeof(ContentTypeLoader));

        /// <summary>
        /// Accepts a letter or underscore followed by letters, digits or underscores up to the very
        /// end (\z, so no trailing newline): "Article_Page" matches, while "2Column" and
        /// "News-Item" do not.
        /// </summary>
        public static Regex SupportedContentTypeNamesRegex = new Regex(@"^[_a-zA-Z][_a-zA-Z0-9]*\z");


        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly ContentSerializer _contentSerializer;
        private readonly LoggingSender _loggingSender;

        // ReSharper disable once InconsistentNaming
        private readonly string[] SystemContentTypes = new[] { "SysRoot", "SysRecycleBin" };

        public ContentTypeLoader(IContentTypeRepository contentTypeRepository, ContentSerializer contentSerializer, LoggingSender loggingSender)
        {
            _contentTypeRepository = contentTypeRepository;
            _contentSerializer = contentSerializer;
            _loggingSender = loggingSender;
        }

        public ContentType[] GetContentTypes()
        {
            var filteredResult = _contentTypeRepository.List()
                .Where(t => _contentSerializer.SupportedContentBaseTypes.Contains(t.Base.ToString()) &&
                                !(SystemContentTypes.Contains(t.Name)));
            var regexFiltered = filteredResult.Where(t => SupportedContentTypeNamesRegex.Match(t.Name).Success);
            // Except yields the supported types that failed the name check; they are reported here
            // but left out of the returned array.
            filteredResult.Except(regexFiltered).ToList().ForEach(t =>
            {
                var message = $"Content type with name {t.Name} and Guid {t.GUID} was not synched, because the name is not supported by GraphQL";
                _logger.Error(message);
                _loggingSender.Send(LoggingType.ContentTypeIndexing, message, "", LoggingLevel.None);
            });
            return regexFiltered.ToArray();
        }
    }
}
