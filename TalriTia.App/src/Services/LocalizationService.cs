/*
 * Keeps every UI text as a zh-TW and en-US pair and serves the current language in two ways:
 * direct lookups for code that builds messages, and a copy of the whole table in
 * Application.Current.Resources for XAML. Toggle flips the language, rewrites that copy, then
 * raises LanguageChanged so code holding strings it got from Get or Format can rebuild them.
 * Native FIDO errors take their own path: zh-TW text comes from FidoErrorMapper, and English text
 * comes from a switch in this class. Current and the event are static and shared by the whole
 * process, and nothing here synchronizes access to them.
 */
using System.Windows;
using TalriTia.Native.Interop;

namespace TalriTia.App.Services;

/// <summary>
/// The App's texts in zh-TW and en-US. The current table is also written into the application's
/// resources (string by key), so views follow a toggle through {DynamicResource Key}.
/// </summary>
public static class LocalizationService
{
    /// <summary>Each key with its zh-TW and en-US text.</summary>
    private static readonly Dictionary<string, (string ZhTw, string EnUs)> Texts = new()
    {
        // ── Status bar and device list ──
        ["Status.Ready"] = ("就緒", "Ready"),
        ["Status.Selected"] = ("已選擇：{0}", "Selected: {0}"),
        ["Status.Connected"] = ("已連接 {0} 把安全金鑰", "{0} security key(s) connected"),
        ["Status.NoDevices"] = ("未偵測到安全金鑰", "No security key found"),
        ["Status.NotScanned"] = ("尚未掃描裝置", "Not scanned yet"),
        ["Status.Scanning"] = ("正在掃描裝置…", "Scanning for keys…"),
        ["Status.ScanCancelled"] = ("掃描已取消", "Scan cancelled"),
        ["Status.ScanFailed"] = ("掃描失敗", "Scan failed"),
        ["Devices.ScanFailedTitle"] = ("掃描失敗", "Scan failed"),
        ["Devices.ScanFailedMessage"] = ("無法列出安全金鑰，請重新插拔金鑰後再試。",
            "Could not list the security keys. Re-insert the key and try again."),
        ["Devices.U2fWarning"] = ("此裝置僅支援 U2F（FIDO1），無法使用 PIN 與憑證管理功能。",
            "This key supports U2F (FIDO1) only; PIN and credential management are not available."),
        ["DeviceInfo.ProtocolSummary"] = ("支援 FIDO2（{0}）", "Supports FIDO2 ({0})"),
        ["DeviceInfo.ProtocolU2f"] = ("僅支援 U2F（FIDO1）", "U2F (FIDO1) only"),
        ["Cap.PinTitle"] = ("PIN 保護", "PIN protection"),
        ["Cap.PinDesc"] = ("此金鑰以 PIN 進行使用者驗證。", "This key verifies the user with a PIN."),
        ["Cap.BioPinTitle"] = ("生物辨識 + PIN", "Biometrics + PIN"),
        ["Cap.BioPinDesc"] = ("此金鑰支援指紋等生物辨識，並以 PIN 作為備援。",
            "This key supports biometrics such as fingerprints, with a PIN as fallback."),
        ["Pin.Unsupported"] = ("不支援 PIN", "PIN not supported"),
        ["Pin.Configured"] = ("已設定 PIN", "PIN set"),
        ["Pin.NotConfigured"] = ("尚未設定 PIN", "No PIN set"),
        ["Nookk.Blocked.Message"] = ("此金鑰經判定為 NOOKK 金鑰，已封鎖操作。",
            "This key was identified as a NOOKK key and is blocked."),

        // ── Touch gate ──
        ["Touch.Prompt"] = ("請觸碰安全金鑰，確認金鑰在您手上。", "Touch your security key to confirm it is in your hands."),
        ["Touch.TimeoutStatus"] = ("觸碰驗證逾時，請按「重試」後觸碰金鑰。", "The touch check timed out. Press Retry and touch the key."),
        ["Touch.TimeoutTitle"] = ("觸碰驗證逾時", "Touch check timed out"),
        ["Touch.TimeoutMessage"] = ("時間內未偵測到觸碰。請按「重試」後觸碰金鑰。",
            "No touch was detected in time. Press Retry, then touch the key."),
        ["Touch.FailedTitle"] = ("觸碰驗證失敗", "Touch check failed"),
        ["Touch.FailedMessage"] = ("觸碰驗證失敗，請重新插拔金鑰後按「重試」。",
            "The touch check failed. Re-insert the key and press Retry."),

        // ── PIN ──
        ["Pin.LengthHint"] = ("PIN 長度須符合裝置要求（{0} 至 {1} 個字元）。",
            "The PIN length must meet the key's requirement ({0} to {1} characters)."),
        ["Pin.SetTitle"] = ("設定 PIN", "Set PIN"),
        ["Pin.ChangeTitle"] = ("變更 PIN", "Change PIN"),
        ["Pin.RetryCount"] = ("剩餘嘗試次數：{0}", "Attempts left: {0}"),
        ["Pin.RetryQuerying"] = ("正在查詢剩餘嘗試次數…", "Checking the attempts left…"),
        ["Pin.Busy.Processing"] = ("處理中，如有需要請觸碰金鑰…", "Working — touch the key if asked…"),
        ["Pin.Error.Exception"] = ("✗ 操作失敗：{0}", "✗ The operation failed: {0}"),
        ["Pin.Status.SetSuccess"] = ("✓ PIN 已設定", "✓ PIN set"),
        ["Pin.Status.ChangeSuccess"] = ("✓ PIN 已變更", "✓ PIN changed"),
        ["Pin.Dialog.SetSuccessTitle"] = ("PIN 設定成功", "PIN set"),
        ["Pin.Dialog.SetSuccessMessage"] = ("已為此金鑰設定 PIN，請妥善保管。", "A PIN has been set for this key. Keep it safe."),
        ["Pin.Dialog.ChangeSuccessTitle"] = ("PIN 變更成功", "PIN changed"),
        ["Pin.Dialog.ChangeSuccessMessage"] = ("此金鑰的 PIN 已變更，請妥善保管。", "The PIN of this key has been changed. Keep it safe."),
        ["Pin.Dialog.SetFailedTitle"] = ("PIN 設定失敗", "Could not set the PIN"),
        ["Pin.Dialog.ChangeFailedTitle"] = ("PIN 變更失敗", "Could not change the PIN"),
        ["Pin.Error.Invalid"] = ("目前的 PIN 輸入不正確，請再試一次。", "The current PIN is incorrect. Please try again."),
        ["Pin.Error.Blocked"] = ("PIN 已鎖定（嘗試次數過多），裝置需要重置才能繼續使用。",
            "The PIN is blocked (too many attempts); the key must be reset before it can be used again."),
        ["Pin.Error.PolicyViolation"] = ("新 PIN 不符合裝置的複雜度要求（長度或字元限制）。",
            "The new PIN does not meet the key's requirements (length or characters)."),
        ["Pin.Error.Timeout"] = ("觸碰確認已逾時，請重試並觸碰金鑰。", "The touch confirmation timed out. Try again and touch the key."),
        ["Pin.Error.Generic"] = ("操作失敗，請查看下方技術詳情。", "The operation failed. See the technical details below."),
        ["Pin.Validation.TooShort"] = ("PIN 至少需要 {0} 個字元（目前 {1} 個）。", "The PIN needs at least {0} characters (now {1})."),
        ["Pin.Validation.TooLong"] = ("PIN 最多 {0} 個字元（目前 {1} 個）。", "The PIN may have at most {0} characters (now {1})."),
        ["Pin.Validation.Mismatch"] = ("兩次輸入的新 PIN 不一致。", "The two new PINs do not match."),

        // ── Credentials ──
        ["Cred.Rp.All"] = ("全部網站", "All sites"),
        ["Cred.NoName"] = ("（無名稱）", "(no name)"),
        ["Cred.NoDisplayName"] = ("（無顯示名稱）", "(no display name)"),
        ["Cred.Busy.Loading"] = ("正在讀取憑證…", "Reading the credentials…"),
        ["Cred.Busy.TouchDelete"] = ("正在刪除憑證，如有需要請觸碰金鑰…", "Deleting the credential — touch the key if asked…"),
        ["Cred.Busy.TouchRename"] = ("正在重新命名憑證，如有需要請觸碰金鑰…", "Renaming the credential — touch the key if asked…"),
        ["Cred.ConfirmDeleteTitle"] = ("刪除憑證", "Delete credential"),
        ["Cred.Empty"] = ("此金鑰上沒有任何憑證。", "There are no credentials on this key."),
        ["Cred.Error.IncorrectPin"] = ("PIN 不正確或無法使用，請確認後重新輸入。",
            "The PIN is incorrect or cannot be used. Check it and enter it again."),
        ["Cred.Error.LoadFailed"] = ("讀取憑證失敗", "Could not read the credentials"),
        ["Cred.Error.LoadFailedTitle"] = ("讀取憑證失敗", "Could not read the credentials"),
        ["Cred.Error.LoadFailedGeneric"] = ("讀取憑證時發生錯誤，請重新插拔金鑰後再試。",
            "An error occurred while reading the credentials. Re-insert the key and try again."),
        ["Cred.Error.Timeout"] = ("觸碰確認已逾時，請重試並觸碰金鑰。", "The touch confirmation timed out. Try again and touch the key."),
        ["Cred.RenameTitle"] = ("重新命名憑證", "Rename credential"),
        ["Cred.RenamePrompt"] = ("請輸入「{0}」的新顯示名稱：", "New display name for \"{0}\":"),
        ["Cred.Status.RenameUnchanged"] = ("名稱未變更。", "The name is unchanged."),
        ["Cred.Status.Renamed"] = ("✓ 已重新命名為「{0}」", "✓ Renamed to \"{0}\""),
        ["Cred.Status.RenameFailed"] = ("✗ 重新命名失敗：{0}", "✗ Rename failed: {0}"),
        ["Cred.Status.RenameError"] = ("✗ 重新命名時發生錯誤：{0}", "✗ Error while renaming: {0}"),
        ["Cred.Status.Deleted"] = ("✓ 已刪除 {0}", "✓ Deleted {0}"),
        ["Cred.Status.DeleteFailed"] = ("✗ 刪除失敗：{0}", "✗ Delete failed: {0}"),
        ["Cred.Status.DeleteError"] = ("✗ 刪除時發生錯誤：{0}", "✗ Error while deleting: {0}"),

        // ── Reset ──
        ["Reset.Status.Unplug"] = ("請現在拔除安全金鑰。", "Unplug the security key now."),
        ["Reset.Status.Replug"] = ("請將安全金鑰重新插入。", "Plug the security key back in."),
        ["Reset.Status.Touch"] = ("正在準備重置，請依指示觸碰金鑰…", "Preparing the reset — touch the key when asked…"),
        ["Reset.Progress.FirstTouch"] = ("請觸碰金鑰一次，確認這就是要重置的金鑰。", "Touch the key once to confirm it is the one to reset."),
        ["Reset.Progress.SecondTouch"] = ("請再觸碰金鑰一次，確認執行重置。", "Touch the key again to confirm the reset."),
        ["Reset.Status.Success"] = ("✓ 金鑰已重置", "✓ The key has been reset"),
        ["Reset.Success.Title"] = ("重置完成", "Reset complete"),
        ["Reset.Success.Message"] = ("金鑰已恢復出廠設定，所有憑證與 PIN 都已清除。",
            "The key is back to factory settings; all credentials and the PIN were erased."),
        ["Reset.Status.Failed"] = ("✗ 重置失敗：{0}", "✗ Reset failed: {0}"),
        ["Reset.Error.Title"] = ("重置失敗", "Reset failed"),
        ["Reset.Error.UnplugTimeout"] = ("等待拔除金鑰逾時，重置已中止。", "Timed out waiting for the key to be unplugged; the reset was stopped."),
        ["Reset.Error.ReplugTimeout"] = ("等待重新插入金鑰逾時，重置已中止。", "Timed out waiting for the key to be plugged back in; the reset was stopped."),
        ["Reset.Error.TouchTimeout"] = ("觸碰確認已逾時。重置須在插入後短時間內完成，請重新開始。",
            "The touch confirmation timed out. The reset must be done soon after plugging in; please start again."),
        ["Reset.Error.FailedOrTimedOut"] = ("重置失敗或已逾時。", "The reset failed or timed out."),
        ["Reset.Error.Exception"] = ("重置時發生錯誤：{0}", "An error occurred during the reset: {0}"),
        ["Reset.Error.NookkTitle"] = ("無法重置此金鑰", "This key cannot be reset"),
        ["Reset.Error.NookkKey"] = ("此金鑰經判定為 NOOKK 金鑰，已拒絕重置。",
            "This key was identified as a NOOKK key; the reset was refused."),
        ["Reset.Error.NookkUnconfirmed"] = ("無法確認此金鑰是否為 NOOKK 金鑰，已拒絕重置。請重新插拔後再試。",
            "Could not confirm whether this key is a NOOKK key, so the reset was refused. Re-insert the key and try again."),

        // ── Update ──
        ["Update.Error.Network"] = ("無法連線到更新伺服器，請檢查網路連線。", "Could not reach the update server. Check the network connection."),
        ["Update.Error.Manifest"] = ("更新資訊格式錯誤。", "The update information is invalid."),
        ["Update.Error.Checksum"] = ("下載的檔案校驗失敗，已捨棄。", "The downloaded file failed its checksum and was discarded."),
        ["Update.Error.FileSystem"] = ("無法儲存下載的檔案。", "The downloaded file could not be saved."),

        // ── View labels ──
        ["Main.DarkTheme"] = ("深色主題", "Dark theme"),
        ["Main.About"] = ("關於", "About"),
        ["List.Title"] = ("安全金鑰", "Security keys"),
        ["List.Refresh"] = ("重新整理", "Refresh"),
        ["List.EmptyHint"] = ("未偵測到安全金鑰，請插入金鑰後按「重新整理」。", "No security key found. Plug one in and press Refresh."),
        ["Detail.NoDevice"] = ("請從左側清單選擇一把安全金鑰。", "Choose a security key from the list on the left."),
        ["Detail.PinTab"] = ("PIN 管理", "PIN"),
        ["Detail.CredTab"] = ("憑證管理", "Credentials"),
        ["Detail.ResetTab"] = ("重置金鑰", "Reset"),
        ["Touch.Retry"] = ("重試", "Retry"),
        ["Pin.CurrentPin"] = ("目前的 PIN", "Current PIN"),
        ["Pin.NewPin"] = ("新 PIN", "New PIN"),
        ["Pin.ConfirmPin"] = ("再次輸入新 PIN", "Confirm new PIN"),
        ["Pin.RefreshRetry"] = ("重新查詢", "Check again"),
        ["Pin.NotSupportedHint"] = ("此裝置不支援 PIN，或尚未解鎖裝置。", "This key does not support a PIN, or it is not unlocked yet."),
        ["Cred.NotSupportedHint"] = ("此裝置不支援憑證管理，或尚未解鎖裝置。", "This key does not support credential management, or it is not unlocked yet."),
        ["Cred.PinPrompt"] = ("請輸入 PIN 以讀取金鑰上的憑證：", "Enter the PIN to read the credentials on the key:"),
        ["Cred.Load"] = ("讀取憑證", "Read credentials"),
        ["Cred.ExistingCount"] = ("已存憑證：", "Stored:"),
        ["Cred.RemainingSlots"] = ("剩餘空間：", "Free slots:"),
        ["Cred.RpLabel"] = ("網站：", "Site:"),
        ["Cred.Refresh"] = ("重新讀取", "Reload"),
        ["Cred.Rename"] = ("重新命名", "Rename"),
        ["Cred.Delete"] = ("刪除", "Delete"),
        ["Cred.Col.RpId"] = ("網站（RP ID）", "RP ID"),
        ["Cred.Col.UserName"] = ("使用者名稱", "User name"),
        ["Cred.Col.DisplayName"] = ("顯示名稱", "Display name"),
        ["Cred.Col.CredId"] = ("憑證 ID", "Credential ID"),
        ["Cred.Col.UserId"] = ("使用者 ID", "User ID"),
        ["Reset.NotSelected"] = ("請先選擇一把安全金鑰。", "Choose a security key first."),
        ["Reset.Warning.Title"] = ("恢復出廠設定", "Factory reset"),
        ["Reset.Warning.Text"] = ("重置會永久清除金鑰上的所有憑證與 PIN，且無法復原。\n開始後請依指示拔除金鑰、重新插入，再觸碰金鑰兩次。",
            "A reset permanently erases all credentials and the PIN on the key; it cannot be undone.\nAfter you start, unplug the key, plug it back in, then touch it twice as asked."),
        ["Reset.Start"] = ("開始重置", "Start reset"),
        ["Reset.Cancel"] = ("取消", "Cancel"),
        ["Reset.Step.Unplug"] = ("步驟 1／3：拔除金鑰", "Step 1 of 3: unplug the key"),
        ["Reset.Step.Replug"] = ("步驟 2／3：重新插入金鑰", "Step 2 of 3: plug the key back in"),
        ["Reset.Step.Touch"] = ("步驟 3／3：觸碰金鑰", "Step 3 of 3: touch the key"),
        ["Reset.Back"] = ("返回", "Back"),
        ["About.Title"] = ("關於 TalriTia", "About TalriTia"),
        ["About.Version"] = ("版本：", "Version:"),
        ["About.Check"] = ("檢查更新", "Check for updates"),
        ["About.Checking"] = ("正在檢查更新…", "Checking for updates…"),
        ["About.UpToDate"] = ("目前已是最新版本。", "You have the latest version."),
        ["About.CheckFailed"] = ("檢查更新失敗：", "The update check failed:"),
        ["About.Available"] = ("有新版本可下載：", "A new version is available:"),
        ["About.Download"] = ("下載", "Download"),
        ["About.Downloading"] = ("正在下載…", "Downloading…"),
        ["About.Downloaded"] = ("下載完成。", "Download complete."),
        ["About.ShowFile"] = ("開啟檔案位置", "Show the file"),
        ["About.DownloadFailed"] = ("下載失敗：", "The download failed:"),
        ["About.Retry"] = ("重試", "Retry"),
        ["Dialog.Ok"] = ("確定", "OK"),
        ["Dialog.Cancel"] = ("取消", "Cancel"),
        ["Dialog.ConfirmDelete"] = ("確定要刪除此憑證嗎？此操作無法復原。\n\n{0}",
            "Delete this credential? This cannot be undone.\n\n{0}"),
    };

