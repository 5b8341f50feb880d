using System.Threading.Tasks;
using MelveVo.Licensing;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BackOrderNotifications
{
    /// <summary>
    /// Checks the plugin's registration with the licence server
    /// </summary>
    public class TestDataPlugin
    {
        public TestDataPlugin()
        {
            StoreUrl = EngineContext.Current.Resolve<IWebHelper>().GetStoreLocation();
            RefreshRegisterAsync().GetAwaiter().GetResult();
        }

        public string StoreUrl { get; }
        public bool IsRegisted { get; private set; }
        public bool IsExpired { get; private set; }

        /// <summary>
        /// Asks the licence server about the saved serial number and the store URL
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<BackOrderNotificationsSettings>();
            (IsRegisted, IsExpired) = await LicenceServer.CheckAsync(settings.SerialNumber, StoreUrl);
        }
    }
}
