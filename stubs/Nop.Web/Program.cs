// Stands in for nopCommerce 4.40's web host: starts ASP.NET Core MVC, registers the stand-in services, the plugins'
// registrars and event consumers, installs the plugins and serves the admin area.
using System.Reflection;
using System.Text.Json;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Data;
using Nop.Services;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Controllers;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseDefaultServiceProvider(o => o.ValidateScopes = false);
var services = builder.Services;
var contentRoot = builder.Environment.ContentRootPath;

var db = JsonSerializer.Deserialize<NopData>(File.ReadAllText(Path.Combine(contentRoot, builder.Configuration["NopData"])));
var plugins = Directory.GetFiles(AppContext.BaseDirectory, "plugin.json", SearchOption.AllDirectories)
    .Select(file => JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file))).ToList();
foreach (var plugin in plugins)
    plugin.PluginType = Assembly.Load(Path.GetFileNameWithoutExtension(plugin.FileName)).GetTypes().First(typeof(IPlugin).IsAssignableFrom);
var pluginTypes = plugins.SelectMany(p => p.PluginType.Assembly.GetTypes()).Where(t => !t.IsAbstract).ToList();

void AddScopedAs(Type service)
{
    services.AddScoped(service);
    foreach (var type in service.GetInterfaces())
        services.AddScoped(type, sp => sp.GetRequiredService(service));
}

services.AddControllersWithViews();
services.AddHttpContextAccessor();
services.AddSingleton(db);
services.AddSingleton<IEnumerable<PluginDescriptor>>(plugins);
services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
foreach (var service in new[] { typeof(InMemoryServices), typeof(LocalizationService), typeof(NotificationService), typeof(SettingService), typeof(EventPublisher),
    typeof(MessageTokenProvider), typeof(WidgetPluginManager), typeof(WorkflowMessageService) })
    AddScopedAs(service);
foreach (var type in typeof(ISettings).Assembly.GetTypes().Where(t => t.IsClass && typeof(ISettings).IsAssignableFrom(t)))
    services.AddScoped(type, sp => sp.GetRequiredService<SettingService>().LoadSetting(type));
foreach (var type in pluginTypes)
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);
// A null type finder is passed here. nopCommerce gives registrars its own type finder.
foreach (var registrar in pluginTypes.Where(typeof(IDependencyRegistrar).IsAssignableFrom).Select(t => (IDependencyRegistrar)Activator.CreateInstance(t)).OrderBy(r => r.Order))
    registrar.Register(services, null, new AppSettings());

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;
Directory.CreateDirectory(Path.Combine(contentRoot, "Logs"));
foreach (var plugin in plugins)
{
    // Every plugin not yet listed is installed at startup. nopCommerce installs a plugin only when
    // an administrator asks for it.
    if (!db.InstalledPlugins.Contains(plugin.SystemName))
        await PluginController.InstallAsync(plugin, app.Services);
    Console.WriteLine($"{plugin.FriendlyName}: {plugin.Instance(app.Services).GetConfigurationPageUrl()}");
}

app.UseRouting();
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action}/{id?}");
app.Run();
