/*
 * Keeps the plugin's locale strings in the host's localization store. One fixed table of keys and
 * English texts is added on install, topped up on update and deleted on uninstall. Each call
 * resolves the localization service afresh through EngineContext, so none of these methods can run
 * before the host's service provider has been set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.BackOrderNotifications
{
    /// <summary>
    /// Installs the plugin's locale resources
    /// </summary>
    public static class InstallLocaleResources
    {
        private static readonly Dictionary<string, string> Resources = new()
        {
            ["Plugins.MelveVo.BackOrderNotifications.Config.Success"] = "The back order notification settings have been saved.",
            ["Plugins.MelveVo.BackOrderNotifications.Config.Info.Register"] = "Please register the plugin: enter the serial number for this store's URL.",
            ["Plugins.MelveVo.BackOrderNotifications.Config.Error.Expired"] = "The plugin's registration has expired.",
            ["Admin.MelveVo.Plugin.Misc.BackOrderNotifications.Enabled"] = "Enabled",
            ["Admin.MelveVo.Plugin.Misc.BackOrderNotifications.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Misc.BackOrderNotifications.StoreUrl"] = "Store URL",
            ["Admin.MelveVo.Plugin.Misc.BackOrderNotifications.showDebugInfo"] = "Show debug info"
        };

        private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

        public static Task InstallAsync() => LocalizationService.AddLocaleResourceAsync(Resources);

        /// <summary>
        /// Adds the resources that are missing
        /// </summary>
        public static async Task UpdateAsync()
        {
            var missing = new Dictionary<string, string>();
            // A key whose lookup returns the key itself counts as missing, so texts that are
            // already stored, edited ones included, are left as they are.
            foreach (var resource in Resources)
                if (await LocalizationService.GetResourceAsync(resource.Key) == resource.Key)
                    missing.Add(resource.Key, resource.Value);
            // When every key already exists, no write is made at all.
            if (missing.Count > 0)
                await LocalizationService.AddLocaleResourceAsync(missing);
        }

        public static async Task UnInstallAsync(string prefix)
        {
            await LocalizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
            // The table's keys use two different prefixes (Plugins.MelveVo… and Admin.MelveVo…),
            // so they are deleted by name first. This pass then removes any other resources under
            // the prefix that the caller passes in.
            await LocalizationService.DeleteLocaleResourcesAsync(prefix);
        }
    }
}
