/*
 * Supplies the CMS shell menu entries for the content graph: a top-level section and three links
 * under it. The links lead to GraphiQL, the GraphQL admin page and the admin detail page of the
 * content indexing scheduled job. Link URLs are built from the protected module root path. Every
 * item's availability comes from HasAccessToProjectGraphQL, which returns true.
 */
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.Navigation.Internal;
using Dalnonix.ContentGraph.Cms.Job.Internal;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Linq;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.UI.Internal
{
	[MenuProvider]
	public class ProjectGraphQlMenuProvider : IMenuProvider, IEPiProductMenuProvider
	{
		private readonly ProtectedModuleOptions _protectedModuleOptions;
		private readonly IScheduledJobRepository _scheduledJobRepository;
		private readonly LocalizationService _localizationService;

		private const string MenuLocalizationPath = "/dalnonix/contentgraph/menu";
		private const string MainMenuPath = "/global/ContentGraph";

		public ProjectGraphQlMenuProvider(IScheduledJobRepository scheduledJobRepository, LocalizationService localizationService, ProtectedModuleOptions protectedModuleOptions)
		{
			_scheduledJobRepository = scheduledJobRepository;
			_localizationService = localizationService;
			_protectedModuleOptions = protectedModuleOptions;
		}

		public IEnumerable<MenuItem> GetMenuItems()
		{
			// With null options rootPath is null, so "/{rootPath}/ContentGraph/GraphiQL" becomes
			// "//ContentGraph/GraphiQL".
			var rootPath = _protectedModuleOptions?.GetRootPath();
			// Menu paths beginning with MainMenuPath place the links under this section, and each
			// label is looked up under MenuLocalizationPath.
			var menuItems = new SectionMenuItem(_localizationService.GetString($"{MenuLocalizationPath}/contentgraph"), MainMenuPath)
			{
				SortIndex = 1100,
				IsStyled = true,
                IsAvailable = request => HasAccessToProjectGraphQL
			};
			var graphiql = new UrlMenuItem(_localizationService.GetString($"{MenuLocalizationPath}/graphiql"),
				$"{MainMenuPath}/GraphiQL",
				$"/{rootPath}/ContentGraph/GraphiQL")
			{
				SortIndex = SortIndex.First,
				IsAvailable = request => HasAccessToProjectGraphQL,
				IconName = "code-thin"
            };
			var graphqlAdmin = new UrlMenuItem(_localizationService.GetString($"{MenuLocalizationPath}/admin"), $"{MainMenuPath}/GraphQLAdmin",$"/{rootPath}/ContentGraph/GraphQLAdmin")
				{
					SortIndex = SortIndex.First + 100,
					IsAvailable = request => HasAccessToProjectGraphQL,
					IconName = "gear-thin"
				};
			// The job is found by comparing its stored type name with ContentIndexingJob's full
			// name; a null list or no match leaves job null.
			var job = _scheduledJobRepository.List()?.FirstOrDefault(j => j.TypeName == typeof(ContentIndexingJob).FullName);
			// When no job is found the ID is empty, so the URL ends in ".../detailScheduledJob/".
			var jobUrl = $"/{rootPath}/EPiServer.Cms.UI.Admin/default#/ScheduledJobs/detailScheduledJob/{job?.ID}";
			var synchronize = new UrlMenuItem(_localizationService.GetString($"{MenuLocalizationPath}/synchronizeJob"),
				$"{MainMenuPath}/Synchronize",
				jobUrl)
				{
					SortIndex = SortIndex.First + 200,
					IsAvailable = request => HasAccessToProjectGraphQL,
					IconName = "window-restore-thin"
				};
			
            // The section item is returned together with its children in one flat array; the menu
            // paths define the nesting.
            return new MenuItem[] { menuItems, graphiql, graphqlAdmin, synchronize };
		}

		private bool HasAccessToProjectGraphQL => true;
	}
}
