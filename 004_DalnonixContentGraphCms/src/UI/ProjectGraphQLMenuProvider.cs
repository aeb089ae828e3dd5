/*
 * Adds a Content Graph section to the shell's global menu with two links, GraphiQL and Admin, that
 * open routes under /EPiServer/ContentGraph. All three items share one availability check: users
 * with edit, admin or editor access see them, and anyone else sees none. The child paths sit under
 * the section path so the shell nests them, and their sort indexes put GraphiQL before Admin.
 */
using System.Collections.Generic;
using System.Web.Routing;
using EPiServer.Security;
using EPiServer.Shell.Navigation;

namespace Dalnonix.ContentGraph.Cms.UI
{
    [MenuProvider]
    public class ProjectGraphQlMenuProvider : IMenuProvider
    {
        const string _mainMenuPath = "/global/ContentGraph";

        public IEnumerable<MenuItem> GetMenuItems()
        {
            var mainMenuItem = new SectionMenuItem("Content Graph", _mainMenuPath)
            {
                SortIndex = 1100,
                IsStyled = true,
                IsAvailable = request => HasAccessToProjectGraphQL
            };
            var graphiql = new UrlMenuItem("GraphiQL", $"{_mainMenuPath}/GraphiQL",
                "/EPiServer/ContentGraph/GraphiQL")
            {
                SortIndex = 100,
                IsAvailable = request => HasAccessToProjectGraphQL
            };
            var admin = new UrlMenuItem("Admin", $"{_mainMenuPath}/GraphQLAdmin",
                "/EPiServer/ContentGraph/GraphQLAdmin")
            {
                SortIndex = 200,
                IsAvailable = request => HasAccessToProjectGraphQL,
            };

            return new MenuItem[]
            {
                mainMenuItem,
                graphiql,
                admin
            };
        }

        /// <summary>
        /// Read each time an IsAvailable delegate runs, so the check follows the current
        /// principal's access.
        /// </summary>
        bool HasAccessToProjectGraphQL => PrincipalInfo.HasEditAccess || PrincipalInfo.HasAdminAccess || PrincipalInfo.HasEditorAccess;
    }
}
