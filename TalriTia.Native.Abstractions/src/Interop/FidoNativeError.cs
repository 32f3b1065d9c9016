/*
 * These are the categories FidoErrorMapper sorts libfido2 codes into. Only Ok has an explicit
 * value, and the rest count up from it, so inserting a member renumbers every later one; Unknown
 * is 23 now.
 */
namespace TalriTia.Native.Interop;

/// <summary>
/// 把 libfido2 底層錯誤碼整理為較友善的 C# 錯誤分類，方便服務層轉成使用者訊息。
/// </summary>
public enum FidoNativeError
{
    Ok = 0,
    DeviceDisconnected,
    InternalError,
    PinInvalid,
    PinBlocked,
    PinNotSet,
    PinRequired,
    PinAuthBlocked,
    PinPolicyViolation,
    PinTokenExpired,
    NotAllowed,
    ActionTimeout,
    Cancelled,
    Unsupported,
    NoCredentials,
    NotFound,
    InvalidCredential,
    KeyStoreFull,
    CredentialExcluded,
    UvBlocked,
    UvInvalid,
    NookkKeyBlocked,
    NookkKeyUnconfirmed,
    Unknown,
}
