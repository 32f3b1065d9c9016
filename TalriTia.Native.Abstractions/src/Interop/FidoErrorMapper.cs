/*
 * Turns a libfido2 return code into a FidoNativeError category and then into a Traditional Chinese
 * user message. ToNativeError folds many codes into fewer categories, and ToUserMessage picks text
 * from the category alone. Map runs the two in that order. Both steps are stateless switches, so
 * the same code always yields the same pair.
 */
namespace TalriTia.Native.Interop;

/// <summary>
/// 將 libfido2 回傳的整數碼映成 UI 可用的安全狀態與繁中訊息。
/// </summary>
public static class FidoErrorMapper
{
    /// <summary>把 libfido2 錯誤碼轉成 <see cref="FidoNativeError"/> 分類。</summary>
    public static FidoNativeError ToNativeError(int code)
    {
        // Codes without an arm fall to Unknown, e.g. INVALID_PARAM, CHANNEL_BUSY, LIMIT_EXCEEDED
        // and both user-presence codes (-8, 59). A new category needs an arm here and a message in
        // ToUserMessage. Transport and CBOR failures all count as a disconnect, so the user only
        // sees a reconnect prompt.
        return code switch
        {
            FidoConstants.FIDO_OK => FidoNativeError.Ok,

            FidoConstants.FIDO_ERR_TX or
            FidoConstants.FIDO_ERR_RX or
            FidoConstants.FIDO_ERR_RX_NOT_CBOR or
            FidoConstants.FIDO_ERR_RX_INVALID_CBOR => FidoNativeError.DeviceDisconnected,

            FidoConstants.FIDO_ERR_PIN_INVALID => FidoNativeError.PinInvalid,
            FidoConstants.FIDO_ERR_PIN_BLOCKED => FidoNativeError.PinBlocked,
            FidoConstants.FIDO_ERR_PIN_NOT_SET => FidoNativeError.PinNotSet,
            FidoConstants.FIDO_ERR_PIN_REQUIRED => FidoNativeError.PinRequired,
            FidoConstants.FIDO_ERR_PIN_AUTH_BLOCKED or
            FidoConstants.FIDO_ERR_PIN_AUTH_INVALID => FidoNativeError.PinAuthBlocked,
            FidoConstants.FIDO_ERR_PIN_POLICY_VIOLATION => FidoNativeError.PinPolicyViolation,
            FidoConstants.FIDO_ERR_PIN_TOKEN_EXPIRED => FidoNativeError.PinTokenExpired,

            FidoConstants.FIDO_ERR_NOT_ALLOWED or
            FidoConstants.FIDO_ERR_OPERATION_DENIED => FidoNativeError.NotAllowed,
            FidoConstants.FIDO_ERR_ACTION_TIMEOUT or
            FidoConstants.FIDO_ERR_USER_ACTION_TIMEOUT => FidoNativeError.ActionTimeout,
            FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL => FidoNativeError.Cancelled,
            FidoConstants.FIDO_ERR_UNSUPPORTED_OPTION or
            FidoConstants.FIDO_ERR_UNSUPPORTED_ALGORITHM => FidoNativeError.Unsupported,
            FidoConstants.FIDO_ERR_NO_CREDENTIALS => FidoNativeError.NoCredentials,

            FidoConstants.FIDO_ERR_NOTFOUND => FidoNativeError.NotFound,

            FidoConstants.FIDO_ERR_INVALID_CREDENTIAL => FidoNativeError.InvalidCredential,
            FidoConstants.FIDO_ERR_KEY_STORE_FULL => FidoNativeError.KeyStoreFull,
            FidoConstants.FIDO_ERR_CREDENTIAL_EXCLUDED => FidoNativeError.CredentialExcluded,
            FidoConstants.FIDO_ERR_UV_BLOCKED => FidoNativeError.UvBlocked,
            FidoConstants.FIDO_ERR_UV_INVALID => FidoNativeError.UvInvalid,
            FidoConstants.FIDO_ERR_INTERNAL => FidoNativeError.InternalError,

            _ => FidoNativeError.Unknown,
        };
    }

    /// <summary>給使用者看的繁中訊息（不含任何敏感細節）。</summary>
    public static string ToUserMessage(FidoNativeError error)
    {
        // Ok gives an empty string, not a message. Unknown, any other value without an arm here,
        // and any int cast outside the enum all fall to the default text, which points to the
        // technical details. Each category has one fixed text. PIN_AUTH_INVALID (51) and
        // PIN_AUTH_BLOCKED (52) are both folded into PinAuthBlocked by ToNativeError, so either
        // one gets the replug prompt.
        return error switch
        {
            FidoNativeError.Ok => string.Empty,
            FidoNativeError.DeviceDisconnected => "無法與裝置通訊，請確認金鑰已確實插入，然後重試。",
            FidoNativeError.PinInvalid => "PIN 輸入不正確",
            FidoNativeError.PinBlocked => "PIN 已鎖定（嘗試次數過多），裝置需要重置才能繼續使用。",
            FidoNativeError.PinNotSet => "此裝置尚未設定 PIN，請先至「PIN 管理」頁設定。",
            FidoNativeError.PinRequired => "此操作需要 PIN，請先輸入 PIN。",
            FidoNativeError.PinAuthBlocked => "PIN 驗證暫時封鎖，請重新插拔裝置後再試。",
            FidoNativeError.PinPolicyViolation => "新 PIN 不符合裝置的複雜度要求（長度或字元限制）。",
            FidoNativeError.PinTokenExpired => "PIN 工作階段已過期，請重新輸入 PIN。",

            FidoNativeError.NotAllowed =>
                "操作被裝置拒絕。若要重置，請在插入後 5 秒內立即執行，並按下實體按鈕。",
            FidoNativeError.ActionTimeout =>
                "觸碰確認已逾時。\n請於 10 秒內重試並觸碰金鑰。",
            FidoNativeError.Cancelled => "操作已取消。",
            FidoNativeError.Unsupported => "此裝置不支援此功能。",
            FidoNativeError.NoCredentials => "此 Relying Party 下沒有任何憑證。",

            FidoNativeError.NotFound => "找不到指定項目，可能已被刪除或不存在。",

            FidoNativeError.InvalidCredential => "憑證無效或已損毀。",
            FidoNativeError.KeyStoreFull => "裝置儲存空間已滿，請先刪除部分憑證。",
            FidoNativeError.CredentialExcluded => "此憑證已存在於裝置，無法重複建立。",
            FidoNativeError.UvBlocked => "使用者驗證（生物辨識）已鎖定，請聯絡裝置製造商。",
            FidoNativeError.UvInvalid => "使用者驗證（生物辨識）失敗。",
            FidoNativeError.InternalError => "裝置回傳內部錯誤，請重新插拔後再試。",

            _ => "發生未知錯誤，請查看下方技術詳情。",
        };
    }

    /// <summary>一次取得分類與使用者訊息。</summary>
    public static (FidoNativeError Error, string Message) Map(int code)
    {
        // Worked cases: Map(49) gives PinInvalid with "PIN 輸入不正確". Map(-3) gives
        // DeviceDisconnected with the reconnect text. Map(6) has no arm, so it gives Unknown with
        // the generic text.
        FidoNativeError error = ToNativeError(code);
        // The raw code is not in the returned tuple. A caller that shows technical details, for
        // example with CtapStatusNames.Format, must keep the code itself.
        return (error, ToUserMessage(error));
    }
}
