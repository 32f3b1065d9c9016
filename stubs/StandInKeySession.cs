// Stand-in for libfido2's open fido_dev_t on a USB FIDO2 key (FidoDeviceSession in 002): answers
// the calls the project makes with libfido2's codes, against a StandInKey.
using TalriTia.Native;
using TalriTia.Native.Interop;
using TalriTia.Native.Security;

namespace TalriTia.Stubs;

/// <summary>
/// An open session on a stand-in key. Like fido_dev_has_pin, HasPin is read when the session
/// opens. Touch and PIN calls answer at once.
/// </summary>
internal sealed class StandInKeySession : IFidoDeviceSession
{
    private readonly StandInKey _key;

    public StandInKeySession(StandInKey key)
    {
        _key = key;
        HasPin = key.HasPin;
    }

    public bool IsFido2 => true;
    public bool IsWinHello => false;
    public bool SupportsCredman => true;
    public bool SupportsPin => true;
    public bool HasPin { get; }
    public bool SupportsUv => false;

    public CborInfo GetCborInfo() => _key.GetInfo();

    public int SetPin(SecurePin newPin, SecurePin? oldPin) => _key.SetPin(newPin, oldPin);

    public int GetRetryCount(out int retries)
    {
        retries = _key.Retries;
        return FidoConstants.FIDO_OK;
    }

    public int GetCredmanMetadata(SecurePin pin, out long existing, out long remaining) =>
        _key.GetCredsMetadata(pin, out existing, out remaining);

    public (int Rc, List<(string Id, string Name)> Rps) EnumerateRps(SecurePin pin) => _key.EnumerateRps(pin);

    public (int Rc, List<RkData> Rks) EnumerateRks(string rpId, SecurePin pin) => _key.EnumerateRks(rpId, pin);

    public int DeleteCredential(byte[] credentialId, SecurePin pin) => _key.DeleteCredential(credentialId, pin);

    public int RenameCredential(byte[] credentialId, byte[] userId, string userName, string newDisplayName,
        SecurePin pin) => _key.RenameCredential(credentialId, userId, userName, newDisplayName, pin);

    public int Reset(int timeoutMs, CancellationToken ct = default) => _key.Reset(ct);

    public int WaitForTouch(int timeoutMs, CancellationToken ct = default) => _key.WaitForTouch(ct);

    public void CancelPending() => throw new NotSupportedException();

    public int GetAssertion(AssertionRequest request, out IReadOnlyList<AssertionResult> results,
        CancellationToken ct = default) => throw new NotSupportedException();

    public void Dispose()
    {
    }
}
