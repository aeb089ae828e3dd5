/*
 * Declares a link named Children from the ContentLink.GuidValue field to ParentLink.GuidValue.
 */
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    public class ChildrenGraphLink : IGraphLink
    {
        public string Name => "Children";

        public string From => "ContentLink.GuidValue";

        public string To => "ParentLink.GuidValue";
    }
}
