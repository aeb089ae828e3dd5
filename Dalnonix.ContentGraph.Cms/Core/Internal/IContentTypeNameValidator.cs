/*
 * An internal yes-or-no check on a content type name, used before content types are serialised.
 */
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Logging;
using Dalnonix.ContentGraph.Cms.Configuration.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Provides the method to validate EPiServer content types before serialization
    /// </summary>
    internal interface IContentTypeNameValidator
    {
        bool IsContentTypeNameValid(string contentTypeName);
    }
}
