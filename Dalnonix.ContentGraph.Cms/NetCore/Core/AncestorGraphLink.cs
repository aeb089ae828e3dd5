/*
 * Declares a link named Ancestors from the Ancestors field to ContentLink.GuidValue.
 */
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    public class AncestorGraphLink : IGraphLink
    {
        public string Name => "Ancestors";

        public string From => "Ancestors";

        public string To => "ContentLink.GuidValue";
    }
}
