/*
 * Extends the host's workflow message service with one extra email, sent to the customer of a
 * given order. The method loads the plugin settings for the order's store and takes the active
 * back order template. It gathers store, order and customer tokens and queues the email through
 * the base class's SendNotificationAsync. Each failed precondition is logged and ends the call
 * with 0: no active template, no customer email address, or an empty Backorderedproduct.Product
 * token. Success returns 1, which is a count and not the queued email's id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BackOrderNotifications.Services
{
    /// <summary>
    /// Workflow message service that also sends back order notifications
    /// </summary>
    public class BackOrderWorkflowMessageService : WorkflowMessageService
    {
        /// <summary>
        /// The base class takes no setting service, so this class keeps its own to load the plugin
        /// settings for each store.
        /// </summary>
        private readonly ISettingService _settingService;

        public BackOrderWorkflowMessageService(ISettingService settingService, IMessageTemplateService messageTemplateService, IMessageTokenProvider messageTokenProvider,
            IEmailAccountService emailAccountService, IQueuedEmailService queuedEmailService, IStoreService storeService, ICustomerService customerService)
            : base(messageTemplateService, messageTokenProvider, emailAccountService, queuedEmailService, storeService, customerService)
        {
            _settingService = settingService;
        }

        /// <summary>
        /// Sends the order's customer the items still to ship
        /// </summary>
        /// <returns>Number of queued emails</returns>
        public async Task<int> SendBackOrderNotificationAsync(Order order, int languageId)
        {
            // Settings are loaded for the order's store, so showDebugInfo and the Enabled value in
            // the log message follow that store's configuration.
            var settings = await _settingService.LoadSettingAsync<BackOrderNotificationsSettings>(order.StoreId);
            var logger = new ZENDATRALogger(settings.showDebugInfo);

            // The lookup is scoped to the order's store, and only the first active match is used.
            // An empty list gives null here.
            var messageTemplate = (await GetActiveMessageTemplatesAsync(BackOrderNotificationsDefaults.PluginSendBackOrderNotificationMessageTemplateSystemName, order.StoreId)).FirstOrDefault();
            if (messageTemplate == null)
            {
                await logger.LogMessageAsync($"Order {order.Id}: no active message template {BackOrderNotificationsDefaults.PluginSendBackOrderNotificationMessageTemplateSystemName}");
                return 0;
            }

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            // The ?. covers both cases, an unknown customer id (null customer) and a customer
            // without an address.
            if (string.IsNullOrEmpty(customer?.Email))
            {
                await logger.LogMessageAsync($"Order {order.Id}: the customer has no email address");
                return 0;
            }

            var emailAccount = await GetEmailAccountOfMessageTemplateAsync(messageTemplate, languageId);
            // The base class's SendNotificationAsync replaces the tokens in list order. If two
            // tokens share a key, the one added first fills the placeholder, so store tokens win
            // over order tokens, and order tokens over customer tokens.
            var tokens = new List<Token>();
            await _messageTokenProvider.AddStoreTokensAsync(tokens, await _storeService.GetStoreByIdAsync(order.StoreId), emailAccount);
            await _messageTokenProvider.AddOrderTokensAsync(tokens, order, languageId);
            await _messageTokenProvider.AddCustomerTokensAsync(tokens, customer);

            // A missing token gives null through ?.Value, and an empty value counts the same way.
            // Either way, the order has nothing to notify and no email is queued.
            if (string.IsNullOrEmpty(tokens.FirstOrDefault(t => t.Key == "Backorderedproduct.Product")?.Value))
            {
                await logger.LogMessageAsync($"Order {order.Id}: no back ordered items to notify (order status {order.OrderStatus}, plugin enabled {settings.Enabled})");
                return 0;
            }

            // The id returned by the base class is dropped, and the method reports one queued
            // email.
            await SendNotificationAsync(messageTemplate, emailAccount, languageId, tokens, customer.Email);
            return 1;
        }
    }
}
