// Stands in for the plugin maker's licence server, which can't be had here: it refuses every serial number.
using System.Threading.Tasks;

namespace MelveVo.Licensing
{
    public static class LicenceServer
    {
        /// <summary>Asks whether the serial number is registered for the store URL and whether it has expired</summary>
        public static Task<(bool Registered, bool Expired)> CheckAsync(string serialNumber, string storeUrl) => Task.FromResult((false, false));
    }
}
