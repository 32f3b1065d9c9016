/*
 * Wraps one opened key over the libfido2 calls in FidoNative and turns their output into managed
 * values: getInfo into CborInfo, credential management lists into tuples and RkData, assertions
 * into AssertionResult. A static semaphore admits one live session per process; the constructor
 * takes it, and it is released either in Dispose or when opening fails, so every session must be
 * disposed before the next can open. Most methods return libfido2's int code instead of throwing.
 * Native objects and PIN copies are freed or zeroed in finally blocks or using statements, so
 * early returns and exceptions leave nothing behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using TalriTia.Native.Handles;
using TalriTia.Native.Interop;
using TalriTia.Native.Security;

namespace TalriTia.Native
{
    /// <summary>
    /// One opened key over libfido2. Only one session in the process talks to the keys at a time:
    /// the constructor waits for the gate before opening, and Dispose closes the key and passes the
    /// gate on. PINs go to libfido2 as NUL-terminated UTF-8 and are wiped after each call.
    /// </summary>
    public sealed class FidoDeviceSession : IFidoDeviceSession
    {
        /// <summary>How long one fido_dev_get_touch_status call waits, in ms.</summary>
        private const int TouchPollMs = 50;

        /// <summary>
        /// Shared by all instances with a count of 1. SemaphoreSlim has no thread affinity, so a
        /// session opened on one thread may be disposed on another.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Assigned only after fido_dev_open succeeds, so any constructed session holds an opened
        /// device.
        /// </summary>
        private readonly FidoDeviceHandle _dev;
        /// <summary>
        /// Makes Dispose release the gate at most once. A second Release would either throw
        /// SemaphoreFullException or let a second session in while another is open.
        /// </summary>
        private bool _disposed;

        /// <param name="gateTimeoutMs">How long to wait for the gate; -1 waits without limit.</param>
        /// <exception cref="FidoException">The gate was not free in time, or the key did not open.</exception>
        public FidoDeviceSession(string path, int gateTimeoutMs = -1)
        {
            // Past the wait another session still holds the keys, hence OPERATION_PENDING.
            if (!_gate.Wait(gateTimeoutMs))
                throw new FidoException(FidoConstants.FIDO_ERR_OPERATION_PENDING,
                    $"等候裝置存取逾時（{gateTimeoutMs} ms）：{path}");

            // Declared outside the try so the catch can free a handle that was created but failed
            // to open.
            FidoDeviceHandle? dev = null;
            try
            {
                dev = new FidoDeviceHandle();
                int rc = FidoNative.fido_dev_open(dev.DangerousGetHandle(), path);
                if (rc != FidoConstants.FIDO_OK)
                    throw new FidoException(rc, $"無法開啟裝置（libfido2 錯誤 {rc}）：{path}");
            }
            catch
            {
                // dev is still null if creating the handle itself threw.
                dev?.Dispose();
                // No Dispose ever runs for an object whose constructor threw. Without this
                // release, every later session would block or time out with OPERATION_PENDING.
                _gate.Release();
                throw;
            }
            _dev = dev;
        }

        /// <summary>
        /// Read on every native call, and valid only until Dispose frees the handle.
        /// </summary>
        private IntPtr Dev => _dev.DangerousGetHandle();

        /// <summary>
        /// Each capability property makes a native call on every read; nothing is cached here.
        /// </summary>
        public bool IsFido2 => FidoNative.fido_dev_is_fido2(Dev);
        public bool IsWinHello => FidoNative.fido_dev_is_winhello(Dev);
        public bool SupportsCredman => FidoNative.fido_dev_supports_credman(Dev);
        public bool SupportsPin => FidoNative.fido_dev_supports_pin(Dev);
        public bool HasPin => FidoNative.fido_dev_has_pin(Dev);
        public bool SupportsUv => FidoNative.fido_dev_supports_uv(Dev);

        /// <exception cref="FidoException">The key gave no getInfo reply.</exception>
        public CborInfo GetCborInfo()
        {
            // Alloc throws on NULL, so ci is non-null inside the try and the finally never frees a
            // null pointer.
            IntPtr ci = Alloc(FidoNative.fido_cbor_info_new(), "fido_cbor_info_new");
            try
            {
                int rc = FidoNative.fido_dev_get_cbor_info(Dev, ci);
                if (rc != FidoConstants.FIDO_OK)
                    throw new FidoException(rc, $"fido_dev_get_cbor_info 失敗（libfido2 錯誤 {rc}）");

                // versions is a char* array of versions_len entries owned by ci. Entry i is read
                // at byte offset i * IntPtr.Size (entry 1 is at byte 8 on 64-bit) and copied to a
                // string before ci is freed.
                IntPtr versions = FidoNative.fido_cbor_info_versions_ptr(ci);
                var names = new List<string>();
                for (nuint i = 0; i < FidoNative.fido_cbor_info_versions_len(ci); i++)
                    names.Add(Str(Marshal.ReadIntPtr(versions, (int)i * IntPtr.Size)));

                // uv_modality is a bit mask, so any biometric bit makes IndicatesBiometrics true.
                // Two versions such as "FIDO_2_0" and "U2F_V2" join as "FIDO_2_0, U2F_V2".
                return new CborInfo(
                    MaxPinLength: 0, // libfido2 has no getter for it
                    MinPinLength: (int)FidoNative.fido_cbor_info_minpinlen(ci),
                    RkRemaining: FidoNative.fido_cbor_info_rk_remaining(ci),
                    CtapVersion: string.Join(", ", names),
                    IndicatesBiometrics: (FidoNative.fido_cbor_info_uv_modality(ci) & FidoConstants.FIDO_UV_MODE_BIOMETRIC) != 0,
                    Aaguid: Copy(FidoNative.fido_cbor_info_aaguid_ptr(ci), FidoNative.fido_cbor_info_aaguid_len(ci)));
            }
            finally
            {
                // Runs whether getInfo failed or returned, and takes the pointer by ref as the
                // native free expects.
                FidoNative.fido_cbor_info_free(ref ci);
            }
        }

        /// <summary>A null old PIN sets the first PIN; otherwise the PIN is changed.</summary>
        public int SetPin(SecurePin newPin, SecurePin? oldPin)
        {
            // The new PIN always goes through ToUtf8Z, not PinBytes. An empty new PIN is therefore
            // sent as a single NUL byte, not as NULL.
            byte[] pin = newPin.ToUtf8Z();
            // A missing old PIN leaves old null, so NULL is passed.
            byte[]? old = oldPin?.ToUtf8Z();
            try
            {
                return FidoNative.fido_dev_set_pin(Dev, pin, old);
            }
            finally
            {
                // Both copies are zeroed whatever the native call returned; Wipe skips null.
                Wipe(pin);
                Wipe(old);
            }
        }

        /// <summary>
        /// retries is meaningful only when the returned code is FIDO_OK.
        /// </summary>
        public int GetRetryCount(out int retries) => FidoNative.fido_dev_get_retry_count(Dev, out retries);

        public int GetCredmanMetadata(SecurePin pin, out long existing, out long remaining)
        {
            // Zeroed first, so a failed call reports 0 and 0.
            existing = 0;
            remaining = 0;
            // Allocated before the PIN is copied, so an Alloc failure leaves no PIN bytes to wipe.
            IntPtr meta = Alloc(FidoNative.fido_credman_metadata_new(), "fido_credman_metadata_new");
            byte[]? pinBytes = PinBytes(pin);
            try
            {
                int rc = FidoNative.fido_credman_get_dev_metadata(Dev, meta, pinBytes);
                if (rc == FidoConstants.FIDO_OK)
                {
                    existing = (long)FidoNative.fido_credman_rk_existing(meta);
                    remaining = (long)FidoNative.fido_credman_rk_remaining(meta);
                }
                return rc;
            }
            finally
            {
                Wipe(pinBytes);
                // The metadata object is freed on every path, after the counts have been read.
                FidoNative.fido_credman_metadata_free(ref meta);
            }
        }

        public (int Rc, List<(string Id, string Name)> Rps) EnumerateRps(SecurePin pin)
        {
            var list = new List<(string Id, string Name)>();
            // The using declaration frees the rp object only when the method returns, after every
            // name has been copied into managed strings.
            using var rp = new FidoCredmanRpHandle();
            IntPtr ptr = rp.DangerousGetHandle();
            byte[]? pinBytes = PinBytes(pin);
            try
            {
                int rc = FidoNative.fido_credman_get_dev_rp(Dev, ptr, pinBytes);
                // A key with no resident credentials answers FIDO_ERR_NO_CREDENTIALS, which is
                // reported as success with an empty list.
                if (rc == FidoConstants.FIDO_ERR_NO_CREDENTIALS)
                    return (FidoConstants.FIDO_OK, list);
                if (rc != FidoConstants.FIDO_OK)
                    return (rc, list);
                // Str maps a NULL name to "", so an RP without a name comes back as (id, "").
                for (nuint i = 0; i < FidoNative.fido_credman_rp_count(ptr); i++)
                    list.Add((Str(FidoNative.fido_credman_rp_id(ptr, i)), Str(FidoNative.fido_credman_rp_name(ptr, i))));
                return (rc, list);
            }
            finally
            {
                Wipe(pinBytes);
            }
        }

        public (int Rc, List<RkData> Rks) EnumerateRks(string rpId, SecurePin pin)
        {
            var list = new List<RkData>();
            using var rk = new FidoCredmanRkHandle();
            IntPtr ptr = rk.DangerousGetHandle();
            byte[]? pinBytes = PinBytes(pin);
            try
            {
                // Unlike EnumerateRps, FIDO_ERR_NO_CREDENTIALS is handed back unchanged here.
                int rc = FidoNative.fido_credman_get_dev_rk(Dev, rpId, ptr, pinBytes);
                if (rc != FidoConstants.FIDO_OK)
                    return (rc, list);
                for (nuint i = 0; i < FidoNative.fido_credman_rk_count(ptr); i++)
                {
                    // cred points into rk and is not freed on its own. Its fields are copied out
                    // before the using frees rk.
                    IntPtr cred = FidoNative.fido_credman_rk(ptr, i);
                    // User and display names stay null when the key stored none. Missing ids
                    // become empty arrays through Copy.
                    list.Add(new RkData(
                        Copy(FidoNative.fido_cred_id_ptr(cred), FidoNative.fido_cred_id_len(cred)),
                        Marshal.PtrToStringUTF8(FidoNative.fido_cred_user_name(cred)),
                        Marshal.PtrToStringUTF8(FidoNative.fido_cred_display_name(cred)),
                        Copy(FidoNative.fido_cred_user_id_ptr(cred), FidoNative.fido_cred_user_id_len(cred))));
                }
                return (rc, list);
            }
            finally
            {
                Wipe(pinBytes);
            }
        }

        public int DeleteCredential(byte[] credentialId, SecurePin pin)
        {
            byte[]? pinBytes = PinBytes(pin);
            try
            {
                // The length is passed explicitly. An empty or null PIN reaches libfido2 as NULL.
                return FidoNative.fido_credman_del_dev_rk(Dev, credentialId, (nuint)credentialId.Length, pinBytes);
            }
            finally
            {
                Wipe(pinBytes);
            }
        }

        /// <summary>
        /// Rewrites the stored user of the credential; libfido2 takes it as a fido_cred_t carrying
        /// the credential id and the user.
        /// </summary>
        public int RenameCredential(byte[] credentialId, byte[] userId, string userName, string newDisplayName, SecurePin pin)
        {
            // A temporary fido_cred_t that only carries the id and the new user to
            // fido_credman_set_dev_rk.
            IntPtr cred = Alloc(FidoNative.fido_cred_new(), "fido_cred_new");
            byte[]? pinBytes = PinBytes(pin);
            try
            {
                // Each step runs only after the previous one returned FIDO_OK. The first failing
                // code is returned, and the key is never written with a half-filled credential.
                int rc = FidoNative.fido_cred_set_id(cred, credentialId, (nuint)credentialId.Length);
                if (rc == FidoConstants.FIDO_OK)
                    rc = FidoNative.fido_cred_set_user(cred, userId, (nuint)userId.Length, userName, newDisplayName, null);
                if (rc == FidoConstants.FIDO_OK)
                    rc = FidoNative.fido_credman_set_dev_rk(Dev, cred, pinBytes);
                return rc;
            }
            finally
            {
                Wipe(pinBytes);
                // Freed on every path, including when set_id or set_user failed.
                FidoNative.fido_cred_free(ref cred);
            }
        }

        /// <summary>
        /// The key waits for its touch; the timer and the token both stop it through
        /// fido_dev_cancel, so nothing is erased by a touch that comes too late.
        /// </summary>
        public int Reset(int timeoutMs, CancellationToken ct = default)
        {
            // Linking to ct means the caller's cancellation and the timeout both cancel
            // timer.Token. With timeoutMs 10000, fido_dev_cancel runs 10 s after the reset starts.
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timer.CancelAfter(timeoutMs);
            int rc;
            // Disposing the registration once fido_dev_reset returns stops a later timer tick from
            // calling fido_dev_cancel on the key.
            using (timer.Token.Register(CancelPending))
                rc = FidoNative.fido_dev_reset(Dev);

            // Cancelled by the timer rather than by the caller: the touch timed out.
            if (rc == FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL && timer.IsCancellationRequested && !ct.IsCancellationRequested)
                return FidoConstants.FIDO_ERR_ACTION_TIMEOUT;
            // Any other code, including a cancel the caller asked for, is passed through.
            return rc;
        }

        /// <summary>
        /// The cancel's own return code is discarded. It runs on the token's callback thread while
        /// a request on the same device is blocked.
        /// </summary>
        public void CancelPending() => _ = FidoNative.fido_dev_cancel(Dev);

        /// <summary>
        /// FIDO_OK once touched; FIDO_ERR_ACTION_TIMEOUT past timeoutMs and FIDO_ERR_KEEPALIVE_CANCEL
        /// on the token, both after cancelling the request on the key.
        /// </summary>
        public int WaitForTouch(int timeoutMs, CancellationToken ct = default)
        {
            // Sends the touch request; if this fails, nothing is polled or cancelled.
            int rc = FidoNative.fido_dev_get_touch_begin(Dev);
            if (rc != FidoConstants.FIDO_OK)
                return rc;

            // Elapsed time is counted from after the request was sent.
            var clock = Stopwatch.StartNew();
            while (true)
            {
                // Checked before the timeout, so a caller who cancelled gets KEEPALIVE_CANCEL even
                // if time has also run out.
                if (ct.IsCancellationRequested)
                {
                    CancelPending();
                    return FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL;
                }
                // Checked only between polls, so the wait can run over by up to one poll. With
                // timeoutMs 10000 that is about 200 polls of 50 ms.
                if (clock.ElapsedMilliseconds >= timeoutMs)
                {
                    CancelPending();
                    return FidoConstants.FIDO_ERR_ACTION_TIMEOUT;
                }

                // Each status call blocks up to TouchPollMs. An error here returns at once,
                // without CancelPending.
                rc = FidoNative.fido_dev_get_touch_status(Dev, out int touched, TouchPollMs);
                if (rc != FidoConstants.FIDO_OK)
                    return rc;
                if (touched != 0)
                    return FidoConstants.FIDO_OK;
            }
        }

        /// <summary>Asks without a PIN; the token stops the request through fido_dev_cancel.</summary>
        public int GetAssertion(AssertionRequest request, out IReadOnlyList<AssertionResult> results, CancellationToken ct = default)
        {
            var list = new List<AssertionResult>();
            // results is assigned before anything can fail, so callers always get a list; it is
            // filled only after FIDO_OK.
            results = list;
            IntPtr assert = Alloc(FidoNative.fido_assert_new(), "fido_assert_new");
            try
            {
                // Each setter runs only if the one before it succeeded, and the first failing code
                // is returned.
                int rc = FidoNative.fido_assert_set_rp(assert, request.RpId);
                if (rc == FidoConstants.FIDO_OK)
                    rc = FidoNative.fido_assert_set_clientdata_hash(assert, request.ClientDataHash, (nuint)request.ClientDataHash.Length);
                if (rc == FidoConstants.FIDO_OK)
                    rc = FidoNative.fido_assert_set_up(assert, request.UserPresence ? FidoConstants.FIDO_OPT_TRUE : FidoConstants.FIDO_OPT_FALSE);
                if (rc != FidoConstants.FIDO_OK)
                    return rc;

                // Only the device round trip can be cancelled. The PIN argument is null, so no PIN
                // is ever sent.
                using (ct.Register(CancelPending))
                    rc = FidoNative.fido_dev_get_assert(Dev, assert, null);
                if (rc != FidoConstants.FIDO_OK)
                    return rc;

                // Adds one AssertionResult per assertion the key returned. Each byte array is
                // copied before the finally frees assert.
                for (nuint i = 0; i < FidoNative.fido_assert_count(assert); i++)
                    list.Add(new AssertionResult(
                        Copy(FidoNative.fido_assert_id_ptr(assert, i), FidoNative.fido_assert_id_len(assert, i)),
                        Copy(FidoNative.fido_assert_authdata_ptr(assert, i), FidoNative.fido_assert_authdata_len(assert, i)),
                        Copy(FidoNative.fido_assert_sig_ptr(assert, i), FidoNative.fido_assert_sig_len(assert, i))));
                return rc;
            }
            finally
            {
                FidoNative.fido_assert_free(ref assert);
            }
        }

        /// <summary>Closes and frees the key, then lets the next session open.</summary>
        public void Dispose()
        {
            // Makes repeated Dispose calls harmless.
            if (_disposed) return;
            _disposed = true;
            // The handle is disposed before the gate opens, so the next session cannot open while
            // this one still holds the key.
            _dev.Dispose();
            _gate.Release();
        }

        /// <summary>An empty PIN goes to libfido2 as NULL, i.e. no PIN.</summary>
        private static byte[]? PinBytes(SecurePin? pin) => pin is null || pin.IsEmpty ? null : pin.ToUtf8Z();

        /// <summary>
        /// Zeroes PIN copies in place; null means there was nothing to copy.
        /// </summary>
        private static void Wipe(byte[]? bytes)
        {
            if (bytes != null) CryptographicOperations.ZeroMemory(bytes);
        }

        /// <summary>
        /// Turns a NULL from a *_new function into an exception that names the function.
        /// </summary>
        private static IntPtr Alloc(IntPtr ptr, string function) =>
            ptr != IntPtr.Zero ? ptr : throw new InvalidOperationException($"{function}() 回傳 NULL。");

        /// <summary>
        /// Native strings are copied as UTF-8; NULL becomes "".
        /// </summary>
        private static string Str(IntPtr ptr) => Marshal.PtrToStringUTF8(ptr) ?? string.Empty;

        private static byte[] Copy(IntPtr ptr, nuint len)
        {
            // A NULL pointer or zero length gives an empty array. This is how an absent AAGUID
            // becomes empty.
            if (ptr == IntPtr.Zero || len == 0) return [];
            // The nuint length is cast to int for the managed array and Marshal.Copy.
            var bytes = new byte[(int)len];
            Marshal.Copy(ptr, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
