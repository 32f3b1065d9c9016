/*
 * Drives a page that sets a first PIN or changes an existing PIN on the selected device, holding
 * the three typed PINs as disposable SecurePin values that are replaced on each keystroke and
 * disposed whenever inputs are cleared. LoadDevice resets all state for a newly selected device,
 * the On*PinChanged handlers feed input into validation and the submit button's CanExecute, and
 * SubmitPinAsync calls the PIN service and reports the outcome through status text, dialogs and
 * events. While a submit is running, IsBusy blocks further submits and retry-count loads, and
 * clearing requested meanwhile is deferred until it finishes.
 */
using System.CodeDom.Compiler;
using TalriTia.App.Services;
using TalriTia.Core.Results;
using TalriTia.Core.Services;
using TalriTia.Native.Interop;
using TalriTia.Native.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalriTia.App.ViewModels;

/// <summary>
/// PIN 管理页面的 ViewModel
/// </summary>
public partial class PinManagementViewModel : ObservableObject
{
    private readonly IFidoPinService _pinService;
    private readonly IDialogService _dialog;
    /// <summary>
    /// Set when ClearPinInputs is called during a submit, so the clear runs once the operation ends
    /// instead of disposing PINs the service may still be using.
    /// </summary>
    private bool _clearInputsWhenIdle;

    // PIN 输入状态
    private SecurePin _currentPinText = SecurePin.Empty;
    /// <summary>
    /// Compared against _newPinText by Validate and CanSubmitPin; it is never sent to the device.
    /// </summary>
    private SecurePin _newPinText = SecurePin.Empty;
    private SecurePin _confirmPinText = SecurePin.Empty;

