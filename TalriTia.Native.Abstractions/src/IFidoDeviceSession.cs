/*
 * Describes one opened FIDO device: capability flags, CBOR info, then PIN, credential-management,
 * reset, touch and assertion calls. Int results are libfido2 codes, which FidoErrorMapper.Map
 * turns into a category and a user message.
 */
using TalriTia.Native.Security;

namespace TalriTia.Native;

/// <summary>
/// 對單一已開啟的 FIDO 裝置 session 提供的所有操作。
/// 回傳 int 的方法一律回傳 libfido2 的錯誤碼。
/// </summary>
public interface IFidoDeviceSession : IDisposable
{
    bool IsFido2 { get; }
    bool IsWinHello { get; }
    bool SupportsCredman { get; }
    bool SupportsPin { get; }
    bool HasPin { get; }
    bool SupportsUv { get; }

    CborInfo GetCborInfo();

    int SetPin(SecurePin newPin, SecurePin? oldPin);
    int GetRetryCount(out int retries);

    /// <summary>
    /// Each credential-management call takes the PIN. Results come back through out parameters, or
    /// as a tuple whose Rc holds the libfido2 code.
    /// </summary>
    int GetCredmanMetadata(SecurePin pin, out long existing, out long remaining);
    (int Rc, List<(string Id, string Name)> Rps) EnumerateRps(SecurePin pin);
    (int Rc, List<RkData> Rks) EnumerateRks(string rpId, SecurePin pin);
    int DeleteCredential(byte[] credentialId, SecurePin pin);
    int RenameCredential(byte[] credentialId, byte[] userId, string userName, string newDisplayName, SecurePin pin);

    int Reset(int timeoutMs, CancellationToken ct = default);
    void CancelPending();
    int WaitForTouch(int timeoutMs, CancellationToken ct = default);
    int GetAssertion(AssertionRequest request, out IReadOnlyList<AssertionResult> results, CancellationToken ct = default);
}
