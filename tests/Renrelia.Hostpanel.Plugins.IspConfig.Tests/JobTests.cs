/*
 * Tests one successful run of each provider job against a ScriptedPanel, as the host would call
 * it. Each test checks the result the job returns and the exact requests it sent: which methods
 * were called, in what order, and the parameters built from the job's input and its product
 * options. The usage and package tests also check the unit conversions, kilobytes and megabytes to
 * bytes, with worked figures.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Time.Testing;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Tests;

/// <summary>One short test a job, through the provider as the host joins it.</summary>
public sealed class JobTests
{
    /// <summary>
    /// Equals 1,048,576 bytes. Panel limits given in megabytes are expected as whole multiples of
    /// it.
    /// </summary>
    private const long Megabyte = 1024 * 1024;

    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly PanelServerConnection Server = ScriptedPanel.Server;
    private static readonly PanelService Service = new("svc-1", "alice");

    [Fact]
    public async Task Create_adds_the_client_then_its_site_on_the_clients_web_server()
    {
        // The scripted order of a fresh create: the lookup finds no login, the templates are read,
        // the client is added, the client is read back, and the site is added.
        var panel = new ScriptedPanel()
            .Fault("client_get_by_username", ScriptedPanel.NoLogin)
            .Ok("client_templates_get_all", ScriptedPanel.Templates)
            .Ok("client_add", "\"7\"")
            .Ok("client_get", ScriptedPanel.ClientRow())
            .Ok("sites_web_domain_add", "11");

        var result = await panel.Provider().CreateAccountAsync(new()
        {
            Server = Server,
            Service = Service,
            Username = "alice",
            Password = "S3cret",
            DomainName = "alice.example.com",
            Package = new("Business"),
            Client = new(null, "alice@example.com"),
            ProductOptions = new Dictionary<string, string> { ["diskQuotaMb"] = "500", ["php"] = "n", ["resellerId"] = "2" },
        }, None);

        Assert.Equal((PanelOutcome.Created, "alice", "http://127.0.0.1:8080/"), (result.Outcome, result.Username, result.ControlPanelUrl));
        Assert.Equal(["login", "client_get_by_username", "client_templates_get_all", "client_add", "client_get", "sites_web_domain_add", "logout"], panel.Methods);
        var client = panel.Sent("client_add");
        // The resellerId option is sent as the top-level number 2, outside params.
        Assert.Equal("2", client["reseller_id"]!.ToJsonString());
        // With no name given, contact_name falls back to the username. "Business" is sent as
        // template_master 2, the same id the ChangePackage test below expects.
        Assert.Equal(
            """{"contact_name":"alice","email":"alice@example.com","username":"alice","password":"S3cret","language":"en","usertheme":"default","template_master":2,"template_additional":""}""",
            client["params"]!.ToJsonString());
        var site = panel.Sent("sites_web_domain_add");
        // client_add answered the string "7", yet the site is sent for the number 7.
        Assert.Equal("7", site["client_id"]!.ToJsonString());
        // The site is sent with server 3 and the asked domain. diskQuotaMb 500 becomes hd_quota
        // 500, traffic_quota is -1, php is "n" from the option, and ssl_letsencrypt is "n".
        Assert.Equal(
            (3, "alice.example.com", 500, -1, "n", "n"),
            (site["params"]!["server_id"]!.GetValue<int>(), site["params"]!["domain"]!.GetValue<string>(),
                site["params"]!["hd_quota"]!.GetValue<int>(), site["params"]!["traffic_quota"]!.GetValue<int>(),
                site["params"]!["php"]!.GetValue<string>(), site["params"]!["ssl_letsencrypt"]!.GetValue<string>()));
    }

    /// <summary>
    /// Rows: suspend a client whose lock is "n", which sends "y"; unsuspend one that is "y", which
    /// sends "n".
    /// </summary>
    [Theory]
    [InlineData(true, "n", "y")]
    [InlineData(false, "y", "n")]
    public async Task Suspend_and_unsuspend_set_the_clients_lock(bool suspend, string locked, string sent)
    {
        var panel = new ScriptedPanel().WithClient(locked).Ok("client_update", "1");
        var provider = panel.Provider();

        var result = suspend
            ? await provider.SuspendAccountAsync(new() { Server = Server, Service = Service }, None)
            : await provider.UnsuspendAccountAsync(new() { Server = Server, Service = Service }, None);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // The whole body is checked: session s1, client 7, reseller_id 0, and params holding only
        // the lock.
        Assert.Equal($$$"""{"session_id":"s1","client_id":7,"reseller_id":0,"params":{"locked":"{{{sent}}}"}}""",
            panel.Sent("client_update").ToJsonString());
    }

    [Fact]
    public async Task Terminate_deletes_the_client_with_everything_it_owns()
    {
        var panel = new ScriptedPanel().WithClient().Ok("client_delete_everything", "1");

        var result = await panel.Provider().TerminateAccountAsync(new() { Server = Server, Service = Service }, None);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.Equal("7", panel.Sent("client_delete_everything")["client_id"]!.ToJsonString());
    }

    [Fact]
    public async Task ChangePackage_sets_the_template_of_the_named_package()
    {
        var panel = new ScriptedPanel().WithClient()
            .Ok("client_templates_get_all", ScriptedPanel.Templates)
            .Ok("client_update", "1");

        var result = await panel.Provider().ChangePackageAsync(
            new() { Server = Server, Service = Service, Package = new("Business") }, None);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // Only the template changes; no other client field is sent.
        Assert.Equal("""{"template_master":2}""", panel.Sent("client_update")["params"]!.ToJsonString());
    }

    [Fact]
    public async Task ChangePassword_sends_the_new_password()
    {
        var panel = new ScriptedPanel().WithClient().Ok("client_update", "1");

        var result = await panel.Provider().ChangePasswordAsync(
            new() { Server = Server, Service = Service, NewPassword = "N3w-pass" }, None);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.Equal("""{"password":"N3w-pass"}""", panel.Sent("client_update")["params"]!.ToJsonString());
    }

    [Fact]
    public async Task CreateSsoLink_is_not_supported_and_calls_nothing()
    {
        var panel = new ScriptedPanel();

        var result = await panel.Provider().CreateSsoLinkAsync(new() { Server = Server, Service = Service }, None);

        // No call is made, not even a login.
        Assert.Equal(PanelOutcome.NotSupported, result.Outcome);
        Assert.Empty(panel.Calls);
    }

    [Fact]
    public async Task GetLoginDetails_names_the_login_and_the_first_site_of_its_group()
    {
        var panel = new ScriptedPanel().WithClient()
            .Ok("client_get_groupid", "\"9\"")
            .Ok("sites_web_domain_get", """[{"domain":"alice.example.com"},{"domain":"second.example.com"}]""");

        var result = await panel.Provider().GetLoginDetailsAsync(new() { Server = Server, Service = Service }, None);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // The first of the two sites is taken. The password is null, and the endpoint is the
        // server's address.
        Assert.Equal(new PanelLoginDetails("alice", null, "alice.example.com", "127.0.0.1", "http://127.0.0.1:8080/"), result.Value);
        // The group id answered as the string "9" is sent as the number 9, with type vhost.
        Assert.Equal("""{"sys_groupid":9,"type":"vhost"}""", panel.Sent("sites_web_domain_get")["primary_id"]!.ToJsonString());
    }

    [Fact]
    public async Task GetUsage_converts_kilobytes_and_megabytes_to_bytes_and_reads_at_the_clocks_time()
    {
        var now = new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
        // Worked figures. Disk used: 2048 KB (the entry of -1 is not counted) gives 2048*1024
        // bytes. Disk limit: 500 + 100 MB gives 600 MB. Traffic limit: 1000 + 24 MB gives 1024 MB.
        // Traffic used: 12345 + 5 gives 12350, taken as bytes unchanged.
        var panel = new ScriptedPanel().WithClient()
            .Ok("quota_get_by_user", """[{"used":"2048","hd_quota":"500","traffic_quota":"1000"},{"used":-1,"hd_quota":100,"traffic_quota":"24"}]""")
            .Ok("trafficquota_get_by_user", """{"alice.example.com":{"this_month":"12345"},"b.example.com":{"this_month":5}}""");

        var result = await panel.Provider(new FakeTimeProvider(now)).GetUsageAsync(
            new() { Server = Server, Service = Service }, None);

        // ReadAt is the fake clock's time, so the record compares exactly.
        Assert.Equal(new PanelUsage(2048 * 1024, 600 * Megabyte, 12350, 1024 * Megabyte, now), result.Usage);
    }

    [Fact]
    public async Task ListPackages_offers_the_main_templates_once_per_name_in_bytes()
    {
        // Template 2 is of type "a", so it is not a package. Template 3 repeats the name Basic, so
        // the first Basic wins. Pro's web quota of -1 and its missing limits all become null,
        // meaning unlimited.
        var panel = new ScriptedPanel().Ok("client_templates_get_all", """
            [{"template_id":"1","template_name":"Basic","template_type":"m","limit_web_quota":"500","limit_traffic_quota":"1024","limit_mailbox":"5","limit_database":"1","limit_web_domain":"2"},
             {"template_id":"2","template_name":"Mailboxes","template_type":"a","limit_mailbox":"10"},
             {"template_id":"3","template_name":"Basic","template_type":"m","limit_web_quota":"900"},
             {"template_id":"4","template_name":"Pro","template_type":"m","limit_web_quota":"-1"}]
            """);

        var result = await panel.Provider().ListPackagesAsync(new() { Server = Server }, None);

        Assert.Equal(
            [new("Basic", 500 * Megabyte, 1024 * Megabyte, null, 5, 1, 2), new("Pro", null, null, null, null, null, null)],
            result.Value!);
    }

    [Fact]
    public async Task TestConnection_reports_the_version_and_the_account_count()
    {
        var panel = new ScriptedPanel()
            .Ok("client_get_all", "[1,\"2\",3]")
            .Ok("server_get_app_version", """{"ispc_app_version":"3.2.11"}""");

        var result = await panel.Provider().TestConnectionAsync(new() { Server = Server }, None);

        Assert.Equal((PanelConnectionOutcome.Connected, "3.2.11", 3), (result.Outcome, result.Version, result.AccountCount));
        Assert.Equal(["login", "client_get_all", "server_get_app_version", "logout"], panel.Methods);
        Assert.Equal("""{"username":"remote","password":"secret"}""", panel.Sent("login").ToJsonString());
    }

    [Fact]
    public async Task ListAccounts_reads_the_page_after_the_cursor_and_issues_the_next()
    {
        // The answer lists ids 120 down to 1 and then repeats 60. After cursor "50" the page is
        // ids 51 to 100 in ascending order, one client_get each, and the next cursor is "100".
        var panel = new ScriptedPanel()
            .Ok("client_get_all", $"[{string.Join(",", Enumerable.Range(1, 120).Reverse())},60]")
            .Ok("client_templates_get_all", ScriptedPanel.Templates)
            .Ok("client_get", ScriptedPanel.ClientRow("y"));

        var result = await panel.Provider().ListAccountsAsync(new() { Server = Server, Cursor = "50" }, None);

        Assert.Equal("100", result.NextCursor);
        Assert.Equal(50, result.Accounts.Count);
        // Lock "y" reads as Suspended, the client's template gives the package Basic, and the
        // domain is null.
        Assert.Equal(new PanelAccount("alice", null, PanelAccountStatus.Suspended, "Basic", "http://127.0.0.1:8080/"), result.Accounts[0]);
        Assert.Equal(Enumerable.Range(51, 50), panel.Calls.Where(call => call.Method == "client_get")
            .Select(call => call.Body["client_id"]!.GetValue<int>()));
    }
}
