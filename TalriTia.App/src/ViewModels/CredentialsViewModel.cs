/*
 * Lists, refreshes, deletes and renames the resident credentials of one FIDO device for the view.
 * LoadDevice binds a device path and resets everything. Typed PIN text enables
 * LoadCredentialsAsync, which reads the RP overview under _nativeOpMutex, moves the PIN into
 * _cachedPin, builds the RP list with a combined entry first, and then loads that entry's
 * credentials after releasing the mutex. Changing SelectedRp starts LoadRkForRpAsync with a new
 * cancellation token and generation number, so results from older loads are dropped, and fetched
 * lists are kept in a per-RP cache tied to the device path and PIN. Delete and rename use the
 * cached PIN and then call RefreshAfterOperationAsync to rebuild the lists. IsBusy and
 * IsLoadingRks gate the commands, and DeviceIoBusyChanged brackets each stretch of native I/O.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriTia.App.Services;
using TalriTia.Core.Models;
using TalriTia.Core.Results;
using TalriTia.Core.Services;
using TalriTia.Native.Interop;
using TalriTia.Native.Security;

namespace TalriTia.App.ViewModels;

public sealed partial class CredentialsViewModel : ObservableObject
{
    /// <summary>
    /// Id of the synthetic combined entry at the top of the RP list, compared case-insensitively;
    /// LoadRkForRpAsync routes it to LoadAllRksAsync instead of sending it to the service as an RP
    /// id.
    /// </summary>
    public const string AllRpId = "__ALL_RPS__";

    private readonly IFidoCredentialService _credService;
    private readonly IDialogService _dialog;
    /// <summary>
    /// Empty string means no device; this value is passed to every service call.
    /// </summary>
    private string _devicePath = "";
    /// <summary>
    /// PIN as typed by the user; it is replaced on each OnPinChanged, and a non-empty value is what
    /// enables LoadCredentialsCommand.
    /// </summary>
    private SecurePin _pinText = SecurePin.Empty;
    /// <summary>
    /// Copy of the PIN kept after a successful overview read; refresh, delete, rename and all RK
    /// reads use it, and ResetLoadedState disposes it.
    /// </summary>
    private SecurePin _cachedPin = SecurePin.Empty;
    /// <summary>
    /// Admits one overview or RK read at a time; it is not reentrant, so callers holding it must
    /// release it before awaiting LoadRkForRpAsync, which takes it again.
    /// </summary>
    private readonly SemaphoreSlim _nativeOpMutex = new(1, 1);

    /// <summary>
    /// Returns the view model to its pre-load state: both PINs are disposed, the RP and RK caches
    /// are dropped, and any running RK load is cancelled.
    /// </summary>
    private void ResetLoadedState()
    {
        IsLoaded = false;
        IsBusy = false;
        IsLoadingRks = false;
        ExistingCount = -1;
        RemainingSlots = -1;
        StatusMessage = "";
        IsStatusError = false;
        _cachedPin.Dispose();
        _cachedPin = SecurePin.Empty;
        _pinText.Dispose();
        _pinText = SecurePin.Empty;
        _rpCache = null;
        _rpLoadCts?.Cancel();
        _rpLoadCts?.Dispose();
        _rpLoadCts = null;
        // Bumping the generation makes a load still awaiting the service return without writing
        // into the lists cleared below.
        _rpLoadGen++;
        ResetRkCache();
        RelyingParties.Clear();
        Credentials.Clear();
        SelectedRp = null;
        SelectedCredential = null;
        // Asks the view to empty its password box, since _pinText was just discarded.
        PasswordClearRequested?.Invoke();
        // The CanExecute checks read the PIN fields, which raise no change notifications, so these
        // commands are refreshed by hand.
        RefreshCredentialsCommand.NotifyCanExecuteChanged();
        LoadCredentialsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Set when ClearPinInput is called while busy; the end of LoadCredentialsAsync reads it and
    /// performs the deferred clear.
    /// </summary>
    private bool _clearPinInputWhenIdle;

    // ── 表示モード フラグ ──
    public bool ShowNotSupported => !HasDevice || !SupportsCredman;
    /// <summary>
    /// ShowInputArea and ShowContent split on IsLoaded, and ShowNotSupported covers the remaining
    /// cases, so exactly one of the three is true.
    /// </summary>
    public bool ShowInputArea => HasDevice && SupportsCredman && !IsLoaded;
    public bool ShowContent => HasDevice && SupportsCredman && IsLoaded;
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);
    public bool ShowBusyStatus => IsBusy && !string.IsNullOrEmpty(BusyStatusText);
    public bool HasSelectedRp => SelectedRp is not null;
    public bool HasSelectedCredential => SelectedCredential is not null;
    /// <summary>
    /// A count of -1 means no metadata has been read yet.
    /// </summary>
    public bool HasMetadata => ExistingCount >= 0;
    /// <summary>
    /// For example, -1 shows as "—" and 5 shows as "5"; RemainingSlotsText follows the same rule.
    /// </summary>
    public string ExistingCountText => ExistingCount < 0 ? "—" : ExistingCount.ToString();
    public string RemainingSlotsText => RemainingSlots < 0 ? "—" : RemainingSlots.ToString();

    /// <summary>
    /// Raised each time _pinText is emptied, so the view's password box matches it.
    /// </summary>
    public event Action? PasswordClearRequested;

    /// <summary>
    /// long FIDO native I/O 開始/終了を通知する。
    /// true=開始、false=終了。
    /// MainViewModel がこれを受けてデバイス監視を止める。
    /// </summary>
    public event Action<bool>? DeviceIoBusyChanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNotSupported), nameof(ShowInputArea), nameof(ShowContent))]
    private bool _hasDevice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNotSupported), nameof(ShowInputArea), nameof(ShowContent))]
    private bool _supportsCredman;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInputArea), nameof(ShowContent))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCredentialsCommand))]
    private bool _isLoaded;

    /// <summary>
    /// IsBusy feeds the CanExecute of all four commands, so changing it re-queries each of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyStatus))]
    [NotifyCanExecuteChangedFor(nameof(LoadCredentialsCommand), nameof(DeleteCredentialCommand), nameof(RenameCredentialCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCredentialsCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyStatus))]
    private string _busyStatusText = "";

    /// <summary>
    /// True while an RK list is being read from the device; delete and rename stay disabled until
    /// it clears.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCredentialCommand), nameof(RenameCredentialCommand))]
    private bool _isLoadingRks;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string _statusMessage = "";

    [ObservableProperty] private bool _isStatusError;

    // ── メタデータ ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExistingCountText), nameof(HasMetadata))]
    private long _existingCount = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemainingSlotsText), nameof(HasMetadata))]
    private long _remainingSlots = -1;

    // ── RP ──
    public ObservableCollection<RpDisplayItem> RelyingParties { get; } = new();

    /// <summary>
    /// Each change runs OnSelectedRpChanged unless _suppressRpChanged is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedRp))]
    private RpDisplayItem? _selectedRp;

    // キャッシュされた RP 一覧（RP フィルター変更時に RK デロードを行うため保持）
    private IReadOnlyList<RelyingParty>? _rpCache;
    // RPキャンセル/stale レスポンス防止。新しい世代が進んだら古い世代のマネジメントを無視する。
    private CancellationTokenSource? _rpLoadCts;
    /// <summary>
    /// Incremented whenever an RK load is started or invalidated; a load compares its captured
    /// value after each await and stops if the two differ.
    /// </summary>
    private int _rpLoadGen;
    /// <summary>
    /// Set while the RP list is rebuilt, so that assigning SelectedRp does not start an RK load
    /// against a half-built list; the rebuilding code starts that load itself afterwards.
    /// </summary>
    private bool _suppressRpChanged;
    /// <summary>
    /// Credential lists keyed case-insensitively by RP id; the combined list is stored under
    /// AllRpId next to the per-RP entries.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ResidentCredential>> _rkCacheByRp
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The cache is valid only for this device path and PIN pair; EnsureRkCacheSession clears it
    /// when either differs.
    /// </summary>
    private string _rkCacheSessionDevicePath = "";
    private SecurePin _rkCacheSessionPin = SecurePin.Empty;
    // ── RK 一覧 ──
    public ObservableCollection<CredentialDisplayItem> Credentials { get; } = new();

    /// <summary>
    /// A non-null selection is what enables delete and rename.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCredentialCommand), nameof(RenameCredentialCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelectedCredential))]
    private CredentialDisplayItem? _selectedCredential;

    /// <summary>
    /// Only stores the two services and subscribes to language changes; no device I/O happens until
    /// a device and PIN are supplied.
    /// </summary>
    public CredentialsViewModel(IFidoCredentialService credService, IDialogService dialog)
    {
        _credService = credService;
        _dialog      = dialog;

        // 言語切替でツリーを再生成。
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>言語が変わったらロード済みの RP ツリーを現在言語で再生成する。</summary>
    private void OnLanguageChanged()
    {
        // Before a successful load there is no RP list to rebuild.
        if (!IsLoaded) return;
        if (_rpCache is null) return;

        // Rebuilds from _rpCache with no device I/O; suppression keeps the reselection from
        // reloading RKs, so Credentials is left as it was.
        _suppressRpChanged = true;
        try
        {
            var prevSelId = SelectedRp?.Id;
            RelyingParties.Clear();
            RelyingParties.Add(new RpDisplayItem(AllRpId, LocalizationService.Get("Cred.Rp.All")));
            foreach (var rp in _rpCache)
                RelyingParties.Add(new RpDisplayItem(rp.Id, rp.Name));
            // The selection is restored by id, and becomes null if that id is no longer in the
            // list.
            SelectedRp = (prevSelId is null) ? null
                       : (string.Equals(prevSelId, AllRpId, StringComparison.OrdinalIgnoreCase)
                          ? RelyingParties.FirstOrDefault(x => string.Equals(x.Id, AllRpId, StringComparison.OrdinalIgnoreCase))
                          : RelyingParties.FirstOrDefault(x => string.Equals(x.Id, prevSelId, StringComparison.OrdinalIgnoreCase)));
        }
        finally { _suppressRpChanged = false; }
    }

    /// <summary>
    /// Called by MainViewModel on each PIN edit; the old value is disposed before it is replaced.
    /// </summary>
    public void OnPinChanged(string value)
    {
        // MainViewModel から PIN 変更時に直接通知する。
        _pinText.Dispose();
        _pinText = SecurePin.FromWpfPassword(value);
        LoadCredentialsCommand.NotifyCanExecuteChanged();
    }

    public void ClearPinInput()
    {
        // Clearing now would pull the PIN out from under a running load, so the clear is deferred
        // and performed when LoadCredentialsAsync finishes.
        if (IsBusy)
        {
            // ビジー中は PIN のクリアを操作完了後まで遅延する。
            _clearPinInputWhenIdle = true;
            return;
        }
        _clearPinInputWhenIdle = false;
        _pinText.Dispose();
        _pinText = SecurePin.Empty;
        PasswordClearRequested?.Invoke();
        LoadCredentialsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Binds the view model to a device, or to none when the argument is null.
    /// </summary>
    public void LoadDevice(DeviceItemViewModel? device)
    {
        var path = device?.Path ?? "";
        // Re-announcing the same device while an operation or RK read is running only refreshes
        // SupportsCredman and keeps the lists. Re-selecting the same device while idle falls
        // through and resets, which drops the cached PIN.
        if (string.Equals(_devicePath, path, StringComparison.OrdinalIgnoreCase)
            && device is not null
            && HasDevice
            && (IsBusy || IsLoadingRks))
        {
            // 同じデバイスで認証・削除・リネーム・RK一覧取得が進行中の場合は状態を破棄せず、
            // 対応フラグだけを更新する。
            SupportsCredman = device.SupportsCredman;
            LoadCredentialsCommand.NotifyCanExecuteChanged();
            return;
        }

        // A different path, a null device or an idle state lands here, and the full reset follows.
        _devicePath = path;
        HasDevice     = device is not null;
        SupportsCredman = device?.SupportsCredman ?? false;
        ResetLoadedState();
    }

    // ── Commands ──

    private bool CanLoadCredentials() => !IsBusy && HasDevice && SupportsCredman && !_pinText.IsEmpty;

    /// <summary>
    /// Reads the RP overview with the typed PIN, fills the RP list, then loads the credentials of
    /// the first entry.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadCredentials))]
    private async Task LoadCredentialsAsync()
    {
        // Cancels any RK load and advances the generation, so late results cannot refill the lists
        // cleared below.
        _rpLoadCts?.Cancel(); _rpLoadCts?.Dispose(); _rpLoadCts = null;
        _rpLoadGen++;
        IsLoadingRks = false;
        IsBusy = true;
        BusyStatusText = LocalizationService.Get("Cred.Busy.Loading");
        StatusMessage = ""; IsStatusError = false;
        RelyingParties.Clear(); Credentials.Clear();
        SelectedRp = null; SelectedCredential = null;
        ExistingCount = -1; RemainingSlots = -1;
        // Tells MainViewModel that device I/O has started; the outer finally sends the matching
        // false.
        DeviceIoBusyChanged?.Invoke(true);
        bool rpSelected = false;

        try
        {
            // Waits without a token, so this load cannot be abandoned while queued behind an RK
            // read.
            await _nativeOpMutex.WaitAsync();
            try
            {
                var overviewResult = await _credService.GetOverviewAsync(_devicePath, _pinText);

                if (!overviewResult.IsSuccess)
                {
                    // PIN errors and timeouts also raise a dialog; other errors only set the
                    // status line. In every failure case the typed PIN is kept, and both finally
                    // blocks still run.
                    if (IsPinError(overviewResult.Error))
                    {
                        var pinMsg = LocalizationService.Get("Cred.Error.IncorrectPin");
                        StatusMessage = "✗ " + pinMsg;
                        IsStatusError = true;
                        _dialog.ShowError(LocalizationService.Get("Cred.Error.LoadFailed"), pinMsg);
                    }
                    else if (overviewResult.Error == FidoNativeError.ActionTimeout)
                    {
                        var tMsg = LocalizationService.Get("Cred.Error.Timeout");
                        StatusMessage = "✗ " + tMsg;
                        IsStatusError = true;
                        _dialog.ShowError(LocalizationService.Get("Cred.Error.LoadFailed"), tMsg);
                    }
                    else
                    {
                        // The technical detail, when present, goes in parentheses on a new line
                        // after the localized error.
                        var tech = string.IsNullOrEmpty(overviewResult.TechnicalDetail) ? "" : $"\n（{overviewResult.TechnicalDetail}）";
                        StatusMessage = "✗ " + LocalizationService.NativeError(overviewResult.Error) + tech;
                        IsStatusError = true;
                    }
                    return;
                }

                var overview = overviewResult.Value;

                // Metadata is purely informational; its absence must not fail Load.
                if (overview.Metadata is not null)
                {
                    ExistingCount  = overview.Metadata.ExistingCount;
                    RemainingSlots = overview.Metadata.RemainingSlots;
                }

                // Cache PIN only after a successful RP/metadata read.
                _cachedPin.Dispose();
                _cachedPin = _pinText.Clone();
                _pinText.Dispose();
                _pinText = SecurePin.Empty;
                PasswordClearRequested?.Invoke();

                // ToList takes a snapshot that later language changes and LoadAllRksAsync read
                // from.
                _rpCache = overview.RelyingParties.ToList();
                // The cache is emptied and then bound to this device and the new PIN.
                ResetRkCache();
                EnsureRkCacheSession();

                _suppressRpChanged = true;
                try
                {
                    RelyingParties.Clear();
                    Credentials.Clear();

                    // With no RPs there is no combined entry and no RK load; the empty message is
                    // shown as a normal status.
                    if (_rpCache.Count == 0)
                    {
                        IsLoaded = true;
                        // empty-but-successful status must not carry the error color.
                        StatusMessage = LocalizationService.Get("Cred.Empty");
                        IsStatusError = false;
                        SelectedRp = null;
                        // SelectRp でロードしない（空状態を維持）
                    }
                    else
                    {
                        // The combined entry sits at index 0, so the first selection shows every
                        // credential.
                        RelyingParties.Add(new RpDisplayItem(AllRpId, LocalizationService.Get("Cred.Rp.All")));
                        foreach (var rp in _rpCache)
                            RelyingParties.Add(new RpDisplayItem(rp.Id, rp.Name));

                        IsLoaded = true;
                        // RK 一覧のロードはミューテックス解放後に行う。
                        SelectedRp = RelyingParties[0];
                        rpSelected = true;
                        // 成功時も _cachedPin は保持する（次の LoadDevice でのみ破棄）。
                    }
                }
                finally { _suppressRpChanged = false; }
            }
            finally { _nativeOpMutex.Release(); }

            // Clearing IsBusy first lets the RK spinner show instead of being hidden behind the
            // loading overlay; the finally below sets the same values again.
            IsBusy = false;
            BusyStatusText = "";

            // ローディングオーバーレイを降ろしてから RK 一覧を非同期取得する
            // （IsLoadingRks が IsBusy=false で不可視になるのを防ぐ）
            if (rpSelected && SelectedRp is not null && !_cachedPin.IsEmpty)
            {
                _rpLoadCts?.Cancel(); _rpLoadCts?.Dispose();
                _rpLoadCts = new CancellationTokenSource();
                var gen = ++_rpLoadGen;
                // Awaited here, so the final DeviceIoBusyChanged(false) comes after the RK load,
                // which raises its own nested true and false pair.
                await LoadRkForRpAsync(SelectedRp, _rpLoadCts.Token, gen);
            }
        }
        catch (Exception ex)
        {
            // Catches unexpected exceptions from the overview read or list building, because
            // LoadRkForRpAsync handles its own exceptions.
            StatusMessage = "✗ " + LocalizationService.Get("Cred.Error.LoadFailedTitle") + ": " + ex.Message;
            IsStatusError = true;
            _dialog.ShowError(LocalizationService.Get("Cred.Error.LoadFailedTitle"), LocalizationService.Get("Cred.Error.LoadFailedGeneric"), ex.Message);
        }
        finally
        {
            IsBusy = false;
            BusyStatusText = "";
            DeviceIoBusyChanged?.Invoke(false);
            // Performs a PIN clear that ClearPinInput deferred while this load was busy.
            if (_clearPinInputWhenIdle) ClearPinInput();
        }
    }

    /// <summary>
    /// Needs a cached PIN, so refresh is only possible after a successful load.
    /// </summary>
    private bool CanRefreshCredentials()
        => IsLoaded && !IsBusy && !IsLoadingRks && !_cachedPin.IsEmpty;

    /// <summary>
    /// Re-reads the overview with the cached PIN and tries to keep the current RP selected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshCredentials))]
    private async Task RefreshCredentialsAsync()
    {
        // 明示的な「認証情報を再取得」は現在選択中 RP を可能な限り維持する。
        StatusMessage = ""; IsStatusError = false;
        // Busy as delete and rename are, so no other device operation or device switch starts
        // during the read.
        IsBusy = true;
        BusyStatusText = LocalizationService.Get("Cred.Busy.Loading");
        DeviceIoBusyChanged?.Invoke(true);
        try
        {
            await RefreshAfterOperationAsync();
        }
        finally
        {
            IsBusy = false;
            BusyStatusText = "";
            DeviceIoBusyChanged?.Invoke(false);
        }
    }

    private bool CanDeleteCredential()
        => SelectedCredential is not null && !IsBusy && !IsLoadingRks;

    [RelayCommand(CanExecute = nameof(CanDeleteCredential))]
    private async Task DeleteCredentialAsync()
    {
        // Guards against the command being executed without a CanExecute check.
        if (SelectedCredential is null) return;
        var item = SelectedCredential;
        var userName = item.UserName;
        var displayName = string.IsNullOrEmpty(item.Credential.DisplayName)
            ? userName : item.Credential.DisplayName;
        // For example, user "user1" with no display name gives the label "user1 ( user1 )".
        var label = $"{userName} ( {displayName} )";

        // The confirmation is asked before IsBusy is set, so a cancelled dialog changes no state.
        var confirmed = await _dialog.ConfirmDeleteAsync(
            LocalizationService.Get("Cred.ConfirmDeleteTitle"),
            label);
        if (!confirmed) return;

        IsBusy = true;
        BusyStatusText = LocalizationService.Get("Cred.Busy.TouchDelete");
        StatusMessage = "";
        DeviceIoBusyChanged?.Invoke(true);
        try
        {
            // Deletes with the cached PIN, not the input box.
            var result = await _credService.DeleteCredentialAsync(
                _devicePath, item.Credential.CredentialId, _cachedPin);
            if (result.IsSuccess)
            {
                StatusMessage = LocalizationService.Format("Cred.Status.Deleted", label);
                IsStatusError = false;
                // The refresh runs while IsBusy is still true, and its RK reload restores the
                // "deleted" status if that reload sets none of its own.
                await RefreshAfterOperationAsync();
            }
            else
            {
                StatusMessage = LocalizationService.Format("Cred.Status.DeleteFailed", LocalizationService.NativeError(result.Error));
                IsStatusError = true;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Format("Cred.Status.DeleteError", ex.Message);
            IsStatusError = true;
        }
        finally
        {
            IsBusy = false;
            BusyStatusText = "";
            DeviceIoBusyChanged?.Invoke(false);
        }
    }

    private bool CanRenameCredential()
        => SelectedCredential is not null && !IsBusy && !IsLoadingRks;

    /// <summary>
    /// Another name for the rename command, for bindings that use this one.
    /// </summary>
    public IAsyncRelayCommand EditCredentialCommand => RenameCredentialCommand;

    [RelayCommand(CanExecute = nameof(CanRenameCredential))]
    private async Task RenameCredentialAsync()
    {
        if (SelectedCredential is null) return;
        var item = SelectedCredential;
        var current = item.Credential.DisplayName ?? "";

        var newName = await _dialog.PromptAsync(
            LocalizationService.Get("Cred.RenameTitle"),
            LocalizationService.Format("Cred.RenamePrompt", item.UserName),
            current);
        // A null result means cancelled and leaves the status untouched. The comparison is exact,
        // so changing only the letter case counts as a rename.
        if (newName is null) return;          // Cancelled
        if (newName == current)
        {
            StatusMessage = LocalizationService.Get("Cred.Status.RenameUnchanged");
            IsStatusError = false;
            return;
        }

        IsBusy = true;
        BusyStatusText = LocalizationService.Get("Cred.Busy.TouchRename");
        StatusMessage = "";
        DeviceIoBusyChanged?.Invoke(true);
        try
        {
            // Takes the whole credential object, not only its id.
            var result = await _credService.RenameCredentialAsync(
                _devicePath, item.Credential, newName, _cachedPin);
            if (result.IsSuccess)
            {
                StatusMessage = LocalizationService.Format("Cred.Status.Renamed", newName);
                IsStatusError = false;
                await RefreshAfterOperationAsync();
            }
            else
            {
                StatusMessage = LocalizationService.Format("Cred.Status.RenameFailed", LocalizationService.NativeError(result.Error));
                IsStatusError = true;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Format("Cred.Status.RenameError", ex.Message);
            IsStatusError = true;
        }
        finally
        {
            IsBusy = false;
            BusyStatusText = "";
            DeviceIoBusyChanged?.Invoke(false);
        }
    }

    // ── RP 選択 ──

    partial void OnSelectedRpChanged(RpDisplayItem? value)
    {
        // Set during rebuilds, where the caller starts the load itself once the mutex is free.
        if (_suppressRpChanged) return;

        Credentials.Clear();
        SelectedCredential = null;

        // 古い世代のレスポンスを無視する（新しい世代が始まったらキャンセル）。
        _rpLoadCts?.Cancel(); _rpLoadCts?.Dispose();
        _rpLoadCts = new CancellationTokenSource();
        var gen = ++_rpLoadGen;
        var ct  = _rpLoadCts.Token;
        // Started without awaiting; the generation check inside discards it if another selection
        // follows. With no RP or no cached PIN, the spinner is simply cleared.
        if (value is not null && !_cachedPin.IsEmpty) _ = LoadRkForRpAsync(value, ct, gen);
        else IsLoadingRks = false;
    }

    /// <exception cref="NotSupportedException">常に送出。正しいオーバーロード <c>LoadRkForRpAsync(rp, ct, gen)</c> を使うこと。</exception>
    private Task LoadRkForRpAsync(RpDisplayItem rp)
        => throw new NotSupportedException(
            "Use LoadRkForRpAsync(RpDisplayItem, CancellationToken, int) instead.");

    /// <summary>
    /// Fills Credentials for one RP, or for the combined entry, from the cache or from the device.
    /// </summary>
    private async Task LoadRkForRpAsync(RpDisplayItem rp, CancellationToken ct, int gen)
    {
        // A newer selection or reset has already superseded this call.
        if (gen != _rpLoadGen) return; // stale（古い世代）

        // A cache hit fills the list at once, without taking the mutex or signalling I/O.
        if (TryGetCachedCredentials(rp.Id, out var cached))
        {
            Credentials.Clear();
            SelectedCredential = null;
            foreach (var c in cached)
                Credentials.Add(new CredentialDisplayItem(c));
            // ローカルキャッシュヒット時は IsLoadingRks をスピナー表示なしで即クリア
            if (gen == _rpLoadGen) IsLoadingRks = false;
            return;
        }

        IsLoadingRks = true;
        StatusMessage = ""; IsStatusError = false;
        Credentials.Clear(); SelectedCredential = null;
        // Signalled before the mutex wait, so device monitoring pauses even while this load is
        // queued.
        DeviceIoBusyChanged?.Invoke(true);
        var ioBusySignaled = true;
        var mutexTaken = false;

        // I/O 終了通知とミューテックス解放は finally で保証する。
        try
        {
            // Cancellation while waiting throws before mutexTaken is set, so the finally does not
            // release a mutex it never got.
            await _nativeOpMutex.WaitAsync(ct);
            mutexTaken = true;
            // Checked again because the selection may have changed while waiting for the mutex.
            if (gen != _rpLoadGen || ct.IsCancellationRequested) return;

            if (string.Equals(rp.Id, AllRpId, StringComparison.OrdinalIgnoreCase))
            {
                // A null result means a stale, cancelled or failed read; the list stays empty, and
                // LoadAllRksAsync has already set any error status.
                var allCreds = await LoadAllRksAsync(ct, gen);
                if (allCreds is not null)
                {
                    SetCachedCredentials(AllRpId, allCreds);
                    Credentials.Clear();
                    foreach (var c in allCreds)
                        Credentials.Add(new CredentialDisplayItem(c));
                }
                return;
            }

            var result = await _credService.GetCredentialsAsync(_devicePath, rp.Id, _cachedPin, ct);
            // Another RP may have been picked, or the device switched, while the read ran.
            if (gen != _rpLoadGen || ct.IsCancellationRequested) return;
            if (result.IsSuccess)
            {
                // Snapshotted into the cache, so reselecting this RP later needs no device read.
                var credsList = result.Value.ToList();
                SetCachedCredentials(rp.Id, credsList);
                Credentials.Clear();
                foreach (var c in credsList)
                    Credentials.Add(new CredentialDisplayItem(c));
            }
            else
            {
                StatusMessage = "✗ " + LocalizationService.Get("Cred.Error.LoadFailed") + ": " + LocalizationService.NativeError(result.Error);
                IsStatusError = true;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Exceptions from stale loads are not shown, so they cannot overwrite the status of
            // the current load.
            if (gen != _rpLoadGen || ct.IsCancellationRequested) return;
            StatusMessage = "✗ " + LocalizationService.Get("Cred.Error.LoadFailed") + ": " + ex.Message;
            IsStatusError = true;
        }
        finally
        {
            // 世代が進んでいればスピナーは次世代のハンドラに任せる（上書きしない）
            if (gen == _rpLoadGen) IsLoadingRks = false;
            if (ioBusySignaled) DeviceIoBusyChanged?.Invoke(false);
            // The mutex is released only if this call acquired it.
            if (mutexTaken) _nativeOpMutex.Release();
        }
    }

    /// <summary>
    /// Load the credentials of all RPs.
    /// RPs not yet cached are fetched in one batch call; the result is assembled from the per-RP cache.
    /// </summary>
    private async Task<IReadOnlyList<ResidentCredential>?> LoadAllRksAsync(CancellationToken ct, int gen)
    {
        // Builds the combined list in _rpCache order. For example, with RPs a, b and c where only
        // a is cached, one batch call fetches b and c, and c with no results is cached as an empty
        // list so it is not fetched again.
        var rps = _rpCache;
        // With no RPs, an empty list is returned along with the empty-state message.
        if (rps is null || rps.Count == 0)
        {
            StatusMessage = LocalizationService.Get("Cred.Empty");
            IsStatusError = false;
            return Array.Empty<ResidentCredential>();
        }

        var missingRpIds = new List<string>();
        foreach (var rp in rps)
        {
            // Checked on each pass so an abandoned load stops early.
            if (gen != _rpLoadGen || ct.IsCancellationRequested) return null;
            if (!TryGetCachedCredentials(rp.Id, out _))
                missingRpIds.Add(rp.Id);
        }

        if (missingRpIds.Count > 0)
        {
            // The call that can take long; its result is checked against the generation again
            // right after.
            var batchResult = await _credService.GetAllCredentialsAsync(_devicePath, missingRpIds, _cachedPin, ct);
            if (gen != _rpLoadGen || ct.IsCancellationRequested) return null;
            if (!batchResult.IsSuccess)
            {
                StatusMessage = "✗ " + LocalizationService.Get("Cred.Error.LoadFailed") + ": " + LocalizationService.NativeError(batchResult.Error);
                IsStatusError = true;
                return null;
            }
            // Groups by RpId case-insensitively; credentials whose RpId is not in missingRpIds are
            // dropped by the loop below.
            var grouped = batchResult.Value
                .GroupBy(c => c.RpId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<ResidentCredential>)g.ToList(),
                              StringComparer.OrdinalIgnoreCase);
            foreach (var id in missingRpIds)
            {
                var creds = grouped.TryGetValue(id, out var g) ? g : Array.Empty<ResidentCredential>();
                SetCachedCredentials(id, creds);
            }
        }

        var all = new List<ResidentCredential>();
        foreach (var rp in rps)
        {
            // The RPs were all cached just above, so each lookup hits unless the generation moved
            // on.
            if (gen != _rpLoadGen || ct.IsCancellationRequested) return null;
            if (TryGetCachedCredentials(rp.Id, out var credsForRp))
                all.AddRange(credsForRp);
        }
        return all;
    }

    // ── 内部ヘルパー ──

    private async Task RefreshAfterOperationAsync()
    {
        if (string.IsNullOrEmpty(_devicePath) || _cachedPin.IsEmpty) return;

        // 書き込み操作後は必ずネイティブリソースを直列化してから状態を置き換える。
        // 削除完了後の描画と新規 RP/RK 取得が並行して走る可能性を排除する。
        var prevRpId = SelectedRp?.Id;
        RpDisplayItem? newSel = null;
        var didSelect = false;
        // Held across the overview read and the rebuild, so no RK read runs in between.
        await _nativeOpMutex.WaitAsync();
        try
        {
            var overviewResult = await _credService.GetOverviewAsync(_devicePath, _cachedPin);
            // On failure the current lists are left as they are, but their cache is dropped and
            // the failure is shown.
            if (!overviewResult.IsSuccess)
            {
                // The lists stay on screen, but their cache entries are dropped because they may
                // no longer match the device.
                ResetRkCache();
                StatusMessage = "✗ " + LocalizationService.Get("Cred.Error.LoadFailed") + ": " + LocalizationService.NativeError(overviewResult.Error);
                IsStatusError = true;
                return;
            }

            var overview = overviewResult.Value;
            if (overview.Metadata is not null)
            {
                ExistingCount  = overview.Metadata.ExistingCount;
                RemainingSlots = overview.Metadata.RemainingSlots;
            }

            _rpCache = overview.RelyingParties.ToList();
            ResetRkCache();
            EnsureRkCacheSession();

            _suppressRpChanged = true;
            try
            {
                RelyingParties.Clear();
                Credentials.Clear();
                SelectedCredential = null;

                if (_rpCache.Count == 0)
                {
                    IsLoaded = true;
                    SelectedRp = null;
                    // A status the caller already set, such as "deleted", is kept over the empty
                    // message.
                    if (string.IsNullOrEmpty(StatusMessage))
                    {
                        StatusMessage = LocalizationService.Get("Cred.Empty");
                        IsStatusError = false;
                    }
                    return;
                }

                RelyingParties.Add(new RpDisplayItem(AllRpId, LocalizationService.Get("Cred.Rp.All")));
                foreach (var rp in _rpCache)
                    RelyingParties.Add(new RpDisplayItem(rp.Id, rp.Name));

                // Refresh keeps the selected RP where possible.
                newSel = prevRpId is null ? null
                       : (string.Equals(prevRpId, AllRpId, StringComparison.OrdinalIgnoreCase)
                          ? RelyingParties.FirstOrDefault(x =>
                              string.Equals(x.Id, AllRpId, StringComparison.OrdinalIgnoreCase))
                          : RelyingParties.FirstOrDefault(x =>
                              string.Equals(x.Id, prevRpId, StringComparison.OrdinalIgnoreCase))
                            ?? (RelyingParties.Count > 1 ? RelyingParties[1] : RelyingParties[0]));
                SelectedRp = newSel;
                didSelect = newSel is not null;
            }
            finally { _suppressRpChanged = false; }
        }
        finally
        {
            _nativeOpMutex.Release();
        }

        // 抑制中に選択した RP の RK 一覧はミューテックス解放後にロードする。
        // （stale 世代は LoadRkForRpAsync 自体が無視する。）
        if (didSelect && SelectedRp is not null && !_cachedPin.IsEmpty)
        {
            _rpLoadCts?.Cancel(); _rpLoadCts?.Dispose();
            _rpLoadCts = new CancellationTokenSource();
            var gen = ++_rpLoadGen;
            // The load clears the status line; a status set by the delete or rename comes back
            // unless the load set its own or was overtaken.
            var (keptStatus, keptIsError) = (StatusMessage, IsStatusError);
            await LoadRkForRpAsync(SelectedRp, _rpLoadCts.Token, gen);
            if (gen == _rpLoadGen && string.IsNullOrEmpty(StatusMessage))
                (StatusMessage, IsStatusError) = (keptStatus, keptIsError);
        }
    }

    /// <summary>
    /// Empties the cache and unbinds it; the next EnsureRkCacheSession binds it again to the
    /// current device and PIN.
    /// </summary>
    private void ResetRkCache()
    {
        _rkCacheByRp.Clear();
        _rkCacheSessionDevicePath = "";
        _rkCacheSessionPin.Dispose();
        _rkCacheSessionPin = SecurePin.Empty;
    }

    /// <summary>
    /// Called on every cache read and write. When the device path (compared case-insensitively) or
    /// the PIN content differs from the bound pair, every entry is dropped and the cache is rebound
    /// to the current pair.
    /// </summary>
    private void EnsureRkCacheSession()
    {
        if (!string.Equals(_rkCacheSessionDevicePath, _devicePath, StringComparison.OrdinalIgnoreCase) ||
            !_rkCacheSessionPin.SequenceEqual(_cachedPin))
        {
            _rkCacheByRp.Clear();
            _rkCacheSessionDevicePath = _devicePath;
            _rkCacheSessionPin.Dispose();
            _rkCacheSessionPin = _cachedPin.Clone();
        }
    }

    /// <summary>
    /// A miss tells the caller to read from the device.
    /// </summary>
    private bool TryGetCachedCredentials(
        string rpId, out IReadOnlyList<ResidentCredential> items)
    {
        EnsureRkCacheSession();
        return _rkCacheByRp.TryGetValue(rpId, out items!);
    }

    private void SetCachedCredentials(string rpId, IReadOnlyList<ResidentCredential> items)
    {
        EnsureRkCacheSession();
        _rkCacheByRp[rpId] = items;
    }

    /// <summary>
    /// These five errors all produce the incorrect-PIN message and a dialog in
    /// LoadCredentialsAsync.
    /// </summary>
    private static bool IsPinError(FidoNativeError error)
        => error is FidoNativeError.PinInvalid
                 or FidoNativeError.PinAuthBlocked
                 or FidoNativeError.PinNotSet
                 or FidoNativeError.PinTokenExpired
                 or FidoNativeError.PinPolicyViolation;
}
