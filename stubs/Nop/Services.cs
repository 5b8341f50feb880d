// Stands in for nopCommerce 4.40's Nop.Services: settings, localization, events, plugins and widgets, over the in-memory database.
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Data
{
    public class Setting
    {
        public string Name { get; set; }
        public JsonNode Value { get; set; }
        public int StoreId { get; set; }
    }

    /// <summary>The host's database, held in memory</summary>
    public class NopData
    {
        public List<Store> Stores { get; set; } = new();
        public List<Language> Languages { get; set; } = new();
        public List<LocaleStringResource> LocaleStringResources { get; set; } = new();
        public List<Setting> Settings { get; set; } = new();
        public List<EmailAccount> EmailAccounts { get; set; } = new();
        public List<Customer> Customers { get; set; } = new();
        public List<Product> Products { get; set; } = new();
        public List<Order> Orders { get; set; } = new();
        public List<OrderItem> OrderItems { get; set; } = new();
        public List<OrderNote> OrderNotes { get; set; } = new();
        public List<ShipmentItem> ShipmentItems { get; set; } = new();
        public List<MessageTemplate> MessageTemplates { get; set; } = new();
        public List<QueuedEmail> QueuedEmails { get; set; } = new();
        public List<string> InstalledPlugins { get; set; } = new();
        public List<string> Permissions { get; set; } = new();
        public int ActiveStoreScopeConfiguration { get; set; }

        public void Insert<T>(List<T> table, T entity) where T : BaseEntity
        {
            entity.Id = table.Select(e => e.Id).DefaultIfEmpty().Max() + 1;
            table.Add(entity);
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0);
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true);
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true);
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0);
        Task DeleteSettingAsync<T>();
        Task ClearCacheAsync();
    }

    /// <summary>Settings by key ("typename.propertyname") and store; a store's value is taken over the shared one</summary>
    public class SettingService(NopData db) : ISettingService
    {
        private static string Key(Type type, string property) => (type.Name + "." + property).ToLowerInvariant();
        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) => Key(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);
        private Setting Find(string key, int storeId) => db.Settings.FirstOrDefault(s => s.Name == key && s.StoreId == storeId);

        private void Set(string key, object value, int storeId)
        {
            var setting = Find(key, storeId);
            if (setting == null)
                db.Settings.Add(setting = new Setting { Name = key, StoreId = storeId });
            setting.Value = JsonSerializer.SerializeToNode(value);
        }

        public object LoadSetting(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties())
                if ((Find(Key(type, property.Name), storeId) ?? Find(Key(type, property.Name), 0)) is { } setting)
                    property.SetValue(settings, setting.Value.Deserialize(property.PropertyType));
            return settings;
        }

        public async Task<T> LoadSettingAsync<T>(int storeId) => (T)LoadSetting(typeof(T), storeId);

        public async Task SaveSettingAsync<T>(T settings, int storeId)
        {
            foreach (var property in typeof(T).GetProperties())
                Set(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId, bool clearCache) =>
            Set(Key(keySelector), keySelector.Compile()(settings), storeId);

        /// <summary>A store's value is kept only while it is overridden for that store</summary>
        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId, bool clearCache)
        {
            if (overrideForStore || storeId == 0)
                Set(Key(keySelector), keySelector.Compile()(settings), storeId);
            else
                db.Settings.RemoveAll(s => s.Name == Key(keySelector) && s.StoreId == storeId);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId) => Find(Key(keySelector), storeId) != null;
        public async Task DeleteSettingAsync<T>() => db.Settings.RemoveAll(s => s.Name.StartsWith(Key(typeof(T), "")));
        /// <summary>
        /// Does nothing in this stub, which keeps no settings cache, whereas nopCommerce's version
        /// clears its cached settings; the clearCache arguments above are ignored for the same
        /// reason.
        /// </summary>
        public async Task ClearCacheAsync() { }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true);
        Task AddLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    /// <summary>Locale resources per language; a missing resource gives its key</summary>
    public class LocalizationService(NopData db) : ILocalizationService, ILanguageService
    {
        private IEnumerable<int> LanguageIds(int? languageId) => languageId.HasValue ? [languageId.Value] : db.Languages.Select(l => l.Id);

        /// <summary>
        /// This stub takes the first language in the list, and throws if there is none, whereas
        /// nopCommerce looks the resource up in the current customer's working language.
        /// </summary>
        public Task<string> GetResourceAsync(string resourceKey) => GetResourceAsync(resourceKey, db.Languages[0].Id, true, "", false);

        /// <summary>
        /// logIfNotFound is ignored in this stub; nopCommerce logs a warning for a missing resource
        /// when it is set.
        /// </summary>
        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound, string defaultValue, bool returnEmptyIfNotFound) =>
            db.LocaleStringResources.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName.Equals(resourceKey, StringComparison.OrdinalIgnoreCase))?.ResourceValue
            ?? (!string.IsNullOrEmpty(defaultValue) ? defaultValue : returnEmptyIfNotFound ? "" : resourceKey);

        /// <summary>No localized values are held, so the entity's own value is given</summary>
        public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId, bool returnDefaultValue, bool ensureTwoPublishedLanguages) =>
            keySelector.Compile()(entity);

        public async Task AddLocaleResourceAsync(IDictionary<string, string> resources, int? languageId)
        {
            await DeleteLocaleResourcesAsync(resources.Keys.ToList(), languageId);
            foreach (var id in LanguageIds(languageId))
                foreach (var resource in resources)
                    db.Insert(db.LocaleStringResources, new LocaleStringResource { LanguageId = id, ResourceName = resource.Key, ResourceValue = resource.Value });
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId) =>
            db.LocaleStringResources.RemoveAll(r => LanguageIds(languageId).Contains(r.LanguageId) && resourceNames.Contains(r.ResourceName, StringComparer.OrdinalIgnoreCase));

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId) =>
            db.LocaleStringResources.RemoveAll(r => LanguageIds(languageId).Contains(r.LanguageId) && r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase));

        public async Task<Language> GetLanguageByIdAsync(int languageId) => db.Languages.FirstOrDefault(l => l.Id == languageId);
        /// <summary>
        /// storeId is ignored and the list keeps its stored order in this stub, whereas nopCommerce
        /// filters by store mapping when storeId is above zero and sorts by display order.
        /// </summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden, int storeId) => db.Languages.Where(l => showHidden || l.Published).ToList();
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T> { Task HandleEventAsync(T eventMessage); }
    public interface IEventPublisher { Task PublishAsync<TEvent>(TEvent @event); }

    /// <summary>Hands each event to every registered consumer</summary>
    public class EventPublisher(IServiceProvider services) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // In this stub a consumer's exception propagates and skips the consumers after it,
            // whereas nopCommerce's publisher catches and logs it and goes on to the next
            // consumer.
            foreach (var consumer in services.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string FileName { get; set; }
        public Type PluginType { get; set; }

        public IPlugin Instance(IServiceProvider services)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(services, PluginType);
            plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin : IPlugin { }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        string GetWidgetViewComponentName(string widgetZone);
    }

    public interface IWidgetPluginManager
    {
        Task<bool> IsPluginActiveAsync(string systemName);
        Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone);
    }

    /// <summary>A widget plugin is active while its system name is in WidgetSettings.ActiveWidgetSystemNames</summary>
    public class WidgetPluginManager(ISettingService settingService, NopData db, IEnumerable<PluginDescriptor> plugins, IServiceProvider services) : IWidgetPluginManager
    {
        public async Task<bool> IsPluginActiveAsync(string systemName) =>
            (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(systemName);

        public async Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone)
        {
            var active = new List<IWidgetPlugin>();
            foreach (var descriptor in plugins.Where(p => db.InstalledPlugins.Contains(p.SystemName)))
                if (descriptor.Instance(services) is IWidgetPlugin plugin && await IsPluginActiveAsync(descriptor.SystemName) && (await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                    active.Add(plugin);
            return active;
        }
    }
}
