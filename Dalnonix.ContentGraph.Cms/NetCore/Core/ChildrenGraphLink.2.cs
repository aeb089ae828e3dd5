namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    ///     executing `query Children` statement in GraphQL.
    /// </summary>
    public class ChildrenGraphLink : IGraphLink
    {
        /// <summary>
        /// Links a parent's ContentLink.GuidValue to the ParentLink.GuidValue of its children.
        /// </summary>
        public string Name => "Children";

        /*
            RootAncestry "GraphModel_Ancestors" {
                ContentLink.GuidValue
            }     
         */
        public string From => "ContentLink.GuidValue";

        /*
            RootAncestry "GraphModel_Ancestors" {
                ParentLink.GuidValue
            } 
        */

        public string To => "ParentLink.GuidValue";
    }
}
