using TalriTia.Core.Nookk;
using TalriTia.Core.Results;
using TalriTia.Native;
using TalriTia.Native.Interop;
using Microsoft.Extensions.Logging;

namespace TalriTia.Core.Services;

/// <summary>
/// Factory reset through <see cref="IFidoDeviceSession.Reset"/>. Each call opens its own session.
/// </summary>
public sealed class FidoResetService : IFidoResetService
{
    /// <summary>
    /// Each touch gets 10 s, the window that the timeout message names; keys accept a reset only
    /// within a few seconds of being plugged in.
    /// </summary>
    private const int TouchTimeoutMs = 10_000;

    private readonly ILogger<FidoResetService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;
    private readonly IFidoDeviceEnumerator? _enumerator;

    public FidoResetService(
        ILogger<FidoResetService> logger,
        IFidoDeviceSessionFactory sessionFactory,
        IFidoDeviceEnumerator? enumerator = null)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
        _enumerator = enumerator;
    }

    public async Task<FidoResult> ResetDeviceAsync(string devicePath, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            try
            {
                using var session = _sessionFactory.Open(devicePath);
                int rc = session.Reset(TouchTimeoutMs, ct);
                return rc == FidoConstants.FIDO_OK ? FidoResult.Ok() : FidoResult.Fail(rc);
            }
            catch (FidoException ex) { return FidoResult.Fail(ex.NativeCode); }
            catch (Exception ex) { return FidoResult.Fail(ex); }
        }, ct);
    }

    /// <summary>
    /// The guided reset, run once the key is back: a NOOKK check, a first touch that confirms the
    /// key in hand, then the reset with its own touch. Progress reports localization keys.
    /// Cancellation gives a Cancelled result rather than an exception.
    /// </summary>
    public async Task<FidoResult> ResetDeviceDoubleTouchAsync(string devicePath, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        return await Task.Run(() => DoGuidedReset(devicePath, progress, ct));
    }

    private FidoResult DoGuidedReset(string path, IProgress<string>? progress, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            using var session = _sessionFactory.Open(path);

            // A NOOKK key is refused before anything is erased.
            if (session.IsFido2 && NookkKeyDetector.IsCandidatePath(_enumerator, path))
            {
                var status = NookkKeyDetector.Probe(session, false, out _, ct);
                // Recorded like an unlock's verdict, so the next enumeration hides a NOOKK key.
                if (status != NookkKeyStatus.Unconfirmed)
                    NookkKeyRegistry.Set(path, status);
                if (status == NookkKeyStatus.NookkKey)
                {
                    _logger.LogWarning("NOOKK key refused for reset: {Path}", path);
                    return FidoResult.Fail(FidoNativeError.NookkKeyBlocked);
                }
                if (status == NookkKeyStatus.Unconfirmed)
                {
                    _logger.LogWarning("NOOKK status unconfirmed, reset refused: {Path}", path);
                    return FidoResult.Fail(FidoNativeError.NookkKeyUnconfirmed);
                }
            }

            progress?.Report("Reset.Progress.FirstTouch");
            int rc = session.WaitForTouch(TouchTimeoutMs, ct);
            ct.ThrowIfCancellationRequested();
            if (rc != FidoConstants.FIDO_OK)
                return FidoResult.Fail(rc);

            progress?.Report("Reset.Progress.SecondTouch");
            rc = session.Reset(TouchTimeoutMs, ct);
            ct.ThrowIfCancellationRequested();
            if (rc != FidoConstants.FIDO_OK)
            {
                _logger.LogWarning("fido_dev_reset rc={Code} path={Path}", rc, path);
                return FidoResult.Fail(rc);
            }

            _logger.LogInformation("Reset done: {Path}", path);
            return FidoResult.Ok();
        }
        catch (OperationCanceledException)
        {
            return FidoResult.Fail(FidoNativeError.Cancelled);
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "Reset native fail {Path}", path);
            return FidoResult.Fail(ex.NativeCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reset exception {Path}", path);
            return FidoResult.Fail(ex);
        }
    }
}
