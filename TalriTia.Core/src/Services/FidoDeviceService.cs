/*
 * Lists FIDO devices from the enumerator, removes Windows Hello entries and devices the static
 * NookkKeyRegistry marks as NOOKK keys, and prunes that registry to the paths seen on every pass.
 * The identity, path and manifest methods stop at that point and never open a device, so manifest
 * results carry placeholder capabilities. Full enumeration opens a session per entry, probes
 * candidate devices that have no registry verdict, stores the verdict, and reads real capabilities
 * from the session. All public methods run their work on the thread pool through Task.Run.
 */
using TalriTia.Core.Models;
using TalriTia.Core.Nookk;
using TalriTia.Native;
using Microsoft.Extensions.Logging;

namespace TalriTia.Core.Services;

/// <summary>
/// 以 <see cref="IFidoDeviceSessionFactory"/> 開 session 列舉 / 查詢 FIDO 裝置。
/// manifest 可見性已在
/// <see cref="IFidoDeviceEnumerator"/> 層處理；本類再套用持久化的
/// NOOKK key 狀態。資料的 UI 正規化不在此層做。
/// </summary>
public sealed class FidoDeviceService : IFidoDeviceService
{
    private readonly ILogger<FidoDeviceService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;
    /// <summary>
    /// Source of manifest entries; only VisibleEntries reads it, so every public method shares the
    /// same filtering and registry pruning.
    /// </summary>
    private readonly IFidoDeviceEnumerator _enumerator;

