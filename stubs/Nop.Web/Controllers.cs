// Stands in for nopCommerce 4.40's admin pages that the plugin's pages lead to: order edit, message template edit,
// and the plugin list's install and uninstall buttons.
using Microsoft.AspNetCore.Mvc;
using Nop.Data;
using Nop.Services.Messages;
using Nop.Services.Plugins;

namespace Nop.Web.Controllers
{
    [Area("Admin")]
    public class OrderController : Controller
    {
        /// <summary>
        /// An unknown id throws here. nopCommerce instead redirects to the order list.
        /// </summary>
        public IActionResult Edit(int id, [FromServices] NopData db) => View(db.Orders.First(o => o.Id == id));
    }

    [Area("Admin")]
    public class MessageTemplateController : Controller
    {
        public async Task<IActionResult> Edit(int id, [FromServices] NopData db, [FromServices] IMessageTokenProvider messageTokenProvider)
        {
            ViewBag.AllowedTokens = await messageTokenProvider.GetListOfAllowedTokensAsync();
            return View(db.MessageTemplates.First(t => t.Id == id));
        }
    }

    [Area("Admin")]
    public class PluginController : Controller
    {
        public static async Task InstallAsync(PluginDescriptor plugin, IServiceProvider services)
        {
            await plugin.Instance(services).InstallAsync();
            services.GetRequiredService<NopData>().InstalledPlugins.Add(plugin.SystemName);
        }

        private PluginDescriptor Find(string systemName) => HttpContext.RequestServices.GetRequiredService<IEnumerable<PluginDescriptor>>().First(p => p.SystemName == systemName);

        [HttpPost]
        public async Task<IActionResult> Install(string systemName)
        {
            // The stub installs at once. nopCommerce applies plugin installs only after the
            // application restarts.
            await InstallAsync(Find(systemName), HttpContext.RequestServices);
            return Content($"{systemName} installed");
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall(string systemName, [FromServices] NopData db)
        {
            await Find(systemName).Instance(HttpContext.RequestServices).UninstallAsync();
            db.InstalledPlugins.Remove(systemName);
            return Content($"{systemName} uninstalled");
        }
    }
}
