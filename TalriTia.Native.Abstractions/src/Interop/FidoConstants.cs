/*
 * Holds the numeric libfido2 values the native layer shares: status codes, the debug flag, UV mode
 * bits, option flags and a device cap. Negative codes are the library's own. Positive codes are
 * written in decimal and equal the hex keys in CtapStatusNames (49 = 0x31), so the two tables must
 * change together.
 */
namespace TalriTia.Native.Interop;

public static class FidoConstants
{
    // 錯誤碼
    public const int FIDO_OK = 0;
    public const int FIDO_ERR_TX = -1;
    public const int FIDO_ERR_RX = -2;
    public const int FIDO_ERR_RX_NOT_CBOR = -3;
    public const int FIDO_ERR_RX_INVALID_CBOR = -4;
    public const int FIDO_ERR_INVALID_PARAM = -5;
    /// <summary>
    /// Positive, unlike the other transport-level names around it. CtapStatusNames shows 6 as
    /// CTAP1_ERR_CHANNEL_BUSY, and ToNativeError has no arm for it, so it maps to Unknown.
    /// </summary>
    public const int FIDO_ERR_CHANNEL_BUSY = 6;
    public const int FIDO_ERR_USER_PRESENCE_REQUIRED = -8;
    public const int FIDO_ERR_INTERNAL = -9;
    public const int FIDO_ERR_CBOR_UNEXPECTED_TYPE = 17;
    public const int FIDO_ERR_INVALID_CBOR = 18;
    public const int FIDO_ERR_MISSING_PARAMETER = 20;
    public const int FIDO_ERR_LIMIT_EXCEEDED = 21;
    public const int FIDO_ERR_UNSUPPORTED_EXTENSION = 22;
    public const int FIDO_ERR_CREDENTIAL_EXCLUDED = 25;
    public const int FIDO_ERR_PROCESSING = 33;
    public const int FIDO_ERR_INVALID_CREDENTIAL = 34;
    public const int FIDO_ERR_USER_ACTION_PENDING = 35;
    public const int FIDO_ERR_OPERATION_PENDING = 36;
    public const int FIDO_ERR_NO_OPERATIONS = 37;
    public const int FIDO_ERR_UNSUPPORTED_ALGORITHM = 38;
    public const int FIDO_ERR_OPERATION_DENIED = 39;
    public const int FIDO_ERR_KEY_STORE_FULL = 40;
    public const int FIDO_ERR_NOT_BUSY = 41;
    public const int FIDO_ERR_NO_OPERATION_PENDING = 42;
    public const int FIDO_ERR_UNSUPPORTED_OPTION = 43;
    public const int FIDO_ERR_INVALID_OPTION = 44;
    public const int FIDO_ERR_KEEPALIVE_CANCEL = 45;
    public const int FIDO_ERR_NO_CREDENTIALS = 46;
    public const int FIDO_ERR_USER_ACTION_TIMEOUT = 47;
    public const int FIDO_ERR_NOT_ALLOWED = 48;
    public const int FIDO_ERR_PIN_INVALID = 49;
    public const int FIDO_ERR_PIN_BLOCKED = 50;
    public const int FIDO_ERR_PIN_AUTH_INVALID = 51;
    public const int FIDO_ERR_PIN_AUTH_BLOCKED = 52;
    public const int FIDO_ERR_PIN_NOT_SET = 53;
    public const int FIDO_ERR_PIN_REQUIRED = 54;
    public const int FIDO_ERR_PIN_POLICY_VIOLATION = 55;
    public const int FIDO_ERR_PIN_TOKEN_EXPIRED = 56;
    public const int FIDO_ERR_REQUEST_TOO_LARGE = 57;
    public const int FIDO_ERR_ACTION_TIMEOUT = 58;
    public const int FIDO_ERR_UP_REQUIRED = 59;
    public const int FIDO_ERR_UV_BLOCKED = 60;
    /// <summary>
    /// The values jump from 60 to 63 here; 63 is 0x3F, which is also the last hex key in
    /// CtapStatusNames.
    /// </summary>
    public const int FIDO_ERR_UV_INVALID = 63;
    /// <summary>
    /// Has the same value as FIDO_ERR_TX, so one switch cannot list both as arms. ToNativeError
    /// uses FIDO_ERR_TX and counts -1 as a disconnect.
    /// </summary>
    public const int FIDO_ERR_ERR = -1;
    public const int FIDO_ERR_NOTFOUND = -10;

    // fido_dev_set_debug 旗標
    public const int FIDO_DEBUG = 0x01;

    // fido_dev_supports_uv 參數 UV mode 常數
    public const ulong FIDO_UV_MODE_FP = 2UL;
    public const ulong FIDO_UV_MODE_VOICE = 8UL;
    public const ulong FIDO_UV_MODE_FACE = 16UL;
    public const ulong FIDO_UV_MODE_EYE = 64UL;
    public const ulong FIDO_UV_MODE_HAND = 256UL;
    /// <summary>
    /// The union of the five modes above: 2|8|16|64|256 = 346. ANDing a mode value with this mask
    /// is nonzero if any one of those biometric bits is set.
    /// </summary>
    public const ulong FIDO_UV_MODE_BIOMETRIC = FIDO_UV_MODE_FP | FIDO_UV_MODE_VOICE
                                              | FIDO_UV_MODE_FACE | FIDO_UV_MODE_EYE
                                              | FIDO_UV_MODE_HAND;

    // Custom options 旗標
    public const int FIDO_OPT_OMIT = 0;
    public const int FIDO_OPT_FALSE = 1;
    public const int FIDO_OPT_TRUE = 2;

    // 最大裝置數
    public const int FIDO_MAX_DEVICES = 64;
}
