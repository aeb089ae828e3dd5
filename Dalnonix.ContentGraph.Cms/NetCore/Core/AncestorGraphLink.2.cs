namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
    /// <summary>
    ///     executing `query Ancestors` statement in GraphQL.
    /// </summary>
    public class AncestorGraphLink : IGraphLink
    {
        /// <summary>
        /// Links a model's Ancestors field to the ContentLink.GuidValue of each ancestor it lists.
        /// </summary>
        public string Name => "Ancestors";

        /*
            RootAncestry "GraphModel_Ancestors" {
                Ancestors
            }     
         */
        public string From => "Ancestors";

        /*
            RootAncestry "GraphModel_Ancestors" {
                ContentLink.GuidValue
            } 
        */

        public string To => "ContentLink.GuidValue";
    }
}
