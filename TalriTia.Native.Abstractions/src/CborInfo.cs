namespace TalriTia.Native;

/// <summary>
/// What the authenticator's getInfo reply says. MaxPinLength 0 means not reported; RkRemaining
/// below 0 means not reported. Aaguid is the 16 bytes the key reports, or empty when it gave none.
/// </summary>
public sealed record CborInfo(
    int MaxPinLength,
    int MinPinLength,
    long RkRemaining,
    string CtapVersion,
    bool IndicatesBiometrics,
    byte[] Aaguid);