    /// <summary>"zh-TW" (at start) or "en-US".</summary>
    public static string Current { get; private set; } = "zh-TW";

    /// <summary>Raised after the language has switched.</summary>
    public static event Action? LanguageChanged;

    /// <summary>Writes the current table into the application's resources; safe before any window.</summary>
    public static void Initialize() => ApplyResources();

    /// <summary>
    /// The order of the steps matters. Current changes first so that ApplyResources writes the new
    /// language. The event fires last, so its handlers see both the new Current through Get and
    /// resources that are already updated.
    /// </summary>
    public static void Toggle()
    {
        // Any value other than zh-TW becomes zh-TW, so repeated toggles only alternate between the
        // two known languages. For example, starting from zh-TW, one call gives en-US and a second
        // call gives zh-TW again.
        Current = Current == "zh-TW" ? "en-US" : "zh-TW";
        // Rewriting the resources updates only what XAML reads through DynamicResource. Strings
        // that code already took from Get or Format stay in the old language until a
        // LanguageChanged handler builds them again.
        ApplyResources();
        // With no subscribers the null-conditional call raises nothing, so Toggle works before any
        // view has subscribed.
        LanguageChanged?.Invoke();
    }

    /// <summary>The text for the key in the current language; an unknown key returns the key itself.</summary>
    public static string Get(string key) =>
        Texts.TryGetValue(key, out var t) ? (Current == "en-US" ? t.EnUs : t.ZhTw) : key;

