/*
 * Wraps one FidoDeviceInfo for display in a device list, reading its names and capabilities
 * through on every access and turning PIN support, biometrics and protocol into localized labels,
 * a PIN status color and an optional warning. IsSelected is the only state stored on the item
 * itself; the list view model sets it when it changes the selection. When the language changes,
 * the item raises PropertyChanged for its localized text so bindings read it again, either from
 * its own weak subscription or when the list calls NotifyLanguageChanged.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriTia.App.Services;
using TalriTia.Core.Models;

namespace TalriTia.App.ViewModels;

public sealed partial class DeviceItemViewModel : ObservableObject
{
    /// <summary>
    /// Set by the list view model's selection methods; the generated property raises change
    /// notification so the row can update its highlight.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public FidoDeviceInfo Device { get; }

    public string DisplayName => Device.DisplayName;
    public string Manufacturer => Device.Manufacturer;
    public string Path => Device.Path;
    public bool IsFido2 => Device.IsFido2;
    public bool SupportsCredman => Device.Capabilities.SupportsCredman;
    public bool HasPin => Device.Capabilities.HasPin;
    public bool SupportsPin => Device.Capabilities.SupportsPin;
    public bool SupportsBiometrics => Device.Capabilities.SupportsBiometrics;
    public int MinPinLength => Device.Capabilities.MinPinLength;
    public int MaxPinLength => Device.Capabilities.MaxPinLength;
    public string CtapVersion => Device.Capabilities.CtapVersion;
    /// <summary>
    /// True when any of the three names contains either brand substring, ignoring case; null or
    /// empty names never match.
    /// </summary>
    public bool IsEvnoVikProduct =>
        IsBrandName(DisplayName) || IsBrandName(Manufacturer) || IsBrandName(Device.ProductName);
    public bool SupportsU2f => true;
    /// <summary>
    /// Matches by vendor id first, then falls back to "YubiKey" in the display name, ignoring case.
    /// </summary>
    public bool IsYubiKey => Device.VendorId == 0x1050 ||
                             Device.DisplayName.Contains("YubiKey", StringComparison.OrdinalIgnoreCase);
    public string DeviceIcon => "🔑";

    /// <summary>
    /// Unsupported is checked first, so a device that reports HasPin but not SupportsPin still
    /// shows the unsupported label.
    /// </summary>
    public string PinStatusLabel => !SupportsPin
        ? LocalizationService.Get("Pin.Unsupported")
        : HasPin
            ? LocalizationService.Get("Pin.Configured")
            : LocalizationService.Get("Pin.NotConfigured");

    public string CapSecurityTitle => SupportsBiometrics
        ? LocalizationService.Get("Cap.BioPinTitle")
        : LocalizationService.Get("Cap.PinTitle");

    public string CapSecurityDesc => SupportsBiometrics
        ? LocalizationService.Get("Cap.BioPinDesc")
        : LocalizationService.Get("Cap.PinDesc");

    /// <summary>
    /// The color follows the same three cases, in the same order, as PinStatusLabel.
    /// </summary>
    public string PinStatusColor => !SupportsPin ? "#9E9E9E" : (HasPin ? "#1F8A65" : "#E65100");

    /// <summary>
    /// FIDO2 devices pass CtapVersion as the single argument to the localized format; other devices
    /// get a fixed U2F text.
    /// </summary>
    public string CapabilitySummary => IsFido2
        ? string.Format(LocalizationService.Get("DeviceInfo.ProtocolSummary"), CtapVersion)
        : LocalizationService.Get("DeviceInfo.ProtocolU2f");

    /// <summary>
    /// Only non-FIDO2 devices get a warning; HasWarning is derived from it, so the two always
    /// agree.
    /// </summary>
    public string? WarningText => IsFido2 ? null : LocalizationService.Get("Devices.U2fWarning");

    public bool HasWarning => WarningText is not null;

    /// <summary>
    /// Each item subscribes to the static LanguageChanged event itself, so its labels refresh even
    /// when no list forwards the change. The event holds the item weakly, so items of an old list
    /// can be collected; their handler leaves the event at the next change.
    /// </summary>
    public DeviceItemViewModel(FidoDeviceInfo device)
    {
        Device = device;

        // Only a weak reference is captured, so the static event does not keep this item alive;
        // the handler is declared before it is assigned so the lambda can remove itself.
        var item = new WeakReference<DeviceItemViewModel>(this);
        Action? handler = null;
        handler = () =>
        {
            if (item.TryGetTarget(out var target)) target.OnLanguageChanged();
            else LocalizationService.LanguageChanged -= handler;
        };
        LocalizationService.LanguageChanged += handler;
    }

    public void NotifyLanguageChanged() => OnLanguageChanged();

    /// <summary>
    /// Only the localized text properties are raised; the capability values and the color do not
    /// depend on the language.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(PinStatusLabel));
        OnPropertyChanged(nameof(WarningText));
        OnPropertyChanged(nameof(CapabilitySummary));
        OnPropertyChanged(nameof(CapSecurityTitle));
        OnPropertyChanged(nameof(CapSecurityDesc));
    }

    /// <summary>
    /// Null or empty input returns false before any substring test.
    /// </summary>
    internal static bool IsBrandName(string? s) =>
        !string.IsNullOrEmpty(s)
        && (s.Contains("EvnoVik", StringComparison.OrdinalIgnoreCase)
            || s.Contains("Galmetro", StringComparison.OrdinalIgnoreCase));
}
