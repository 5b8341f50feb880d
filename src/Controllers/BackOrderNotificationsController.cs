/*
 * Serves the admin pages of a back-order notification plugin: a configuration page that loads and
 * saves plugin settings per store scope, actions that clear or download the plugin's log file, and
 * a JSON action that sends back-order notifications for one order. Every action first checks an
 * admin permission and returns an access-denied view or an error JSON when it fails. The POST
 * Configure writes the settings, refreshes the registration state and then renders the GET
 * Configure again, so the page always shows values reloaded from storage. The registration and
 * expiry state comes from a TestDataPlugin instance built in the constructor, not from dependency
 * injection.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Localization;
using MelveVo.Plugin.Misc.BackOrderNotifications.Models;
using MelveVo.Plugin.Misc.BackOrderNotifications.Services;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.BackOrderNotifications.Controllers
{
    [AuthorizeAdmin]
    [Area(AdminAreaNames.Admin)]
    [AutoValidateAntiforgeryToken]
    public class BackOrderNotificationsController : BasePluginController
    {

        #region Services

        private readonly ISettingService _settingService; 													//Manages plugin settings utilized in our case for BackOrder settings
        private readonly IPermissionService _permissionService; 												//Handles checkking permission based on role can access, view etc the plugin from admin panel
        private readonly IStoreService _storeService;
        private readonly IOrderService _orderService;																				//Used to handle our orders processing, updating etc
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;							        //Shows messegaes on the screen upon doing an action i.e a message with successful config upload
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly IWorkflowMessageService _workflowMessageService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        /// <summary>
        /// Holds registration and expiry state; read by AddLocale and Configure and refreshed after
        /// settings are saved.
        /// </summary>
        private readonly TestDataPlugin _verify;
        /// <summary>
        /// Gates LogInformationAsync and is also handed to the logger's constructor, so both must
        /// be set before the logger is created.
        /// </summary>
        private bool _useGlobalLogger;
        private readonly ZENDATRALogger _logger;

        #endregion Services

        #region Constructor

        public BackOrderNotificationsController(

            ISettingService settingService, 
            IPermissionService permissionService, 
            IStoreService storeService, 
            IOrderService orderService, 
            ILocalizationService localizationService,  
            INotificationService notificationService, 
            IMessageTemplateService messageTemplateService,
            IWorkflowMessageService workflowMessageService,
            IWorkContext workContext,
            IStoreContext storeContext
            
            )
        {

            this._settingService = settingService;
            this._permissionService = permissionService;
            this._storeService = storeService;
            this._orderService = orderService;
            this._localizationService = localizationService;
            this._notificationService = notificationService;
            this._messageTemplateService = messageTemplateService;
            this._workflowMessageService = workflowMessageService;
            this._workContext = workContext;
            this._storeContext = storeContext;
            // These three are built here rather than injected, and the order matters: the logger
            // takes the flag's value at construction.
            this._verify = new TestDataPlugin();
            this._useGlobalLogger = false;
            this._logger = new ZENDATRALogger(this._useGlobalLogger);

        }

        #endregion Constructor

        #region Private Methods

        private async Task LogInformationAsync(string message)
        {

            // A message is written only when the flag is on and a logger exists; otherwise the
            // call completes without doing anything.
            if (this._useGlobalLogger && this._logger != null)
            {

                await this._logger.LogMessageAsync(message);

            }

        }

        private void ErrorNotification(string message, bool encode = true)
        {

            this._notificationService.ErrorNotification(message, encode);

        }

        private void SuccessNotification(string message, bool encode = true)
        {
            this._notificationService.SuccessNotification(message, encode);
        }

        private string GetViewPath(string viewname)
        {
            // For example, the viewname "Configure" becomes "~/Plugins/" + SystemNamePluginView +
            // "/Views/Configure.cshtml".
            return "~/Plugins/" + BackOrderNotificationsDefaults.SystemNamePluginView + "/Views/" + viewname + ".cshtml";
        }

        private async Task AddLocale()
        {

            // Locales
            if (this._verify.IsExpired)
            {
                var strExpiredPlugin = await this._localizationService.GetResourceAsync("Plugins.MelveVo.BackOrderNotifications.Config.Error.Expired");
                this.ErrorNotification(strExpiredPlugin);
            }
            else if (!this._verify.IsRegisted)
            {
                var strRegisterPlugin = await this._localizationService.GetResourceAsync("Plugins.MelveVo.BackOrderNotifications.Config.Info.Register");
                this.ErrorNotification(strRegisterPlugin);

            }

        }

        #endregion Private Methods

        #region Configure Methods

        public async Task<IActionResult> Configure()
        {

            // Shipping-settings permission controls every configuration and log action in this
            // controller.
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings)) //check if user has access to configure actions i.e save configration
                return AccessDeniedView();

            // Locale resources are updated on each visit to the page, before any localized string
            // is read below.
            await InstallLocaleResources.UpdateAsync();

            // A store scope of 0 means the settings for all stores; a positive value selects the
            // settings of one store.
            var storeScope = await this._storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await this._settingService.LoadSettingAsync<BackOrderNotificationsSettings>(storeScope);

            var model = new ConfigureModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                Enabled = settings.Enabled,
                showDebugInfo = settings.showDebugInfo,
                SerialNumber = settings.SerialNumber,

            };

            // The per-store override checkbox only has meaning when a single store is selected, so
            // it is read only for a positive scope.
            if (storeScope > 0)
            {

                model.Enabled_OverrideForStore = await this._settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);

            }

            model.IsRegisted = this._verify.IsRegisted;
            model.StoreUrl = this._verify.StoreUrl;

            // Templates are looked up by system name with store id 0 and the first match is used;
            // if none exists the model's template id keeps its default value.
            var inStockMessageTemplate = (await this._messageTemplateService.GetMessageTemplatesByNameAsync(BackOrderNotificationsDefaults.PluginInStockMessageTemplateSystemName, 0)).FirstOrDefault();
            if (inStockMessageTemplate != null) { model.MessageTemplateId1 = inStockMessageTemplate.Id; }

            var backOrderMessageTemplate = (await this._messageTemplateService.GetMessageTemplatesByNameAsync(BackOrderNotificationsDefaults.PluginSendBackOrderNotificationMessageTemplateSystemName, 0)).FirstOrDefault();
            if (backOrderMessageTemplate != null) { model.MessageTemplateId2 = backOrderMessageTemplate.Id; }

            // Runs after the model is built so the registration or expiry warning is queued for
            // the page being rendered.
            await this.AddLocale();

            return View(GetViewPath(BackOrderNotificationsDefaults.ViewRefNameConfigure), model);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
                return AccessDeniedView();

            if (!ModelState.IsValid)
            {
                // Re-rendering through the GET action reloads values from storage, so the fields
                // the user entered are not shown back.
                return await Configure();
            }

            var storeScope = await this._storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await this._settingService.LoadSettingAsync<BackOrderNotificationsSettings>(storeScope);

            settings.Enabled = model.Enabled;
            settings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial number is stored as an empty string; any other value is
            // trimmed of surrounding whitespace.
            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two are saved without the store scope, unlike Enabled below, and the cache is
            // left alone until all writes are done.
            await this._settingService.SaveSettingAsync(settings, x => x.showDebugInfo, clearCache: false);
            await this._settingService.SaveSettingAsync(settings, x => x.SerialNumber, clearCache: false);

            // With a positive scope the Enabled value is stored for that store only when the
            // override box is ticked; scope 0 writes the shared value.
            await this._settingService.SaveSettingOverridablePerStoreAsync(settings,
                                                                            x => x.Enabled,
                                                                            model.Enabled_OverrideForStore,
                                                                            storeScope,
                                                                            false);

            // Runs after the new serial number has been written, so the refresh sees the saved
            // settings.
            await this._verify.RefreshRegisterAsync();

            //now clear settings cache
            await this._settingService.ClearCacheAsync();

            this.SuccessNotification(await this._localizationService.GetResourceAsync("Plugins.MelveVo.BackOrderNotifications.Config.Success"));

            // Returns the view directly instead of redirecting, so the success notification shows
            // on the same response.
            return await Configure();

        }

        public async Task<IActionResult> ClearLogFile()
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
                return AccessDeniedView();

            // After the log is cleared the browser is sent back to the configuration page.
            this._logger.ClearLogFile();

            return RedirectToAction(BackOrderNotificationsDefaults.ActionNameConfigure, BackOrderNotificationsDefaults.ControllerNameConfigure, new { systemName = BackOrderNotificationsDefaults.SystemName });

        }

        public async Task<IActionResult> GetLogFile()
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
                return AccessDeniedView();

            // A null result means there is nothing to download, and the user is sent back to the
            // configuration page.
            var fileData = await this._logger.ReadAllBytesAsync();

            if (fileData != null)
            {

                // The download name is the file name part of the log path, without its folders.
                return this.File(fileData, BackOrderNotificationsDefaults.MimeTypeGetLogFile, Path.GetFileName(this._logger.GetLogFilePath()));

            }

            //Defults back to configure view
            return RedirectToAction(BackOrderNotificationsDefaults.ActionNameConfigure, BackOrderNotificationsDefaults.ControllerNameConfigure, new { systemName = BackOrderNotificationsDefaults.SystemName });

        }

        #endregion Configure Methods

        #region Order Methods

        [HttpPost]
        public async Task<IActionResult> SendBackOrderNotification(int orderId)
        {

            // Sending requires order-management permission, not the shipping permission used by
            // the configuration actions.
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders))
                return Json(new { success = false, errorText = "No Access Allowed to Send Notification" });

            if (this._useGlobalLogger)
                await this.LogInformationAsync($"Notification for Shipping Available back order {orderId} - is starting SendBackOrderNotification");

            var order = await this._orderService.GetOrderByIdAsync(orderId);
            if (order == null)
            {

                // Besides the JSON error, a notification is queued for the next admin page shown.
                this.ErrorNotification($"No Back Order found with orderId - {orderId}");
                return Json(new { success = false, errorText = $"No Back Order found with orderId - {orderId}" });

            }

            // The injected workflow service must be a BackOrderWorkflowMessageService, or this
            // cast throws InvalidCastException. The call returns how many notifications were sent.
            var notificationCount = await ((BackOrderWorkflowMessageService)this._workflowMessageService).SendBackOrderNotificationAsync(order, order.CustomerLanguageId);
            // A note is recorded only when something was sent; for example a count of 3 gives
            // "sent to 3 Customers", hidden from the customer.
            if (notificationCount > 0)
            {

                await this._orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = $"Back Order Processed For Available Shipping Notification - sent to {notificationCount} Customers",
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

            }

            // success is true even when nothing was sent; the caller has to read errorText to tell
            // a sent notification from one that was not sent.
            return Json(new { success = true, errorText = notificationCount > 0 ? "BackOrder Processed For Available Shipping Notification" : "Back Order Notification NOT Sent - check the notification logs for cause" });

        }

        #endregion Order Methods

    }
}
