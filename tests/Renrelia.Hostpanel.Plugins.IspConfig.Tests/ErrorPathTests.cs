using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Tests;

/// <summary>The branches and error paths the jobs rest on, through the provider.</summary>
public sealed class ErrorPathTests
{
    private const string Client = """{"client_id":"7","username":"alice","locked":"n","template_master":"1","default_webserver":"1"}""";

    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly PanelService Service = new("svc-1", "alice");

    [Fact]
    public async Task TestConnection_reads_a_refused_client_listing_as_a_rejected_login()
    {
        var panel = new ScriptedPanel().Fault("client_get_all", ScriptedPanel.PermissionDenied);

        var result = await panel.Provider().TestConnectionAsync(new() { Server = ScriptedPanel.Server }, None);

        Assert.Equal(PanelConnectionOutcome.LoginRejected, result.Outcome);
    }

    [Theory]
    [InlineData(ScriptedPanel.PermissionDenied, PanelOutcome.Refused)]
    [InlineData(ScriptedPanel.NoLogin, PanelOutcome.AlreadyDone)]
    public async Task Terminate_after_a_refused_delete_answers_by_what_the_lookup_says(string lookup, PanelOutcome expected)
    {
        var panel = new ScriptedPanel()
            .Answer("client_get_by_username",
                (System.Net.HttpStatusCode.OK, """{"code":"ok","message":"","response":{"client_id":"7"}}"""),
                (System.Net.HttpStatusCode.OK, $$"""{"code":"remote_fault","message":"{{lookup}}","response":false}"""))
            .Ok("client_get", Client)
            .Fault("client_delete_everything", ScriptedPanel.PermissionDenied);

        var result = await panel.Provider().TerminateAccountAsync(
            new() { Server = ScriptedPanel.Server, Service = Service }, None);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(2, panel.Methods.Count(method => method == "client_get_by_username"));
    }
}
