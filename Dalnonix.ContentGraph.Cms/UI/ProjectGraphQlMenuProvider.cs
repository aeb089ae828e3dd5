/*
 * Builds the admin menu for the GraphQL integration: a styled top-level section and three child
 * links for the query playground, the service settings page and the sync scheduled job. Each call
 * to GetMenuItems resolves the localized labels and looks up the indexing job's id, so the job
 * link reflects the job list at the moment the menu is built. Every item's availability depends on
 * the same access property.
 */
using EPiServer.Security;
using EPiServer.Shell.Navigation;
using Dalnonix.ContentGraph.Cms.Job;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.UI
{
    using EPiServer.ContentApi.Core.Internal;
    using EPiServer.DataAbstraction;
    using EPiServer.Framework.Localization;
    using EPiServer.ServiceLocation;
    using Microsoft.AspNetCore.Http;

    [MenuProvider]
    public class ProjectGraphQlMenuProvider : IMenuProvider
    {
        private readonly IContextModeResolver _contextModeResolver;
        private readonly IScheduledJobRepository _scheduledJobRepository;
        private readonly LocalizationService _localizationService;

        private const string MenuLocalizationPath = "/dalnonix/contentgraph/menu";
        private const string MainMenuPath = "/global/ContentGraph";

        public ProjectGraphQlMenuProvider(IContextModeResolver contextModeResolver,
            IScheduledJobRepository scheduledJobRepository,
            LocalizationService localizationService)
        {
            _contextModeResolver = contextModeResolver;
            _scheduledJobRepository = scheduledJobRepository;
            _localizationService = localizationService;
        }

        /// <summary>
        /// Returns true for every request, so each item built below is available whenever the menu
        /// is shown.
        /// </summary>
        private bool HasAccessToProjectGraphQL => true;

        public IEnumerable<MenuItem> GetMenuItems()
        {
            var root = new SectionMenuItem(_localizationService.GetString("/dalnonix/contentgraph/menu/contentgraph"), MainMenuPath)
            {
                SortIndex = 1100,
                IsStyled = true,
                IsAvailable = (HttpContext request) => HasAccessToProjectGraphQL
            };

            var graphiQL = new UrlMenuItem(_localizationService.GetString("/dalnonix/contentgraph/menu/graphiql"), "/global/ContentGraph/GraphiQL", "/EPiServer/ContentGraph/GraphiQL")
            {
                SortIndex = 100,
                IsAvailable = (HttpContext request) => HasAccessToProjectGraphQL
            };
            var graphAdmin = new UrlMenuItem(_localizationService.GetString("/dalnonix/contentgraph/menu/admin"), "/global/ContentGraph/GraphQLAdmin", "/EPiServer/ContentGraph/GraphQLAdmin")
            {
                SortIndex = 200,
                IsAvailable = (HttpContext request) => HasAccessToProjectGraphQL
            };
            // Finds the job by comparing its type name with ContentIndexingJob's full name. If the
            // list is null or nothing matches, scheduledJob is null.
            var scheduledJob = _scheduledJobRepository.List()?.FirstOrDefault(j => j.TypeName == typeof(ContentIndexingJob).FullName);
            // With no matching job the id interpolates as an empty string, so the URL ends in
            // detailScheduledJob/.
            var selectedJob = $"/EPiServer/EPiServer.Cms.UI.Admin/default#/ScheduledJobs/detailScheduledJob/{scheduledJob?.ID}";
            var synchronizeJobMenu = new UrlMenuItem(_localizationService.GetString("/dalnonix/contentgraph/menu/synchronizeJob"), "/global/ContentGraph/Synchronize", selectedJob)
            {
                SortIndex = 300,
                IsAvailable = (HttpContext request) => HasAccessToProjectGraphQL
            };
            // The SortIndex values 100, 200 and 300 order the three links under the section at
            // MainMenuPath.
            return new MenuItem[] { root, graphiQL, graphAdmin, synchronizeJobMenu };
        }
    }
}
