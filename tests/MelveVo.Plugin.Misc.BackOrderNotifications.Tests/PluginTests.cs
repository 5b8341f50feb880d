/*
 * Runs the back order notification plugin end to end inside an in-process host, with a new host
 * and client built for each test because xUnit creates a new class instance per test. Each test
 * reads and edits the host's NopData service directly, to set up its case and to check what
 * requests changed. Form posts go through Post, which first loads the configure page to scrape an
 * antiforgery token, so each post also costs a GET. The debug log is deleted at the start so log
 * checks only see that test's writes.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.BackOrderNotifications;
using MelveVo.Plugin.Misc.BackOrderNotifications.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Messages;
using Xunit;

/// <summary>Each test starts the host with its database as shipped, the plugin installed.</summary>
public class PluginTests : IDisposable
{
    /// <summary>
    /// Configure page path, and also the page Post loads to get the antiforgery token.
    /// </summary>
    const string Configure = "/Admin/BackOrderNotifications/Configure";
    readonly WebApplicationFactory<Program> _host = new();
    readonly HttpClient _client;

    public PluginTests()
    {
        // Redirects are not followed, so tests can assert the redirect status that GetLogFile and
        // ClearLogFile return.
        _client = _host.CreateClient(new() { AllowAutoRedirect = false });
        // Runs after the host exists because LogPath resolves the file provider from the host's
        // services; File.Delete does nothing when the file is absent.
        File.Delete(LogPath);
    }

    public void Dispose() => _host.Dispose();

    NopData Db => _host.Services.GetRequiredService<NopData>();
    string LogPath => _host.Services.GetRequiredService<INopFileProvider>().MapPath("Logs/BackOrderNotifications.log");
    /// <summary>
    /// Returns the value serialized as JSON, so strings come back quoted ("\"ABC-123\"") and
    /// booleans as true or false; null when no row matches that name and store id, where 0 is the
    /// all-stores value.
    /// </summary>
    string Setting(string name, int storeId = 0) => Db.Settings.SingleOrDefault(s => s.Name == name && s.StoreId == storeId)?.Value.ToJsonString();

    async Task<HttpResponseMessage> Post(string url, params (string, string)[] form)
    {
        // Takes the value of the hidden token input; if none matches, Groups[1].Value is an empty
        // string and that is what gets posted.
        var token = Regex.Match(await _client.GetStringAsync(Configure), "__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)").Groups[1].Value;
        // Appends the token to the caller's fields and turns the tuples into key/value pairs for a
        // form-encoded body.
        return await _client.PostAsync(url, new FormUrlEncodedContent(form.Append(("__RequestVerificationToken", token)).Select(f => KeyValuePair.Create(f.Item1, f.Item2))));
    }

    /// <summary>
    /// Returns the body text whatever the status code, so tests match on the message the action
    /// replies with.
    /// </summary>
    async Task<string> Send(int orderId) =>
        await (await Post("/Admin/BackOrderNotifications/SendBackOrderNotification", ("orderId", orderId.ToString()))).Content.ReadAsStringAsync();

    [Fact]
    public void Install_adds_resources_settings_widget_and_templates()
    {
        Assert.Contains(Db.LocaleStringResources, r => r.ResourceName == "Plugins.MelveVo.BackOrderNotifications.Config.Success");
        Assert.Equal("true", Setting("backordernotificationssettings.enabled"));
        // After install the active widget list holds only the plugin's system name.
        Assert.Equal($"[\"{BackOrderNotificationsDefaults.SystemName}\"]", Setting("widgetsettings.activewidgetsystemnames"));
        // Assert.Equal on sequences also checks order: the send template comes first, then the
        // in-stock one.
        Assert.Equal([BackOrderNotificationsDefaults.PluginSendBackOrderNotificationMessageTemplateSystemName, BackOrderNotificationsDefaults.PluginInStockMessageTemplateSystemName],
            Db.MessageTemplates.Select(t => t.Name));
    }

    [Fact]
    public async Task Uninstall_removes_resources_settings_widget_and_templates()
    {
        await _client.PostAsync("/Admin/Plugin/Uninstall", new FormUrlEncodedContent([KeyValuePair.Create("systemName", BackOrderNotificationsDefaults.SystemName)]));
        Assert.DoesNotContain(Db.LocaleStringResources, r => r.ResourceName.Contains("BackOrderNotifications"));
        Assert.DoesNotContain(Db.Settings, s => s.Name.StartsWith("backordernotificationssettings."));
        // Uninstall leaves the setting in place as an empty list rather than deleting it.
        Assert.Equal("[]", Setting("widgetsettings.activewidgetsystemnames"));
        Assert.Empty(Db.MessageTemplates);
    }

    [Fact]
    public async Task Configure_page_shows_settings_template_and_log_links_and_licence_notice()
    {
        var page = await _client.GetStringAsync(Configure);
        // "(not registered)" follows from LicenceServer.CheckAsync, which returns false for every
        // serial number and URL.
        foreach (var part in new[] { "<label for=\"Enabled\">Enabled</label>", "http://localhost/ (not registered)", "MessageTemplate/Edit/1\"", "MessageTemplate/Edit/2\"",
            "BackOrderNotifications/GetLogFile", "BackOrderNotifications/ClearLogFile", "Please register the plugin" })
            Assert.Contains(part, page);
        // With no store scope chosen, the page shows no per-store override checkbox.
        Assert.DoesNotContain("Enabled_OverrideForStore", page);
    }

    [Fact]
    public async Task Saving_the_configuration_trims_the_serial_number_and_the_licence_stays_refused()
    {
        // Enabled is not posted, and an unchecked box sends nothing, so the saved Enabled value
        // becomes false.
        var page = await (await Post(Configure, ("showDebugInfo", "true"), ("SerialNumber", " ABC-123 "))).Content.ReadAsStringAsync();
        Assert.Equal("\"ABC-123\"", Setting("backordernotificationssettings.serialnumber"));
        Assert.Equal("true", Setting("backordernotificationssettings.showdebuginfo"));
        Assert.Equal("false", Setting("backordernotificationssettings.enabled"));
        Assert.Contains("The back order notification settings have been saved.", page);
        Assert.Contains("(not registered)", page);
    }

    [Fact]
    public async Task Enabled_is_kept_for_a_store_only_while_overridden()
    {
        // Choosing store 1 as the scope makes the page show override checkboxes and save per-store
        // values.
        Db.ActiveStoreScopeConfiguration = 1;
        // The override is posted without Enabled, so store 1 gets false while the all-stores value
        // stays true.
        Assert.Contains("Enabled_OverrideForStore", await (await Post(Configure, ("Enabled_OverrideForStore", "true"))).Content.ReadAsStringAsync());
        Assert.Equal("false", Setting("backordernotificationssettings.enabled", 1));
        Assert.Equal("true", Setting("backordernotificationssettings.enabled"));
        // Posting without the override flag removes the store 1 row, so Setting returns null.
        await Post(Configure, ("Enabled", "false"));
        Assert.Null(Setting("backordernotificationssettings.enabled", 1));
    }

    [Fact]
    public async Task Configure_without_permission_is_denied()
    {
        // The configure page requires ManageShippingSettings, and without it the response is 403.
        Db.Permissions.Remove("ManageShippingSettings");
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.GetAsync(Configure)).StatusCode);
    }

    [Fact]
    public async Task Debug_log_downloads_while_it_exists()
    {
        // While the log file is absent, the action redirects instead of sending a download.
        Assert.Equal(HttpStatusCode.Redirect, (await _client.GetAsync("/Admin/BackOrderNotifications/GetLogFile")).StatusCode);
        File.WriteAllText(LogPath, "cause");
        var download = await _client.GetAsync("/Admin/BackOrderNotifications/GetLogFile");
        Assert.Equal("text/plain", download.Content.Headers.ContentType.MediaType);
        Assert.Equal("cause", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Clearing_the_debug_log_deletes_it()
    {
        File.WriteAllText(LogPath, "cause");
        Assert.Equal(HttpStatusCode.Redirect, (await _client.GetAsync("/Admin/BackOrderNotifications/ClearLogFile")).StatusCode);
        Assert.False(File.Exists(LogPath));
    }

    [Fact]
    public async Task Sending_a_notification_queues_the_items_still_to_ship_and_notes_the_order()
    {
        Assert.Contains("BackOrder Processed For Available Shipping Notification", await Send(1));
        var email = Db.QueuedEmails.Single();
        Assert.Equal("steve_gates@nopCommerce.com", email.To);
        // The chair row shows quantity 2 under its SKU, while the gift card and table lamp rows
        // are left out of the body.
        Assert.Contains("Garden chair\n<br />\nSKU: GC-01\n</td>\n<td width=\"20%\" align=\"center\">2</td>", email.Body);
        Assert.Contains("Party tent\n<br />\nStart date: ", email.Body);
        Assert.DoesNotContain("Gift card", email.Body);
        Assert.DoesNotContain("Table lamp", email.Body);
        Assert.Contains("sent to 1 Customers", Db.OrderNotes.Single(n => n.OrderId == 1).Note);
    }

    [Fact]
    public async Task Sending_gives_its_message_for_an_unknown_order_nothing_to_send_and_no_permission()
    {
        Assert.Contains("No Back Order found with orderId - 99", await Send(99));
        // Debug info has to be on for the log line checked below.
        await Post(Configure, ("Enabled", "true"), ("showDebugInfo", "true"));
        Assert.Contains("Back Order Notification NOT Sent", await Send(2));
        Assert.Contains("Order 2: no back ordered items", File.ReadAllText(LogPath));
        // Without ManageOrders the send is refused; none of the three sends in this test queued an
        // email.
        Db.Permissions.Remove("ManageOrders");
        Assert.Contains("No Access Allowed to Send Notification", await Send(1));
        Assert.Empty(Db.QueuedEmails);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(OrderStatus.Cancelled)]
    [InlineData(OrderStatus.Complete)]
    [InlineData(OrderStatus.Processing, "store disabled")]
    [InlineData(OrderStatus.Processing, "widget inactive")]
    public async Task Order_tokens_get_the_back_order_table_only_for_open_orders_while_enabled_and_active(OrderStatus? status, string switchedOff = null)
    {
        var order = Db.Orders.Single(o => o.Id == 1);
        // A null status keeps the order's stored status.
        order.OrderStatus = status ?? order.OrderStatus;
        // Adds a store 1 row set to false, which switches the plugin off for that store only.
        if (switchedOff == "store disabled")
            Db.Settings.Add(new Setting { Name = "backordernotificationssettings.enabled", StoreId = 1, Value = false });
        // Removing the widget list leaves the plugin inactive as a widget.
        if (switchedOff == "widget inactive")
            Db.Settings.RemoveAll(s => s.Name == "widgetsettings.activewidgetsystemnames");
        var tokens = new List<Token>();
        await _host.Services.CreateScope().ServiceProvider.GetRequiredService<IMessageTokenProvider>().AddOrderTokensAsync(tokens, order, 1);
        // The table token is expected only when the stored status is kept and nothing is switched
        // off; cancelled or complete orders, a store-level disable and an inactive widget all drop
        // it.
        Assert.Equal(status == null, tokens.Any(t => t.Key == "Backorderedproduct.Product" && t.Value.Contains("Garden chair")));
    }

    [Fact]
    public async Task Template_page_lists_the_plugin_token()
    {
        Assert.Contains("%Backorderedproduct.Product%", await _client.GetStringAsync("/Admin/MessageTemplate/Edit/1"));
    }

    [Fact]
    public async Task Admin_header_widget_shows_the_send_button_on_the_order_page_only()
    {
        // On the order edit page the widget's form carries the order id taken from the route.
        Assert.Contains("<input type=\"hidden\" name=\"orderId\" value=\"1\" />", await _client.GetStringAsync("/Admin/Order/Edit/1"));
        // On any other admin page the view component returns empty content, so no button appears.
        Assert.DoesNotContain("Send back order notification", await _client.GetStringAsync(Configure));
    }

    [Fact]
    public void Registrar_replaces_the_workflow_message_service()
    {
        // The plugin's registration replaces the workflow message service, so the container hands
        // out the plugin's type.
        Assert.IsType<BackOrderWorkflowMessageService>(_host.Services.CreateScope().ServiceProvider.GetRequiredService<IWorkflowMessageService>());
    }
}
