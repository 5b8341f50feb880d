// Stands in for nopCommerce 4.40's data services, permissions, work and store context and web helper, over the in-memory database.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Nop.Services.Stores
{
    public interface IStoreService { Task<Store> GetStoreByIdAsync(int storeId); }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService { Task<Customer> GetCustomerByIdAsync(int customerId); }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
        string FormatRentalDate(Product product, DateTime date);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0);
        Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }
}

namespace Nop.Services.Security
{
    public record PermissionRecord(string SystemName);

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord AccessAdminPanel = new("AccessAdminPanel");
        public static readonly PermissionRecord ManageOrders = new("ManageOrders");
        public static readonly PermissionRecord ManageShippingSettings = new("ManageShippingSettings");
    }

    public interface IPermissionService { Task<bool> AuthorizeAsync(PermissionRecord permission); }
}

namespace Nop.Services
{
    public class InMemoryServices(NopData db, IHttpContextAccessor httpContextAccessor) : IStoreService, ICustomerService, IProductService, IOrderService,
        IPermissionService, IMessageTemplateService, IEmailAccountService, IQueuedEmailService, IWorkContext, IStoreContext, IWebHelper
    {
        public async Task<Store> GetStoreByIdAsync(int storeId) => db.Stores.FirstOrDefault(s => s.Id == storeId);
        public async Task<Customer> GetCustomerByIdAsync(int customerId) => db.Customers.FirstOrDefault(c => c.Id == customerId);
        public async Task<Product> GetProductByIdAsync(int productId) => db.Products.FirstOrDefault(p => p.Id == productId);
        /// <summary>
        /// attributesXml is ignored and the product's own SKU is returned. nopCommerce uses the SKU
        /// of a matching attribute combination.
        /// </summary>
        public async Task<string> FormatSkuAsync(Product product, string attributesXml) => product.Sku;
        public string FormatRentalDate(Product product, DateTime date) => date.ToShortDateString();
        public async Task<Order> GetOrderByIdAsync(int orderId) => db.Orders.FirstOrDefault(o => o.Id == orderId);

        /// <summary>
        /// isNotReturnable and isShipEnabled are ignored, so every item of the order is returned.
        /// Only vendorId filters, and 0 means all vendors.
        /// </summary>
        public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable, bool? isShipEnabled, int vendorId) =>
            db.OrderItems.Where(i => i.OrderId == orderId && (vendorId == 0 || db.Products.Any(p => p.Id == i.ProductId && p.VendorId == vendorId))).ToList();

        /// <summary>The item's quantity less what already stands in its shipments</summary>
        public async Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem) =>
            orderItem.Quantity - db.ShipmentItems.Where(s => s.OrderItemId == orderItem.Id).Sum(s => s.Quantity);

        public async Task InsertOrderNoteAsync(OrderNote orderNote) => db.Insert(db.OrderNotes, orderNote);
        public async Task<bool> AuthorizeAsync(PermissionRecord permission) => db.Permissions.Contains(permission.SystemName);

        /// <summary>
        /// storeId is ignored, so templates mapped to other stores are returned too. nopCommerce
        /// filters by store mapping.
        /// </summary>
        public async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId) =>
            db.MessageTemplates.Where(t => t.Name == messageTemplateName).ToList();

        public async Task InsertMessageTemplateAsync(MessageTemplate messageTemplate) => db.Insert(db.MessageTemplates, messageTemplate);
        public async Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate) => db.MessageTemplates.Remove(messageTemplate);
        public async Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => db.EmailAccounts.FirstOrDefault(a => a.Id == emailAccountId);

        /// <summary>Queues the email and, standing in for the host's mail sender, writes it to the console</summary>
        public async Task InsertQueuedEmailAsync(QueuedEmail queuedEmail)
        {
            db.Insert(db.QueuedEmails, queuedEmail);
            Console.WriteLine($"Email from {queuedEmail.From} to {queuedEmail.To}: {queuedEmail.Subject}\n{queuedEmail.Body}");
        }

        /// <summary>
        /// This always returns null, so the current user never counts as a vendor. nopCommerce
        /// returns the current customer's vendor.
        /// </summary>
        public async Task<Vendor> GetCurrentVendorAsync() => null;
        public async Task<int> GetActiveStoreScopeConfigurationAsync() => db.ActiveStoreScopeConfiguration;

        /// <summary>
        /// useSsl is ignored, and the scheme of the current request is used. Outside a request, the
        /// first store's URL is returned.
        /// </summary>
        public string GetStoreLocation(bool? useSsl)
        {
            var request = httpContextAccessor.HttpContext?.Request;
            return request == null ? db.Stores[0].Url : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }
}
