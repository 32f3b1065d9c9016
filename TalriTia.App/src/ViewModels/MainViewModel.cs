using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriTia.App.Services;
using TalriTia.Core.Services;
using TalriTia.Core.Results;
using TalriTia.Native.Interop;

namespace TalriTia.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private string _appTitle = "TalriTia";
    [ObservableProperty] private string _statusMessage = LocalizationService.Get("Status.Ready");
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _touchStatusMessage = LocalizationService.Get("Touch.Prompt");

    private readonly IFidoPresenceService _presence;
    private readonly IDialogService _dialog;

    private CancellationTokenSource? _touchCts;
    private int _touchGeneration;
    private bool _pinTabSelected;

    // Unlock session state: the paths touched this session.
    private readonly HashSet<string> _unlockedPaths = new(StringComparer.OrdinalIgnoreCase);
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDevice), nameof(ShowTouchGate))]
    private DeviceItemViewModel? _selectedDevice;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTouchGate))]
    [NotifyCanExecuteChangedFor(nameof(RetryTouchCommand))]
    private bool _isDeviceUnlocked;

    [ObservableProperty]
    private int _selectedDetailTabIndex;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryTouchCommand))]
    private bool _isAwaitingTouch;

    /// <summary>
    /// Bumps while OS FIDO UI / eject needs exclusive access — keeps device watch timer idle.
    /// </summary>
    private int _watchSuspendCount;

    public string AppVersion
    {
        get
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return ver != null ? $"v{ver.Major}.{ver.Minor}.{ver.Build}" : "v1.0.0";
        }
    }

    public event Action? ShowAboutRequested;

    [RelayCommand]
    private void ShowAbout()
    {
        ShowAboutRequested?.Invoke();
    }

    [RelayCommand]
    private void ToggleLanguage()
    {
        LocalizationService.Toggle();
        OnPropertyChanged(nameof(LanguageSwitchLabel));
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        ThemeService.Toggle();
        OnPropertyChanged(nameof(IsDarkTheme));
    }

    // Toolbar switch states, from one display source.

    public string LanguageSwitchLabel =>
        LocalizationService.Current == "en-US" ? "EN" : "zh-TW";

    public bool IsDarkTheme => ThemeService.Current == "Dark";

    public bool HasSelectedDevice => SelectedDevice != null;
    public bool ShowTouchGate => HasSelectedDevice && !IsDeviceUnlocked;

    // Child ViewModels
    public DeviceListViewModel DeviceList { get; }
    public PinManagementViewModel PinManagement { get; }
    public CredentialsViewModel Credentials { get; }
    public ResetDeviceViewModel ResetDevice { get; }

    public MainViewModel(
        DeviceListViewModel deviceList,
        PinManagementViewModel pinManagement,
        CredentialsViewModel credentials,
        ResetDeviceViewModel resetDevice,
        IFidoPresenceService presence,
        IDialogService dialog)
    {
        DeviceList = deviceList;
        PinManagement = pinManagement;
        Credentials = credentials;
        ResetDevice = resetDevice;
        _presence = presence;
        _dialog = dialog;
        DeviceList.SelectionChanged += OnDeviceSelectionChanged;
        DeviceList.ConnectedPathsChanged += OnConnectedPathsChanged;
        // Propagate DeviceList busy state;
        // SelectedDevice / HasSelectedDevice already raised through NotifyPropertyChangedFor.
        DeviceList.PropertyChanged += (_, e) =>
        {
            // Busy stays true while a touch wait is pending, even after the list finishes its own
            // work.
            if (e.PropertyName == nameof(DeviceListViewModel.IsBusy))
                IsBusy = DeviceList.IsBusy || IsAwaitingTouch;
        };
        LocalizationService.LanguageChanged += () =>
        {
            OnPropertyChanged(nameof(LanguageSwitchLabel));
            RefreshBottomStatus();
            SelectedDevice?.NotifyLanguageChanged();
        };
        ThemeService.ThemeChanged += () => OnPropertyChanged(nameof(IsDarkTheme));

        PinManagement.PinOperationCompleted += () =>
            _ = RefreshDeviceStateAfterMutationAsync(clearUnlock: false);

        ResetDevice.ResetCompleted += path =>
            _ = OnFactoryResetCompletedAsync(path);

        // Removing the path makes the gate show again for this device on the next selection.
        ResetDevice.NookkKeyRejected += path =>
        {
            // This forced catch was a Nookk key: model it like touch verification so the gate blocks it.
            _unlockedPaths.Remove(path);
            // The rejected path is passed explicitly because the current selection may already
            // point elsewhere.
            _ = RefreshDeviceStateAfterMutationAsync(clearUnlock: false, restorePathOverride: path);
        };

        ResetDevice.SuspendDeviceWatch += PushWatchSuspend;
        ResetDevice.ResumeDeviceWatch += PopWatchSuspend;

        // Every busy=true must be followed by busy=false, or the suspend count never returns to
        // zero and the watch stays off.
        PinManagement.DeviceIoBusyChanged += busy =>
        {
            if (busy)
                PushWatchSuspend();
            else
                PopWatchSuspend();
        };

        Credentials.DeviceIoBusyChanged += busy =>
        {
            if (busy)
                PushWatchSuspend();
            else
                PopWatchSuspend();
        };
    }

    private void PushWatchSuspend()
    {
        // Reference count: the watch is disabled on the first push and re-enabled only by the pop
        // that returns to zero. Two pushes and two pops disable it once and enable it once.
        if (Interlocked.Increment(ref _watchSuspendCount) == 1)
            DeviceList.SetWatchEnabled(false);
    }

    private void PopWatchSuspend()
    {
        var remaining = Interlocked.Decrement(ref _watchSuspendCount);
        if (remaining == 0)
        {
            DeviceList.SetWatchEnabled(true);
        }
        else if (remaining < 0)
        {
            // An extra pop clamps the count back to 0 without re-enabling the watch, so the next
            // push again counts as the first.
            Interlocked.Exchange(ref _watchSuspendCount, 0);
        }
    }

    private async Task RefreshDeviceStateAfterMutationAsync(bool clearUnlock, string? restorePathOverride = null)
    {
        // The explicit override wins, then this view's selection, then the list's own selection.
        // The result may be null.
        var path = restorePathOverride ?? SelectedDevice?.Path ?? DeviceList.SelectedDevice?.Path;
        if (clearUnlock)
        {
            _unlockedPaths.Clear();
            ClearUnlockState();
        }

        // ConfigureAwait(true) resumes on the UI thread, which the bound properties set after this
        // require.
        await DeviceList.RefreshAndReselectAsync(path).ConfigureAwait(true);
    }

    /// <summary>
    /// Cancelling the token and bumping the generation makes any pending touch verify discard its
    /// outcome instead of relocking the freshly reset key.
    /// </summary>
    private async Task OnFactoryResetCompletedAsync(string? path)
    {
        _touchCts?.Cancel();
        _touchCts = null;
        _touchGeneration++;
        IsAwaitingTouch = false;
        TouchStatusMessage = string.Empty;
        IsBusy = DeviceList.IsBusy;

        // The path is recorded as unlocked before the refresh. If the refresh reselects this
        // device, OnDeviceSelectionChanged finds it unlocked and does not start a new touch
        // prompt.
        if (!string.IsNullOrEmpty(path))
            _unlockedPaths.Add(path);

        IsDeviceUnlocked = true;

        await DeviceList.RefreshAndReselectAsync(path).ConfigureAwait(true);

        // When the refresh leaves no selection, fall back to finding the reset path in the
        // refreshed list.
        var target = DeviceList.SelectedDevice
                     ?? (path == null ? null : DeviceList.Devices.FirstOrDefault(d =>
                         string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase)));

        if (target != null)
        {
            SelectedDevice = target;
            IsDeviceUnlocked = true;
            TouchStatusMessage = string.Empty;
            StatusMessage = LocalizationService.Format("Status.Selected", target.DisplayName);
            _unlockedPaths.Add(target.Path);
            LoadChildDevices(target);
        }

        SelectedDetailTabIndex = 0;
        // Session state is cleared before LoadDevice, so the reset view starts fresh for the
        // reloaded device.
        ResetDevice.ClearSessionState();
        if (target != null)
            ResetDevice.LoadDevice(target);
    }

    private void RefreshBottomStatus()
    {
        StatusMessage = SelectedDevice == null
            ? LocalizationService.Get("Status.Ready")
            : LocalizationService.Format("Status.Selected", SelectedDevice.DisplayName);
    }

    private void OnConnectedPathsChanged(IReadOnlyList<string> connectedPaths)
    {
        // Unlocks for paths no longer connected are dropped, so a re-inserted key must be touched
        // again.
        var connected = connectedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _unlockedPaths.RemoveWhere(p => !connected.Contains(p));
    }

    private void OnDeviceSelectionChanged(DeviceItemViewModel? device)
    {
        // Re-raising selection for the same path, for example after a refresh, keeps the current
        // detail tab.
        var sameDeviceRefresh = device != null && SelectedDevice != null &&
                                string.Equals(device.Path, SelectedDevice.Path, StringComparison.OrdinalIgnoreCase);

        SelectedDevice = device;
        // Any selection change cancels a touch wait still running for the previous device.
        _touchCts?.Cancel();
        _touchCts = null;

        if (!sameDeviceRefresh)
            SelectedDetailTabIndex = 0;

        if (device == null)
        {
            ClearUnlockState();
            LoadChildDevices(null);
            StatusMessage = LocalizationService.Get("Status.Ready");
            return;
        }

        StatusMessage = LocalizationService.Format("Status.Selected", device.DisplayName);

        // A path already unlocked this session skips the touch gate.
        if (_unlockedPaths.Contains(device.Path))
        {
            IsDeviceUnlocked = true;
            LoadChildDevices(device);
            return;
        }

        IsDeviceUnlocked = false;
        TouchStatusMessage = LocalizationService.Get("Touch.Prompt");
        // While locked, the child views get no device.
        LoadChildDevices(null);

        _ = BeginTouchVerifyAsync(device);
    }

    /// <summary>
    /// Retry is offered only when a device is selected, still locked and no wait is running.
    /// </summary>
    private bool CanRetryTouch() => HasSelectedDevice && !IsDeviceUnlocked && !IsAwaitingTouch;

    [RelayCommand(CanExecute = nameof(CanRetryTouch))]
    private void RetryTouch()
    {
        if (SelectedDevice == null) return;
        _ = BeginTouchVerifyAsync(SelectedDevice);
    }

    private async Task BeginTouchVerifyAsync(DeviceItemViewModel device)
    {
        // Each verify call takes a new generation number. Awaits below compare against it, so a
        // call overtaken by a later one discards its result instead of overwriting the newer
        // state.
        var gen = ++_touchGeneration;
        _touchCts?.Cancel();
        _touchCts = new CancellationTokenSource();
        var ct = _touchCts.Token;

        // Capture target path before await — if user switches device during
        // wait, token cancels and gen mismatches; this var keeps the alert
        // binding our own device.
        var targetPath = device.Path;

        IsAwaitingTouch = true;
        IsBusy = true;
        TouchStatusMessage = LocalizationService.Get("Touch.Prompt");
        StatusMessage = LocalizationService.Format("Status.Selected", device.DisplayName);

        // During the native wait the list only does lite manifest syncs, guaranteeing
        // VerifyTouchAsync owns the blocking loop.
        DeviceList.SetLiteSyncMode(true);
        try
        {
            // Call VerifyTouchAsync(path) directly — no open/select.
            var outcome = await _presence.VerifyTouchAsync(targetPath, timeoutMs: 30_000, ct);

            // Late callback from in-flight RetryTouch generation — discard.
            if (gen != _touchGeneration || ct.IsCancellationRequested)
                return;

            var r = outcome.Result;
            // Nookk keys block regardless of whether the FIDO assertion succeeds:
            // the firmware passes its own touch test, so we only trust the AAGUID check.
            if (outcome.WasDeviceRejected)
            {
                IsDeviceUnlocked = false;
                TouchStatusMessage = LocalizationService.Get("Nookk.Blocked.Message");
                // Refresh picks up the AAGUID off the next enumeration. The blocked key is not
                // reselected, so no new touch wait starts for it.
                await DeviceList.RefreshAndReselectAsync(null).ConfigureAwait(true);
                StatusMessage = LocalizationService.Get("Nookk.Blocked.Message");
                return;
            }
            if (r.IsSuccess)
            {
                // Write-through cache — keyed only on the blocking HID path
                // (safe from post-reboot USB path mismatch).
                _unlockedPaths.Add(targetPath);
                IsDeviceUnlocked = true;
                TouchStatusMessage = "";
                StatusMessage = LocalizationService.Format("Status.Selected", device.DisplayName);

                // 0.5s smooth transition from the touch gate to the tabs.
                await Task.Delay(500, ct);
                if (gen != _touchGeneration || ct.IsCancellationRequested)
                    return;

                LoadChildDevices(device);
                return;
            }

            // Failure diagnostic + chain prep:Lite sync picks up a re-inserted
            // device. Quiet branch skip directly to FIDO tap prompt if judged
            // as "unplugged / unusable" or loop cancelled.
            await DeviceList.SyncHotplugLiteAsync().ConfigureAwait(true);
            // Sync was slow; double-check staleness (both RetryTouch and
            // DeviceSelectionChanged can change device).
            if (gen != _touchGeneration || ct.IsCancellationRequested)
                return;

            // Timeout or Cancelled always skips the dialog. Unplug-type codes skip it only when
            // the path is gone from the refreshed list.
            var quietSkip = IsTouchInterruptedQuietly(r, targetPath);
            if (!quietSkip)
            {
                // Post-sync check: target path still physically present?
                quietSkip = !await DeviceList.IsPathPresentAsync(targetPath, ct);
            }

            if (quietSkip)
            {
                IsDeviceUnlocked = false;
                TouchStatusMessage = LocalizationService.Get("Touch.Prompt");
                return;
            }

            IsDeviceUnlocked = false;
            TouchStatusMessage = LocalizationService.Get("Touch.TimeoutStatus");
            StatusMessage = LocalizationService.Format("Status.Selected", device.DisplayName);
            // Genuine failure (window timeout / native refusal while still present) keeps dialog.
            _dialog.ShowError(
                LocalizationService.Get("Touch.TimeoutTitle"),
                LocalizationService.Get("Touch.TimeoutMessage"));
        }
        catch (OperationCanceledException)
        {
            // Silent exit on user switch.
        }
        catch (Exception ex)
        {
            // Errors from an overtaken or cancelled call are dropped, so no dialog appears for a
            // device that is no longer the target.
            if (gen != _touchGeneration || ct.IsCancellationRequested)
                return;
            IsDeviceUnlocked = false;
            TouchStatusMessage = LocalizationService.Get("Touch.FailedMessage");
            _dialog.ShowError(LocalizationService.Get("Touch.FailedTitle"), ex.Message);
        }
        finally
        {
            // Exit Lite mode (resume authoritative refresh + hot-plug) before IsBusy=false.
            // An overtaken call leaves it on while a newer wait is still running.
            if (gen == _touchGeneration || !IsAwaitingTouch)
                DeviceList.SetLiteSyncMode(false);
            // Only the current generation clears the busy and awaiting flags. An older call
            // finishing late must not end a newer wait, for example a retry started while the
            // first call was still unwinding.
            if (gen == _touchGeneration)
            {
                IsAwaitingTouch = false;
                IsBusy = DeviceList.IsBusy;
                RetryTouchCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private bool IsTouchInterruptedQuietly(FidoResult r, string targetPath)
    {
        // Unified quiet skip — natural end (Timeout/Cancelled) always,
        // unplugged codes only when the device is gone, go directly to FIDO tap prompt
        // and never pop "window timeout" or "connection lost" warnings.
        bool codeIsCancelOrTimeout =
            r.Error == FidoNativeError.ActionTimeout || r.Error == FidoNativeError.Cancelled;
        if (codeIsCancelOrTimeout) return true;

        bool codeIsUnplugged =
            r.Error == FidoNativeError.InternalError || r.Error == FidoNativeError.NotFound ||
            r.Error == FidoNativeError.DeviceDisconnected;

        // Matched case-insensitively, like every other path comparison here.
        return codeIsUnplugged && !DeviceList.Devices.Any(d =>
            string.Equals(d.Path, targetPath, StringComparison.OrdinalIgnoreCase));
    }

    private void ClearUnlockState()
    {
        IsDeviceUnlocked = false;
        IsAwaitingTouch = false;
        TouchStatusMessage = LocalizationService.Get("Touch.Prompt");
    }

    public void NotifyDetailTabSelection(bool pinTabSelected)
    {
        _pinTabSelected = pinTabSelected;
    }

    private void LoadChildDevices(DeviceItemViewModel? device)
    {
        PinManagement.LoadDevice(device);
        Credentials.LoadDevice(device);
        ResetDevice.LoadDevice(device);
        // The retry count is fetched only when the PIN tab is showing and the device is unlocked.
        if (device != null && IsDeviceUnlocked && _pinTabSelected)
            PinManagement.EnsureRetryCountLoaded();
    }
}
