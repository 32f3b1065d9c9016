namespace TalriTia.Core.Models;

/// <summary>
/// A connected key as the manifest names it. A struct, so default has a null Path and stands for
/// "no device".
/// </summary>
public readonly record struct FidoDeviceIdentity(string Path, short VendorId, short ProductId);
