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
    [Microsoft.AspNetCore.Mvc.Area(AdminAreaNames.Admin)]
    [Microsoft.AspNetCore.Mvc.AutoValidateAntiforgeryToken]
    public class BackOrderNotificationsController : BasePluginController
    {

        #region Services

        private readonly ISettingService _settingService; 													//Manages plugin settings utilized in our case for BackOrder settings
        private readonly IPermissionService _permissionService; 												//Handles checkking permission based on role can access, view etc the plugin from admin panel
        private readonly IStoreService _storeService;
        private readonly IOrderService _orderService;																				//Used to handle our orders processing, updating etc
        private readonly ILocalizationService _localizationPlugin;
        private readonly INotificationService _notificationPluginService;							        //Shows messegaes on the screen upon doing an action i.e a message with successful config upload
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly IWorkflowMessageService _workflowMessageService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly TestDataPlugin _verify;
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
            this._localizationPlugin = localizationService;
            this._notificationPluginService = notificationService;
            this._messageTemplateService = messageTemplateService;
            this._workflowMessageService = workflowMessageService;
            this._workContext = workContext;
            this._storeContext = storeContext;
            this._verify = new TestDataPlugin();
            this._useGlobalLogger = false;
            this._logger = new ZENDATRALogger(this._useGlobalLogger);

        }

        #endregion Constructor

        #region Private Methods

        private async Task LogInformationAsync(string message)
        {

            if (this._useGlobalLogger && this._logger != null)
            {

                await this._logger.LogMessageAsync(message);

            }

        }

        private void ErrorNotification(string message, bool encode = true)
        {

            this._notificationPluginService.ErrorNotification(message, encode);

        }

        private void SuccessNotification(string message, bool encode = true)
        {
            this._notificationPluginService.SuccessNotification(message, encode);
        }

        private string GetViewPath(string viewname)
        {
            string viewpath = "~/Plugins/" + MelveVo.Plugin.Misc.BackOrderNotifications.BackOrderNotificationsDefaults.SystemNamePluginView + "/Views/" + viewname + ".cshtml";
            return viewpath;
        }

        private async Task AddLocale()
        {

            // Locales
            if (this._verify.IsExpired)
            {
                var strExpiredPlugin = await this._localizationPlugin.GetResourceAsync("Plugins.MelveVo.BackOrderNotifications.Config.Error.Expired");
                this.ErrorNotification(strExpiredPlugin);
            }
            else if (!this._verify.IsRegisted)
            {
                var strRegisterPlugin = await this._localizationPlugin.GetResourceAsync("Plugins.MelveVo.BackOrderNotifications.Config.Info.Register");
                this.ErrorNotification(strRegisterPlugin);

            }

        }

        #endregion Private Methods

        #region Configure Methods

        public async Task<IActionResult> Configure()
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings)) //check if user has access to configure actions i.e save configration
                return AccessDeniedView();

            await InstallLocaleResources.UpdateAsync();

            var storeScope = await this._storeContext.GetActiveStoreScopeConfigurationAsync();
            var builderPluginSettings = await this._settingService.LoadSettingAsync<BackOrderNotificationsSettings>(storeScope);

            var builderReponseModel = new ConfigureModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                Enabled = builderPluginSettings.Enabled,
                showDebugInfo = builderPluginSettings.showDebugInfo,
                SerialNumber = builderPluginSettings.SerialNumber,

            };

            if (storeScope > 0)
            {

                builderReponseModel.Enabled_OverrideForStore = await this._settingService.SettingExistsAsync(builderPluginSettings, x => x.Enabled, storeScope);

            }

            builderReponseModel.IsRegisted = this._verify.IsRegisted;
            builderReponseModel.StoreUrl = this._verify.StoreUrl;

            var MessageTemplate1 = (await this._messageTemplateService.GetMessageTemplatesByNameAsync(MelveVo.Plugin.Misc.BackOrderNotifications.BackOrderNotificationsDefaults.PluginInStockMessageTemplateSystemName, 0)).FirstOrDefault();
            if (MessageTemplate1 != null) { builderReponseModel.MessageTemplateId1 = MessageTemplate1.Id; }

            var MessageTemplate2 = (await this._messageTemplateService.GetMessageTemplatesByNameAsync(MelveVo.Plugin.Misc.BackOrderNotifications.BackOrderNotificationsDefaults.PluginSendBackOrderNotificationMessageTemplateSystemName, 0)).FirstOrDefault();
            if (MessageTemplate2 != null) { builderReponseModel.MessageTemplateId2 = MessageTemplate2.Id; }

            await this.AddLocale();

            return View(GetViewPath(MelveVo.Plugin.Misc.BackOrderNotifications.BackOrderNotificationsDefaults.ViewRefNameConfigure), builderReponseModel);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
                return AccessDeniedView();

            if (!ModelState.IsValid)
            {
                return await Configure();
            }

            var storeScope = await this._storeContext.GetActiveStoreScopeConfigurationAsync();
            var builderPluginSettings = await this._settingService.LoadSettingAsync<BackOrderNotificationsSettings>(storeScope);

            builderPluginSettings.Enabled = model.Enabled;
            builderPluginSettings.showDebugInfo = model.showDebugInfo;
            builderPluginSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            await this._settingService.SaveSettingAsync(builderPluginSettings, x => x.showDebugInfo, clearCache: false);
            await this._settingService.SaveSettingAsync(builderPluginSettings, x => x.SerialNumber, clearCache: false);

            await this._settingService.SaveSettingOverridablePerStoreAsync(builderPluginSettings,
                                                                            x => x.Enabled,
                                                                            model.Enabled_OverrideForStore,
                                                                            storeScope,
                                                                            false);

            await this._verify.RefreshRegisterAsync();

            //now clear settings cache
            await this._settingService.ClearCacheAsync();

            this.SuccessNotification(await this._localizationPlugin.GetResourceAsync("Plugins.MelveVo.BackOrderNotifications.Config.Success"));

            return await Configure();

        }

        public async Task<IActionResult> ClearLogFile()
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
                return AccessDeniedView();

            this._logger.ClearLogFile();

            return RedirectToAction(BackOrderNotificationsDefaults.ActionNameConfigure, BackOrderNotificationsDefaults.ControllerNameConfigure, new { systemName = MelveVo.Plugin.Misc.BackOrderNotifications.BackOrderNotificationsDefaults.SystemName });

        }

        public async Task<IActionResult> GetLogFile()
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageShippingSettings))
                return AccessDeniedView();

            var fileData = await this._logger.ReadAllBytesAsync();

            if (fileData != null)
            {

                var fileOutput = new FileContentResult(fileData, BackOrderNotificationsDefaults.MimeTypeGetLogFile) { FileDownloadName = Path.GetFileName(this._logger.GetLogFilePath()) };

                return this.File(fileOutput.FileContents, fileOutput.ContentType, fileOutput.FileDownloadName);

            }

            //Defults back to configure view
            return RedirectToAction(BackOrderNotificationsDefaults.ActionNameConfigure, BackOrderNotificationsDefaults.ControllerNameConfigure, new { systemName = MelveVo.Plugin.Misc.BackOrderNotifications.BackOrderNotificationsDefaults.SystemName });

        }

        #endregion Configure Methods

        #region Order Methods

        [HttpPost]
        public async Task<IActionResult> SendBackOrderNotification(int orderId)
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders))
                return Json(new { success = false, errorText = "No Access Allowed to Send Notification" });

            if (this._useGlobalLogger)
                await this.LogInformationAsync($"Notification for Shipping Available back order {orderId} - is starting SendBackOrderNotification");

            var order = await this._orderService.GetOrderByIdAsync(orderId);
            if (order == null)
            {

                this.ErrorNotification(string.Format($"No Back Order found with orderId - {orderId}"));
                return Json(new { success = false, errorText = string.Format($"No Back Order found with orderId - {orderId}") });

            }

            var notificationCount = await ((BackOrderWorkflowMessageService)this._workflowMessageService).SendBackOrderNotificationAsync(order, order.CustomerLanguageId);
            if (notificationCount > 0)
            {

                await this._orderService.InsertOrderNoteAsync(new Nop.Core.Domain.Orders.OrderNote
                {
                    OrderId = order.Id,
                    Note = string.Format($"Back Order Processed For Available Shipping Notification - sent to {notificationCount} Customers"),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

            }

            return Json(new { success = true, errorText = notificationCount > 0 ? "BackOrder Processed For Available Shipping Notification" : "Back Order Notification NOT Sent - check the notification logs for cause" });

        }

        #endregion Order Methods

    }
}
