/*
 * Runs FIDO credential-management operations against the authenticator at a device path: it reads
 * storage counts, lists relying parties, lists resident credentials for one or several relying
 * parties, and deletes or renames a single credential. Each public async method hands a
 * synchronous worker to Task.Run. Each worker opens its own session from the injected factory,
 * disposes it on exit, and turns return codes and exceptions into a FidoResult instead of
 * throwing. Every worker except the metadata and relying-party readers checks the PIN before any
 * native call: if the device has a PIN and none was supplied, it fails with a PIN-required code.
 */
using TalriTia.Core.Models;
using TalriTia.Core.Results;
using TalriTia.Native;
using TalriTia.Native.Interop;
using TalriTia.Native.Security;
using Microsoft.Extensions.Logging;

namespace TalriTia.Core.Services;

/// <summary>
/// Credential-Management service.
/// Reads/manages resident credentials (discoverable passkeys).
/// </summary>
public sealed class FidoCredentialService : IFidoCredentialService
{
    private readonly ILogger<FidoCredentialService> _logger;
    /// <summary>
    /// Opens a fresh session for every operation, so no device handle is kept between calls.
    /// </summary>
    private readonly IFidoDeviceSessionFactory _sessionFactory;

    public FidoCredentialService(ILogger<FidoCredentialService> logger,
        IFidoDeviceSessionFactory sessionFactory)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
    }

    /// <summary>
    /// The token goes only to Task.Run, so it can stop the work from starting but cannot interrupt
    /// a native call already in progress.
    /// </summary>
    public async Task<FidoResult<CredentialMetadata>> GetMetadataAsync(string devicePath, SecurePin pin,
        CancellationToken ct = default) =>
        await Task.Run(() => DoGetMetadata(devicePath, pin), ct);

    public async Task<FidoResult<IReadOnlyList<RelyingParty>>> GetRelyingPartiesAsync(string devicePath,
        SecurePin pin, CancellationToken ct = default) =>
        await Task.Run(() => DoGetRps(devicePath, pin), ct);

    public async Task<FidoResult<CredentialOverview>> GetOverviewAsync(string devicePath, SecurePin pin,
        CancellationToken ct = default) =>
        await Task.Run(() => DoGetOverview(devicePath, pin), ct);

    public async Task<FidoResult<IReadOnlyList<ResidentCredential>>> GetCredentialsAsync(string devicePath,
        string rpId, SecurePin pin, CancellationToken ct = default) =>
        await Task.Run(() => DoGetCredentials(devicePath, rpId, pin), ct);

    public async Task<FidoResult<IReadOnlyList<ResidentCredential>>> GetAllCredentialsAsync(string devicePath,
        IReadOnlyList<string> rpIds, SecurePin pin, CancellationToken ct = default) =>
        await Task.Run(() => DoGetAllCredentials(devicePath, rpIds, pin), ct);

    public async Task<FidoResult> DeleteCredentialAsync(string devicePath, byte[] credentialId, SecurePin pin,
        CancellationToken ct = default) =>
        await Task.Run(() => DoDeleteCredential(devicePath, credentialId, pin), ct);

    public async Task<FidoResult> RenameCredentialAsync(string devicePath, ResidentCredential credential,
        string newDisplayName, SecurePin pin, CancellationToken ct = default) =>
        await Task.Run(() => DoRenameCredential(devicePath, credential, newDisplayName, pin), ct);

    private FidoResult<CredentialMetadata> DoGetMetadata(string path, SecurePin pin)
    {
        try
        {
            using var session = _sessionFactory.Open(path);
            // There is no PIN precheck here, so a null or empty PIN goes straight to the native
            // call and its return code decides the result.
            int rc = session.GetCredmanMetadata(pin, out long existing, out long remaining);
            if (rc == FidoConstants.FIDO_OK)
                return FidoResult<CredentialMetadata>.Ok(new CredentialMetadata(existing, remaining));
            // Non-OK codes are logged as warnings and returned unchanged, so callers can map them
            // the same way the overview does.
            _logger.LogWarning("GetCredmanMetadata rc={Code} path={Path}", rc, path);
            return FidoResult<CredentialMetadata>.Fail(rc);
        }
        catch (FidoException ex)
        {
            // FidoException carries the device's own code, so the failure keeps that code instead
            // of a generic exception.
            _logger.LogError(ex, "GetMetadata native fail {Path}", path);
            return FidoResult<CredentialMetadata>.Fail(ex.NativeCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetMetadata exception {Path}", path);
            return FidoResult<CredentialMetadata>.Fail(ex);
        }
    }

    private FidoResult<IReadOnlyList<RelyingParty>> DoGetRps(string path, SecurePin pin)
    {
        try
        {
            using var session = _sessionFactory.Open(path);
            var (rc, rps) = session.EnumerateRps(pin);
            if (rc == FidoConstants.FIDO_OK)
                return FidoResult<IReadOnlyList<RelyingParty>>.Ok(
                    rps.Select(x => new RelyingParty(x.Id, x.Name)).ToList());
            _logger.LogWarning("EnumerateRps rc={Code} path={Path}", rc, path);
            return FidoResult<IReadOnlyList<RelyingParty>>.Fail(rc);
        }
        catch (FidoException ex) { return FidoResult<IReadOnlyList<RelyingParty>>.Fail(ex.NativeCode); }
        catch (Exception ex) { return FidoResult<IReadOnlyList<RelyingParty>>.Fail(ex); }
    }

    private FidoResult<CredentialOverview> DoGetOverview(string path, SecurePin pin)
    {
        try
        {
            using var session = _sessionFactory.Open(path);
            // Fails before any native call with a PIN-required code when the device has a PIN and
            // the supplied one is null or empty.
            if (session.HasPin && (pin is null || pin.IsEmpty))
                return FidoResult<CredentialOverview>.Fail(FidoConstants.FIDO_ERR_PIN_REQUIRED);
            // Stays null when the metadata call fails with an error that is not about the PIN or
            // permission, so an overview can still be returned with only relying parties.
            CredentialMetadata? meta = null;
            int metaRc = session.GetCredmanMetadata(pin, out long existing, out long remaining);
            if (metaRc == FidoConstants.FIDO_OK)
            {
                meta = new CredentialMetadata(existing, remaining);
            }
            else
            {
                // The native code is mapped to an error kind. PIN and permission kinds abort with
                // the original metadata code, because the following enumeration would need the
                // same PIN. Any other kind is tolerated and the overview is built with null
                // metadata.
                var kind = FidoErrorMapper.Map(metaRc).Error;
                switch (kind)
                {
                    case FidoNativeError.PinInvalid:
                    case FidoNativeError.PinBlocked:
                    case FidoNativeError.PinAuthBlocked:
                    case FidoNativeError.PinRequired:
                    case FidoNativeError.PinNotSet:
                    case FidoNativeError.PinPolicyViolation:
                    case FidoNativeError.NotAllowed:
                        return FidoResult<CredentialOverview>.Fail(metaRc);
                    default:
                        break;
                }
            }
            // Even when metadata succeeded, a failed enumeration fails the whole overview with the
            // enumeration's code.
            var (rpc, rps) = session.EnumerateRps(pin);
            if (rpc != FidoConstants.FIDO_OK)
                return FidoResult<CredentialOverview>.Fail(rpc);
            var rpList = rps.Select(x => new RelyingParty(x.Id, x.Name)).ToList();
            return FidoResult<CredentialOverview>.Ok(new CredentialOverview(meta, rpList));
        }
        catch (FidoException ex) { return FidoResult<CredentialOverview>.Fail(ex.NativeCode); }
        catch (Exception ex) { return FidoResult<CredentialOverview>.Fail(ex); }
    }

    private FidoResult<IReadOnlyList<ResidentCredential>> DoGetCredentials(string path, string rpId, SecurePin pin)
    {
        try
        {
            using var session = _sessionFactory.Open(path);
            if (session.HasPin && (pin is null || pin.IsEmpty))
                return FidoResult<IReadOnlyList<ResidentCredential>>.Fail(FidoConstants.FIDO_ERR_PIN_REQUIRED);
            // The rpId argument is copied into every returned credential, so callers can later
            // delete or rename it without looking the relying party up again.
            var (rc, items) = session.EnumerateRks(rpId, pin);
            if (rc == FidoConstants.FIDO_OK)
                return FidoResult<IReadOnlyList<ResidentCredential>>.Ok(
                    items.Select(x => new ResidentCredential(x.CredId, rpId, x.UserName, x.DisplayName, x.UserId))
                         .ToList());
            // Unlike the metadata and relying-party readers, a failure here is returned without a
            // log entry.
            return FidoResult<IReadOnlyList<ResidentCredential>>.Fail(rc);
        }
        catch (FidoException ex) { return FidoResult<IReadOnlyList<ResidentCredential>>.Fail(ex.NativeCode); }
        catch (Exception ex) { return FidoResult<IReadOnlyList<ResidentCredential>>.Fail(ex); }
    }

    private FidoResult<IReadOnlyList<ResidentCredential>> DoGetAllCredentials(string path,
        IReadOnlyList<string> rpIds, SecurePin pin)
    {
        try
        {
            using var session = _sessionFactory.Open(path);
            if (session.HasPin && (pin is null || pin.IsEmpty))
                return FidoResult<IReadOnlyList<ResidentCredential>>.Fail(FidoConstants.FIDO_ERR_PIN_REQUIRED);
            var list = new List<ResidentCredential>();
            // All relying parties share one session. An empty rpIds list yields an empty
            // successful list once the PIN check has passed. The first failure stops the loop and
            // discards what was gathered: for ids a, b and c with b failing, the result is b's
            // code, a's credentials are dropped, and c is never queried.
            foreach (var rpId in rpIds)
            {
                var (rc, items) = session.EnumerateRks(rpId, pin);
                if (rc != FidoConstants.FIDO_OK)
                    return FidoResult<IReadOnlyList<ResidentCredential>>.Fail(rc);
                list.AddRange(items.Select(x => new ResidentCredential(x.CredId, rpId, x.UserName, x.DisplayName, x.UserId)));
            }
            return FidoResult<IReadOnlyList<ResidentCredential>>.Ok(list);
        }
        catch (FidoException ex) { return FidoResult<IReadOnlyList<ResidentCredential>>.Fail(ex.NativeCode); }
        catch (Exception ex) { return FidoResult<IReadOnlyList<ResidentCredential>>.Fail(ex); }
    }

    private FidoResult DoDeleteCredential(string path, byte[] credentialId, SecurePin pin)
    {
        try
        {
            using var session = _sessionFactory.Open(path);
            if (session.HasPin && (pin is null || pin.IsEmpty))
                return FidoResult.Fail(FidoConstants.FIDO_ERR_PIN_REQUIRED);
            // Only FIDO_OK counts as success; any other code is passed back unchanged.
            int rc = session.DeleteCredential(credentialId, pin);
            return rc == FidoConstants.FIDO_OK ? FidoResult.Ok() : FidoResult.Fail(rc);
        }
        catch (FidoException ex) { return FidoResult.Fail(ex.NativeCode); }
        catch (Exception ex) { return FidoResult.Fail(ex); }
    }

    private FidoResult DoRenameCredential(string path, ResidentCredential credential, string newDisplayName, SecurePin pin)
    {
        try
        {
            using var session = _sessionFactory.Open(path);
            if (session.HasPin && (pin is null || pin.IsEmpty))
                return FidoResult.Fail(FidoConstants.FIDO_ERR_PIN_REQUIRED);
            // The stored credential id, user id and user name go along unchanged with the new
            // display name, so the credential passed in must come from an earlier listing of this
            // device.
            int rc = session.RenameCredential(credential.CredentialId, credential.UserId,
                credential.UserName, newDisplayName, pin);
            return rc == FidoConstants.FIDO_OK ? FidoResult.Ok() : FidoResult.Fail(rc);
        }
        catch (FidoException ex) { return FidoResult.Fail(ex.NativeCode); }
        catch (Exception ex) { return FidoResult.Fail(ex); }
    }
}
