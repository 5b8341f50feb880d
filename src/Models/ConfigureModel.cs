/*
 * Holds the plugin's admin configuration values for a settings form, with a per-store override
 * flag only for the enabled setting.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BackOrderNotifications.Models
{
    public record ConfigureModel : BaseNopModel
    {
        /// <summary>
        /// Id of the store whose settings are being edited; in nopCommerce, 0 means the settings
        /// shared by all stores.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        /// <summary>
        /// The label shown for this field is looked up from this locale resource key.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BackOrderNotifications.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Set when the chosen store keeps its own value for Enabled instead of the shared one.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BackOrderNotifications.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BackOrderNotifications.StoreUrl")]
        public string StoreUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BackOrderNotifications.showDebugInfo")]
        public bool showDebugInfo { get; set; }
        public bool IsRegisted { get; set; }

        public int MessageTemplateId1 { get; set; }
        public int MessageTemplateId2 { get; set; }
    }
}
