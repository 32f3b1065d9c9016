/*
 * Sets or changes a device PIN and reads the PIN retry count, each call opening its own session
 * through the factory on a pool thread. A native code other than FIDO_OK becomes a failed
 * FidoResult carrying that code, and every exception is caught and returned as a failure as well.
 * The token is passed only to Task.Run, so cancellation takes effect only before the work starts.
 */
using TalriTia.Core.Results;
using TalriTia.Native;
using TalriTia.Native.Interop;
using TalriTia.Native.Security;
using Microsoft.Extensions.Logging;

namespace TalriTia.Core.Services;

/// <summary>
/// 以 <see cref="IFidoDeviceSessionFactory"/> 開 session 實作 PIN 行為。
/// 每個操作開獨立 session（無狀態服務，執行緒安全）。
/// </summary>
public sealed class FidoPinService : IFidoPinService
{
    private readonly ILogger<FidoPinService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;

    public FidoPinService(
        ILogger<FidoPinService> logger,
        IFidoDeviceSessionFactory sessionFactory)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
    }

    // ----- IFidoPinService -----
    // Task.Run 把整個操作丟給執行緒池背景執行（不阻塞呼叫端）並接受取消 token。
    public async Task<FidoResult> SetPinAsync(string devicePath, SecurePin newPin, CancellationToken ct = default)
    {
        // Passing null as the old PIN makes the same native call set a first PIN instead of
        // changing one.
        return await Task.Run(() => DoSetOrChangePin(devicePath, newPin, oldPin: null), ct);
    }

    public async Task<FidoResult> ChangePinAsync(string devicePath, SecurePin currentPin, SecurePin newPin, CancellationToken ct = default)
    {
        return await Task.Run(() => DoSetOrChangePin(devicePath, newPin, currentPin), ct);
    }

    public async Task<FidoResult<int>> GetRetryCountAsync(string devicePath, CancellationToken ct = default)
    {
        return await Task.Run(() => DoGetRetryCount(devicePath), ct);
    }

    // ----- 內部實作 -----

    private FidoResult DoSetOrChangePin(string path, SecurePin newPin, SecurePin? oldPin)
    {
        // 注意：傳入的 SecurePin 由呼叫端持有並負責 Dispose。
        // session 於 finally 釋放，釋放失敗不影響操作結果。
        string op = oldPin == null ? "SetPin" : "ChangePin";
        // Declared outside the try so the finally block can dispose it after a failed SetPin; it
        // stays null when Open throws.
        IFidoDeviceSession? session = null;
        try
        {
            session = _sessionFactory.Open(path);
            int rc = session.SetPin(newPin, oldPin);
            if (rc == FidoConstants.FIDO_OK)
            {
                // 只記錄操作名稱，不記錄 PIN 內容
                _logger.LogInformation("PIN 操作成功（{Op}）裝置 {Path}", op, path);
                return FidoResult.Ok();
            }
            _logger.LogWarning("fido_dev_set_pin 回傳 {Code} 裝置 {Path}", rc, path);
            return FidoResult.Fail(rc);
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "PIN 操作（native）失敗，裝置 {Path}", path);
            // The native error code from the exception is returned, keeping it comparable with
            // codes returned directly.
            return FidoResult.Fail(ex.NativeCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PIN 操作發生例外，裝置 {Path}", path);
            return FidoResult.Fail(ex);
        }
        finally
        {
            try
            {
                // Dispose exceptions are swallowed so they cannot replace the result already
                // returned.
                session?.Dispose();
            }
            catch (Exception)
            {
                // 釋放失敗時忽略
            }
        }
    }

    private FidoResult<int> DoGetRetryCount(string path)
    {
        try
        {
            // Here disposal happens inside the try, so an exception from Dispose turns even a
            // successful read into a failure result.
            using var session = _sessionFactory.Open(path);
            // The retries value is only used when rc is FIDO_OK.
            int rc = session.GetRetryCount(out int retries);
            if (rc == FidoConstants.FIDO_OK)
                return FidoResult<int>.Ok(retries);
            _logger.LogWarning("fido_dev_get_retry_count 回傳 {Code} 裝置 {Path}", rc, path);
            return FidoResult<int>.Fail(rc);
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "GetRetryCount（native）失敗，裝置 {Path}", path);
            return FidoResult<int>.Fail(ex.NativeCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetRetryCount 發生例外，裝置 {Path}", path);
            return FidoResult<int>.Fail(ex);
        }
    }
}
