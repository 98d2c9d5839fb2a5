using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Tests;

/// <summary>One short test a job, through the provider as the host joins it.</summary>
public sealed class JobTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task TestConnection_reports_the_version_and_the_account_count()
    {
        var panel = new ScriptedPanel()
            .Ok("client_get_all", "[1,\"2\",3]")
            .Ok("server_get_app_version", """{"ispc_app_version":"3.2.11"}""");

        var result = await panel.Provider().TestConnectionAsync(new() { Server = ScriptedPanel.Server }, None);

        Assert.Equal((PanelConnectionOutcome.Connected, "3.2.11", 3), (result.Outcome, result.Version, result.AccountCount));
        Assert.Equal(["login", "client_get_all", "server_get_app_version", "logout"], panel.Methods);
        Assert.Equal("remote", panel.Sent("login")["username"]!.GetValue<string>());
    }
}
