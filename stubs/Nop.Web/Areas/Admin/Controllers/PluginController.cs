// Stand-in for nopCommerce's admin PluginController: the plugin list with install/uninstall (done at once here,
// nopCommerce does it on restart) and the configuration links.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Models.Host;

namespace Nop.Web.Areas.Admin.HostControllers
{
    public class PluginController : BaseAdminController
    {
        private readonly IPluginService _pluginService;
        private readonly INotificationService _notificationService;

        public PluginController(IPluginService pluginService, INotificationService notificationService)
        {
            _pluginService = pluginService;
            _notificationService = notificationService;
        }

        public IActionResult Index() => RedirectToAction("List");

        public async Task<IActionResult> List()
        {
            var model = new List<PluginListItemModel>();
            foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.All))
            {
                var plugin = descriptor.Installed ? (await _pluginService.GetPluginsAsync<IPlugin>())
                    .FirstOrDefault(p => p.PluginDescriptor == descriptor) : null;
                model.Add(new PluginListItemModel { Descriptor = descriptor, ConfigurationUrl = plugin?.GetConfigurationPageUrl() });
            }
            return View(model);
        }

        /// <summary>
        /// This stub checks no permission for install or uninstall, unlike nopCommerce, which
        /// requires the manage plugins permission.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Install(string systemName)
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.NotInstalledOnly);
            try
            {
                if (descriptor != null)
                {
                    await _pluginService.InstallPluginAsync(descriptor);
                    _notificationService.SuccessNotification($"The plugin '{descriptor.FriendlyName}' has been installed.");
                }
            }
            catch (Exception exception)
            {
                _notificationService.ErrorNotification(exception.Message);
            }
            return RedirectToAction("List");
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall(string systemName)
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName);
            try
            {
                if (descriptor != null)
                {
                    await _pluginService.UninstallPluginAsync(descriptor);
                    _notificationService.SuccessNotification($"The plugin '{descriptor.FriendlyName}' has been uninstalled.");
                }
            }
            catch (Exception exception)
            {
                _notificationService.ErrorNotification(exception.Message);
            }
            return RedirectToAction("List");
        }
    }
}
