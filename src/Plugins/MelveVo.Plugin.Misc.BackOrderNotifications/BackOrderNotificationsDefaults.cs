/*
 * Gathers the plugin's fixed names in one place. The system name also names the plugin's log and
 * its views folder under Plugins/. The other constants give the configuration page's route values,
 * the text/plain type used for the log file and the system names of the two message templates.
 */
namespace MelveVo.Plugin.Misc.BackOrderNotifications
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class BackOrderNotificationsDefaults
    {
        public const string SystemName = "MelveVo.Plugin.Misc.BackOrderNotifications";

        /// <summary>
        /// Folder under Plugins/ that holds the plugin's views
        /// </summary>
        public const string SystemNamePluginView = "MelveVo.Plugin.Misc.BackOrderNotifications";

        public const string ViewRefNameConfigure = "Configure";
        public const string ActionNameConfigure = "Configure";
        public const string ControllerNameConfigure = "BackOrderNotifications";
        public const string MimeTypeGetLogFile = "text/plain";

        /// <summary>
        /// BackOrderWorkflowMessageService looks up templates by this name, and when none of them
        /// is active it sends nothing and returns 0.
        /// </summary>
        public const string PluginSendBackOrderNotificationMessageTemplateSystemName = "BackOrderNotifications.BackorderQuantityAboveZero";
        public const string PluginInStockMessageTemplateSystemName = "BackOrderNotifications.BackorderQuantityIsZero";
    }

    /// <summary>
    /// Represents the plugin's log name
    /// </summary>
    public static class PluginLog
    {
        public const string SystemName = BackOrderNotificationsDefaults.SystemName;
    }
}
