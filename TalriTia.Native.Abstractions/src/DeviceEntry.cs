namespace TalriTia.Native;

/// <summary>
/// One entry of the device manifest. VendorId and ProductId are libfido2's int16 values.
/// </summary>
public sealed record DeviceEntry(
    string Path,
    string ProductName,
    string Manufacturer,
    short VendorId,
    short ProductId);