    /// <summary>
    /// The template comes from Get, so an unknown key is used as the format string itself.
    /// Placeholders need matching arguments, or string.Format throws a FormatException. For
    /// example, Format("Pin.RetryCount", 3) gives "Attempts left: 3" in en-US and "剩餘嘗試次數：3" in
    /// zh-TW. Format("Pin.LengthHint", 4, 63) fills both {0} and {1}.
    /// </summary>
    public static string Format(string key, params object?[] args) => string.Format(Get(key), args);

    /// <summary>The user message for a native error: FidoErrorMapper's in zh-TW, the same meaning in English.</summary>
    public static string NativeError(FidoNativeError error)
    {
        // Only the exact value en-US reaches the English switch. Every other value of Current goes
        // to FidoErrorMapper, so changing the zh-TW wording of a native error means editing that
        // mapper, not the table above.
        if (Current != "en-US")
            return FidoErrorMapper.ToUserMessage(error);

        // Each English arm keeps the meaning of the matching zh-TW message, so both languages
        // should be edited together. Ok maps to an empty string, which shows no visible text to
        // the user. Any FidoNativeError value without its own arm falls to the last line, which
        // points the user to the technical details shown below the message. Examples: PinInvalid
        // gives "The PIN is incorrect", and KeyStoreFull asks the user to delete credentials
        // first.
        return error switch
        {
            FidoNativeError.Ok => string.Empty,
            FidoNativeError.DeviceDisconnected => "Cannot communicate with the key. Make sure it is plugged in firmly, then try again.",
            FidoNativeError.PinInvalid => "The PIN is incorrect",
            FidoNativeError.PinBlocked => "The PIN is blocked (too many attempts); the key must be reset before it can be used again.",
            FidoNativeError.PinNotSet => "This key has no PIN yet. Set one on the PIN page first.",
            FidoNativeError.PinRequired => "This operation needs a PIN. Enter the PIN first.",
            FidoNativeError.PinAuthBlocked => "PIN verification is temporarily blocked. Re-insert the key and try again.",
            FidoNativeError.PinPolicyViolation => "The new PIN does not meet the key's requirements (length or characters).",
            FidoNativeError.PinTokenExpired => "The PIN session has expired. Enter the PIN again.",
            FidoNativeError.NotAllowed =>
                "The key refused the operation. To reset, start within 5 seconds of plugging the key in and press its button.",
            FidoNativeError.ActionTimeout => "The touch confirmation timed out.\nTry again and touch the key within 10 seconds.",
            FidoNativeError.Cancelled => "The operation was cancelled.",
            FidoNativeError.Unsupported => "This key does not support this feature.",
            FidoNativeError.NoCredentials => "There are no credentials for this relying party.",
            FidoNativeError.NotFound => "The item was not found; it may have been deleted or never existed.",
            FidoNativeError.InvalidCredential => "The credential is invalid or damaged.",
            FidoNativeError.KeyStoreFull => "The key's storage is full. Delete some credentials first.",
            FidoNativeError.CredentialExcluded => "This credential already exists on the key and cannot be created again.",
            FidoNativeError.UvBlocked => "User verification (biometrics) is blocked. Contact the key's manufacturer.",
            FidoNativeError.UvInvalid => "User verification (biometrics) failed.",
            FidoNativeError.InternalError => "The key reported an internal error. Re-insert it and try again.",
            _ => "An unknown error occurred. See the technical details below.",
        };
    }

    /// <summary>Application.Current is null outside a running App, so then nothing is written.</summary>
    private static void ApplyResources()
    {
        // Initialize and Toggle both call this method. If Initialize runs before the App exists,
        // nothing is written, and the resources are first filled by a later call made while the
        // App runs.
        var resources = Application.Current?.Resources;
        if (resources is null)
            return;
        // Every key is written on each call, not only the keys that changed. Each value goes
        // through Get, so it is in the current language. The resource indexer adds keys that are
        // missing and overwrites keys that already exist, so no entry from the other language is
        // left behind.
        foreach (var key in Texts.Keys)
            resources[key] = Get(key);
    }
}
