/*
 * Adds a "Project GraphQL" section to the global shell menu with GraphiQL and Admin links beneath
 * it. The two links use paths under MainMenuPath, which nests them in the section. Each item's
 * availability goes through HasAccessToProjectGraphQL, which returns true.
 */
using System.Collections.Generic;
using EPiServer.ContentApi.Core.Internal;
using EPiServer.Shell.Navigation;

namespace Dalnonix.Query.Synchronizer.UI
{
    [MenuProvider]
    public class ProjectGraphQlMenuProvider : IMenuProvider
    {
        private readonly IContextModeResolver _contextModeResolver;

        const string MainMenuPath = "/global/ProjectGraphQL";

        public ProjectGraphQlMenuProvider(IContextModeResolver contextModeResolver)
        {
            _contextModeResolver = contextModeResolver;
        }

        public IEnumerable<MenuItem> GetMenuItems()
        {
            // SortIndex 1100 orders this section among the other global sections.
            var section = new SectionMenuItem("Project GraphQL", MainMenuPath)
            {
                SortIndex = 1100, 
                IsStyled = true,
                IsAvailable = _ => HasAccessToProjectGraphQL,
            };

            // The second argument is the menu path and the third is the URL opened; SortIndex 100
            // and 200 put GraphiQL before Admin.
            var graphiQl = new UrlMenuItem("GraphiQL", $"{MainMenuPath}/GraphiQL", "/EPiServer/ProjectGraphQL/GraphiQL")
            {
                SortIndex = 100,
                IsAvailable = _ => HasAccessToProjectGraphQL
            };

            var admin = new UrlMenuItem("Admin", $"{MainMenuPath}/GraphQLAdmin", "/EPiServer/ProjectGraphQL/GraphQLAdmin")
            {
                SortIndex = 200,
                IsAvailable = _ => HasAccessToProjectGraphQL
            };

            return new List<MenuItem>
            {
                section,
                graphiQl,
                admin
            };
        }

        /// <summary>
        /// Because this always returns true, all three items show for any user who sees the menu.
        /// </summary>
        private bool HasAccessToProjectGraphQL => true;
    }
}
