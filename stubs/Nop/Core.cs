// Stands in for nopCommerce 4.40's Nop.Core: the entities, settings and infrastructure that the plugin uses.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;

namespace Nop.Core
{
    public abstract class BaseEntity { public int Id { get; set; } }
    public interface IWebHelper { string GetStoreLocation(bool? useSsl = null); }
    public interface IWorkContext { Task<Domain.Vendors.Vendor> GetCurrentVendorAsync(); }
    public interface IStoreContext { Task<int> GetActiveStoreScopeConfigurationAsync(); }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }
    public class AppSettings { }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings { public List<string> ActiveWidgetSystemNames { get; set; } = new(); }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool IsRental { get; set; }
        public int VendorId { get; set; }
    }

    public class CatalogSettings : ISettings
    {
        public bool ShowSkuOnProductDetailsPage { get; set; }
        public bool ShowSkuOnCatalogPages { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity { public string Email { get; set; } }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity { public bool Published { get; set; } }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public class EmailAccount : BaseEntity { public string Email { get; set; } }
    public class EmailAccountSettings : ISettings { public int DefaultEmailAccountId { get; set; } }

    public class MessageTemplatesSettings : ISettings
    {
        public string Color1 { get; set; }
        public string Color2 { get; set; }
    }

    public class MessageTemplate : BaseEntity
    {
        public string Name { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsActive { get; set; }
        public int EmailAccountId { get; set; }
    }

    public class QueuedEmail : BaseEntity
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public class Order : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int CustomerLanguageId { get; set; }
        public OrderStatus OrderStatus { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributeDescription { get; set; }
        public string AttributesXml { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShipmentItem : BaseEntity
    {
        public int OrderItemId { get; set; }
        public int Quantity { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    public class Vendor : BaseEntity { }
}

namespace Nop.Core.Infrastructure
{
    public interface ITypeFinder { }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
        long FileLength(string path);
        void DeleteFile(string filePath);
        Task<byte[]> ReadAllBytesAsync(string filePath);
    }

    /// <summary>The real file system, rooted at the host's content root</summary>
    public class NopFileProvider(string root) : INopFileProvider
    {
        public string MapPath(string path) => Path.Combine(root, path.TrimStart('~', '/'));
        public bool FileExists(string filePath) => File.Exists(filePath);
        /// <summary>
        /// A missing file throws here. nopCommerce returns -1 for it.
        /// </summary>
        public long FileLength(string path) => new FileInfo(path).Length;
        public void DeleteFile(string filePath) => File.Delete(filePath);
        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
    }

    public class NopEngine
    {
        /// <summary>
        /// This stays null until the host assigns it, and Resolve then throws a
        /// NullReferenceException. nopCommerce's engine returns null in that case.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Resolves from the current request's services, else from the host's</summary>
        public T Resolve<T>() =>
            (ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider).GetService<T>();
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }
}

namespace Nop.Core.Infrastructure.DependencyManagement
{
    public interface IDependencyRegistrar
    {
        void Register(IServiceCollection services, ITypeFinder typeFinder, AppSettings appSettings);
        int Order { get; }
    }
}
