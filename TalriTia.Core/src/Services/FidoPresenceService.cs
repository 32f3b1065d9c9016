using TalriTia.Core.Nookk;
using TalriTia.Core.Results;
using TalriTia.Native;
using TalriTia.Native.Interop;
using Microsoft.Extensions.Logging;

namespace TalriTia.Core.Services;

/// <summary>
/// 以 <see cref="IFidoDeviceSessionFactory.Open"/> 建立 session 後呼叫 WaitForTouch 實作觸碰驗證。
/// 整個流程在 <see cref="Task.Run"/> 的背景執行緒執行，不阻塞呼叫端。
/// session 會在 using 區塊結束時釋放。
/// </summary>
public sealed class FidoPresenceService : IFidoPresenceService
{
    private readonly ILogger<FidoPresenceService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;
    private readonly IFidoDeviceEnumerator? _enumerator;

    /// <param name="enumerator">
    /// 用於 NOOKK 判定實體 path 是否為候選裝置
    /// （見 <see cref="NookkKeyDetector.IsCandidatePath"/>）。
    /// </param>
    public FidoPresenceService(
        ILogger<FidoPresenceService> logger,
        IFidoDeviceSessionFactory sessionFactory,
        IFidoDeviceEnumerator? enumerator = null)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
        _enumerator = enumerator;
    }

    public async Task<UnlockOutcome> VerifyTouchAsync(string devicePath, int timeoutMs = 30000, CancellationToken ct = default)
    {
        // The token both keeps the work from starting and is passed in for the early check and the
        // probe.
        return await Task.Run(() => DoVerify(devicePath, timeoutMs, ct), ct);
    }

    private UnlockOutcome DoVerify(string path, int timeoutMs, CancellationToken ct)
    {
        _logger.LogInformation("等待使用者觸碰裝置：{Path}", path);
        try
        {
            // Checked before Open so a cancelled request never opens a session.
            ct.ThrowIfCancellationRequested();

            using var session = _sessionFactory.Open(path);

            // NOOKK key 拒絕：軟體 KVM 不認可 NOOKK key。
            // 快取已是預設判定時略過探測；否則以 getInfo 的 AAGUID 即時檢查，
            // 取得確定判定後寫回快取。
            var cached = NookkKeyRegistry.Get(path);
            // The probe is skipped only when the cache holds NotNookkKey. No entry, or any other
            // value, probes again.
            if (cached != NookkKeyStatus.NotNookkKey)
            {
                // Only FIDO2 sessions whose path the enumerator marks as a candidate are probed.
                if (session.IsFido2 && IsEvnoVikPath(path))
                {
                    var status = NookkKeyDetector.Probe(session, true, out _, ct);
                    // Unconfirmed is not cached, so the next unlock probes again.
                    if (status != NookkKeyStatus.Unconfirmed)
                        NookkKeyRegistry.Set(path, status);
                    if (status == NookkKeyStatus.NookkKey)
                    {
                        _logger.LogWarning("偵測到 NOOKK key，拒絕使用：{Path}", path);
                        // A rejection reports Ok with WasDeviceRejected true and never waits for
                        // touch. Callers must read the flag, not only the result.
                        return new UnlockOutcome(FidoResult.Ok(), WasDeviceRejected: true);
                    }
                }
            }

            // The wait gets the token, so a cancel ends it with FIDO_ERR_KEEPALIVE_CANCEL.
            int rc = session.WaitForTouch(timeoutMs, ct);
            if (rc == FidoConstants.FIDO_OK)
            {
                _logger.LogInformation("觸碰驗證成功：{Path}", path);
                return new UnlockOutcome(FidoResult.Ok(), WasDeviceRejected: false);
            }
            _logger.LogWarning("觸碰驗證失敗，rc={Rc}，Path={Path}", rc, path);
            return new UnlockOutcome(FidoResult.Fail(rc), WasDeviceRejected: false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of becoming a failed outcome.
            throw;
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "觸碰驗證 native 失敗，Path={Path}", path);
            return new UnlockOutcome(FidoResult.Fail(ex.NativeCode), WasDeviceRejected: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "觸碰驗證例外，Path={Path}", path);
            return new UnlockOutcome(FidoResult.Fail(ex), WasDeviceRejected: false);
        }
    }

    /// <summary>
    /// 實體 path 是否為候選裝置（NOOKK key 判定用，
    /// 見 <see cref="NookkKeyDetector.IsCandidatePath"/>）。
    /// </summary>
    private bool IsEvnoVikPath(string path)
        => NookkKeyDetector.IsCandidatePath(_enumerator, path);
}
