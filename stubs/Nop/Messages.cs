// Stands in for nopCommerce 4.40's Nop.Services.Messages: templates, tokens, the queue of emails and admin notifications.
using System.Net;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Stores;

namespace Nop.Services.Messages
{
    public class Token(string key, object value, bool neverHtmlEncoded = false)
    {
        public string Key { get; } = key;
        public string Value { get; } = value?.ToString() ?? "";
        public bool NeverHtmlEncoded { get; } = neverHtmlEncoded;
    }

    public class EntityTokensAddedEvent<T, U>(T entity, IList<U> tokens)
    {
        public T Entity { get; } = entity;
        public IList<U> Tokens { get; } = tokens;
    }

    public class AdditionalTokensAddedEvent
    {
        public List<string> AdditionalTokens { get; } = new();
        public void AddTokens(params string[] additionalTokens) => AdditionalTokens.AddRange(additionalTokens);
    }

    public interface IMessageTemplateService
    {
        Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);
        Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);
        Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate);
    }

    public interface IEmailAccountService { Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId); }
    public interface IQueuedEmailService { Task InsertQueuedEmailAsync(QueuedEmail queuedEmail); }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>The notifications of the page being shown</summary>
    public class NotificationService : INotificationService
    {
        public List<(string Type, string Html)> Notifications { get; } = new();
        public void SuccessNotification(string message, bool encode) => Notifications.Add(("success", encode ? WebUtility.HtmlEncode(message) : message));
        public void ErrorNotification(string message, bool encode) => Notifications.Add(("error", encode ? WebUtility.HtmlEncode(message) : message));
    }

    public interface IMessageTokenProvider
    {
        Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount);
        Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0);
        Task AddCustomerTokensAsync(IList<Token> tokens, Customer customer);
        Task<IEnumerable<string>> GetListOfAllowedTokensAsync(IEnumerable<string> tokenGroups = null);
    }

    public class MessageTokenProvider(IEventPublisher eventPublisher) : IMessageTokenProvider
    {
        public async Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount)
        {
            tokens.Add(new Token("Store.Name", store.Name));
            tokens.Add(new Token("Store.URL", store.Url, true));
        }

        /// <summary>
        /// languageId and vendorId are ignored, and only the order number is added before the event
        /// is published. nopCommerce adds the full set of order tokens.
        /// </summary>
        public async Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId)
        {
            tokens.Add(new Token("Order.OrderNumber", order.Id));
            await eventPublisher.PublishAsync(new EntityTokensAddedEvent<Order, Token>(order, tokens));
        }

        public async Task AddCustomerTokensAsync(IList<Token> tokens, Customer customer) => tokens.Add(new Token("Customer.Email", customer.Email));

        /// <summary>
        /// tokenGroups is ignored, so all tokens are always listed. nopCommerce restricts the list
        /// to the requested groups.
        /// </summary>
        public async Task<IEnumerable<string>> GetListOfAllowedTokensAsync(IEnumerable<string> tokenGroups)
        {
            var additionalTokens = new AdditionalTokensAddedEvent();
            await eventPublisher.PublishAsync(additionalTokens);
            return new[] { "%Store.Name%", "%Store.URL%", "%Order.OrderNumber%", "%Customer.Email%" }.Concat(additionalTokens.AdditionalTokens);
        }
    }

    public interface IWorkflowMessageService { }

    /// <summary>Sends the host's notifications; a plugin that replaces IWorkflowMessageService derives from it</summary>
    public class WorkflowMessageService(IMessageTemplateService messageTemplateService, IMessageTokenProvider messageTokenProvider, IEmailAccountService emailAccountService,
        IQueuedEmailService queuedEmailService, IStoreService storeService, ICustomerService customerService) : IWorkflowMessageService
    {
        protected readonly IMessageTokenProvider _messageTokenProvider = messageTokenProvider;
        protected readonly IStoreService _storeService = storeService;
        protected readonly ICustomerService _customerService = customerService;

        protected virtual async Task<IList<MessageTemplate>> GetActiveMessageTemplatesAsync(string messageTemplateName, int storeId) =>
            (await messageTemplateService.GetMessageTemplatesByNameAsync(messageTemplateName, storeId)).Where(t => t.IsActive).ToList();

        /// <summary>
        /// languageId is ignored and there is no fallback, so a missing account gives null.
        /// nopCommerce uses the localized account and falls back to the default account and then to
        /// the first account.
        /// </summary>
        protected virtual Task<EmailAccount> GetEmailAccountOfMessageTemplateAsync(MessageTemplate messageTemplate, int languageId) =>
            emailAccountService.GetEmailAccountByIdAsync(messageTemplate.EmailAccountId);

        /// <summary>Replaces the tokens in subject and body and queues the email</summary>
        public virtual async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId, IList<Token> tokens, string toEmailAddress)
        {
            // languageId takes no part in this method. Subject and body come straight from the
            // template, whereas nopCommerce uses their localized values for the language.
            string Replace(string text, bool html) => tokens.Aggregate(text, (s, t) => s.Replace($"%{t.Key}%", html && !t.NeverHtmlEncoded ? WebUtility.HtmlEncode(t.Value) : t.Value));
            var email = new QueuedEmail { From = emailAccount.Email, To = toEmailAddress, Subject = Replace(messageTemplate.Subject, false), Body = Replace(messageTemplate.Body, true) };
            await queuedEmailService.InsertQueuedEmailAsync(email);
            return email.Id;
        }
    }
}
