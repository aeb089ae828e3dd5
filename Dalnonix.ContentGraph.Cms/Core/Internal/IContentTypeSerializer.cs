/*
 * Serialises content types into a ContentTypeSerializeResult, either all of them or a given list.
 * Two older methods are marked obsolete in favour of SerializeAllContentTypesAsync: one returns a
 * single JSON string, and the other returns a result that includes custom properties. Each method
 * returns a Task and takes an optional cancellation token.
 */
using EPiServer.DataAbstraction;
using Dalnonix.ContentGraph.Cms.Models.Internal;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public interface IContentTypeSerializer
    {
        /// <summary>
        /// Get the result of content type model serialization.
        /// </summary>
        [System.Obsolete("This method will be removed in the next versions. Use SerializeAllContentTypesAsync instead.")]
        Task<string> CreateJsonForContentTypesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Serialize all RH content types
        /// </summary>
        Task<ContentTypeSerializeResult> SerializeAllContentTypesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Serialize a list of RH content type to DTOs
        /// </summary>
        Task<ContentTypeSerializeResult> SerializeContentTypesAsync(IEnumerable<ContentType> contentTypes, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get the result of content type model serialization with custom properties.
        /// </summary>
        [System.Obsolete("This method will be removed in the next versions. Use SerializeAllContentTypesAsync instead.")]
        Task<ContentTypeSerializeResult> CreateJsonListForContentTypesAndCustomProperties(CancellationToken cancellationToken = default);
    }
}
