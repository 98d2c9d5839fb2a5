using System.Globalization;
using Renrelia.Hostpanel.Plugins.IspConfig.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Application;

/// <summary>
/// Creates, suspends, resumes and terminates a shared-web-hosting account on an
/// ISPConfig control panel. Every provider method returns a result. A panel that
/// refused, or answered with something other than what was asked, is returned as
/// a result, so a caller can drive the disposition that fits the outcome. When the
/// panel had the right account already, that is a normal outcome. The cases that
/// still throw are the ones where the panel's own answers contradict each other,
/// and a cursor this plugin did not issue.
///
/// Assumption
/// ==========
///
/// ISPConfig's accounts are assumed to carry one of the packages the panel
/// already offers. This makes no attempt to create one, and the panel is what
/// decides whether it exists.
/// </summary>
public sealed class IspConfigProvisioningProvider :
    ProvisioningProviderBase,
    IProvisioningPanelLoginPlugin,
    IProvisioningPanelPlugin,
    IProvisioningPanelPackagesPlugin
{
    /// <summary>The plugin id this provider answers for in the host's registry.</summary>
    public const string PluginId = "ispconfig";

    /// <summary>The most accounts one page of the roster names.</summary>
    public const int AccountsPerPage = 50;

    /// <summary>
    /// 1024 × 1024. A 500 MB package limit becomes 524,288,000 bytes, and 2048 MB becomes
    /// 2,147,483,648 bytes.
    /// </summary>
    private const long BytesPerMegabyte = 1048576L;

    private readonly IIspConfigGateway _gateway;
    private readonly TimeProvider _timeProvider;

    /// <summary>Production constructor. The clock is the system's.</summary>
    public IspConfigProvisioningProvider(
        IConfiguration configuration,
        ILogger<IspConfigProvisioningProvider> logger,
        IPanelTransport transport)
        : this(configuration, logger, transport, TimeProvider.System)
    {
    }

    /// <summary>
    /// Internal constructor for unit tests, which supply their own transport and
    /// their own clock.
    /// </summary>
    internal IspConfigProvisioningProvider(
        IConfiguration configuration,
        ILogger<IspConfigProvisioningProvider> logger,
        IPanelTransport transport,
        TimeProvider timeProvider)
        : base(PluginId, configuration, logger)
    {
        // The gateway logs through the base class logger, so its messages are attributed to this
        // provider.
        _gateway = new IspConfigGateway(transport, timeProvider, Logger);
        _timeProvider = timeProvider;
    }

    /// <inheritdoc />
    public async Task<PanelCreateResult> CreateAccountAsync(
        PanelCreateAccountContext context,
        CancellationToken ct)
    {
        // Everything that decides whether an account may be sent is checked here,
        // not just the password and the domain.
        var inputRefusal = InputRefusal(context, out var email);
        // Input is checked before any session is opened, so unsendable input never costs a
        // connection.
        if (inputRefusal.HasValue)
        {
            var unsendable = inputRefusal.Value;
            Logger.LogWarning(
                "ISPConfig refused the create of service {ServiceId}: an input is not acceptable ({Reason}).",
                context.Service.ServiceId,
                unsendable);
            return PanelCreateResult.Refused(unsendable);
        }

        // The host's product options are the rest of the shape of this site, and
        // a site is not created without them.
        if (!IspConfigSiteOptions.TryParse(context.ProductOptions, out var options))
        {
            Logger.LogWarning(
                "ISPConfig refused the create of service {ServiceId}: a product option is not acceptable.",
                context.Service.ServiceId);
            return PanelCreateResult.Refused(PanelRefusalReason.InvalidArguments);
        }

        // The session is disposed on every return and on every throw below, including the
        // exception paths.
        await using var session =
            await _gateway.OpenSessionAsync(context.Server, ct).ConfigureAwait(false);

        // A client this plugin cannot read is not a client that does not exist,
        // so an unreadable lookup stops the create rather than adding one over it.
        var existing = await session.FindClientAsync(context.Username, ct).ConfigureAwait(false);
        if (existing.TryGet(out var client))
        {
            return await CompleteExistingAsync(session, client, context, options, ct)
                .ConfigureAwait(false);
        }

        if (existing.TryGetRefusal(out var unreadable))
        {
            return PanelCreateResult.Refused(unreadable);
        }

        var packages = await session.ListPackagesAsync(ct).ConfigureAwait(false);
        if (!packages.TryGet(out var offered, out var packagesRefused))
        {
            return PanelCreateResult.Refused(packagesRefused);
        }

        var package = FindPackage(offered, context.Package.Name);
        if (package is null)
        {
            return PanelCreateResult.Refused(PanelRefusalReason.PackageMissing);
        }

        var account = new IspConfigNewClient(
            context.Username,
            context.Password,
            ContactName(context),
            email,
            package.Id)
        {
            Options = options
        };

        // The same site options are sent with the client and again with the site.
        var created = await session.AddClientAsync(account, ct).ConfigureAwait(false);

        // A refused add may mean the account exists already. In that case it may
        // still not have a web site, and creating the site here is what finishes it.
        if (!created.TryGet(out var clientId, out var refusal))
        {
            // The account is looked up again after a refused add. If it is found, the refusal is
            // set aside and the create goes on with the existing account, so a retried create can
            // still finish a site that is missing.
            if ((await session.FindClientAsync(context.Username, ct)
                    .ConfigureAwait(false)).TryGet(out var found))
            {
                return await CompleteExistingAsync(session, found, context, options, ct)
                    .ConfigureAwait(false);
            }

            Logger.LogWarning(
                "ISPConfig refused to create the account of service {ServiceId} ({Reason}).",
                context.Service.ServiceId,
                refusal);
            return PanelCreateResult.Refused(refusal);
        }

        // The account is read back because the site needs the web server the panel chose for the
        // client.
        var createdClient = await session.GetClientAsync(clientId, ct).ConfigureAwait(false);
        if (!createdClient.TryGet(out var fresh))
        {
            // The account was just made, so a panel that cannot show it is
            // contradicting itself.
            throw new IspConfigApiException(IspConfigFailure.Inconsistent);
        }

        // The site's web server is taken from the client that was just made, not
        // from the caller.
        var site = new IspConfigNewDomain(fresh.WebServerId, context.DomainName)
        {
            Options = options
        };

        var attached = await session.AddDomainAsync(clientId, site, ct).ConfigureAwait(false);
        if (attached.TryGetRefusal(out var siteRefusal))
        {
            // An account with no site is not the account that was asked for.
            await RemoveHalfAccountAsync(session, clientId, ct).ConfigureAwait(false);

            Logger.LogWarning(
                "ISPConfig refused the web site of service {ServiceId} ({Reason}).",
                context.Service.ServiceId,
                siteRefusal);
            return PanelCreateResult.Refused(siteRefusal);
        }

        Logger.LogInformation(
            "ISPConfig account created for service {ServiceId} on server {ServerId}.",
            context.Service.ServiceId,
            context.Server.ServerId);

        return PanelCreateResult.Created(context.Username, session.ControlPanelUrl);
    }

    /// <summary>
    /// Finishes a create when ISPConfig said the account exists. Supplies the site
    /// it may be missing, and answers AlreadyExists when the account is complete.
    /// </summary>
    private static async Task<PanelCreateResult> CompleteExistingAsync(
        IIspConfigSession session,
        IspConfigClient client,
        PanelCreateAccountContext context,
        IspConfigSiteOptions options,
        CancellationToken ct)
    {
        var domains = await session.ListDomainsAsync(client.ClientId, ct).ConfigureAwait(false);
        if (domains.TryGetRefusal(out var unreadable))
        {
            return PanelCreateResult.Refused(unreadable);
        }

        // Only the first site is reported, and only its presence is checked. A site with a
        // different name still counts as done.
        if (domains.TryGet(out var existing) && existing.Count > 0)
        {
            // A site that is there is taken as the one asked for, and the name that
            // comes back is the panel's own.
            return PanelCreateResult.AlreadyExists(
                client.Username,
                existing[0],
                session.ControlPanelUrl);
        }

        var site = new IspConfigNewDomain(client.WebServerId, context.DomainName)
        {
            Options = options
        };

        var attached = await session.AddDomainAsync(client.ClientId, site, ct).ConfigureAwait(false);
        // A site added here is reported under the requested domain name, and the outcome stays
        // AlreadyExists because the account existed before this call.
        return attached.TryGetRefusal(out var refusal)
            ? PanelCreateResult.Refused(refusal)
            : PanelCreateResult.AlreadyExists(client.Username, context.DomainName, session.ControlPanelUrl);
    }

    /// <summary>
    /// Deletes an account that was half made. A refused delete throws, because
    /// the panel is then left holding an account that is not complete.
    /// </summary>
    private static async Task RemoveHalfAccountAsync(
        IIspConfigSession session,
        int clientId,
        CancellationToken ct)
    {
        var removed = await session.DeleteClientAsync(clientId, ct).ConfigureAwait(false);
        if (removed.TryGetRefusal(out _))
        {
            throw new IspConfigApiException(IspConfigFailure.Inconsistent);
        }
    }

    /// <inheritdoc />
    public Task<PanelActionResult> SuspendAccountAsync(
        PanelSuspendContext context,
        CancellationToken ct)
    {
        return SetSuspendedAsync(context.Server, context.Service, suspended: true, ct);
    }

    /// <inheritdoc />
    public Task<PanelActionResult> UnsuspendAccountAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        return SetSuspendedAsync(context.Server, context.Service, suspended: false, ct);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The site goes with the client: only the client is deleted here.
    /// </remarks>
    public async Task<PanelActionResult> TerminateAccountAsync(
        PanelTerminateContext context,
        CancellationToken ct)
    {
        // A reference that is not a valid login names no account on the server,
        // so there is nothing left to remove.
        if (!IspConfigUsernames.IsValid(context.Service.ProvisioningRef))
        {
            // An invalid reference returns AlreadyDone without opening a session.
            return PanelActionResult.AlreadyDone();
        }

        await using var session =
            await _gateway.OpenSessionAsync(context.Server, ct).ConfigureAwait(false);

        var found = await session.FindClientAsync(context.Service.ProvisioningRef, ct)
            .ConfigureAwait(false);
        if (!found.TryGet(out var client))
        {
            // Unreadable stops too. Saying something is already gone when the panel
            // refused to say would strand a service on a panel account.
            return found.TryGetRefusal(out var unreadable)
                ? PanelActionResult.Refused(unreadable)
                : PanelActionResult.AlreadyDone();
        }

        // Only the client is deleted. The comment on this method says its site goes with it.
        var removed = await session.DeleteClientAsync(client.ClientId, ct).ConfigureAwait(false);
        if (removed.Outcome == IspConfigOutcome.Accepted)
        {
            Logger.LogInformation(
                "ISPConfig account of service {ServiceId} terminated.",
                context.Service.ServiceId);
            return PanelActionResult.Done();
        }

        // Any delete outcome that is neither accepted nor a refusal is answered AlreadyDone.
        if (!removed.TryGetRefusal(out var refusal))
        {
            return PanelActionResult.AlreadyDone();
        }

        // A refused delete counts as done only when the account is really gone.
        var remaining = await session.FindClientAsync(client.Username, ct).ConfigureAwait(false);
        return remaining.Outcome == IspConfigOutcome.Absent ? PanelActionResult.AlreadyDone() : PanelActionResult.Refused(refusal);
    }

    /// <summary>
    /// Changes the account's package, keeping its login and its files.
    /// </summary>
    public async Task<PanelActionResult> ChangePackageAsync(
        PanelChangePackageContext context,
        CancellationToken ct)
    {
        if (!IspConfigUsernames.IsValid(context.Service.ProvisioningRef))
        {
            return PanelActionResult.NotFound();
        }

        // The package name is checked before a session is opened. A name the panel could not be
        // sent is reported as a missing package.
        if (!IspConfigInputRules.IsSendable(context.Package.Name))
        {
            return PanelActionResult.Refused(PanelRefusalReason.PackageMissing);
        }

        return await OnClientAsync(context.Server, context.Service.ProvisioningRef,
                async (session, client) =>
                {
                    var listed = await session.ListPackagesAsync(ct).ConfigureAwait(false);
                    if (!listed.TryGet(out var offered, out var refusal))
                    {
                        // An unreadable list is not "the package is gone".
                        return PanelActionResult.Refused(refusal);
                    }

                    var package = FindPackage(offered, context.Package.Name);
                    if (package is null)
                    {
                        return PanelActionResult.Refused(PanelRefusalReason.PackageMissing);
                    }

                    // The package is compared by id, so a client already on the resolved package
                    // gets AlreadyDone and nothing is sent.
                    if (client.PackageId == package.Id)
                    {
                        return PanelActionResult.AlreadyDone();
                    }

                    return ToActionResult(await session.SetPackageAsync(
                            client.ClientId, package.Id, ct).ConfigureAwait(false));
                },
                ct).ConfigureAwait(false);
    }

    /// <summary>Sets the account's login password in the panel.</summary>
    public async Task<PanelActionResult> ChangePasswordAsync(
        PanelChangePasswordContext context,
        CancellationToken ct)
    {
        if (!IspConfigUsernames.IsValid(context.Service.ProvisioningRef))
        {
            return PanelActionResult.NotFound();
        }

        // An unsendable password is refused under the password-policy reason without contacting
        // the panel.
        if (!IspConfigInputRules.IsSendable(context.NewPassword))
        {
            return PanelActionResult.Refused(PanelRefusalReason.PasswordPolicy);
        }

        return await OnClientAsync(context.Server, context.Service.ProvisioningRef,
                async (session, client) => ToActionResult(
                    await session.SetPasswordAsync(
                            client.ClientId, context.NewPassword, ct).ConfigureAwait(false)),
                ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing, and always says so: ISPConfig carries no one-use link.
    /// A cancelled token yields a cancelled task.
    /// </summary>
    public Task<PanelSsoResult> CreateSsoLinkAsync(
        PanelSsoContext context,
        CancellationToken ct)
    {
        // A token that is already cancelled wins over the fixed NotSupported answer.
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled<PanelSsoResult>(ct);
        }

        return Task.FromResult(PanelSsoResult.NotSupported());
    }

    /// <inheritdoc />
    /// <remarks>
    /// Everything shown is the panel's: the username is the one that signs in,
    /// and the site is the first one the account owns. No password is shown,
    /// because there is none to read back.
    /// </remarks>
    public async Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        if (!IspConfigUsernames.IsValid(context.Service.ProvisioningRef))
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound();
        }

        await using var session =
            await _gateway.OpenSessionAsync(context.Server, ct).ConfigureAwait(false);

        var found = await session.FindClientAsync(context.Service.ProvisioningRef, ct)
            .ConfigureAwait(false);
        if (!found.TryGet(out var client))
        {
            return found.TryGetRefusal(out var unreadable)
                ? ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(unreadable)
                : ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound();
        }

        var sites = await session.ListDomainsAsync(client.ClientId, ct).ConfigureAwait(false);
        if (sites.TryGetRefusal(out var unread))
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(unread);
        }

        // An account with no site still answers Done, with a null domain.
        var domain = sites.TryGet(out var names)
            ? names.FirstOrDefault()
            : null;

        return ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(new PanelLoginDetails(
            client.Username,
            Password: null,
            domain,
            ServerEndpoint: context.Server.IpAddress,
            session.ControlPanelUrl));
    }

    /// <inheritdoc />
    public async Task<PanelUsageResult> GetUsageAsync(
        PanelAccountContext context,
        CancellationToken ct)
    {
        if (!IspConfigUsernames.IsValid(context.Service.ProvisioningRef))
        {
            return PanelUsageResult.NotFound();
        }

        await using var session =
            await _gateway.OpenSessionAsync(context.Server, ct).ConfigureAwait(false);

        var found = await session.FindClientAsync(context.Service.ProvisioningRef, ct)
            .ConfigureAwait(false);
        if (!found.TryGet(out var client))
        {
            return found.TryGetRefusal(out var refusal)
                ? PanelUsageResult.Refused(refusal)
                : PanelUsageResult.NotFound();
        }

        var measured = await session.ReadUsageAsync(client.ClientId, ct).ConfigureAwait(false);
        // The timestamp is the moment of reading on this provider's clock, which tests can
        // replace.
        return measured.TryGet(out var usage, out var failure)
            ? PanelUsageResult.Read(new PanelUsage(
                usage.DiskUsedBytes,
                usage.DiskLimitBytes,
                usage.BandwidthUsedBytes,
                usage.BandwidthLimitBytes,
                _timeProvider.GetUtcNow()))
            : PanelUsageResult.Refused(failure);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The names in the returned details are the package names ISPConfig itself
    /// carries, and no known kind is set.
    /// </remarks>
    public async Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(
        PanelListPackagesContext context,
        CancellationToken ct)
    {
        await using var session =
            await _gateway.OpenSessionAsync(context.Server, ct).ConfigureAwait(false);

        var packages = await session.ListPackagesAsync(ct).ConfigureAwait(false);
        if (!packages.TryGet(out var found, out var refusal))
        {
            return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(refusal);
        }

        // A name can arrive more than once; only the first package of each exact
        // name is offered, which keeps the assignment picker to one entry per name.
        IReadOnlyList<PanelPackageDetails> details = found
            .DistinctBy(package => package.Name, StringComparer.Ordinal)
            .Select(ToDetails)
            .ToList();
        return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Done(details);
    }

    /// <inheritdoc />
    public async Task<PanelConnectionTestResult> TestConnectionAsync(
        PanelTestConnectionContext context,
        CancellationToken ct)
    {
        // Only the three panel exception types are turned into outcomes. Anything else, including
        // cancellation, leaves this method as an exception.
        try
        {
            await using var session =
                await _gateway.OpenSessionAsync(context.Server, ct).ConfigureAwait(false);

            // Client ids are the account count, so no extra query is needed.
            var ids = await session.ListClientIdsAsync(ct).ConfigureAwait(false);
            if (!ids.TryGet(out var accountIds, out var refusal))
            {
                // A credential refused for use reads as a rejected login. Any other
                // refusal says the panel refused.
                var outcome = refusal == PanelRefusalReason.AccessDenied
                    ? PanelConnectionOutcome.LoginRejected
                    : PanelConnectionOutcome.Failed;
                return PanelConnectionTestResult.Failed(outcome);
            }

            var version = await ReadVersionAsync(session, ct).ConfigureAwait(false);

            // The count is taken from the raw id list as returned, with no de-duplication.
            return PanelConnectionTestResult.Connected(version, accountIds.Count);
        }
        catch (IspConfigNotConfiguredException)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured);
        }
        catch (IspConfigAccessRejectedException)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.LoginRejected);
        }
        catch (IspConfigApiException failure)
        {
            Logger.LogWarning(
                "ISPConfig connection test failed for server {ServerId} ({Failure}).",
                context.Server.ServerId,
                failure.Failure);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Failed);
        }
    }

    /// <summary>
    /// Lists the panel's accounts a page at a time, ordered by client id. The
    /// cursor is the last client id of the previous page. No domain is read for
    /// the accounts listed.
    /// </summary>
    public async Task<PanelAccountListResult> ListAccountsAsync(
        PanelListAccountsContext context,
        CancellationToken ct)
    {
        var after = 0;
        // NumberStyles.None accepts digits only, with no sign, spaces or separators, so "-1" or "
        // 7" is rejected and throws. A null cursor starts at 0, so the first page holds ids above
        // 0.
        if (context.Cursor is not null
            && !int.TryParse(context.Cursor, NumberStyles.None, CultureInfo.InvariantCulture, out after))
        {
            throw new ArgumentException(
                "The cursor was not issued by this plugin.",
                nameof(context));
        }

        await using var session =
            await _gateway.OpenSessionAsync(context.Server, ct).ConfigureAwait(false);

        var ids = await session.ListClientIdsAsync(ct).ConfigureAwait(false);
        if (!ids.TryGet(out var listed, out var refusal))
        {
            return PanelAccountListResult.Refused(refusal);
        }

        // One more than the page, to know whether another is worth asking
        // for, without counting the accounts again.
        var window = listed
            .Distinct()
            .Where(id => id > after)
            .Order()
            .Take(AccountsPerPage + 1)
            .ToList();
        var page = window.Take(AccountsPerPage).ToList();

        // The package name listed against each account is matched against
        // the packages the panel offers, because the package id the
        // account carries has no name of its own to stand in for.
        var packages = await session.ListPackagesAsync(ct).ConfigureAwait(false);
        if (!packages.TryGet(out var offered, out refusal))
        {
            return PanelAccountListResult.Refused(refusal);
        }

        var accounts = new List<PanelAccount>(page.Count);

        // Each listed id costs one client read, so one page is up to 50 reads on top of the two
        // list calls.
        foreach (var id in page)
        {
            var read = await session.GetClientAsync(id, ct).ConfigureAwait(false);

            // A client ISPConfig listed and then would not show fails the whole
            // listing, not just its row: a cursor stepped past it would miss it
            // on every later page.
            if (read.TryGetRefusal(out refusal))
            {
                return PanelAccountListResult.Refused(refusal);
            }

            // A client that is neither shown nor refused is left out of this page without failing
            // the listing.
            if (!read.TryGet(out var client))
            {
                continue;
            }

            // An account whose package id matches no offered package is listed with a null package
            // name.
            var package = offered.FirstOrDefault(candidate => candidate.Id == client.PackageId);
            var status = client.Locked
                ? PanelAccountStatus.Suspended
                : PanelAccountStatus.Active;

            accounts.Add(new PanelAccount(
                client.Username,
                Domain: null,
                status,
                package?.Name,
                session.ControlPanelUrl));
        }

        // The cursor is the last id of the page even when that client was skipped as gone, so the
        // next page starts strictly after it and no id is read twice.
        var next = window.Count > AccountsPerPage
            ? page[^1].ToString(CultureInfo.InvariantCulture)
            : null;

        return PanelAccountListResult.Page(accounts, next);
    }

    /// <summary>
    /// The panel's own version, read once per connection test. A panel that
    /// will not say does not fail the test: the version is then left empty.
    /// </summary>
    private async Task<string?> ReadVersionAsync(
        IIspConfigSession session,
        CancellationToken ct)
    {
        // Only panel API failures are swallowed here, so a missing version never fails a
        // connection test that otherwise succeeded.
        try
        {
            return await session.ReadVersionAsync(ct).ConfigureAwait(false);
        }
        catch (IspConfigApiException failure)
        {
            Logger.LogWarning(
                "ISPConfig did not report its version ({Failure}).",
                failure.Failure);
            return null;
        }
    }

    /// <summary>
    /// One package out of the panel's own list, matched by its exact name, so a
    /// name that does not resolve is refused rather than sent.
    /// </summary>
    private static IspConfigPackage? FindPackage(
        IReadOnlyList<IspConfigPackage> offered,
        string name)
    {
        // The match is ordinal and case-sensitive, so "Basic" does not resolve to a package named
        // "basic".
        return offered.FirstOrDefault(candidate => string.Equals(
            candidate.Name,
            name,
            StringComparison.Ordinal));
    }

    /// <summary>
    /// Describes one package in the host's own terms. Limits are in megabytes
    /// in the panel and in bytes in the host, so they are converted here.
    /// </summary>
    private static PanelPackageDetails ToDetails(IspConfigPackage package)
    {
        // Both limits go through the same megabyte-to-byte factor. For example, 1024 MB of traffic
        // becomes 1,073,741,824 bytes.
        return new PanelPackageDetails(
            package.Name,
            package.DiskLimitMb * BytesPerMegabyte,
            package.TrafficLimitMb * BytesPerMegabyte,
            KnownKind: null,
            package.MailboxesLimit,
            package.DatabasesLimit,
            package.DomainsLimit);
    }

    /// <summary>
    /// Whether anything the create will send is one the panel would turn away,
    /// and if so which reason applies.
    /// </summary>
    private static PanelRefusalReason? InputRefusal(
        PanelCreateAccountContext context,
        out string email)
    {
        // A missing email is carried forward as an empty string and still goes through the email
        // check last.
        email = context.Client.Email ?? string.Empty;

        if (!IspConfigUsernames.IsValid(context.Username))
        {
            // Each input fault is reported with the host's nearest refusal reason. An unusable
            // username comes back as UsernameTaken and an unusable domain as DomainTaken.
            return PanelRefusalReason.UsernameTaken;
        }

        if (!IspConfigInputRules.IsSendable(context.Password))
        {
            return PanelRefusalReason.PasswordPolicy;
        }

        if (!IspConfigDomains.IsValid(context.DomainName))
        {
            return PanelRefusalReason.DomainTaken;
        }

        if (!IspConfigInputRules.IsSendable(context.Package.Name))
        {
            return PanelRefusalReason.PackageMissing;
        }

        // A missing name is allowed because ContactName falls back to the username. A name that is
        // present must be sendable even if it is only whitespace, which ContactName would replace
        // anyway.
        if (!string.IsNullOrEmpty(context.Client.Name) && !IspConfigInputRules.IsSendable(context.Client.Name))
        {
            return PanelRefusalReason.InvalidArguments;
        }

        return IspConfigEmails.IsValid(email) ? null : PanelRefusalReason.InvalidArguments;
    }

    /// <summary>
    /// ISPConfig's contact_name is the customer's recognisable name, so a
    /// client with no name falls back to the username rather than to empty.
    /// </summary>
    private static string ContactName(PanelCreateAccountContext context)
    {
        return string.IsNullOrWhiteSpace(context.Client.Name)
            ? context.Username
            : context.Client.Name;
    }

    /// <summary>Turns a panel command's outcome into the host's action result.</summary>
    private static PanelActionResult ToActionResult(IspConfigCommandResult result)
    {
        return result.TryGetRefusal(out var refusal)
            ? PanelActionResult.Refused(refusal)
            : PanelActionResult.Done();
    }

    private async Task<PanelActionResult> OnClientAsync(
        PanelServerConnection server,
        string username,
        Func<IIspConfigSession, IspConfigClient, Task<PanelActionResult>> act,
        CancellationToken ct)
    {
        await using var session =
            await _gateway.OpenSessionAsync(server, ct).ConfigureAwait(false);

        var found = await session.FindClientAsync(username, ct).ConfigureAwait(false);
        // The action runs only for a client that was found, inside the same session, which is
        // disposed once the action completes.
        if (found.TryGet(out var client))
        {
            return await act(session, client).ConfigureAwait(false);
        }

        // Unreadable is no match, and may not be answered with NotFound: that tells
        // the caller the account is gone, when the panel refused to say.
        return found.TryGetRefusal(out var refusal)
            ? PanelActionResult.Refused(refusal)
            : PanelActionResult.NotFound();
    }

    /// <summary>
    /// Locks or unlocks the account. An account already in the state asked for
    /// is AlreadyDone, also when the panel refused the change but the account is
    /// found in that state afterwards.
    /// </summary>
    private async Task<PanelActionResult> SetSuspendedAsync(
        PanelServerConnection server,
        PanelService service,
        bool suspended,
        CancellationToken ct)
    {
        if (!IspConfigUsernames.IsValid(service.ProvisioningRef))
        {
            return PanelActionResult.NotFound();
        }

        return await OnClientAsync(server, service.ProvisioningRef,
            async (session, client) =>
            {
                // Nothing is sent when the account is already in the requested state, so a
                // repeated suspend or resume never reaches the panel.
                if (client.Locked == suspended)
                {
                    return PanelActionResult.AlreadyDone();
                }

                var done = await session.SetLockedAsync(client.ClientId, suspended, ct)
                    .ConfigureAwait(false);
                if (!done.TryGetRefusal(out var refusal))
                {
                    return ToActionResult(done);
                }

                // A refusal still leaves the account in the state asked for when
                // something else already changed it, so the account is read again.
                var read = await session.FindClientAsync(client.Username, ct).ConfigureAwait(false);
                // This is the read-back after a refused change. A requested state that is now in
                // place answers AlreadyDone. Any other state, or a read that is itself refused,
                // keeps the original refusal. An account that is now gone answers NotFound.
                return read.TryGet(out var now)
                    ? now.Locked == suspended ? PanelActionResult.AlreadyDone() : PanelActionResult.Refused(refusal)
                    : read.TryGetRefusal(out _)
                        ? PanelActionResult.Refused(refusal)
                        : PanelActionResult.NotFound();
            }, ct)
            .ConfigureAwait(false);
    }
}