    public FidoDeviceService(
        ILogger<FidoDeviceService> logger,
        IFidoDeviceSessionFactory sessionFactory,
        IFidoDeviceEnumerator enumerator)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
        _enumerator = enumerator;
    }

    // ----- IFidoDeviceService -----

    public async Task<IReadOnlyList<FidoDeviceInfo>> EnumerateDevicesAsync(CancellationToken ct = default)
    {
        // DoEnumerate makes blocking device calls, so it runs on a pool thread; the token cancels
        // before start via Task.Run and is also checked before each device inside DoEnumerate.
        return await Task.Run(() => DoEnumerate(ct), ct);
    }

    public async Task<IReadOnlyList<string>> GetDevicePathsAsync(CancellationToken ct = default)
    {
        var identities = await GetDeviceIdentitiesAsync(ct);
        // Path-only projection of GetDeviceIdentitiesAsync, so it includes suspect devices that
        // are still unchecked.
        return identities.Select(i => i.Path).ToList();
    }

    public async Task<IReadOnlyList<FidoDeviceIdentity>> GetDeviceIdentitiesAsync(CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            // Unchecked candidates are kept here; only devices already confirmed as NOOKK keys are
            // removed.
            var entries = VisibleEntries(includeUnchecked: true);
            var list = new List<FidoDeviceIdentity>(entries.Count);
            foreach (var e in entries)
                list.Add(new FidoDeviceIdentity(e.Path, e.VendorId, e.ProductId));
            return list;
        }, ct);
    }

    public async Task<IReadOnlyList<FidoDeviceInfo>> GetManifestDevicesAsync(
        CancellationToken ct = default, bool includeUnchecked = false)
    {
        return await Task.Run(() =>
        {
            var entries = VisibleEntries(includeUnchecked);
            var result = new List<FidoDeviceInfo>(entries.Count);
            foreach (var e in entries)
            {
                // IsFido2 is always true and capabilities are the shared placeholder, because no
                // session is opened; real values come only from EnumerateDevicesAsync.
                result.Add(new FidoDeviceInfo(
                    Path: e.Path,
                    ProductName: e.ProductName,
                    Manufacturer: e.Manufacturer,
                    VendorId: e.VendorId,
                    ProductId: e.ProductId,
                    IsFido2: true,
                    Capabilities: ManifestPlaceholderCapabilities,
                    IsUnchecked: IsUnchecked(e)));
            }
            return result;
        }, ct);
    }

    // ----- 內部：NOOKK key 狀態 -----

    /// <summary>
    /// 是否為「尚未檢查」的可疑裝置：
    /// 廠牌命中可疑清單，且 registry 尚無已知判定（NOOKK key / 已驗證安全）。
    /// </summary>
    private static bool IsUnchecked(DeviceEntry entry)
    {
        // Devices outside the candidate list are never unchecked; a candidate counts as unchecked
        // only while the registry holds no entry for its path, whatever the stored status.
        if (!NookkKeyDetector.IsCandidate(entry.ProductName, entry.Manufacturer))
            return false;
        return NookkKeyRegistry.Get(entry.Path) == null;
    }

    /// <summary>
    /// 套用 manifest / Windows 可見性與 NOOKK key 狀態後的實際裝置清單。
    /// 也用來 Prune registry。
    /// </summary>
    private List<DeviceEntry> VisibleEntries(bool includeUnchecked)
    {
        // Windows Hello entries are dropped before pruning, so Prune receives only the remaining
        // paths.
        var entries = _enumerator.EnumerateDevicePaths()
            .Where(e => !IsWinHelloEntry(e))
            .ToList();

        // 每次列舉都裁剪 registry
        NookkKeyRegistry.Prune(entries.Select(e => e.Path));

        // A confirmed NookkKey is always filtered out; unchecked candidates are removed only when
        // includeUnchecked is false.
        return entries
            .Where(e => NookkKeyRegistry.Get(e.Path) != NookkKeyStatus.NookkKey)
            .Where(e => includeUnchecked || !IsUnchecked(e))
            .ToList();
    }

    /// <summary>
    /// 對單一裝置套用 NOOKK key 檢查。
    /// 回傳 true=列出、false=NOOKK key 跳過。
    /// </summary>
    private bool PassesNookkCheck(IFidoDeviceSession session, DeviceEntry entry, CancellationToken ct)
    {
        // Non-candidates and sessions that are not FIDO2 pass without a probe.
        if (!NookkKeyDetector.IsCandidate(entry.ProductName, entry.Manufacturer) || !session.IsFido2)
            return true;

        var cached = NookkKeyRegistry.Get(entry.Path);
        // Any cached verdict skips the probe; only NookkKey blocks listing, so an Unconfirmed
        // entry lets the device through.
        if (cached != null)
            return cached != NookkKeyStatus.NookkKey;

        NookkKeyStatus status;
        try
        {
            status = NookkKeyDetector.Probe(session, hasPin: false, out _, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of becoming Unconfirmed, so DoEnumerate stops the
            // whole enumeration.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "讀取 NOOKK key 標記失敗，暫時列出：{Path}", entry.Path);
            // A failed probe still lists the device, and the Unconfirmed status is stored below,
            // so later calls take the cached branch and do not probe it again.
            status = NookkKeyStatus.Unconfirmed;
        }

        NookkKeyRegistry.Set(entry.Path, status);
        if (status == NookkKeyStatus.NookkKey)
            _logger.LogInformation("偵測到 NOOKK key，不列出：{Path}", entry.Path);
        return status != NookkKeyStatus.NookkKey;
    }

    private static bool IsWinHelloEntry(DeviceEntry entry)
    {
        if (entry.Path.StartsWith("windows://", StringComparison.OrdinalIgnoreCase))
            return true;
        // Microsoft Windows Hello
        if (entry.ProductName.Contains("Hello", StringComparison.OrdinalIgnoreCase)
            && entry.Manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private IReadOnlyList<FidoDeviceInfo> DoEnumerate(CancellationToken ct)
    {
        // Unchecked candidates are included so they reach the probe; each added result is marked
        // IsUnchecked false because the probe or the cache has given a verdict.
        var entries = VisibleEntries(includeUnchecked: true);
        _logger.LogDebug("fido_dev_info_manifest 偵測到 {Count} 個裝置", entries.Count);

        var result = new List<FidoDeviceInfo>(entries.Count);
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            if (IsWinHelloEntry(entry))
                continue;

            try
            {
                // The using declaration disposes the session at the end of each iteration,
                // including the continue paths.
                using var session = _sessionFactory.Open(entry.Path, 2000);
                // This session-level flag catches Windows Hello devices that IsWinHelloEntry
                // missed by path and name.
                if (session.IsWinHello)
                    continue;

                // NOOKK key 需先以 getInfo 的 AAGUID 檢查
                if (!PassesNookkCheck(session, entry, ct))
                    continue;

                var caps = BuildCapabilities(session);
                result.Add(new FidoDeviceInfo(
                    Path: entry.Path,
                    ProductName: entry.ProductName,
                    Manufacturer: entry.Manufacturer,
                    VendorId: entry.VendorId,
                    ProductId: entry.ProductId,
                    IsFido2: session.IsFido2,
                    Capabilities: caps,
                    IsUnchecked: false));

                _logger.LogDebug("裝置 {Name} ({Path}): FIDO2={F2}, Credman={CM}",
                    entry.ProductName, entry.Path, session.IsFido2, caps.SupportsCredman);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a probe ends the whole enumeration, as the check above does.
                throw;
            }
            catch (FidoException ex)
            {
                // A device that fails to open or query is logged and skipped; the remaining
                // devices are still processed.
                _logger.LogWarning("無法開啟裝置 {Path}: {Msg}", entry.Path, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("查詢裝置 {Path} 發生例外: {Msg}", entry.Path, ex.Message);
            }
        }
        return result;
    }

    private static DeviceCapabilities BuildCapabilities(IFidoDeviceSession session)
    {
        bool supportsPin = session.SupportsPin;
        bool supportsCredman = session.SupportsCredman;
        // HasPin is only read from the session when PIN support is reported; otherwise it stays
        // false.
        bool hasPin = supportsPin && session.HasPin;
        bool supportsUv = session.SupportsUv;

        // These defaults are kept when the device is not FIDO2 or reports a non-positive length,
        // for example a MaxPinLength of 0 leaves 63.
        int maxPinLength = 63;
        int minPinLength = 4;
        long? rkRemaining = null;
        bool indicatesBiometrics = false;
        string ctapVersion = "CTAP2";

        if (session.IsFido2)
        {
            var info = session.GetCborInfo();
            if (info.MaxPinLength > 0) maxPinLength = info.MaxPinLength;
            if (info.MinPinLength > 0) minPinLength = info.MinPinLength;
            // A negative RkRemaining leaves StorageRk null rather than reporting a count.
            if (info.RkRemaining >= 0) rkRemaining = info.RkRemaining;
            ctapVersion = info.CtapVersion;
            indicatesBiometrics = info.IndicatesBiometrics;
        }

        // Biometrics is reported if either UV support or the getInfo biometric indication is
        // present.
        bool supportsBio = supportsUv || indicatesBiometrics;

        return new DeviceCapabilities(
            SupportsCredman: supportsCredman,
            SupportsPin: supportsPin,
            HasPin: hasPin,
            MaxPinLength: maxPinLength,
            MinPinLength: minPinLength,
            RetryRemaining: null, // 剩餘次數由 IFidoPinService.GetRetryCountAsync 另行查詢
            StorageRk: rkRemaining,
            CtapVersion: ctapVersion,
            SupportsBiometrics: supportsBio);
    }

    /// <summary>
    /// GetManifestDevicesAsync 不開 session，回傳這組佔位 capabilities。
    /// </summary>
    private static readonly DeviceCapabilities ManifestPlaceholderCapabilities = new(
        SupportsCredman: false,
        SupportsPin: true,
        HasPin: false,
        MaxPinLength: 63,
        MinPinLength: 4,
        RetryRemaining: null,
        StorageRk: null,
        CtapVersion: "CTAP2",
        SupportsBiometrics: false);
}
