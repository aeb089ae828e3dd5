using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal
{
	/// <summary>
	/// Synchronization Menu model.
	/// </summary>
	public class SynchronizeMenuModel : ModuleViewModel
	{
		/// <summary>
		/// QueryOptions is resolved from the service locator on first access instead of through the
		/// constructor.
		/// </summary>
		private Injected<QueryOptions> _config;

		/// <summary>
		/// SynchronizeMenuModel constructor
		/// </summary>
		/// <param name="module"></param>
		/// <param name="clientResourceService">Client resource service</param>
		public SynchronizeMenuModel(ShellModule module, IClientResourceService clientResourceService) : base(
			module, clientResourceService)
		{
		}

		/// <summary>
		/// Is Synchronization Menu Enabled
		/// </summary>
		public bool EnableSynchronizeMenu => _config.Service.EnableSynchronizeMenu;
	}
}
