/*
 * Builds the CMS shell menu for the content graph add-on: a top section holding GraphiQL, admin,
 * synchronization-job and journal items. Each call creates new items. Labels come from the
 * localization service under one resource path, and URLs are prefixed with the protected module
 * root path. The synchronization entry links to the indexing job's page in the scheduled jobs
 * admin view, and the job is found through the job repository.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using Dalnonix.ContentGraph.Cms.Job.Internal;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.UI.Internal
{
    [MenuProvider]
    public class ProjectGraphQlMenuProvider
        : IMenuProvider, IEPiProductMenuProvider
    {
        private readonly ProtectedModuleOptions _protectedModuleOptions;
        private readonly IScheduledJobRepository _scheduledJobRepository;
        private readonly LocalizationService _localizationService;

        private const string MenuLocalizationPath = "/dalnonix/contentgraph/menu";
        private const string MainMenuPath = "/global/ContentGraph";
        private const string CmsEditPolicy = "episerver:cmsedit";
        private const string CmsAdminPolicy = "episerver:cmsadmin";

        public ProjectGraphQlMenuProvider(IScheduledJobRepository scheduledJobRepository,
            LocalizationService localizationService, ProtectedModuleOptions protectedModuleOptions)
        {
            _scheduledJobRepository = scheduledJobRepository;
            _localizationService = localizationService;
            _protectedModuleOptions = protectedModuleOptions;
        }

        public IEnumerable<MenuItem> GetMenuItems()
        {
            // Falls back to an empty string when the options or their root path are null; e.g. a
            // root path "cms" gives "/cms/ContentGraph/GraphiQL" below.
            var rootPath = _protectedModuleOptions?.GetRootPath() ?? "";
            // The section needs only the edit policy; child items sit under its path and are
            // ordered by their sort indexes 100, 200, 400 and 500.
            var topMenuItem = new SectionMenuItem(_localizationService.GetString($"{MenuLocalizationPath}/contentgraph"), MainMenuPath)
            {
                SortIndex = 1100,
                IsStyled = true,
                AuthorizationPolicy = CmsEditPolicy
            };
            var graphiql = new UrlMenuItem(_localizationService.GetString($"{MenuLocalizationPath}/graphiql"), $"{MainMenuPath}/GraphiQL", $"/{rootPath}/ContentGraph/GraphiQL")
            {
                SortIndex = 100,
                AuthorizationPolicy = CmsEditPolicy,
                IconName = "code-thin"
            };
            // nameof(ContentGraph) evaluates to the literal "ContentGraph", so this URL shares the
            // GraphiQL prefix, but it is guarded by the admin policy instead of the edit policy.
            var graphqlAdmin = new UrlMenuItem(
                _localizationService.GetString($"{MenuLocalizationPath}/admin"),
                $"{MainMenuPath}/GraphQLAdmin",
                $"/{rootPath}/{nameof(ContentGraph)}/GraphQLAdmin")
            {
                SortIndex = 200,
                AuthorizationPolicy = CmsAdminPolicy,
                IconName = "gear-thin",
            };

            // Finds the indexing job by comparing each stored job's type name with
            // ContentIndexingJob's full name; the first match is used.
            var contentIndexingJob = _scheduledJobRepository.List()
                ?.FirstOrDefault(j => j.TypeName == typeof(ContentIndexingJob).FullName);

            // Deep-links into the admin UI's scheduled job detail view by the job's numeric ID.
            var jobMenuItem = $"/{rootPath}/EPiServer.Cms.UI.Admin/default#/ScheduledJobs/detailScheduledJob/{contentIndexingJob?.ID}";
            var synchronizeJob = new UrlMenuItem(_localizationService.GetString($"{MenuLocalizationPath}/synchronizeJob"), $"{MainMenuPath}/Synchronize", jobMenuItem)
            {
                SortIndex = 400,
                AuthorizationPolicy = CmsAdminPolicy,
                IconName = "window-restore-thin"
            };

            // Has no label, and IsAvailable returns false for every context, so it is not shown,
            // yet its path places it under the synchronization entry.
            var journalMenuItem = new UrlMenuItem(
                "",
                $"{MainMenuPath}/Synchronize/Journal" ,
                $"/{rootPath}/{nameof(ContentGraph)}/journal/status")
                {
                    SortIndex = 500,
                    IsAvailable = _ => false
                };

            return new MenuItem[] { topMenuItem, graphiql, graphqlAdmin, synchronizeJob, journalMenuItem };
        }
    }
}
