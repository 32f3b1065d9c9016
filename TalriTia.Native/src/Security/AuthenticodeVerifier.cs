/*
 * Decides whether a file carries a valid Authenticode signature from the expected publisher.
 * VerifySignedByPublisher gets a signer certificate from VerifyTrustWithRevocationFallback. That
 * method first runs VerifyTrust with revocation checks on a worker task for up to 3000 ms, and
 * except for a revoked result it repeats the run without them. VerifyTrust builds the
 * WinVerifyTrust input in unmanaged memory, reads the signer while the verification state is open,
 * and closes that state on every path. A certificate returned on success belongs to the caller.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace TalriTia.Native.Security
{
    /// <summary>
    /// 以 Windows 內建的 WinVerifyTrust 驗證 PE 檔的 Authenticode 簽章（對應 Get-AuthenticodeSignature）。
    ///
    /// 驗證「簽章有效 + 端對端信任鏈成立」，
    /// 並把簽章鏈的簽署者憑證拿回來比對主體名稱——
    /// 如此 fido2.dll、zlib1.dll、crypto-56.dll、cbor.dll 四個 DLL
    /// 若被其他發行者簽署的檔案置換就會被擋下。
    /// </summary>
    internal static class AuthenticodeVerifier
    {
        private const uint WTD_UI_NONE = 2; // 不跳 UI
        private const uint WTD_REVOKE_NONE = 0; // 不做撤銷檢查
        // checkRevocation=true：讓 WinVerifyTrust 向 CA 的 OCSP/CRL 確認憑證是否已被撤銷。
        // 先以它驗證；只有在明確因憑證已被撤銷而失敗時才直接判定失敗，其餘情況回頭用 false 重試（見 VerifyTrustWithRevocationFallback）。
        private const uint WTD_REVOKE_WHOLECHAIN = 0x0000_0001;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        /// <summary>
        /// This value is compared as text against the error message that VerifyTrust builds, not as
        /// a number.
        /// </summary>
        private const int CRYPT_E_REVOKED = unchecked((int)0x80092010);
        /// <summary>
        /// This is the longest wait in milliseconds for the revocation-checking attempt; the
        /// attempt itself keeps running after the wait gives up.
        /// </summary>
        private const int RevocationCheckTimeoutMs = 3000;

        private static readonly Guid ActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>CRYPT_PROVIDER_CERT 的開頭欄位：cbStruct 與憑證指標（x64 上有 4 bytes 對齊 padding）。</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_PROVIDER_CERT_HEAD
        {
            public uint cbStruct; // 結構大小
            // ↓ 編譯器此處會自動填入 4 bytes 的內部 padding
            public IntPtr pCert; // CERT_CONTEXT 指標
        }

        /// <summary>
        /// 傳給 WinVerifyTrust 的檔案資訊。
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and types follow the native layout that WinVerifyTrust reads. hWVTStateData
        /// is written back by the verify call and reused by the close call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);

        /// <summary>
        /// 驗證 <paramref name="filePath"/> 是以有效 Authenticode 簽章、且簽署者主體名稱中
        /// 有一項與 <paramref name="expectedSubjectFragment"/>（如 O=Yubico AB）完全相同者。回傳 true 才代表簽章與發行者皆正確。
        /// </summary>
        public static bool VerifySignedByPublisher(string filePath, string expectedSubjectFragment, out string error)
        {
            error = "";

            string fileName = Path.GetFileName(filePath);

            // Every trust failure, including revocation, returns here before the subject is
            // examined, and no certificate is left to dispose.
            if (!VerifyTrustWithRevocationFallback(filePath, out X509Certificate2? signer, out string trustError))
            {
                error = $"簽章驗證失敗（{fileName}）：{trustError}";
                return false;
            }

            using (signer)
            {
                // Each element of the subject (O=..., CN=...) is compared whole, so a name that only
                // contains the expected text is refused.
                string[] subjectParts = signer.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // For example, with the expected value "O=Example", a decoded line "o=example"
                // matches because case is ignored, but "O=Example Ltd" does not.
                if (!subjectParts.Contains(expectedSubjectFragment, StringComparer.OrdinalIgnoreCase))
                {
                    error = $"簽署者不符（{fileName}）：預期包含「{expectedSubjectFragment}」，" +
                            $"實際為「{signer.Subject}」";
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// <para>
        /// 第一次（checkRevocation=true）在限時內成功即信任。若失敗原因明確是憑證已被撤銷，則直接視為失敗，
        /// 不回退至不檢查撤銷。
        /// </para>
        ///
        /// <para>
        /// 其餘情況（逾時、例外、撤銷資訊無法取得等）以 checkRevocation=false 再試一次，
        /// 結果即為最終判定。
        /// </para>
        /// </summary>
        /// <param name="signer">簽署者憑證。回傳 true 時必然填入，由 caller 負責釋放；否則為 null。</param>
        private static bool VerifyTrustWithRevocationFallback(string filePath, [NotNullWhen(true)] out X509Certificate2? signer, out string error)
        {
            signer = null;
            error = "";

            // These locals carry the first attempt's outcome out of the try block and keep their
            // defaults when it times out or throws.
            bool revocationDefinitelyFailed = false;
            string revocationFailureDetail = "";
            bool signerExtracted = false;

            try
            {
                // The out values come back inside a tuple because a lambda cannot use the
                // enclosing method's out parameters.
                Task<(bool ok, X509Certificate2? signer, string error)> trustTask = Task.Run(() =>
                    (VerifyTrust(filePath, out X509Certificate2? s, out string e, checkRevocation: true), s, e));

                // Wait returns false after 3000 ms without stopping the task. A faulted task makes
                // Wait throw an AggregateException, which the catch records.
                if (trustTask.Wait(RevocationCheckTimeoutMs))
                {
                    var (ok, checkedSigner, detail) = trustTask.Result;
                    signerExtracted = ok;
                    signer = checkedSigner;
                    revocationFailureDetail = detail;
                    // Only a failure whose text holds the revoked code is final; any other failed
                    // first attempt is retried below without revocation checks.
                    revocationDefinitelyFailed = !ok &&
                        detail.Contains($"0x{CRYPT_E_REVOKED:X8}", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    revocationFailureDetail = "撤銷檢查逾時（可能離線），改用僅驗證簽章完整性";
                    // 逾時的驗證稍後若完成，釋放它取得的憑證。
                    _ = trustTask.ContinueWith((t) => t.Result.signer?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            }
            catch (Exception ex)
            {
                revocationFailureDetail = "撤銷檢查發生例外（略過，改用僅驗證簽章完整性）：" + ex.Message;
            }

            // A revoked certificate returns here, so the retry without revocation checks can never
            // turn it into a pass.
            if (revocationDefinitelyFailed)
            {
                error = "憑證已被撤銷：" + revocationFailureDetail;
                return false;
            }

            if (signerExtracted && signer != null)
            {
                return true;
            }

            // Any signer still held is disposed before the retry overwrites the out parameter, and
            // the retry's result and error are returned as they are.
            signer?.Dispose();
            return VerifyTrust(filePath, out signer, out error, checkRevocation: false);
        }

        /// <param name="signer">信任鏈的簽署者憑證。只有回傳 true 時才保證非 null 並需 caller 自行釋放；否則為 null，不需釋放。</param>
        private static bool VerifyTrust(string filePath, [NotNullWhen(true)] out X509Certificate2? signer, out string error, bool checkRevocation)
        {
            signer = null;
            error = "";

            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pszFilePath = filePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // WINTRUST_DATA.pFile takes a raw pointer; the outer finally frees the path copy and
            // the buffer only after the close call has run.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                // fDeleteOld is false because the freshly allocated buffer holds no earlier
                // structure.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                // When checkRevocation is false, WTD_REVOKE_NONE is sent, which is how the
                // fallback run skips revocation. The UI stays off through WTD_UI_NONE.
                WINTRUST_DATA wvtData = new()
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = checkRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = 0,
                    dwUIContext = 0,
                    pSignatureSettings = IntPtr.Zero
                };

                // A local copy is needed because the action ID is passed by ref, and the same
                // local serves the later close call.
                Guid action = ActionGenericVerifyV2;
                int result = WinVerifyTrust(IntPtr.Zero, ref action, ref wvtData);

                // 無論 WinVerifyTrust 回傳值為何，
                // 都必須再呼叫一次 WTD_STATEACTION_CLOSE 釋放 hWVTStateData，否則狀態資訊的記憶體
                // 會洩漏。
                try
                {
                    // The error shows the result as eight hex digits, e.g. 0x80092010 for
                    // CRYPT_E_REVOKED, which is the text the fallback searches for.
                    if (result != 0)
                    {
                        error = $"WinVerifyTrust 回傳 0x{result:X8}";
                        return false;
                    }

                    signer = GetSignerCertificate(wvtData.hWVTStateData);

                    // A verified file whose signer certificate cannot be read still fails, so a
                    // true result always comes with a non-null certificate.
                    if (signer == null)
                    {
                        error = "無法從已驗證的簽章取出簽署者憑證";
                        return false;
                    }

                    return true;
                }
                finally
                {
                    // The same wvtData, now holding hWVTStateData from the verify call, is sent
                    // with the close action, and the return value is ignored.
                    wvtData.dwStateAction = WTD_STATEACTION_CLOSE;
                    _ = WinVerifyTrust(IntPtr.Zero, ref action, ref wvtData);
                }
            }
            finally
            {
                // The structure's string must be freed while the buffer that holds its pointer is
                // still allocated, so this call comes first.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        private static X509Certificate2? GetSignerCertificate(IntPtr hStateData)
        {
            // Any zero pointer along this walk ends it with null, and VerifyTrust turns that into
            // a failure even though the signature verified.
            if (hStateData == IntPtr.Zero) return null;

            IntPtr provData = WTHelperProvDataFromStateData(hStateData);
            if (provData == IntPtr.Zero) return null;

            // Index 0 with fCounterSigner false selects the first primary signer, not a
            // countersigner.
            IntPtr signer = WTHelperGetProvSignerFromChain(provData, 0, false, 0);
            if (signer == IntPtr.Zero) return null;

            // Certificate index 0 of that signer's chain is the one taken as the signing
            // certificate.
            IntPtr certHead = WTHelperGetProvCertFromChain(signer, 0);
            if (certHead == IntPtr.Zero) return null;

            CRYPT_PROVIDER_CERT_HEAD parsedHead = Marshal.PtrToStructure<CRYPT_PROVIDER_CERT_HEAD>(certHead);
            if (parsedHead.cbStruct < (uint)Marshal.SizeOf<CRYPT_PROVIDER_CERT_HEAD>()) return null;   // 結構過小時不讀取其後的欄位。
            if (parsedHead.pCert == IntPtr.Zero) return null;

            // The certificate is built while the state data is still open, because VerifyTrust's
            // close call runs only after this method returns.
            return new X509Certificate2(parsedHead.pCert);
        }
    }
}
