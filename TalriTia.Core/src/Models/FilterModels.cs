namespace TalriTia.Core.Models;

/// <summary>Basic device descriptor.</summary>
public sealed record FidoDeviceInfo(
    string Path,
    string? ProductName,
    string? Manufacturer,
    short VendorId,
    short ProductId,
    bool IsFido2,
    DeviceCapabilities? Capabilities,
    bool IsUnchecked = false)
{
    /// <summary>
    /// Whitespace-only product names count as missing, so the device path is shown instead.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(ProductName) ? ProductName! : Path;
}

/// <summary>Everything the device reports about what it supports.</summary>
public sealed record DeviceCapabilities(
    bool SupportsCredman,
    bool SupportsPin,
    bool HasPin,
    int MaxPinLength,
    int MinPinLength,
    int? RetryRemaining,
    long? StorageRk,
    string CtapVersion = "CTAP2",
    bool SupportsBiometrics = false);

/// <summary>Identifies a relying party a resident credential is attached to.</summary>
public sealed record RelyingParty(string Id, string? Name)
{
    /// <summary>
    /// A blank or whitespace-only Name shows just the Id; otherwise both, e.g. Name "Example" and
    /// Id "example.com" give "Example (example.com)".
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Name) ? $"{Name} ({Id})" : Id;
}

/// <summary>A resident (discoverable) credential enumerated from the device.</summary>
public sealed record ResidentCredential(
    byte[] CredentialId,
    string RpId,
    string? UserName,
    string? DisplayName,
    byte[]? UserId)
{
    /// <summary>
    /// Uppercase hex with two characters per byte and no separators, e.g. bytes 0x0A, 0xFF give
    /// "0AFF".
    /// </summary>
    public string CredentialIdHex => Convert.ToHexString(CredentialId);
    public string UserIdHex => Convert.ToHexString(UserId ?? []);
}

/// <summary>Aggregate summary.</summary>
public sealed record CredentialMetadata(long ExistingCount, long RemainingSlots);

/// <summary>Combined overview shown in the UI.</summary>
public sealed record CredentialOverview(
    CredentialMetadata? Metadata,
    IReadOnlyList<RelyingParty> RelyingParties);
