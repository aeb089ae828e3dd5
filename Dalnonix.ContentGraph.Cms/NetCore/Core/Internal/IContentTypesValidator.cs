/*
 * Declares adding content type metadata and a validation pass that takes a warningDiffType flag.
 */
using Dalnonix.ContentGraph.Cms.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal interface IContentTypesValidator
    {
        void AddContentType(ContentTypeMetadata contentTypeMetaData);

        void ValidateContentTypes(bool warningDiffType);
    }
}
