/*
 * Installs and removes the back-order notification plugin in nopCommerce and exposes it as an
 * admin widget. InstallAsync adds locale resources, saves default settings, puts the plugin's
 * system name into the active widget list and inserts two e-mail message templates. UninstallAsync
 * reverses these steps in the same order. Settings and the widget list are saved through the
 * injected setting service, while the widget settings, e-mail account settings and message
 * template service are resolved from EngineContext inside each method. The widget contributes one
 * view component, and only to the admin header-after zone.
 */
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Messages;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.BackOrderNotifications
{
    /// <summary>
    /// Back Order Notifications plugin
    /// </summary>
    public class BackOrderNotificationsPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        #region Fields

        /// <summary>
        /// Persists both this plugin's settings object and the shared widget settings that hold the
        /// active widget list.
        /// </summary>
        private readonly ISettingService _settingService;
        private readonly IWebHelper _webHelper;

        #endregion

        #region Ctor

        public BackOrderNotificationsPlugin(
            ISettingService settingService,
            IWebHelper webHelper)
        {
            _settingService = settingService;
            _webHelper = webHelper;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // The relative admin path is appended with no separator, so the result depends on the
            // store location ending in a slash.
            return _webHelper.GetStoreLocation() + "Admin/BackOrderNotifications/Configure";
        }

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns>Widget zones</returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // Only one zone is returned, so the widget renders only in the admin header area.
            return Task.FromResult<IList<string>>(new List<string>
            {
                AdminWidgetZones.HeaderAfter
            });
        }

        /// <summary>
        /// Gets a name of a view component for display in widget zone
        /// </summary>
        /// <param name="widgetZone">Widget zone where it's displayed</param>
        /// <returns>View component name</returns>
        public string GetWidgetViewComponentName(string widgetZone)
        {
            // Only null is rejected; any other zone name gets the same component name.
            if (widgetZone == null)
                throw new ArgumentNullException(nameof(widgetZone));

            return "BackOrderNotificationsAdminInfo";
        }

        /// <summary>
        /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
        /// </summary>
        public bool HideInWidgetList => true;

        /// <summary>
        /// Install plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            // Locale resources are added first; UninstallAsync removes them with the
            // Admin.BackOrderNotificationsSettings argument.
            await InstallLocaleResources.InstallAsync();

            //settings
            await _settingService.SaveSettingAsync(new BackOrderNotificationsSettings
            {
                Enabled = true,
                SerialNumber = "",
                showDebugInfo = false
            });

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // The Contains check keeps the system name from being listed twice, and the settings
            // are saved only when the list actually changes.
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }

            // The default e-mail account is read at install time and stored in each template, so
            // later changes to the default do not alter these templates.
            var _emailAccountSettings = EngineContext.Current.Resolve<EmailAccountSettings>();
            var _messageTemplateService = EngineContext.Current.Resolve<IMessageTemplateService>();

            //Add message template
            var messageTemplate = new MessageTemplate
            {
                Name = "BackOrderNotifications.BackorderQuantityAboveZero",
                Subject = "Back order received for %Backorderedproduct.Product%",
                Body = "{%Store.Name%} has received back order(s) for {%Backorderedproduct.Product%} <br/> Please visit <a href=\"%Store.URL%Admin/BackOrder/List\">backorder management</a> to view. <br/>",
                IsActive = true,
                EmailAccountId = _emailAccountSettings.DefaultEmailAccountId,
            };
            // The insert is not preceded by a lookup by name, so installing again without
            // uninstalling can leave two templates with the same name.
            await _messageTemplateService.InsertMessageTemplateAsync(messageTemplate);

            //Add message template
            messageTemplate = new MessageTemplate
            {
                Name = "BackOrderNotifications.BackorderQuantityIsZero",
                Subject = "Back order fulfilled for %Backorderedproduct.Product%",
                Body = "{%Store.Name%} has received back order(s) for {%Backorderedproduct.Product%} <br/> Please visit <a href=\"%Store.URL%Admin/BackOrder/List\">backorder management</a> to view. <br/>",
                IsActive = true,
                EmailAccountId = _emailAccountSettings.DefaultEmailAccountId,
            };
            // This second template differs from the first only in name and subject; its body text
            // is identical.
            await _messageTemplateService.InsertMessageTemplateAsync(messageTemplate);

            // Base install runs last, so it is skipped if any earlier step throws.
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            // Steps mirror InstallAsync: locale resources, settings, widget activation, then
            // templates.
            await InstallLocaleResources.UnInstallAsync("Admin.BackOrderNotificationsSettings");

            //settings
            await _settingService.DeleteSettingAsync<BackOrderNotificationsSettings>();

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // The system name is removed from the list only if present, and the settings are saved
            // only in that case.
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }

            var _messageTemplateService = EngineContext.Current.Resolve<IMessageTemplateService>();

            //Remove message template
            var messageTemplate = (await _messageTemplateService.GetMessageTemplatesByNameAsync("BackOrderNotifications.BackorderQuantityAboveZero", 0)).FirstOrDefault();
            // Templates are looked up by name with store id 0, and FirstOrDefault takes only the
            // first match; null means no such template, so nothing is deleted.
            if (messageTemplate != null)
            {
                await _messageTemplateService.DeleteMessageTemplateAsync(messageTemplate);
            }

            //Remove message template
            messageTemplate = (await _messageTemplateService.GetMessageTemplatesByNameAsync("BackOrderNotifications.BackorderQuantityIsZero", 0)).FirstOrDefault();
            // Same lookup and deletion as above, for the zero-quantity template.
            if (messageTemplate != null)
            {
                await _messageTemplateService.DeleteMessageTemplateAsync(messageTemplate);
            }

            // Base uninstall runs after all plugin-specific cleanup has finished.
            await base.UninstallAsync();
        }

        #endregion
    }
}
