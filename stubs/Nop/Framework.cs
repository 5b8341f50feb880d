// Stands in for nopCommerce 4.40's Nop.Web.Framework: the MVC base types and attributes that the plugin uses.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework
{
    public static class AdminAreaNames { public const string Admin = "Admin"; }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones { public const string HeaderAfter = "admin_header_after"; }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resources</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute
    {
        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(resourceKey).Result;
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets in only who may access the admin panel</summary>
    public class AuthorizeAdminAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // A refusal gives a bare 403. nopCommerce's admin filter returns a challenge result
            // that sends the user to log in.
            if (!await context.HttpContext.RequestServices.GetRequiredService<IPermissionService>().AuthorizeAsync(StandardPermissionProvider.AccessAdminPanel))
                context.Result = new StatusCodeResult(403);
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller
    {
        protected IActionResult AccessDeniedView() =>
            new ContentResult { StatusCode = 403, Content = "You do not have permission to perform the selected operation." };
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}
