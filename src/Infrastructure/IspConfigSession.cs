/*
 * Wraps one signed-in ISPConfig remote API session: every operation builds a JSON argument object
 * carrying the session id, sends it through the owned RPC client, and turns the reply envelope's
 * fault code into a lookup, reply or command result. Three dispatch helpers differ only in how
 * faults map: lookups treat NotFound as missing, replies map Invalid only when a reason is
 * supplied, and commands always map Invalid to the caller's reason. Any fault a helper does not
 * handle is logged and thrown. Static readers parse the response payload and throw NotAnApiReply
 * on malformed entries. Disposal sends logout under its own timeout and then disposes the RPC
 * client.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;

/// <summary>
/// The shared ISPConfig session. Owns the <c>IspConfigRpc</c> and signs it out exactly once.
/// </summary>
internal sealed class IspConfigSession : IIspConfigSession, IAsyncDisposable
{
    /// <summary>Longest the sign-out call may take before it is abandoned.</summary>
    public static readonly TimeSpan SignOutTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Owned by this session and disposed at the end of DisposeAsync, so it must not be used once
    /// the session is released.
    /// </summary>
    private readonly IspConfigRpc _rpc;
    /// <summary>
    /// Copied into every argument object by NewArguments; the remote API needs it on every call,
    /// logout included.
    /// </summary>
    private readonly string _sessionId;
    /// <summary>
    /// Drives the sign-out timeout, so the ten-second limit follows the injected clock rather than
    /// the system clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// Set before the logout attempt, so a second DisposeAsync returns at once even when the first
    /// sign-out failed.
    /// </summary>
    private bool _released;

    public IspConfigSession(
        IspConfigRpc rpc,
        string controlPanelUrl,
        string sessionId,
        TimeProvider timeProvider,
        ILogger logger)
    {
        _rpc = rpc;
        ControlPanelUrl = controlPanelUrl;
        _sessionId = sessionId;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public string ControlPanelUrl { get; }

    /// <summary>
    /// Takes two round trips: the username is resolved to a client id, and then the full record is
    /// fetched by id.
    /// </summary>
    public async Task<IspConfigLookup<IspConfigClient>> FindClientAsync(string username, CancellationToken ct)
    {
        var arguments = NewArguments();
        arguments["username"] = username;

        var lookup = await LookupAsync("client_get_by_username", arguments, ReadClientId, ct);
        if (!lookup.TryGet(out var id))
        {
            // A refusal from the username call is passed on unchanged; any other failure to get an
            // id, such as a non-object reply or an id of zero, is reported as missing.
            return lookup.TryGetRefusal(out var refusal)
                ? IspConfigLookup<IspConfigClient>.Refuse(refusal)
                : IspConfigLookup<IspConfigClient>.Missing();
        }

        // The second lookup can still answer Missing or a refusal on its own.
        return await GetClientAsync(id, ct);
    }

    public Task<IspConfigLookup<IspConfigClient>> GetClientAsync(int clientId, CancellationToken ct)
    {
        var arguments = NewArguments();
        arguments["client_id"] = clientId;

        return LookupAsync("client_get", arguments, ReadClient, ct);
    }

    /// <summary>
    /// Because no reason is passed for Invalid, an Invalid fault here is not mapped and ends in
    /// Unknown's exception.
    /// </summary>
    public Task<IspConfigReply<IReadOnlyList<int>>> ListClientIdsAsync(CancellationToken ct)
        => ReplyAsync("client_get_all", NewArguments(), ReadClientIds, invalid: null, ct);

    public Task<IspConfigReply<IReadOnlyList<IspConfigPackage>>> ListPackagesAsync(CancellationToken ct)
        => ReplyAsync("client_templates_get_all", NewArguments(), ReadPackages, invalid: null, ct);

    /// <summary>
    /// Domains are owned by a system group rather than by the client id, so the group id is
    /// resolved first and then used as a filter.
    /// </summary>
    public async Task<IspConfigLookup<IReadOnlyList<string>>> ListDomainsAsync(int clientId, CancellationToken ct)
    {
        var group = NewArguments();
        group["client_id"] = clientId;

        var read = await LookupAsync("client_get_groupid", group, ReadGroupId, ct);
        if (!read.TryGet(out var groupId))
        {
            return read.TryGetRefusal(out var refusal)
                ? IspConfigLookup<IReadOnlyList<string>>.Refuse(refusal)
                : IspConfigLookup<IReadOnlyList<string>>.Missing();
        }

        var arguments = NewArguments();
        // Here primary_id is a filter object instead of a single id, matching only vhost domains
        // of that group.
        arguments["primary_id"] = new JsonObject
        {
            ["sys_groupid"] = groupId,
            ["type"] = "vhost",
        };

        return await LookupAsync("sites_web_domain_get", arguments, ReadDomains, ct);
    }

    /// <summary>
    /// The traffic call runs only after the site quota call is accepted; a refusal from either call
    /// becomes the result, and both readings are combined by ToUsage.
    /// </summary>
    public async Task<IspConfigReply<IspConfigUsageReading>> ReadUsageAsync(int clientId, CancellationToken ct)
    {
        var arguments = NewArguments();
        arguments["client_id"] = clientId;

        var site = await ReplyAsync("quota_get_by_user", arguments, ReadQuotas, invalid: null, ct);
        if (!site.TryGet(out var siteQuotas, out var siteRefusal))
        {
            return IspConfigReply<IspConfigUsageReading>.Refuse(siteRefusal);
        }

        var traffic = NewArguments();
        traffic["client_id"] = clientId;

        var read = await ReplyAsync("trafficquota_get_by_user", traffic, ReadTraffic, invalid: null, ct);
        return read.TryGet(out var monthly, out var refusal)
            ? IspConfigReply<IspConfigUsageReading>.Accept(IspConfigWireMapper.ToUsage(siteQuotas, monthly))
            : IspConfigReply<IspConfigUsageReading>.Refuse(refusal);
    }

    public async Task<string?> ReadVersionAsync(CancellationToken ct)
    {
        var read = await ReplyAsync(
            "server_get_app_version",
            NewArguments(),
            ReadVersion,
            invalid: null,
            ct);

        // Any refusal, and an empty string from ReadVersion, both end as null, so callers cannot
        // tell a refused call from an absent or unusable version.
        return read.TryGet(out var version, out _) && version.Length > 0 ? version : null;
    }

    /// <summary>
    /// ReadNewClientId throws unless the reply is a positive number, so an accepted result always
    /// carries a usable id; an Invalid fault becomes an InvalidData refusal.
    /// </summary>
    public Task<IspConfigReply<int>> AddClientAsync(IspConfigNewClient client, CancellationToken ct)
    {
        var arguments = NewArguments();
        arguments["reseller_id"] = client.Options.ResellerId;
        arguments["params"] = new JsonObject
        {
            ["contact_name"] = client.ContactName,
            ["email"] = client.Email,
            ["username"] = client.Username,
            ["password"] = client.Password,
            ["language"] = client.Options.Language,
            ["usertheme"] = client.Options.Theme,
            ["template_master"] = client.PackageId,
            ["template_additional"] = string.Empty,
        };

        return ReplyAsync(
            "client_add",
            arguments,
            ReadNewClientId,
            PanelRefusalReason.InvalidData,
            ct);
    }

    public Task<IspConfigCommandResult> AddDomainAsync(int clientId, IspConfigNewDomain domain, CancellationToken ct)
    {
        var arguments = NewArguments();
        arguments["client_id"] = clientId;

        var site = domain.Options;

        // The web server id from the options wins when set; the domain's own id is used only when
        // the options leave it null.
        arguments["params"] = new JsonObject
        {
            ["server_id"] = site.WebServerId ?? domain.WebServerId,
            ["ip_address"] = site.IpAddress,
            ["domain"] = domain.Domain,
            ["type"] = "vhost",
            ["parent_domain_id"] = 0,
            ["vhost_type"] = "name",
            ["hd_quota"] = site.DiskQuotaMb,
            ["traffic_quota"] = site.TrafficQuotaMb,
            ["cgi"] = "n",
            ["ssi"] = "n",
            ["suexec"] = "y",
            ["errordocs"] = 1,
            ["is_subdomainwww"] = 1,
            ["subdomain"] = "www",
            ["php"] = Flag(site.Php),
            ["ssl"] = Flag(site.LetsEncrypt),
            ["ssl_letsencrypt"] = Flag(site.LetsEncrypt),
            ["active"] = "y",
        };
        // Sent beside params as its own argument, not inside the site fields.
        arguments["readonly"] = false;

        return CommandAsync(
            "sites_web_domain_add",
            arguments,
            PanelRefusalReason.InvalidData,
            ct);
    }

    /// <summary>
    /// Each of these three setters sends a single field through client_update and chooses how an
    /// Invalid fault is reported: locking gives InvalidData, a password gives BadCredentials, a
    /// package gives PackageNotFound.
    /// </summary>
    public Task<IspConfigCommandResult> SetLockedAsync(int clientId, bool locked, CancellationToken ct)
        => UpdateClientAsync(clientId, "locked", locked ? "y" : "n", PanelRefusalReason.InvalidData, ct);

    public Task<IspConfigCommandResult> SetPasswordAsync(int clientId, string password, CancellationToken ct)
        => UpdateClientAsync(clientId, "password", password, PanelRefusalReason.BadCredentials, ct);

    /// <summary>
    /// The package id goes into template_master, the same field client_add fills from PackageId.
    /// </summary>
    public Task<IspConfigCommandResult> SetPackageAsync(int clientId, int packageId, CancellationToken ct)
        => UpdateClientAsync(clientId, "template_master", packageId, PanelRefusalReason.PackageNotFound, ct);

    public Task<IspConfigCommandResult> DeleteClientAsync(int clientId, CancellationToken ct)
    {
        var arguments = NewArguments();
        arguments["client_id"] = clientId;

        return CommandAsync(
            "client_delete_everything",
            arguments,
            PanelRefusalReason.InvalidData,
            ct);
    }

    /// <summary>
    /// The logout gets its own token bounded by SignOutTimeout rather than any caller's token. The
    /// three listed failure kinds are logged and swallowed. Any other exception still propagates,
    /// but only after the finally block has disposed the RPC client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_released)
        {
            return;
        }

        _released = true;

        try
        {
            using var limit = new CancellationTokenSource(SignOutTimeout, _timeProvider);
            await _rpc.CallAsync("logout", NewArguments(), limit.Token);
        }
        catch (Exception ex) when (ex is IspConfigApiException or IspConfigAccessRejectedException or OperationCanceledException)
        {
            // Only the exception type name is logged, not its message.
            _logger.LogWarning("ISPConfig sign out failed ({ErrorType}).", ex.GetType().Name);
        }
        finally
        {
            _rpc.Dispose();
        }
    }

    /// <summary>
    /// A reply that is not a JSON object, for example an empty array, counts as a missing client
    /// rather than a malformed reply.
    /// </summary>
    private static IspConfigLookup<IspConfigClient> ReadClient(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return IspConfigLookup<IspConfigClient>.Missing();
        }

        return IspConfigLookup<IspConfigClient>.Found(IspConfigWireMapper.ToClient(Deserialize<IspConfigClientWire>(element)));
    }

    /// <summary>
    /// An id of zero or less from the mapper is treated as no match, so FindClientAsync never
    /// fetches client 0.
    /// </summary>
    private static IspConfigLookup<int> ReadClientId(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return IspConfigLookup<int>.Missing();
        }

        var identifier = IspConfigWireMapper.ToClientId(Deserialize<IspConfigSysUserWire>(element));

        return identifier > 0
            ? IspConfigLookup<int>.Found(identifier)
            : IspConfigLookup<int>.Missing();
    }

    /// <summary>
    /// Accepts only a readable number above zero; anything else, including zero, is reported as
    /// missing.
    /// </summary>
    private static IspConfigLookup<int> ReadGroupId(JsonElement element)
    {
        return IspConfigJson.TryReadNumber(element, out var identifier) && identifier > 0
            ? IspConfigLookup<int>.Found(identifier)
            : IspConfigLookup<int>.Missing();
    }

    /// <summary>
    /// Accepts an array of domain rows, a single row object (wrapped as a one-item list), or
    /// anything else as no rows. An empty result is still Found with an empty list, not Missing.
    /// </summary>
    private static IspConfigLookup<IReadOnlyList<string>> ReadDomains(JsonElement element)
    {
        var entries = element.ValueKind switch
        {
            JsonValueKind.Array => [.. element.EnumerateArray()],
            JsonValueKind.Object => new List<JsonElement>(1) { element },
            _ => new List<JsonElement>(),
        };

        var domains = new List<string>(entries.Count);
        foreach (var entry in entries)
        {
            var name = Deserialize<IspConfigDomainWire>(entry).Domain;
            // One row without a domain name fails the whole listing instead of being skipped.
            if (string.IsNullOrEmpty(name))
            {
                throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
            }

            domains.Add(name);
        }

        return IspConfigLookup<IReadOnlyList<string>>.Found(domains);
    }

    /// <summary>
    /// A non-array reply yields an empty list, but a single non-numeric entry in an array throws
    /// for the whole reply.
    /// </summary>
    private static IReadOnlyList<int> ReadClientIds(JsonElement element)
    {
        var identifiers = new List<int>();
        if (element.ValueKind != JsonValueKind.Array)
        {
            return identifiers;
        }

        foreach (var entry in element.EnumerateArray())
        {
            if (!IspConfigJson.TryReadNumber(entry, out var identifier))
            {
                throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
            }

            identifiers.Add(identifier);
        }

        return identifiers;
    }

    /// <summary>
    /// Entries the mapper turns into null are dropped silently, unlike ReadClientIds and
    /// ReadDomains, which throw on a bad entry.
    /// </summary>
    private static IReadOnlyList<IspConfigPackage> ReadPackages(JsonElement element)
    {
        var packages = new List<IspConfigPackage>();
        if (element.ValueKind != JsonValueKind.Array)
        {
            return packages;
        }

        foreach (var entry in element.EnumerateArray())
        {
            var package = IspConfigWireMapper.ToPackage(Deserialize<IspConfigTemplateWire>(entry));
            if (package is not null)
            {
                packages.Add(package);
            }
        }

        return packages;
    }

    private static IReadOnlyList<IspConfigQuotaWire> ReadQuotas(JsonElement element)
    {
        var quotas = new List<IspConfigQuotaWire>();
        if (element.ValueKind != JsonValueKind.Array)
        {
            return quotas;
        }

        foreach (var entry in element.EnumerateArray())
        {
            quotas.Add(Deserialize<IspConfigQuotaWire>(entry));
        }

        return quotas;
    }

    /// <summary>
    /// Traffic arrives as an object whose property values are the monthly rows; the property names
    /// are ignored and only the values are read.
    /// </summary>
    private static IReadOnlyList<IspConfigTrafficWire> ReadTraffic(JsonElement element)
    {
        var monthly = new List<IspConfigTrafficWire>();
        if (element.ValueKind != JsonValueKind.Object)
        {
            return monthly;
        }

        foreach (var property in element.EnumerateObject())
        {
            monthly.Add(Deserialize<IspConfigTrafficWire>(property.Value));
        }

        return monthly;
    }

    /// <summary>
    /// Returns an empty string when the field is absent or fails IsSendable; ReadVersionAsync turns
    /// that empty string into null.
    /// </summary>
    private static string ReadVersion(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("ispc_app_version", out var version))
        {
            return string.Empty;
        }

        var text = IspConfigJson.ReadText(version);

        return IspConfigInputRules.IsSendable(text) ? text : string.Empty;
    }

    private static string Flag(bool on)
        => on ? "y" : "n";

    /// <summary>
    /// Zero, a negative number or a non-numeric reply all throw, so the caller never sees a zero
    /// client id as success.
    /// </summary>
    private static int ReadNewClientId(JsonElement element)
    {
        return IspConfigJson.TryReadNumber(element, out var identifier) && identifier > 0
            ? identifier
            : throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
    }

    /// <summary>
    /// A JSON null result and a JsonException both become NotAnApiReply, so callers handle one
    /// failure type for an unreadable payload.
    /// </summary>
    private static T Deserialize<T>(JsonElement element)
        where T : class
    {
        try
        {
            return element.Deserialize<T>() ?? throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
        }
        catch (JsonException)
        {
            throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
        }
    }

    /// <summary>
    /// A new object for each call, so fields set for one request never carry into another.
    /// </summary>
    private JsonObject NewArguments()
        => new()
        {
            ["session_id"] = _sessionId,
        };

    /// <summary>
    /// The reseller id is always sent as 0, and params holds only the one field being changed.
    /// </summary>
    private Task<IspConfigCommandResult> UpdateClientAsync(
        int clientId,
        string field,
        JsonNode value,
        PanelRefusalReason invalid,
        CancellationToken ct)
    {
        var arguments = NewArguments();
        arguments["client_id"] = clientId;
        arguments["reseller_id"] = 0;
        arguments["params"] = new JsonObject { [field] = value };

        return CommandAsync("client_update", arguments, invalid, ct);
    }

    /// <summary>
    /// NotFound maps to Missing and PermissionDenied to an AccessDenied refusal; Invalid and every
    /// other fault throw through Unknown.
    /// </summary>
    private async Task<IspConfigLookup<T>> LookupAsync<T>(
        string method,
        JsonObject arguments,
        Func<JsonElement, IspConfigLookup<T>> read,
        CancellationToken ct)
    {
        var envelope = await _rpc.CallAsync(method, arguments, ct);

        return envelope.Fault switch
        {
            IspConfigFault.None => read(envelope.Response),
            IspConfigFault.NotFound => IspConfigLookup<T>.Missing(),
            IspConfigFault.PermissionDenied => IspConfigLookup<T>.Refuse(PanelRefusalReason.AccessDenied),
            _ => throw Unknown(method, envelope.Fault),
        };
    }

    /// <summary>
    /// Unlike LookupAsync there is no NotFound branch, so NotFound throws here; Invalid becomes a
    /// refusal only when a reason is given.
    /// </summary>
    private async Task<IspConfigReply<T>> ReplyAsync<T>(
        string method,
        JsonObject arguments,
        Func<JsonElement, T> read,
        PanelRefusalReason? invalid,
        CancellationToken ct)
    {
        var envelope = await _rpc.CallAsync(method, arguments, ct);

        return envelope.Fault switch
        {
            IspConfigFault.None => IspConfigReply<T>.Accept(read(envelope.Response)),
            IspConfigFault.PermissionDenied => IspConfigReply<T>.Refuse(PanelRefusalReason.AccessDenied),
            IspConfigFault.Invalid when invalid is { } reason => IspConfigReply<T>.Refuse(reason),
            _ => throw Unknown(method, envelope.Fault),
        };
    }

    /// <summary>
    /// Invalid is always mapped, to the caller's reason, and the response payload is never read;
    /// NotFound and other faults throw.
    /// </summary>
    private async Task<IspConfigCommandResult> CommandAsync(
        string method,
        JsonObject arguments,
        PanelRefusalReason invalid,
        CancellationToken ct)
    {
        var envelope = await _rpc.CallAsync(method, arguments, ct);

        return envelope.Fault switch
        {
            IspConfigFault.None => IspConfigCommandResult.Accept(),
            IspConfigFault.PermissionDenied => IspConfigCommandResult.Refuse(PanelRefusalReason.AccessDenied),
            IspConfigFault.Invalid => IspConfigCommandResult.Refuse(invalid),
            _ => throw Unknown(method, envelope.Fault),
        };
    }

    /// <summary>
    /// Logs the method and fault, then returns the exception for the caller's throw expression, so
    /// each unhandled fault is logged once.
    /// </summary>
    private IspConfigApiException Unknown(string method, IspConfigFault fault)
    {
        _logger.LogWarning("ISPConfig {Method} answered a fault the plugin cannot act on ({Fault}).", method, fault);

        return new IspConfigApiException(IspConfigFailure.UnrecognisedFault);
    }
}
