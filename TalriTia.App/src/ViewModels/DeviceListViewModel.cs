/*
 * Keeps the observable list of connected FIDO devices and the current selection, rebuilding it by
 * full enumeration on a manual refresh or a caller's request, and watching for hotplug with a
 * dispatcher timer that polls device paths. In normal mode a tick that sees a different path set
 * runs a full enumeration and keeps the selection by path. In lite sync mode, or while the app is
 * inactive, a tick only applies a manifest-based diff that adds and removes items in place and
 * flags a pending full refresh when items were added. That pending refresh runs on a later normal
 * tick, when lite mode is turned off, or when the app becomes active again. SetWatchEnabled stops
 * or restarts the timer and bumps an epoch so ticks already awaiting discard their results.
 * SelectDevice raises SelectionChanged, the silent variants do not, and ConnectedPathsChanged
 * reports the path list after a rebuild, a sync, or a failed or cancelled scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriTia.App.Services;
using TalriTia.Core.Models;
using TalriTia.Core.Services;

namespace TalriTia.App.ViewModels;

public sealed partial class DeviceListViewModel : ObservableObject
{
    /// <summary>
    /// Polling interval used outside lite mode: 3 seconds.
    /// </summary>
    private static readonly TimeSpan NormalWatchInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Lite mode polls every second because each tick only runs the cheaper manifest diff.
    /// </summary>
    private static readonly TimeSpan LiteWatchInterval = TimeSpan.FromSeconds(1);

    private readonly IFidoDeviceService _deviceService;
    private readonly IDialogService _dialog;
    private readonly DispatcherTimer _watchTimer;
    private bool _hasEnumerated;
    /// <summary>
    /// Incremented by every SetWatchEnabled call; a tick records it before awaiting and drops its
    /// result if it has changed, even if watching was turned off and back on in between.
    /// </summary>
    private int _watchSuspendEpoch;
    private bool _watchSuspended;

    private bool _liteSyncOnly;
    /// <summary>
    /// Set when a lite sync adds an item, and cleared when a full enumeration is started from a
    /// tick or from TryRunPendingFullRefresh.
    /// </summary>
    private bool _pendingFullRefreshAfterLite;


    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDevice))]
    private DeviceItemViewModel? _selectedDevice;

    public bool HasSelectedDevice => SelectedDevice != null;

    /// <summary>
    /// Changes to Devices do not notify this property, so the code raises it explicitly after every
    /// list change.
    /// </summary>
    public bool ShowEmptyHint => !IsBusy && Devices.Count == 0;

    /// <summary>
    /// A change to IsBusy also re-evaluates whether RefreshCommand can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyHint))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isBusy;
    [ObservableProperty]
    private string _statusText = LocalizationService.Get("Status.NotScanned");

    public event Action<DeviceItemViewModel?>? SelectionChanged;

    public event Action<IReadOnlyList<string>>? ConnectedPathsChanged;

    public ObservableCollection<DeviceItemViewModel> Devices { get; } = new();

    public DeviceListViewModel(
        IFidoDeviceService deviceService,
        IDialogService dialog)
    {
        _deviceService = deviceService;
        _dialog = dialog;
        // The timer starts in the constructor, so polling begins before any enumeration;
        // DispatcherTimer ticks run on the dispatcher thread, which is also where Devices is
        // changed.
        _watchTimer = new DispatcherTimer { Interval = NormalWatchInterval };
        _watchTimer.Tick += OnWatchTimerTick;
        _watchTimer.Start();
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// StatusText is stored already localized, so it is rebuilt from the current state; the
    /// branches choose the same keys the scan code would use.
    /// </summary>
    private void OnLanguageChanged()
    {
        if (IsBusy)
        {
            StatusText = LocalizationService.Get("Status.Scanning");
        }
        else if (Devices.Count > 0)
        {
            StatusText = BuildConnectedStatus();
        }
        else
        {
            // Before any enumeration has finished, an empty list reads as not scanned rather than
            // as no devices.
            StatusText = LocalizationService.Get(_hasEnumerated ? "Status.NoDevices" : "Status.NotScanned");
        }

        foreach (var item in Devices)
        {
            item.NotifyLanguageChanged();
        }
    }

    private string BuildConnectedStatus() => LocalizationService.Format("Status.Connected", Devices.Count);

    /// <summary>
    /// async void because this is an event handler; a failed path poll is ignored and the next tick
    /// tries again.
    /// </summary>
    private async void OnWatchTimerTick(object? sender, EventArgs e)
    {
        if (IsBusy || _watchSuspended) return;
        int epoch = _watchSuspendEpoch;

        // Snapshot taken before the await, so the comparison is made against the list as it was
        // when the poll started.
        var currentPaths = Devices
            .Select(d => d.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        IReadOnlyList<string> newPaths;
        try
        {
            newPaths = await _deviceService.GetDevicePathsAsync();
        }
        catch
        {
            return;
        }

        // Everything is rechecked after the await: watching may have been toggled or a scan may
        // have started while the poll was running.
        if (epoch != _watchSuspendEpoch || IsBusy || _watchSuspended)
            return;

        var newSet = new HashSet<string>(newPaths, StringComparer.OrdinalIgnoreCase);
        // Order and case are ignored: {A,B} against {b,A} is unchanged, while {A} against {A,C}
        // counts as changed.
        bool pathsChanged = !currentPaths.SetEquals(newSet);

        // Neither lite mode nor an inactive app ever runs a full enumeration from here, so any
        // pending refresh waits.
        if (_liteSyncOnly || !_appActive)
        {
            if (pathsChanged)
            {
                await ApplyHotplugLiteSyncAsync();
            }
            return;
        }

        // The pending flag forces a full enumeration even when the paths match, so items added by
        // a lite sync get rebuilt from a full scan.
        if (!pathsChanged && !_pendingFullRefreshAfterLite)
        {
            return;
        }

        _pendingFullRefreshAfterLite = false;
        var preservedPath = SelectedDevice?.Path;
        // notifyOnRestore false keeps the same device selected without raising SelectionChanged.
        await DoEnumerateAsync(CancellationToken.None, autoSelectSingle: false,
            restorePath: preservedPath, notifyOnRestore: false);
    }

    public void SetWatchEnabled(bool enabled)
    {
        // The epoch changes on every call, not only when watching is disabled.
        Interlocked.Increment(ref _watchSuspendEpoch);
        _watchSuspended = !enabled;

        if (enabled)
        {
            if (!_watchTimer.IsEnabled)
                _watchTimer.Start();
        }
        else
        {
            _watchTimer.Stop();
        }

        // CanRefresh depends on _watchSuspended, so the command state must be re-queried.
        RefreshCommand.NotifyCanExecuteChanged();
    }

    public void SetLiteSyncMode(bool enabled)
    {
        _liteSyncOnly = enabled;
        // The interval is updated even while the timer is stopped, so a later restart uses the
        // right cadence.
        _watchTimer.Interval = enabled ? LiteWatchInterval : NormalWatchInterval;

        if (enabled)
        {
            // The timer is not restarted while watching is suspended.
            if (!_watchSuspended && !_watchTimer.IsEnabled)
                _watchTimer.Start();
        }
        else
        {
            // Leaving lite mode is one of the triggers that runs a full refresh left pending by
            // lite syncs.
            TryRunPendingFullRefresh();
        }

        RefreshCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A manual refresh is blocked while busy, while watching is suspended, or in lite mode.
    /// </summary>
    private bool CanRefresh() => !IsBusy && !_watchSuspended && !_liteSyncOnly;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync(CancellationToken ct)
    {
        // Without a restore path, the selection is cleared with notification, and a single found
        // device is then selected automatically.
        await DoEnumerateAsync(ct, autoSelectSingle: true, null, notifyOnRestore: false);
    }

    /// <summary>
    /// Restores the selection by path and always raises SelectionChanged, either for the restored
    /// item or for null.
    /// </summary>
    public Task RefreshAndReselectAsync(string? restorePath, CancellationToken ct = default)
        => DoEnumerateAsync(ct, autoSelectSingle: false, restorePath: restorePath, notifyOnRestore: true);

    private async Task DoEnumerateAsync(CancellationToken ct, bool autoSelectSingle, string? restorePath, bool notifyOnRestore)
    {
        // In lite mode, a silent restore request, which is the form the timer uses, is turned into
        // a lite sync instead of a full scan.
        if (_liteSyncOnly && restorePath != null && !notifyOnRestore)
        {
            await ApplyHotplugLiteSyncAsync();
            return;
        }

        IsBusy = true;
        StatusText = LocalizationService.Get("Status.Scanning");
        OnPropertyChanged(nameof(ShowEmptyHint));

        try
        {
            var list = await _deviceService.EnumerateDevicesAsync(ct);

            // Lite mode may have been switched on while enumeration was awaited; the result is
            // then dropped and only the status is reset.
            if (_liteSyncOnly && restorePath != null && !notifyOnRestore)
            {
                StatusText = Devices.Count == 0
                    ? LocalizationService.Get(_hasEnumerated ? "Status.NoDevices" : "Status.NotScanned")
                    : BuildConnectedStatus();
                return;
            }

            // If enumeration missed the selected path but the live path list still shows it, the
            // current list and selection are kept rather than dropped.
            if (restorePath != null && !notifyOnRestore &&
                !list.Any(d => string.Equals(d.Path, restorePath, StringComparison.OrdinalIgnoreCase)))
            {
                var livePaths = await _deviceService.GetDevicePathsAsync(ct);
                if (livePaths.Any(p => string.Equals(p, restorePath, StringComparison.OrdinalIgnoreCase)))
                {
                    StatusText = Devices.Count == 0
                        ? LocalizationService.Get(_hasEnumerated ? "Status.NoDevices" : "Status.NotScanned")
                        : BuildConnectedStatus();
                    return;
                }
            }

            // The rebuild creates new item instances, so the selection is restored later by
            // looking up its path.
            Devices.Clear();
            OnPropertyChanged(nameof(ShowEmptyHint));

            // With a restore path the selection is cleared silently, so listeners do not see a
            // null selection just before the restore.
            if (restorePath == null)
                SelectDevice(null);
            else
                ClearSelectionSilent();

            foreach (var d in list)
                Devices.Add(new DeviceItemViewModel(d));

            // A scan has just completed, so an empty list always reads as no devices here.
            StatusText = Devices.Count == 0
                ? LocalizationService.Get("Status.NoDevices")
                : BuildConnectedStatus();

            ConnectedPathsChanged?.Invoke(Devices.Select(d => d.Path).ToList());

            if (restorePath != null)
            {
                var restored = Devices.FirstOrDefault(d => string.Equals(d.Path, restorePath, StringComparison.OrdinalIgnoreCase));
                if (restored != null)
                {
                    if (notifyOnRestore)
                        SelectDevice(restored);
                    else
                        SelectDeviceSilent(restored);
                }
                else
                {
                    // The restored path is gone, so listeners are told that the selection is now
                    // empty.
                    SelectDevice(null);
                }
            }
            else if (autoSelectSingle && Devices.Count == 1)
            {
                SelectDevice(Devices[0]);
            }
        }
        catch (OperationCanceledException)
        {
            // The token is only passed to calls made before the list is cleared, so a cancelled
            // scan leaves the old items in place.
            StatusText = LocalizationService.Get("Status.ScanCancelled");
            ConnectedPathsChanged?.Invoke(Devices.Select(d => d.Path).ToList());
            if (restorePath != null && SelectedDevice is null)
                SelectDevice(null);
        }
        catch (Exception ex)
        {
            // The failure is shown both in the status and in a dialog, with the exception message
            // as detail.
            StatusText = LocalizationService.Get("Status.ScanFailed");
            ConnectedPathsChanged?.Invoke(Devices.Select(d => d.Path).ToList());
            _dialog.ShowError(
                    LocalizationService.Get("Devices.ScanFailedTitle"),
                    LocalizationService.Get("Devices.ScanFailedMessage"),
                    ex.Message);

            // The exception may come after the list was rebuilt with new instances, so the
            // selection is looked up again by path.
            if (restorePath != null)
            {
                var restored = Devices.FirstOrDefault(d => string.Equals(d.Path, restorePath, StringComparison.OrdinalIgnoreCase));
                if (restored != null)
                {
                    if (notifyOnRestore)
                        SelectDevice(restored);
                    else
                        SelectDeviceSilent(restored);
                }
                else if (SelectedDevice is null)
                {
                    SelectDevice(null);
                }
            }
        }
        finally
        {
            // Runs on every path, including the early returns and failures, so later empty states
            // read as no devices instead of not scanned.
            _hasEnumerated = true;
            IsBusy = false;
            OnPropertyChanged(nameof(ShowEmptyHint));
        }
    }

    /// <summary>
    /// Also invoked as a command; it clears the previous item's flag and raises SelectionChanged
    /// even when the item is unchanged or null.
    /// </summary>
    [RelayCommand]
    private void SelectDevice(DeviceItemViewModel? item)
    {
        if (SelectedDevice != null)
            SelectedDevice.IsSelected = false;

        SelectedDevice = item;
        if (SelectedDevice != null)
            SelectedDevice.IsSelected = true;

        SelectionChanged?.Invoke(SelectedDevice);
    }

    /// <summary>
    /// Changing SelectedDevice still raises PropertyChanged, but SelectionChanged is not invoked.
    /// </summary>
    private void ClearSelectionSilent()
    {
        if (SelectedDevice != null)
            SelectedDevice.IsSelected = false;
        SelectedDevice = null;
    }

    /// <summary>
    /// Same as SelectDevice but without raising SelectionChanged, used when a refresh keeps the
    /// same device selected.
    /// </summary>
    private void SelectDeviceSilent(DeviceItemViewModel item)
    {
        if (SelectedDevice != null)
            SelectedDevice.IsSelected = false;

        SelectedDevice = item;
        item.IsSelected = true;
    }

    private bool _appActive = true;

    public void SetAppActive(bool active)
    {
        _appActive = active;
        // Becoming inactive only sets the flag, and ticks then take the lite path.
        if (active) TryRunPendingFullRefresh();
    }

    private void TryRunPendingFullRefresh()
    {
        // Runs only when a refresh is pending and lite mode, an inactive app, a suspended watch
        // and a running scan all no longer block it.
        if (!_pendingFullRefreshAfterLite || _liteSyncOnly || !_appActive || _watchSuspended || IsBusy)
            return;

        _pendingFullRefreshAfterLite = false;
        var preservedPath = SelectedDevice?.Path;
        // Fire-and-forget: DoEnumerateAsync reports scan failures through its status and dialog.
        _ = DoEnumerateAsync(CancellationToken.None, false, preservedPath, false);
    }

    /// <summary>
    /// An empty path returns false; if the live query fails, the answer falls back to the last
    /// known list.
    /// </summary>
    public async Task<bool> IsPathPresentAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        try
        {
            var paths = await _deviceService.GetDevicePathsAsync(ct);
            return paths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return Devices.Any(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    public Task SyncHotplugLiteAsync()
        => ApplyHotplugLiteSyncAsync();

    /// <summary>
    /// Diffs the list in place, so existing item instances, including the selected one, are kept.
    /// </summary>
    private async Task ApplyHotplugLiteSyncAsync()
    {
        IReadOnlyList<FidoDeviceInfo> manifest;
        try
        {
            manifest = await _deviceService.GetManifestDevicesAsync();
        }
        catch
        {
            return;
        }
        // Rechecked after the await; unlike a tick, there is no epoch check here.
        if (_watchSuspended || IsBusy) return;

        var byPath = new Dictionary<string, FidoDeviceInfo>(StringComparer.OrdinalIgnoreCase);
        // If the manifest repeats a path, the last entry wins.
        foreach (var info in manifest)
            byPath[info.Path] = info;

        var selectedPath = SelectedDevice?.Path;
        bool selectionGone = selectedPath != null && !byPath.ContainsKey(selectedPath);

        // Items are removed from the end backwards so the remaining indexes stay valid.
        for (int i = Devices.Count - 1; i >= 0; i--)
        {
            if (!byPath.ContainsKey(Devices[i].Path))
                Devices.RemoveAt(i);
        }

        var existing = Devices.Select(d => d.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: Devices {A,B} and manifest {B,C} remove A and add C, which sets the pending
        // flag; removals alone never set it.
        foreach (var info in manifest)
        {
            if (!existing.Contains(info.Path))
            {
                Devices.Add(new DeviceItemViewModel(info));
                _pendingFullRefreshAfterLite = true;
            }
        }

        StatusText = Devices.Count == 0
            ? LocalizationService.Get("Status.NoDevices")
            : BuildConnectedStatus();
        OnPropertyChanged(nameof(ShowEmptyHint));

        ConnectedPathsChanged?.Invoke(Devices.Select(d => d.Path).ToList());

        // The selected device was removed, so listeners are told that the selection is now empty.
        if (selectionGone)
        {
            SelectDevice(null);
        }
        else if (selectedPath != null)
        {
            var restored = Devices.FirstOrDefault(d => string.Equals(d.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
            // The kept item is normally the same instance as SelectedDevice, in which case only
            // its IsSelected flag is set again.
            if (restored != null && restored != SelectedDevice)
                SelectDeviceSilent(restored);
            else if (restored != null)
                restored.IsSelected = true;
        }

        _hasEnumerated = true;
    }
}
