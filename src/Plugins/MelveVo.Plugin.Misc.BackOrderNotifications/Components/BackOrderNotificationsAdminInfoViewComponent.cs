using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Misc.BackOrderNotifications.Components
{
    /// <summary>
    /// Admin header widget: the send back order notification button on the order edit page
    /// </summary>
    public class BackOrderNotificationsAdminInfoViewComponent : NopViewComponent
    {
        public IViewComponentResult Invoke()
        {
            if (!"Order".Equals(RouteData.Values["controller"]) || !"Edit".Equals(RouteData.Values["action"]))
                return Content("");

            return View("~/Plugins/" + BackOrderNotificationsDefaults.SystemNamePluginView + "/Views/AdminInfo.cshtml", int.Parse((string)RouteData.Values["id"]));
        }
    }
}
