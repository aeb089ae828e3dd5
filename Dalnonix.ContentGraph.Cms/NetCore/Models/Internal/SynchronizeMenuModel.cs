/*
 * View model for a shell module that tells the client whether the synchronize menu is enabled, as
 * read from QueryOptions.
 */
using EPiServer.Shell.Modules;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal
{
    public class SynchronizeMenuModel : ModuleViewModel
    {
        /// <summary>
        /// Injected resolves QueryOptions from the service locator when Service is read, not at
        /// construction.
        /// </summary>
        private Injected<QueryOptions> _config;

        public SynchronizeMenuModel(ShellModule module, IClientResourceService clientResourceService) : base(module, clientResourceService)
        {
        }

        public bool EnableSynchronizeMenu
        {
            get
            {
                return _config.Service.EnableSynchronizeMenu;
            }
        }
    }
}
