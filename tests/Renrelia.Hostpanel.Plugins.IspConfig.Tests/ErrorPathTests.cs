/*
 * Tests the provider's refusals, recoveries and failures against a ScriptedPanel whose answers are
 * set per remote method. Each test scripts only the answers its path needs, runs one job through
 * Provider(), and checks the outcome together with the methods that were called, in order. Some
 * paths must refuse before any call, not even a login. Others must recover from a refused step by
 * reading the panel again, or undo a half-made account. Whatever fails, the session that was
 * opened must still end with one logout.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Tests;

/// <summary>The branches and error paths the jobs rest on, through the provider.</summary>
public sealed class ErrorPathTests
{
    /// <summary>
    /// A validation report in the panel's form, text ending in "&lt;br /&gt;". Given as the fault
    /// for a site add, it must come back as the InvalidData refusal checked below.
    /// </summary>
    private const string Report = "The domain is already hosted.<br />";

    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// The second value is the service reference, "alice", the same name the account jobs find
    /// through client_get_by_username.
    /// </summary>
    private static readonly PanelService Service = new("svc-1", "alice");

    /// <summary>
    /// Gives a valid request by default, so each row of Unsendable breaks exactly one argument and
    /// the refusal can be traced to it.
    /// </summary>
    private static PanelCreateAccountContext Create(
        string username = "alice",
        string password = "S3cret",
        string domain = "alice.example.com",
        string package = "Basic",
        string? name = "Alice",
        string? email = "alice@example.com",
        string option = "php",
        string value = "y")
        => new()
        {
            Server = ScriptedPanel.Server,
            Service = Service,
            Username = username,
            Password = password,
            DomainName = domain,
            Package = new(package),
            Client = new(name, email),
            ProductOptions = new Dictionary<string, string> { [option] = value },
        };

    /// <summary>
    /// Each row pairs one bad argument with its reason: a space in the username, a tab in the
    /// password, the bare host "localhost", an empty package, a line break in the name, a missing
    /// email, and a disk quota of 0.
    /// </summary>
    public static TheoryData<PanelCreateAccountContext, PanelRefusalReason> Unsendable => new()
    {
        { Create(username: "alice smith"), PanelRefusalReason.UsernameTaken },
        { Create(password: "tab\there"), PanelRefusalReason.PasswordPolicy },
        { Create(domain: "localhost"), PanelRefusalReason.DomainTaken },
        { Create(package: ""), PanelRefusalReason.PackageMissing },
        { Create(name: "line\nbreak"), PanelRefusalReason.InvalidArguments },
        { Create(email: null), PanelRefusalReason.InvalidArguments },
        { Create(option: "diskQuotaMb", value: "0"), PanelRefusalReason.InvalidArguments },
    };

    [Theory]
    [MemberData(nameof(Unsendable))]
    public async Task Create_refuses_unsendable_input_before_any_call(PanelCreateAccountContext context, PanelRefusalReason reason)
    {
        var panel = new ScriptedPanel();

        var result = await panel.Provider().CreateAccountAsync(context, None);

        // Reason is dereferenced directly because a Refused result is expected to carry one.
        Assert.Equal((PanelOutcome.Refused, reason), (result.Outcome, result.Reason!.Value));
        // No call at all, not even a login, so these refusals happen before a session is opened.
        Assert.Empty(panel.Calls);
    }

    [Fact]
    public async Task Create_of_an_existing_account_with_a_site_answers_AlreadyExists_with_the_panels_site()
    {
        // The login already has a site on another domain. The result reports that panel domain
        // instead of the one asked for, and no site is added.
        var panel = new ScriptedPanel().WithClient()
            .Ok("client_get_groupid", "9")
            .Ok("sites_web_domain_get", """[{"domain":"other.example.com"}]""");

        var result = await panel.Provider().CreateAccountAsync(Create(), None);

        Assert.Equal((PanelOutcome.AlreadyExists, "other.example.com"), (result.Outcome, result.Domain));
        Assert.DoesNotContain("sites_web_domain_add", panel.Methods);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Create_gives_an_existing_account_without_a_site_its_site(bool foundAfterRefusedAdd)
    {
        // Both rows reach the same state: a known client 7, in group 9, with no site. In the false
        // row the first lookup finds it. In the true row the first lookup says there is no such
        // login, client_add is refused as taken, and the second lookup finds client 7. Either way
        // the asked domain is added, and the result is AlreadyExists.
        var panel = new ScriptedPanel()
            .Ok("client_get", ScriptedPanel.ClientRow())
            .Ok("client_get_groupid", "9")
            .Ok("sites_web_domain_get", "[]")
            .Ok("sites_web_domain_add", "11")
            .Ok("client_templates_get_all", ScriptedPanel.Templates)
            .Fault("client_add", "The username is already taken.<br />");
        if (foundAfterRefusedAdd)
        {
            panel.Answer("client_get_by_username",
                (HttpStatusCode.OK, """{"code":"remote_fault","message":"There is no user account for this user name.","response":false}"""),
                (HttpStatusCode.OK, """{"code":"ok","message":"","response":{"client_id":"7"}}"""));
        }
        else
        {
            panel.Ok("client_get_by_username", """{"client_id":"7"}""");
        }

        var result = await panel.Provider().CreateAccountAsync(Create(), None);

        Assert.Equal((PanelOutcome.AlreadyExists, "alice.example.com"), (result.Outcome, result.Domain));
        Assert.Equal(3, panel.Sent("sites_web_domain_add")["params"]!["server_id"]!.GetValue<int>());
        // client_add is tried only in the row whose first lookup found no login.
        Assert.Equal(foundAfterRefusedAdd, panel.Methods.Contains("client_add"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Create_removes_the_half_made_client_when_its_site_is_refused(bool deleteRefused)
    {
        // Client 7 is created, then its site is refused. Client 7 must be deleted again. If that
        // delete is refused too, the job throws an Inconsistent failure; otherwise it returns a
        // Refused result with InvalidData.
        var panel = new ScriptedPanel()
            .Fault("client_get_by_username", ScriptedPanel.NoLogin)
            .Ok("client_templates_get_all", ScriptedPanel.Templates)
            .Ok("client_add", "7")
            .Ok("client_get", ScriptedPanel.ClientRow())
            .Fault("sites_web_domain_add", Report);
        if (deleteRefused)
        {
            panel.Fault("client_delete_everything", ScriptedPanel.PermissionDenied);
            var failure = await Assert.ThrowsAsync<IspConfigApiException>(
                () => panel.Provider().CreateAccountAsync(Create(), None));
            Assert.Equal(IspConfigFailure.Inconsistent, failure.Failure);
        }
        else
        {
            panel.Ok("client_delete_everything", "1");
            var result = await panel.Provider().CreateAccountAsync(Create(), None);
            Assert.Equal((PanelOutcome.Refused, PanelRefusalReason.InvalidData), (result.Outcome, result.Reason!.Value));
        }

        // The id is sent as the JSON number 7, the value client_add answered.
        Assert.Equal("7", panel.Sent("client_delete_everything")["client_id"]!.ToJsonString());
        // The session is closed last, even on the path that throws.
        Assert.Equal("logout", panel.Methods.Last());
    }

    /// <summary>
    /// Rows: a client already locked ("y") needs no update and is AlreadyDone. A client read as "n"
    /// whose update is refused but reads back "y" is also AlreadyDone. One that still reads "n" is
    /// Refused.
    /// </summary>
    [Theory]
    [InlineData("y", null, PanelOutcome.AlreadyDone)]
    [InlineData("n", "y", PanelOutcome.AlreadyDone)]
    [InlineData("n", "n", PanelOutcome.Refused)]
    public async Task Suspend_answers_AlreadyDone_for_an_account_found_in_the_asked_state(
        string locked, string? readBack, PanelOutcome expected)
    {
        var panel = new ScriptedPanel()
            .Ok("client_get_by_username", """{"client_id":"7"}""")
            .Ok("client_get", ScriptedPanel.ClientRow(locked), ScriptedPanel.ClientRow(readBack ?? locked))
            .Fault("client_update", ScriptedPanel.PermissionDenied);

        var result = await panel.Provider().SuspendAccountAsync(new() { Server = ScriptedPanel.Server, Service = Service }, None);

        Assert.Equal(expected, result.Outcome);
        // client_update is attempted only when the first read did not already show the asked
        // state.
        Assert.Equal(readBack is not null, panel.Methods.Contains("client_update"));
    }

    [Fact]
    public async Task TestConnection_reads_a_refused_client_listing_as_a_rejected_login()
    {
        // The login succeeds, but the permission fault on client_get_all still counts as a
        // rejected login rather than an error.
        var panel = new ScriptedPanel().Fault("client_get_all", ScriptedPanel.PermissionDenied);

        var result = await panel.Provider().TestConnectionAsync(new() { Server = ScriptedPanel.Server }, None);

        Assert.Equal(PanelConnectionOutcome.LoginRejected, result.Outcome);
    }

    [Theory]
    [InlineData(ScriptedPanel.PermissionDenied, PanelOutcome.Refused)]
    [InlineData(ScriptedPanel.NoLogin, PanelOutcome.AlreadyDone)]
    public async Task Terminate_after_a_refused_delete_answers_by_what_the_lookup_says(string lookup, PanelOutcome expected)
    {
        // The first lookup finds client 7 and the delete is refused. A second lookup decides the
        // outcome: a permission fault gives Refused, and "no user account" means the client is
        // gone, so AlreadyDone.
        var panel = new ScriptedPanel()
            .Answer("client_get_by_username",
                (HttpStatusCode.OK, """{"code":"ok","message":"","response":{"client_id":"7"}}"""),
                (HttpStatusCode.OK, $$"""{"code":"remote_fault","message":"{{lookup}}","response":false}"""))
            .Ok("client_get", ScriptedPanel.ClientRow())
            .Fault("client_delete_everything", ScriptedPanel.PermissionDenied);

        var result = await panel.Provider().TerminateAccountAsync(
            new() { Server = ScriptedPanel.Server, Service = Service }, None);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(2, panel.Methods.Count(method => method == "client_get_by_username"));
    }

    /// <summary>
    /// An HTTP 401 or 403 with an empty body, or a remote fault carrying the login-failed message,
    /// all mean LoginRejected. Only login is called, and there is no logout because no session was
    /// opened.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "")]
    [InlineData(HttpStatusCode.Forbidden, "")]
    [InlineData(HttpStatusCode.OK, """{"code":"remote_fault","message":"The login failed. Username or password wrong.","response":false}""")]
    public async Task TestConnection_reads_a_refused_login_as_LoginRejected(HttpStatusCode status, string body)
    {
        var panel = new ScriptedPanel().Answer("login", (status, body));

        var result = await panel.Provider().TestConnectionAsync(new() { Server = ScriptedPanel.Server }, None);

        Assert.Equal(PanelConnectionOutcome.LoginRejected, result.Outcome);
        Assert.Equal(["login"], panel.Methods);
    }

    /// <summary>
    /// Rows: HTTP 500 gives HttpStatus. An HTML page gives NotAnApiReply. An ok reply whose
    /// template_id "x" is not a number also gives NotAnApiReply. A fault message the plug-in does
    /// not know gives UnrecognisedFault.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}", IspConfigFailure.HttpStatus)]
    [InlineData(HttpStatusCode.OK, "<html>maintenance</html>", IspConfigFailure.NotAnApiReply)]
    [InlineData(HttpStatusCode.OK, """{"code":"ok","message":"","response":[{"template_id":"x","template_type":"m"}]}""", IspConfigFailure.NotAnApiReply)]
    [InlineData(HttpStatusCode.OK, """{"code":"remote_fault","message":"Unknown trouble.","response":false}""", IspConfigFailure.UnrecognisedFault)]
    public async Task An_unusable_answer_fails_with_its_failure_and_the_session_still_signs_out_once(
        HttpStatusCode status, string body, IspConfigFailure expected)
    {
        var panel = new ScriptedPanel().Answer("client_templates_get_all", (status, body));

        var failure = await Assert.ThrowsAsync<IspConfigApiException>(
            () => panel.Provider().ListPackagesAsync(new() { Server = ScriptedPanel.Server }, None));

        Assert.Equal(expected, failure.Failure);
        Assert.Equal(["login", "client_templates_get_all", "logout"], panel.Methods);
    }

    /// <summary>
    /// Rows: a blank password, an empty username, a password holding a line break, and a host with
    /// spaces are each NotConfigured. The last row has an empty password but a token, and connects.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", "remote", " ", null)]
    [InlineData("127.0.0.1", "", "secret", null)]
    [InlineData("127.0.0.1", "remote", "line\nbreak", null)]
    [InlineData("not a host", "remote", "secret", null)]
    [InlineData("127.0.0.1", "remote", "", "token")]
    public async Task A_server_without_a_usable_endpoint_is_NotConfigured_and_a_token_stands_for_a_blank_password(
        string address, string username, string password, string? token)
    {
        // A version answer of false still lets the connection test pass.
        var panel = new ScriptedPanel().Ok("client_get_all", "[]").Ok("server_get_app_version", "false");
        var server = ScriptedPanel.Server with { IpAddress = address, Username = username, Password = password, ApiToken = token };

        var result = await panel.Provider().TestConnectionAsync(new() { Server = server }, None);

        Assert.Equal(token is null ? PanelConnectionOutcome.NotConfigured : PanelConnectionOutcome.Connected, result.Outcome);
        // NotConfigured rows make no call, so FirstOrDefault gives null. In the token row, login
        // sends the token as the password.
        Assert.Equal(token, panel.Calls.Select(call => call.Body["password"]?.GetValue<string>()).FirstOrDefault());
    }

    /// <summary>
    /// Rows: a negative number, a number with a leading space, and a word. Each is rejected with an
    /// ArgumentException before any call.
    /// </summary>
    [Theory]
    [InlineData("-1")]
    [InlineData(" 7")]
    [InlineData("next")]
    public async Task ListAccounts_refuses_a_cursor_this_plugin_did_not_issue(string cursor)
    {
        var panel = new ScriptedPanel();

        await Assert.ThrowsAsync<ArgumentException>(
            () => panel.Provider().ListAccountsAsync(new() { Server = ScriptedPanel.Server, Cursor = cursor }, None));
        Assert.Empty(panel.Calls);
    }
}
