namespace TalriTia.Native.Diagnostics;

/// <summary>把 libfido2 回傳碼（FIDO_* / CTAP2_ERR_*）轉成人類可讀名稱，供除錯日誌顯示。</summary>
public static class CtapStatusNames
{
    /// <summary>
    /// Any int is accepted. Codes without an arm come back as UNKNOWN_STATUS(0x..) instead of
    /// throwing, so log calls never fail on an unexpected rc.
    /// </summary>
    public static string Name(int code)
    {
        // Hex keys are the same numbers as the decimal FidoConstants values (0x31 = 49 =
        // FIDO_ERR_PIN_INVALID), and the two tables must change together. Negative keys are the
        // library's own codes.
        return code switch
        {
            0x00 => "FIDO_OK / CTAP2_OK",
            -1 => "FIDO_ERR_TX",
            -2 => "FIDO_ERR_RX",
            -3 => "FIDO_ERR_RX_NOT_CBOR",
            -4 => "FIDO_ERR_RX_INVALID_CBOR",
            -5 => "FIDO_ERR_INVALID_PARAM",
            0x06 => "CTAP1_ERR_CHANNEL_BUSY",
            -8 => "FIDO_ERR_USER_PRESENCE_REQUIRED",
            -9 => "FIDO_ERR_INTERNAL",
            0x11 => "CTAP2_ERR_CBOR_UNEXPECTED_TYPE",
            0x12 => "CTAP2_ERR_INVALID_CBOR",
            0x14 => "CTAP2_ERR_MISSING_PARAMETER",
            0x15 => "CTAP2_ERR_LIMIT_EXCEEDED",
            0x16 => "CTAP2_ERR_UNSUPPORTED_EXTENSION",
            0x19 => "CTAP2_ERR_CREDENTIAL_EXCLUDED",
            0x21 => "CTAP2_ERR_PROCESSING",
            0x22 => "CTAP2_ERR_INVALID_CREDENTIAL",
            0x23 => "CTAP2_ERR_USER_ACTION_PENDING",
            0x24 => "CTAP2_ERR_OPERATION_PENDING",
            0x25 => "CTAP2_ERR_NO_OPERATIONS",
            0x26 => "CTAP2_ERR_UNSUPPORTED_ALGORITHM",
            0x27 => "CTAP2_ERR_OPERATION_DENIED",
            0x28 => "CTAP2_ERR_KEY_STORE_FULL",
            0x29 => "CTAP2_ERR_NOT_BUSY",
            0x2A => "CTAP2_ERR_NO_OPERATION_PENDING",
            0x2B => "CTAP2_ERR_UNSUPPORTED_OPTION",
            0x2C => "CTAP2_ERR_INVALID_OPTION",
            0x2D => "CTAP2_ERR_KEEPALIVE_CANCEL",
            0x2E => "CTAP2_ERR_NO_CREDENTIALS",
            0x2F => "CTAP2_ERR_USER_ACTION_TIMEOUT",
            0x30 => "CTAP2_ERR_NOT_ALLOWED",
            0x31 => "CTAP2_ERR_PIN_INVALID",
            0x32 => "CTAP2_ERR_PIN_BLOCKED",
            0x33 => "CTAP2_ERR_PIN_AUTH_INVALID",
            0x34 => "CTAP2_ERR_PIN_AUTH_BLOCKED",
            0x35 => "CTAP2_ERR_PIN_NOT_SET",
            0x36 => "CTAP2_ERR_PIN_REQUIRED",
            0x37 => "CTAP2_ERR_PIN_POLICY_VIOLATION",
            0x38 => "CTAP2_ERR_PIN_TOKEN_EXPIRED",
            0x39 => "CTAP2_ERR_REQUEST_TOO_LARGE",
            0x3A => "CTAP2_ERR_ACTION_TIMEOUT",
            0x3B => "CTAP2_ERR_UP_REQUIRED",
            0x3C => "CTAP2_ERR_UV_BLOCKED",
            0x3F => "CTAP2_ERR_UV_INVALID",
            -10 => "FIDO_ERR_NOTFOUND",
            _ => $"UNKNOWN_STATUS(0x{code:X2})",
        };
    }

    /// <summary>格式化成 "0x06 (6) CTAP1_ERR_CHANNEL_BUSY" 形式。</summary>
    public static string Format(int code)
    {
        // Negative codes are printed only in decimal, because X2 on a negative int prints all 32
        // bits: -1 would show as 0xFFFFFFFF. So Format(-10) gives "-10 (FIDO_ERR_NOTFOUND)", while
        // Format(49) gives "0x31 (49) CTAP2_ERR_PIN_INVALID".
        if (code < 0)
        {
            return $"{code} ({Name(code)})";
        }

        return $"0x{code:X2} ({code}) {Name(code)}";
    }
}
