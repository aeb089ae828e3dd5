/*
 * Adds a "Project GraphQL" section to the editor's global menu with GraphiQL and Admin entries
 * under it. The section and both entries show only to users who pass the same permission check on
 * the current principal.
 */
using System.Collections.Generic;

using EPiServer.Security;
using EPiServer.Shell.Navigation;

namespace Dalnonix.Query.Synchronizer.UI
{
    [MenuProvider]
    public class ProjectGraphQlMenuProvider : IMenuProvider
    {
        private const string MainMenuPath = "/global/ProjectGraphQL";
        
        public IEnumerable<MenuItem> GetMenuItems()
        {
            // The child items' menu paths begin with MainMenuPath, which is what nests them under
            // this section.
            var graphCql = new SectionMenuItem("Project GraphQL", MainMenuPath)
            {
                SortIndex = 1100,
                IsStyled = true,
                IsAvailable = request => HasAccessToProjectGraphQL
            };

            // The second argument is the item's place in the menu tree, and the third is the
            // address opened on click. SortIndex 100 places GraphiQL before Admin at 200.
            var graphiQlUrlMenuItem = new UrlMenuItem("GraphiQL",
                "/global/ProjectGraphQL/GraphiQL",
                "/EPiServer/ProjectGraphQL/GraphiQL")
            {
                SortIndex = 100,
                IsAvailable = request => HasAccessToProjectGraphQL
            };

            var graphQlAdminUrlMenuItem = new UrlMenuItem("Admin",
                "/global/ProjectGraphQL/GraphQLAdmin",
                "/EPiServer/ProjectGraphQL/GraphQLAdmin")
            {
                SortIndex = 200,
                IsAvailable = request => HasAccessToProjectGraphQL
            };

            return new MenuItem[]
            {
                graphCql,
                graphiQlUrlMenuItem,
                graphQlAdminUrlMenuItem
            };
        }

        /// <summary>
        /// Evaluated again on each request through the IsAvailable lambdas, so permission changes
        /// apply without a restart.
        /// </summary>
        private bool HasAccessToProjectGraphQL => 
            PrincipalInfo.HasEditAccess | 
            PrincipalInfo.HasAdminAccess | 
            PrincipalInfo.HasEditorAccess;
    }
}
