/*
 * Adds back-order tokens to order message templates and registers a back-order implementation of
 * the workflow message service. When an order's tokens are built, the consumer checks the order
 * status, whether the plugin is active and whether the store's settings enable it. It then
 * resolves a usable language and asks the token provider to add the back-order tokens. The logger
 * appends timestamped entries to a per-plugin file under Logs, but only when debug output is
 * enabled, and it deletes that file once it grows past 10 MB.
 */
using MelveVo.Plugin.Misc.BackOrderNotifications.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Nop.Services.Cms;

namespace MelveVo.Plugin.Misc.BackOrderNotifications
{
    /// <summary>
    /// Represents the plugin settings
    /// </summary>
    public class BackOrderNotificationsSettings : ISettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether this plugin is enabled
        /// </summary>
        public bool Enabled { get; set; }

        public bool showDebugInfo { get; set; }

        public String SerialNumber { get; set; }

    }


    /// <summary>
    /// Represents an order token added event consumer
    /// </summary>
    public class EntityTokensAddedEventConsumer
        : IConsumer<EntityTokensAddedEvent<Order, Token>>
        , IConsumer<AdditionalTokensAddedEvent>
    {
        #region Fields
        private readonly ISettingService _settingService;
        private readonly ILanguageService _languageService;
        private readonly IStoreService _storeService;
        private readonly IMessageTokenProvider _messageTokenProvider;
        private readonly IWidgetPluginManager _widgetPluginManager;
        #endregion

        #region Ctor
        public EntityTokensAddedEventConsumer(
            ISettingService settingService
            , ILanguageService languageService
            , IStoreService storeService
            , IMessageTokenProvider messageTokenProvider
            , IWidgetPluginManager widgetPluginManager
            )
        {
            _settingService = settingService;
            _languageService = languageService;
            _storeService = storeService;
            this._messageTokenProvider = messageTokenProvider;
            _widgetPluginManager = widgetPluginManager;
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Get language
        /// </summary>
        private async Task<int> GetLanguageAsync(int languageId, int storeId)
        {
            // Falls back in three steps: the requested language if it is published, then the first
            // language for the store, then the first language overall. The last step only checks
            // for null, so it can return an unpublished language.
            var language = await _languageService.GetLanguageByIdAsync(languageId);
            if (language == null || !language.Published)
                language = (await _languageService.GetAllLanguagesAsync(storeId: storeId)).FirstOrDefault();
            if (language == null || !language.Published)
                language = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault();

            if (language == null)
                throw new Exception("No default language could be loaded");

            return language.Id;
        }
        #endregion

        /// <summary>
        /// Handle EntityTokensAddedEvent event
        /// </summary>
        /// <param name="eventMessage">Event</param>
        public async Task HandleEventAsync(EntityTokensAddedEvent<Order, Token> eventMessage)
        {

            // Nothing is added when the event has no order or no token list to add to.
            if (eventMessage?.Entity == null || eventMessage.Tokens == null)
                return;

            // Cancelled and complete orders never receive back-order tokens.
            if (eventMessage.Entity.OrderStatus == OrderStatus.Cancelled || eventMessage.Entity.OrderStatus == OrderStatus.Complete)
                return;

            // The plugin's active state is looked up through the widget plugin manager by its
            // system name.
            if (!await _widgetPluginManager.IsPluginActiveAsync(PluginLog.SystemName))
                return;

            // Settings are loaded for the order's own store, so one store can enable the feature
            // while another keeps it disabled.
            var settings = await _settingService.LoadSettingAsync<BackOrderNotificationsSettings>(eventMessage.Entity.StoreId);
            if (!settings.Enabled)
                return;

            var store = await _storeService.GetStoreByIdAsync(eventMessage.Entity.StoreId);
            if (store == null)
              return;

            // Uses the language the customer ordered in, replaced through GetLanguageAsync when it
            // is missing or unpublished.
            var languageId = await GetLanguageAsync(eventMessage.Entity.CustomerLanguageId, store.Id);
            await _messageTokenProvider.AddBackOrderTokensAsync(eventMessage.Tokens, eventMessage.Entity, languageId);
        }

        public async Task HandleEventAsync(AdditionalTokensAddedEvent eventMessage)
        {
            // Adds the back-order product token name to the token names collected by this event.
            eventMessage.AddTokens(new[] { "%Backorderedproduct.Product%" });
        }
    }


    /// <summary>
    /// Dependency registrar
    /// </summary>
    public class BackOrderNotificationsRegistrar : IDependencyRegistrar
    {
        public virtual void Register(IServiceCollection services, ITypeFinder typeFinder, AppSettings appSettings)
        {
            // Any service that resolves IWorkflowMessageService from this container scope receives
            // BackOrderWorkflowMessageService.
            services.AddScoped<IWorkflowMessageService, BackOrderWorkflowMessageService>();
        }

        public int Order => 10;
    }

    public class ZENDATRALogger
    {
        private readonly INopFileProvider _fileProvider;
        private readonly bool _showDebugInfo;
        private string _systemName;
        private string _filePath;

        public ZENDATRALogger( bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
            _systemName = PluginLog.SystemName;
            // Strips the namespace prefix to name the log file, so a name like
            // MelveVo.Plugin.Misc.X gives Logs/X.log.
            _systemName = _systemName.Replace("MelveVo.Plugin.Misc.", "");

            // Handles a system name that equals the prefix exactly, which would otherwise produce
            // a file named ".log".
            if (_systemName.Length == 0)
                _systemName = "ZENDATRA";

            _fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            _filePath = _fileProvider.MapPath("Logs/" + _systemName + ".log");
        }

        
        public async Task LogMessageAsync(string message)
        {
            try
            {
                // With debug output off, the message is dropped and no file is touched.
                if (_showDebugInfo)
                {
                    // The format places a newline between the timestamp and the message, so each
                    // entry spans two lines.
                    message = String.Format("{0} ({1}): {2}", DateTime.Now.ToString("yyyy-MM-dd h:mm:ss.FFFF"), Environment.NewLine, message);

                    try
                    {
                        // 10485760 bytes is 10 × 1024 × 1024. The whole file is deleted, not
                        // trimmed, so all earlier entries are lost. A failed check is swallowed so
                        // that the write is still attempted.
                        if (_fileProvider.FileExists(_filePath) && _fileProvider.FileLength(_filePath) > 10485760)
                        {
                            _fileProvider.DeleteFile(_filePath);
                        }
                    }
                    catch { }

                    // Append creates the file if it is missing. FileShare.Read lets the file be
                    // read while it is being written, and the using statement closes the stream
                    // after the write.
                    using var writer = new StreamWriter(new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read));
                    await writer.WriteLineAsync(message);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletion errors are swallowed, so callers cannot tell whether the file was removed.
        /// </summary>
        public void ClearLogFile()
        {
            try
            {
                if (_fileProvider.FileExists(_filePath))
                {
                    _fileProvider.DeleteFile(_filePath);
                }
            }
            catch
            {
            }
        }

        public string GetLogFilePath()
        {
            return _filePath;
        }

        public async Task<byte[]> ReadAllBytesAsync()
        {
            try
            {
                // Returns null both when the file is missing and when reading fails, so a caller
                // cannot tell these cases apart.
                if (!_fileProvider.FileExists(_filePath))
                {
                    return null;
                }

                return await _fileProvider.ReadAllBytesAsync(_filePath);
            }
            catch
            {
                return null;
            }
        }


    }
}