    /// <summary>
    /// The generated SupportsPin, HasPin and HasDevice properties raise change notifications for
    /// the mode flags and button text that are derived from them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettingNewPin), nameof(IsChangingPin), nameof(IsNotSupportedOrNoDevice), nameof(SubmitButtonText))]
    private bool _supportsPin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettingNewPin), nameof(IsChangingPin), nameof(RetryCountDisplayVisible), nameof(SubmitButtonText))]
    private bool _hasPin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinLengthHint))]
    private int _minPinLength = 4;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinLengthHint))]
    private int _maxPinLength = 63;

    /// <summary>
    /// Null means not yet known: the text shows a querying message and the count panel stays
    /// hidden.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RetryCountText), nameof(IsLowRetry), nameof(RetryCountDisplayVisible))]
    private int? _retryCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotSupportedOrNoDevice), nameof(SubmitButtonText))]
    private bool _hasDevice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyStatus))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyStatus))]
    private string _busyStatusText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string _statusMessage = "";

    /// <summary>是否有状态消息（用于显示）</summary>
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    /// <summary>仅当正在操作且有文案时，才在 PIN 区域显示「正在处理」条</summary>
    public bool ShowBusyStatus => IsBusy && !string.IsNullOrEmpty(BusyStatusText);

    [ObservableProperty]
    private bool _isStatusSuccess;

    [ObservableProperty]
    private string _validationMessage = "";

    [ObservableProperty]
    private bool _hasValidationError;

    // Computed properties for XAML
    public bool IsSettingNewPin =>  SupportsPin && HasDevice && !HasPin;
    public bool IsChangingPin => SupportsPin && HasDevice && HasPin;
    public bool IsNotSupportedOrNoDevice => !HasDevice || !SupportsPin;

    public bool RetryCountDisplayVisible => HasPin && RetryCount.HasValue;

    /// <summary>
    /// Low when three or fewer attempts remain, e.g. 3 gives true and 4 gives false; unknown counts
    /// are never low.
    /// </summary>
    public bool IsLowRetry => RetryCount.HasValue && RetryCount.Value <= 3;

    public string PinLengthHint => LocalizationService.Format("Pin.LengthHint", MinPinLength, MaxPinLength);

    public string SubmitButtonText => IsSettingNewPin ? LocalizationService.Get("Pin.SetTitle") : LocalizationService.Get("Pin.ChangeTitle");

    public string RetryCountText => RetryCount.HasValue
        ? LocalizationService.Format("Pin.RetryCount", RetryCount.Value)
        : LocalizationService.Get("Pin.RetryQuerying");

    /// <summary>
    /// Raised whenever the typed PINs are dropped, so the host can empty its password boxes, which
    /// this class only mirrors.
    /// </summary>
    public event Action? PasswordClearRequested;

    /// <summary>设置 PIN 或修改 PIN 成功后触发，供宿主递增设备列表刷新版本号。</summary>
    public event Action? PinOperationCompleted;

    /// <summary>设备 I/O 开始/结束时通知宿主：进行中期间不应再触发 GetInfo 等操作，避免并发占控。</summary>
    public event Action<bool>? DeviceIoBusyChanged;

    public PinManagementViewModel(IFidoPinService pinService, IDialogService dialog)
    {
        _pinService = pinService;
        _dialog = dialog;
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// The derived strings are built from localized resources, so they are re-raised here for the
    /// UI to re-read them in the new language.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(PinLengthHint));
        OnPropertyChanged(nameof(SubmitButtonText));
        OnPropertyChanged(nameof(RetryCountText));
    }

    /// <summary>
    /// The previous value is disposed before being replaced, and CanExecute is re-evaluated; the
    /// current PIN is not part of Validate, which only checks the new and confirm PINs.
    /// </summary>
    public void OnCurrentPinChanged(string value)
    {
        _currentPinText.Dispose();
        _currentPinText = SecurePin.FromWpfPassword(value);
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    public void OnNewPinChanged(string value)
    {
        _newPinText.Dispose();
        _newPinText = SecurePin.FromWpfPassword(value);
        Validate();
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    public void OnConfirmPinChanged(string value)
    {
        _confirmPinText.Dispose();
        _confirmPinText = SecurePin.FromWpfPassword(value);
        Validate();
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    /// <summary>同时清空宿主中的 PasswordBox（若当前有绑定依赖，以此调用为准）。</summary>
    public void ClearPinInputs()
    {
        // During a submit only the flag is set; SubmitPinAsync calls this method again after
        // IsBusy becomes false.
        if (IsBusy)
        {
            _clearInputsWhenIdle = true;
            return;
        }

        _clearInputsWhenIdle = false;
        ValidationMessage = "";
        HasValidationError = false;
        _currentPinText.Dispose();
        _currentPinText = SecurePin.Empty;
        _newPinText.Dispose();
        _newPinText = SecurePin.Empty;
        _confirmPinText.Dispose();
        _confirmPinText = SecurePin.Empty;
        PasswordClearRequested?.Invoke();
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Empty means no device is selected; submit and retry-count loading both refuse to run on an
    /// empty path.
    /// </summary>
    private string _devicePath = "";

    /// <summary>
    /// Resets everything for a newly selected device (or null): capabilities fall back to no PIN
    /// support and a 4–63 length range, RetryCount returns to null so EnsureRetryCountLoaded will
    /// query it again, and all typed PINs are disposed.
    /// </summary>
    public void LoadDevice(DeviceItemViewModel? device)
    {
        _devicePath = device?.Path ?? "";
        HasDevice = device != null;
        SupportsPin = device?.SupportsPin ?? false;
        HasPin = device?.HasPin ?? false;
        MinPinLength = device?.MinPinLength ?? 4;
        MaxPinLength = device?.MaxPinLength ?? 63;
        RetryCount = null;
        StatusMessage = "";
        IsStatusSuccess = false;
        ValidationMessage = "";
        HasValidationError = false;
        _currentPinText.Dispose();
        _currentPinText = SecurePin.Empty;
        _newPinText.Dispose();
        _newPinText = SecurePin.Empty;
        _confirmPinText.Dispose();
        _confirmPinText = SecurePin.Empty;
        PasswordClearRequested?.Invoke();
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    public void EnsureRetryCountLoaded()
    {
        // Only queries when a PIN exists, the count is still unknown and no submit holds the
        // device.
        if (!HasPin || !HasDevice || RetryCount.HasValue || IsBusy)
            return;
        // Fire-and-forget is acceptable because the called method catches all exceptions itself.
        _ = LoadRetryCountInternalAsync();
    }

    [RelayCommand]
    private async Task RefreshRetryCountAsync()
    {
        if (string.IsNullOrEmpty(_devicePath) || !HasPin) return;
        await LoadRetryCountInternalAsync();
    }

    private async Task LoadRetryCountInternalAsync()
    {
        // The path is captured before awaiting so the result can be matched against the device
        // selected when it arrives.
        var path = _devicePath;
        if (string.IsNullOrEmpty(path) || !HasPin) return;

        try
        {
            var result = await _pinService.GetRetryCountAsync(path);
            // If the user switched devices or the PIN state changed during the await, the count
            // belongs to the old state and is discarded.
            if (!string.Equals(_devicePath, path, StringComparison.OrdinalIgnoreCase) || !HasPin)
                return;
            if (result.IsSuccess)
                RetryCount = result.Value;
        }
        catch
        {
            // 忽略
        }
    }

    private bool CanSubmitPin()
    {
        if (IsBusy || !SupportsPin || string.IsNullOrEmpty(_devicePath))
            return false;

        // Length must lie within the device range, e.g. with 4–63 a 3-character PIN cannot be
        // submitted.
        if (_newPinText.Length < MinPinLength || _newPinText.Length > MaxPinLength)
            return false;

        if (!_newPinText.SequenceEqual(_confirmPinText))
            return false;

        // 如果已有 PIN，需要当前 PIN
        if (HasPin && _currentPinText.IsEmpty)
            return false;

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanSubmitPin))]
    private async Task SubmitPinAsync()
    {
        // Captured before the await because a successful set turns HasPin on, which would flip
        // IsSettingNewPin before the success messages are chosen.
        var isNew = IsSettingNewPin;
        IsBusy = true;
        BusyStatusText = LocalizationService.Get("Pin.Busy.Processing");
        StatusMessage = "";
        IsStatusSuccess = false;
        // The host is told the device is in use before the I/O starts, and told again in finally
        // so it is released even on an exception.
        DeviceIoBusyChanged?.Invoke(true);

        FidoResult? result = null;
        try
        {
            if (isNew)
                result = await _pinService.SetPinAsync(_devicePath, _newPinText);
            else
                result = await _pinService.ChangePinAsync(_devicePath, _currentPinText, _newPinText);
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Format("Pin.Error.Exception", ex.Message);
            IsStatusSuccess = false;
        }
        finally
        {
            IsBusy = false;
            BusyStatusText = "";
            DeviceIoBusyChanged?.Invoke(false);
            // CanExecute depended on IsBusy, so the button must be re-evaluated now that it is
            // false.
            SubmitPinCommand.NotifyCanExecuteChanged();
        }

        // Runs a clear that was requested while the operation was in progress.
        if (_clearInputsWhenIdle)
            ClearPinInputs();

        // A null result means the service threw and the exception message is already in
        // StatusMessage.
        if (result == null)
            return;

        if (result.IsSuccess)
        {
            StatusMessage = isNew ? LocalizationService.Get("Pin.Status.SetSuccess") : LocalizationService.Get("Pin.Status.ChangeSuccess");
            IsStatusSuccess = true;
            // Switching HasPin moves the page into change-PIN mode for the next submit.
            HasPin = true;

            // 清空输入
            _currentPinText.Dispose();
            _currentPinText = SecurePin.Empty;
            _newPinText.Dispose();
            _newPinText = SecurePin.Empty;
            _confirmPinText.Dispose();
            _confirmPinText = SecurePin.Empty;
            PasswordClearRequested?.Invoke();
            ValidationMessage = "";
            HasValidationError = false;

            _dialog.ShowInfo(isNew ? LocalizationService.Get("Pin.Dialog.SetSuccessTitle") : LocalizationService.Get("Pin.Dialog.ChangeSuccessTitle"),
                isNew
                    ? LocalizationService.Get("Pin.Dialog.SetSuccessMessage")
                    : LocalizationService.Get("Pin.Dialog.ChangeSuccessMessage"));
            PinOperationCompleted?.Invoke();
        }
        else
        {
            var title = isNew ? LocalizationService.Get("Pin.Dialog.SetFailedTitle") : LocalizationService.Get("Pin.Dialog.ChangeFailedTitle");
            var userMsg = PinFailureUserMessage(result);
            StatusMessage = $"✗ {userMsg}";
            IsStatusSuccess = false;
            // An empty technical detail is passed as null to the error dialog.
            _dialog.ShowError(title, userMsg,
                string.IsNullOrEmpty(result.TechnicalDetail) ? null : result.TechnicalDetail);

            // 失败后尝试更新重试计数（UX 启发式，非设备固件指令）
            if (HasPin && RetryCount.HasValue && RetryCount > 0)
                RetryCount--;
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: an empty new PIN shows nothing, then too
    /// short, then too long, then mismatch; e.g. with minimum 4, typing "12" reports too short even
    /// if the confirm PIN differs.
    /// </summary>
    private void Validate()
    {
        if (_newPinText.IsEmpty)
        {
            ValidationMessage = "";
            HasValidationError = false;
            return;
        }

        if (_newPinText.Length < MinPinLength)
        {
            ValidationMessage = LocalizationService.Format("Pin.Validation.TooShort", MinPinLength, _newPinText.Length);
            HasValidationError = true;
            return;
        }

        if (_newPinText.Length > MaxPinLength)
        {
            ValidationMessage = LocalizationService.Format("Pin.Validation.TooLong", MaxPinLength, _newPinText.Length);
            HasValidationError = true;
            return;
        }

        // A mismatch is only reported once something has been typed into the confirm box.
        if (!_confirmPinText.IsEmpty && !_newPinText.SequenceEqual(_confirmPinText))
        {
            ValidationMessage = LocalizationService.Get("Pin.Validation.Mismatch");
            HasValidationError = true;
            return;
        }

        ValidationMessage = "";
        HasValidationError = false;
    }

    /// <summary>
    /// Maps the service error to a localized user message, falling back to a generic message for
    /// any error not listed.
    /// </summary>
    private static string PinFailureUserMessage(FidoResult result)
    {
        // PinAuthBlocked (a wrong PIN) and PinRequired share the invalid-PIN message with PinInvalid.
        return result.Error switch
        {
            FidoNativeError.PinInvalid
                or FidoNativeError.PinAuthBlocked
                or FidoNativeError.PinRequired
                => LocalizationService.Get("Pin.Error.Invalid"),
            FidoNativeError.PinBlocked
                => LocalizationService.Get("Pin.Error.Blocked"),
            FidoNativeError.PinPolicyViolation
                => LocalizationService.Get("Pin.Error.PolicyViolation"),
            FidoNativeError.ActionTimeout
                => LocalizationService.Get("Pin.Error.Timeout"),
            _ => LocalizationService.Get("Pin.Error.Generic"),
        };
    }
}
