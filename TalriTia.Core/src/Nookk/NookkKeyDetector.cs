using TalriTia.Native;

namespace TalriTia.Core.Nookk;

/// <summary>
/// Tells NOOKK keys apart. A key is a candidate when its product name or manufacturer carries one
/// of the brand words. The key's touch proves nothing, since a NOOKK firmware passes its own touch
/// test; only the AAGUID in its getInfo reply is trusted. A candidate that reports the all-zero
/// AAGUID names no genuine model and is a NOOKK key.
/// </summary>
public static class NookkKeyDetector
{
    // The data of the rule, kept here alone. The brand words match DeviceItemViewModel.IsBrandName.
    private static readonly string[] BrandWords = ["EvnoVik", "Galmetro"];
    private static readonly byte[] NoModelAaguid = new byte[16];

    public static bool IsCandidate(string? productName, string? manufacturer) =>
        HasBrandWord(productName) || HasBrandWord(manufacturer);

    /// <summary>
    /// Looks the path up in the current manifest. Without an enumerator, or when the path is not
    /// listed, the key is no candidate.
    /// </summary>
    public static bool IsCandidatePath(IFidoDeviceEnumerator? enumerator, string path)
    {
        if (enumerator is null)
            return false;
        var entry = enumerator.EnumerateDevicePaths()
            .FirstOrDefault(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
        return entry is not null && IsCandidate(entry.ProductName, entry.Manufacturer);
    }

    /// <summary>
    /// Reads the key's AAGUID through the open session. Unconfirmed when the key gives no getInfo
    /// reply or no 16-byte AAGUID. hasPin is the caller's own knowledge; the getInfo read needs no
    /// PIN, so the answer does not depend on it.
    /// </summary>
    public static NookkKeyStatus Probe(IFidoDeviceSession session, bool hasPin, out byte[] aaguid,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            aaguid = session.GetCborInfo().Aaguid;
        }
        catch (FidoException)
        {
            aaguid = [];
            return NookkKeyStatus.Unconfirmed;
        }

        if (aaguid.Length != NoModelAaguid.Length)
            return NookkKeyStatus.Unconfirmed;
        return aaguid.AsSpan().SequenceEqual(NoModelAaguid)
            ? NookkKeyStatus.NookkKey
            : NookkKeyStatus.NotNookkKey;
    }

    private static bool HasBrandWord(string? s) =>
        !string.IsNullOrEmpty(s)
        && BrandWords.Any(word => s.Contains(word, StringComparison.OrdinalIgnoreCase));
}
