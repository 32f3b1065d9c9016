/*
 * Drives a guided FIDO factory reset of one selected authenticator: the user unplugs it, plugs it
 * back in, then touches it while the reset service runs. LoadDevice records the target's path and
 * vendor and product ids. StartGuidedResetAsync locks those values, polls the device service until
 * the path vanishes, then polls until the same path or a new matching one appears, and hands that
 * path to the reset service. CurrentStep chooses which panel the Show properties expose, and the
 * single _guidedCts field is shared by a run and every cancel path. Events let the host pause and
 * resume its own device watching around a run and learn of completions or rejections.
 */
using TalriTia.App.Services;
using TalriTia.Core.Services;
using TalriTia.Native.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalriTia.App.ViewModels;

public sealed partial class ResetDeviceViewModel : ObservableObject
{
    /// <summary>
    /// Each wait gives up after two minutes. The poll intervals below set how often the device list
    /// is re-read in that window, for example at most about 343 reads at 350 ms during the unplug
    /// wait.
    /// </summary>
    private static readonly TimeSpan UnplugTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ReplugTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RemovedPollInterval = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan InsertedPollInterval = TimeSpan.FromMilliseconds(250);

    private readonly IFidoResetService _resetService;
    private readonly IFidoDeviceService _deviceService;
    private readonly IDialogService _dialog;
    /// <summary>
    /// An empty path means no device is loaded, and StartGuidedResetAsync then does nothing. It is
    /// replaced by the path found after replug.
    /// </summary>
    private string _devicePath = string.Empty;
    /// <summary>
    /// These ids recognise the key if it comes back under a different path. They are zero when no
    /// device is loaded.
    /// </summary>
    private short _targetVendorId;
    private short _targetProductId;
    /// <summary>
    /// This holds the token source of the latest guided run. A run compares its own token with this
    /// field to know whether it is still current.
    /// </summary>
    private CancellationTokenSource? _guidedCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNotSelected), nameof(ShowResetContent))]
    private bool _hasDevice;
    [ObservableProperty]
    private bool _isYubiKey;
    [ObservableProperty]
    private string _deviceName = string.Empty;

    public bool HasResultDetail => !string.IsNullOrEmpty(ResultDetail);

    // Step order:
    // 0 Intro / warning
    // 2 Done (failure)
    // 10 Guided instruction: unplug
    // 11 Guided instruction: plug back in
    // 12 Guided instruction: touch
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWarning), nameof(ShowDone), nameof(ShowGuidedUnplug), nameof(ShowGuidedReplug), nameof(ShowGuidedTouch))]
    private int _currentStep;
    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private bool _isResetSuccess;

    public bool ShowNotSelected => !HasDevice;
    public bool ShowResetContent => HasDevice;
    public bool ShowWarning => CurrentStep == 0;
    public bool ShowDone => CurrentStep == 2;
    public bool ShowGuidedUnplug => CurrentStep == 10;
    public bool ShowGuidedReplug => CurrentStep == 11;
    public bool ShowGuidedTouch => CurrentStep == 12;

    /// <summary>
    /// ResetCompleted and NookkKeyRejected carry the device path as it is after replug.
    /// </summary>
    public event Action<string>? ResetCompleted;
    /// <summary>
    /// Raised just before a run's try block, while ResumeDeviceWatch is raised in its finally
    /// block, so the pair brackets every run that gets past the early return.
    /// </summary>
    public event Action? SuspendDeviceWatch;
    public event Action? ResumeDeviceWatch;
    public event Action<string>? NookkKeyRejected;

    public ResetDeviceViewModel(IFidoResetService resetService, IFidoDeviceService deviceService, IDialogService dialog)
    {
        _resetService = resetService;
        _deviceService = deviceService;
        _dialog = dialog;
    }

    /// <summary>
    /// During a guided step, clearing the selection or reselecting the same path (case-insensitive)
    /// leaves the run going. Any other device cancels the run and clears busy, and then the new
    /// device is loaded and the view returns to the warning step.
    /// </summary>
    public void LoadDevice(DeviceItemViewModel? device)
    {
        var path = device?.Path ?? string.Empty;
        bool sameDevice = string.Equals(_devicePath, path, StringComparison.OrdinalIgnoreCase);

        if (IsBusy && CurrentStep is >= 10 and <= 12)
        {
            if (device is null || sameDevice) return;
            _guidedCts?.Cancel();
            IsBusy = false;
        }

        _devicePath = path;
        _targetVendorId = device?.Device.VendorId ?? 0;
        _targetProductId = device?.Device.ProductId ?? 0;
        HasDevice = device is not null;
        IsYubiKey = device?.IsYubiKey ?? false;
        DeviceName = device?.DisplayName ?? string.Empty;
        ResetToWarning();
    }

    /// <summary>
    /// Dropping the token source makes an unwinding run see itself as no longer current, so it
    /// leaves busy and the step alone.
    /// </summary>
    public void ClearSessionState()
    {
        _guidedCts?.Cancel();
        _guidedCts = null;
        IsBusy = false;
        ResetToWarning();
    }

    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResultDetail))]
    private string _resultDetail = string.Empty;

    [RelayCommand]
    private void BackToWarning() => CancelGuidedInternal();

    [RelayCommand]
    private void ResetToWarning()
    {
        StatusMessage = string.Empty;
        ResultDetail = string.Empty;
        IsResetSuccess = false;
        CurrentStep = 0;
    }

    [RelayCommand]
    private void CancelGuidedReset() => CancelGuidedInternal();

    /// <summary>
    /// Cancels only while a guided step from 10 to 12 is running. The warning and failure steps are
    /// left as they are.
    /// </summary>
    public void CancelIfInProgress()
    {
        if (!IsBusy) return;
        if (CurrentStep is not (>= 10 and <= 12)) return;
        CancelGuidedInternal();
    }

    /// <summary>
    /// Unlike ClearSessionState, this keeps _guidedCts. The cancelled run therefore still counts as
    /// current and its own handlers also return to the warning and clear busy.
    /// </summary>
    private void CancelGuidedInternal()
    {
        _guidedCts?.Cancel();
        SoftReturnToWarning();
        IsBusy = false;
    }

    [RelayCommand]
    private async Task StartGuidedResetAsync()
    {
        // This returns early when no device is loaded or a reset is already running. A cancelled
        // run may still be unwinding when a new one starts; it then leaves the step and the busy
        // flag to the new run.
        if (string.IsNullOrEmpty(_devicePath) || IsBusy)
            return;

        _guidedCts?.Cancel();
        _guidedCts = new CancellationTokenSource();
        CancellationToken ct = _guidedCts.Token;
        // A run is current while _guidedCts still holds its token. Once a newer run or
        // ClearSessionState replaces the field, this run skips its UI resets so it does not
        // overwrite the newer state.
        bool IsCurrentRun() => _guidedCts?.Token == ct;

        IsBusy = true;
        StatusMessage = LocalizationService.Get("Reset.Status.Unplug");
        CurrentStep = 10;

        // Copied now so that a selection change during the waits cannot redirect this run to
        // another device.
        string lockedPath = _devicePath;
        short lockedVid = _targetVendorId;
        short lockedPid = _targetProductId;

        SuspendDeviceWatch?.Invoke();

        try
        {
            bool removed = await WaitForTargetRemovedAsync(lockedPath, UnplugTimeout, ct);
            if (ct.IsCancellationRequested)
            {
                if (IsCurrentRun()) SoftReturnToWarning();
                return;
            }
            if (!removed)
            {
                string message = LocalizationService.Get("Reset.Error.UnplugTimeout");
                FailGuided(message);
                _dialog.ShowError(LocalizationService.Get("Reset.Error.Title"), message);
                return;
            }

            // Read after removal, this set lists every device still attached. The replug wait
            // ignores these paths, so another key of the same model that is already plugged in is
            // not taken for the target.
            var baselineIdentities = await _deviceService.GetDeviceIdentitiesAsync(ct);
            ct.ThrowIfCancellationRequested();
            var baselineOtherPaths = baselineIdentities.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

            CurrentStep = 11;
            StatusMessage = LocalizationService.Get("Reset.Status.Replug");

            string? newPath = await WaitForTargetInsertedAsync(lockedPath, lockedVid, lockedPid, baselineOtherPaths, ReplugTimeout, ct);
            if (ct.IsCancellationRequested)
            {
                if (IsCurrentRun()) SoftReturnToWarning();
                return;
            }
            if (string.IsNullOrEmpty(newPath))
            {
                string message = LocalizationService.Get("Reset.Error.ReplugTimeout");
                FailGuided(message);
                _dialog.ShowError(LocalizationService.Get("Reset.Error.Title"), message);
                return;
            }

            // Adopting the path the key came back under means the reset and both result events use
            // the device as it is now attached.
            _devicePath = newPath;
            CurrentStep = 12;
            StatusMessage = LocalizationService.Get("Reset.Status.Touch");

            // Each report is a localization key that replaces the status text. Progress<T> raises
            // its handler on the synchronization context captured when it is constructed.
            var progress = new Progress<string>(key => StatusMessage = LocalizationService.Get(key));
            var result = await _resetService.ResetDeviceDoubleTouchAsync(_devicePath, progress, ct);

            if (ct.IsCancellationRequested)
            {
                if (IsCurrentRun()) SoftReturnToWarning();
                return;
            }
            // A cancellation reported by the native result, not by the token, returns to the
            // warning without a dialog and without checking whether this run is current.
            if (result.Error == FidoNativeError.Cancelled)
            {
                SoftReturnToWarning();
                return;
            }

            // Both blocked and unconfirmed results end on the failure step under a dedicated
            // dialog title, and then the host is notified with the path.
            if (result.Error is FidoNativeError.NookkKeyBlocked or FidoNativeError.NookkKeyUnconfirmed)
            {
                string msg = LocalizationService.Get(
                    result.Error == FidoNativeError.NookkKeyBlocked
                        ? "Reset.Error.NookkKey"
                        : "Reset.Error.NookkUnconfirmed");
                FailGuided(msg);
                _dialog.ShowError(LocalizationService.Get("Reset.Error.NookkTitle"), msg);
                NookkKeyRejected?.Invoke(_devicePath);
                return;
            }

            IsResetSuccess = result.IsSuccess;
            if (result.IsSuccess)
            {
                StatusMessage = LocalizationService.Get("Reset.Status.Success");
                ResultDetail = string.Empty;
                _dialog.ShowInfo(LocalizationService.Get("Reset.Success.Title"), LocalizationService.Get("Reset.Success.Message"));
                ResetCompleted?.Invoke(_devicePath);
            }
            else
            {
                // A touch timeout gets its own message and the detail FIDO_ERR_ACTION_TIMEOUT.
                // Other errors use the native error's text, or a generic failure text if that is
                // blank, with the service's technical detail or an empty detail.
                string failureReason = result.Error == FidoNativeError.ActionTimeout
                    ? LocalizationService.Get("Reset.Error.TouchTimeout")
                    : LocalizationService.NativeError(result.Error);
                if (string.IsNullOrWhiteSpace(failureReason))
                    failureReason = LocalizationService.Get("Reset.Error.FailedOrTimedOut");
                StatusMessage = LocalizationService.Format("Reset.Status.Failed", failureReason);
                ResultDetail = result.Error == FidoNativeError.ActionTimeout ? "FIDO_ERR_ACTION_TIMEOUT" : result.TechnicalDetail ?? string.Empty;
                CurrentStep = 2;
                _dialog.ShowError(LocalizationService.Get("Reset.Error.Title"), LocalizationService.Format("Reset.Status.Failed", failureReason), ResultDetail);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown by a wait, the identity read or a service call lands here.
            if (IsCurrentRun()) SoftReturnToWarning();
        }
        catch (Exception ex)
        {
            // The full exception text is kept as the result detail, while the dialog shows only
            // the message.
            FailGuided(LocalizationService.Format("Reset.Error.Exception", ex.Message), ex.ToString());
            _dialog.ShowError(LocalizationService.Get("Reset.Error.Title"), LocalizationService.Format("Reset.Error.Exception", ex.Message));
        }
        finally
        {
            // Only the current run clears busy, so a stale run that finishes late cannot mark a
            // newer run idle. Resume is raised either way.
            if (IsCurrentRun()) IsBusy = false;
            ResumeDeviceWatch?.Invoke();
        }
    }

    private void SoftReturnToWarning()
    {
        StatusMessage = string.Empty;
        ResultDetail = string.Empty;
        IsResetSuccess = false;
        CurrentStep = 0;
    }

    /// <summary>
    /// Ends a run on step 2 with the message as status. Without a detail, ResultDetail is emptied.
    /// </summary>
    private void FailGuided(string message, string? detail = null)
    {
        IsResetSuccess = false;
        StatusMessage = message;
        ResultDetail = detail ?? string.Empty;
        CurrentStep = 2;
    }

    /// <summary>
    /// Returns true as soon as a poll lacks the locked path (case-insensitive), so a path that is
    /// already gone returns true on the first poll. It returns false once the timeout has elapsed.
    /// Cancellation surfaces as an exception from the check, the service call or the delay.
    /// </summary>
    private async Task<bool> WaitForTargetRemovedAsync(string lockedPath, TimeSpan timeout, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            var paths = await _deviceService.GetDevicePathsAsync(ct);
            if (!paths.Any(p => string.Equals(p, lockedPath, StringComparison.OrdinalIgnoreCase)))
                return true;
            await Task.Delay(RemovedPollInterval, ct);
        }
        return false;
    }

    /// <summary>
    /// Returns the reappearing device's path, or null after the timeout. The original path is
    /// checked first on each poll, and only then do new devices with matching ids count.
    /// </summary>
    private async Task<string?> WaitForTargetInsertedAsync(
        string lockedPath,
        short lockedVid,
        short lockedPid,
        IReadOnlySet<string> baselineOtherPaths,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            var identities = await _deviceService.GetDeviceIdentitiesAsync(ct);

            var sameBackConnection = identities.FirstOrDefault(i =>
                string.Equals(i.Path, lockedPath, StringComparison.OrdinalIgnoreCase));
            // When nothing matches, FirstOrDefault yields the default value, and this Path test
            // stands for not found.
            if (!string.IsNullOrEmpty(sameBackConnection.Path))
                return sameBackConnection.Path;

            foreach (var id in identities)
            {
                if (baselineOtherPaths.Contains(id.Path))
                    continue;
                // Both ids must match, and the first qualifying identity in list order is
                // returned.
                if (id.VendorId == lockedVid && id.ProductId == lockedPid)
                    return id.Path;
            }

            await Task.Delay(InsertedPollInterval, ct);
        }
        return null;
    }
}
