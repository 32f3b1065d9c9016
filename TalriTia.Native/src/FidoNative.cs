/*
 * Declares the libfido2 entry points FidoDeviceSession calls, plus library setup, error text and
 * device enumeration. Each native object follows the same pattern: a *_new returns an IntPtr,
 * setters and getters fill or read it, and a *_free takes the pointer by ref. Functions returning
 * int give libfido2 codes that callers compare with FidoConstants.FIDO_OK. Strings going in are
 * marshalled as UTF-8. C bool results are marshalled as one byte.
 */
using System;
using System.Runtime.InteropServices;

namespace TalriTia.Native
{
    /// <summary>
    /// libfido2 P/Invoke signatures as fido.h and fido/credman.h declare them. Pointers are IntPtr;
    /// the `T **` frees take the pointer by ref. Returned const char* stays IntPtr, copied by the
    /// caller, since libfido2 owns it. PINs are NUL-terminated UTF-8 byte arrays; null passes NULL.
    /// </summary>
    internal static class FidoNative
    {
        /// <summary>
        /// The runtime's native probing resolves this name, for example to fido2.dll on Windows or
        /// libfido2.so on Linux.
        /// </summary>
        private const string Lib = "fido2";

        // ----- library -----

        [DllImport(Lib)]
        internal static extern void fido_init(int flags);

        /// <summary>
        /// Kept private so callers use fido_strerr_safe. The returned string belongs to libfido2
        /// and is never freed here.
        /// </summary>
        [DllImport(Lib, EntryPoint = "fido_strerr")]
        private static extern IntPtr fido_strerr(int code);

        /// <summary>fido_strerr as a managed string.</summary>
        internal static string fido_strerr_safe(int code) =>
            Marshal.PtrToStringUTF8(fido_strerr(code)) ?? string.Empty;

        // ----- device info -----

        [DllImport(Lib)]
        internal static extern IntPtr fido_dev_info_new(nuint n);

        /// <summary>
        /// n must match the count given to fido_dev_info_new.
        /// </summary>
        [DllImport(Lib)]
        internal static extern void fido_dev_info_free(ref IntPtr devlist, nuint n);

        /// <summary>
        /// ilen is the capacity of devlist. olen receives the number of devices actually found.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_info_manifest(IntPtr devlist, nuint ilen, out nuint olen);

        /// <summary>
        /// Returns an entry inside devlist, valid only until devlist is freed.
        /// </summary>
        [DllImport(Lib)]
        internal static extern IntPtr fido_dev_info_ptr(IntPtr devlist, nuint i);

        /// <summary>
        /// EntryPoint keeps the C name; the _ptr suffix marks that a raw char* comes back, not a
        /// string.
        /// </summary>
        [DllImport(Lib, EntryPoint = "fido_dev_info_path")]
        internal static extern IntPtr fido_dev_info_path_ptr(IntPtr di);

        [DllImport(Lib, EntryPoint = "fido_dev_info_product_string")]
        internal static extern IntPtr fido_dev_info_product_string_ptr(IntPtr di);

        [DllImport(Lib, EntryPoint = "fido_dev_info_manufacturer_string")]
        internal static extern IntPtr fido_dev_info_manufacturer_string_ptr(IntPtr di);

        /// <summary>
        /// C int16_t, so an ID of 0x8000 or above arrives negative; 0x8000 reads as -32768.
        /// </summary>
        [DllImport(Lib)]
        internal static extern short fido_dev_info_vendor(IntPtr di);

        [DllImport(Lib)]
        internal static extern short fido_dev_info_product(IntPtr di);

        // ----- device -----

        [DllImport(Lib)]
        internal static extern IntPtr fido_dev_new();

        /// <summary>
        /// By ref, matching the fido_dev_t ** parameter.
        /// </summary>
        [DllImport(Lib)]
        internal static extern void fido_dev_free(ref IntPtr dev);

        /// <summary>
        /// The path is converted to a NUL-terminated UTF-8 buffer for the call.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_open(IntPtr dev, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        /// <summary>
        /// Closes the device but does not free the object; fido_dev_free does that.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_close(IntPtr dev);

        /// <summary>
        /// Called from another thread to abort a request that is blocked on the same device.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_cancel(IntPtr dev);

        /// <summary>
        /// I1 because C bool is one byte. Default bool marshalling reads a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(Lib)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool fido_dev_is_fido2(IntPtr dev);

        [DllImport(Lib)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool fido_dev_is_winhello(IntPtr dev);

        [DllImport(Lib)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool fido_dev_supports_credman(IntPtr dev);

        [DllImport(Lib)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool fido_dev_supports_pin(IntPtr dev);

        [DllImport(Lib)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool fido_dev_has_pin(IntPtr dev);

        [DllImport(Lib)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool fido_dev_supports_uv(IntPtr dev);

        /// <summary>
        /// pin is never NULL; a null oldpin passes NULL.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_set_pin(IntPtr dev, byte[] pin, byte[]? oldpin);

        /// <summary>
        /// retries is written by libfido2 through the out pointer.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_get_retry_count(IntPtr dev, out int retries);

        /// <summary>
        /// Blocks until the key is touched or the request is cancelled.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_reset(IntPtr dev);

        /// <summary>
        /// Starts a touch request; completion is read with fido_dev_get_touch_status.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_get_touch_begin(IntPtr dev);

        /// <summary>
        /// ms is how long this one call waits; touched is non-zero once the key was touched.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_get_touch_status(IntPtr dev, out int touched, int ms);

        // ----- cbor info -----

        [DllImport(Lib)]
        internal static extern IntPtr fido_cbor_info_new();

        /// <summary>
        /// By ref, matching the fido_cbor_info_t ** parameter.
        /// </summary>
        [DllImport(Lib)]
        internal static extern void fido_cbor_info_free(ref IntPtr ci);

        /// <summary>
        /// Fills ci with the key's getInfo reply.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_get_cbor_info(IntPtr dev, IntPtr ci);

        /// <summary>
        /// Unsigned in C, and cast to int by the caller.
        /// </summary>
        [DllImport(Lib)]
        internal static extern ulong fido_cbor_info_minpinlen(IntPtr ci);

        /// <summary>
        /// Signed, so a value below 0 can mean not reported.
        /// </summary>
        [DllImport(Lib)]
        internal static extern long fido_cbor_info_rk_remaining(IntPtr ci);

        /// <summary>
        /// A bit mask of user verification methods.
        /// </summary>
        [DllImport(Lib)]
        internal static extern ulong fido_cbor_info_uv_modality(IntPtr ci);

        /// <summary>
        /// Points to an array of char* owned by ci.
        /// </summary>
        [DllImport(Lib)]
        internal static extern IntPtr fido_cbor_info_versions_ptr(IntPtr ci);

        [DllImport(Lib)]
        internal static extern nuint fido_cbor_info_versions_len(IntPtr ci);

        /// <summary>
        /// The bytes are owned by ci; the length is 0 when the key gave none.
        /// </summary>
        [DllImport(Lib)]
        internal static extern IntPtr fido_cbor_info_aaguid_ptr(IntPtr ci);

        [DllImport(Lib)]
        internal static extern nuint fido_cbor_info_aaguid_len(IntPtr ci);

        // ----- credential management -----

        [DllImport(Lib)]
        internal static extern IntPtr fido_credman_metadata_new();

        [DllImport(Lib)]
        internal static extern void fido_credman_metadata_free(ref IntPtr metadata);

        /// <summary>
        /// Fills metadata with the existing and remaining resident credential counts.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_credman_get_dev_metadata(IntPtr dev, IntPtr metadata, byte[]? pin);

        [DllImport(Lib)]
        internal static extern ulong fido_credman_rk_existing(IntPtr metadata);

        [DllImport(Lib)]
        internal static extern ulong fido_credman_rk_remaining(IntPtr metadata);

        [DllImport(Lib)]
        internal static extern IntPtr fido_credman_rp_new();

        [DllImport(Lib)]
        internal static extern void fido_credman_rp_free(ref IntPtr rp);

        /// <summary>
        /// Fills rp with one entry per relying party.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_credman_get_dev_rp(IntPtr dev, IntPtr rp, byte[]? pin);

        [DllImport(Lib)]
        internal static extern nuint fido_credman_rp_count(IntPtr rp);

        /// <summary>
        /// idx must be below fido_credman_rp_count; the string is owned by rp.
        /// </summary>
        [DllImport(Lib)]
        internal static extern IntPtr fido_credman_rp_id(IntPtr rp, nuint idx);

        [DllImport(Lib)]
        internal static extern IntPtr fido_credman_rp_name(IntPtr rp, nuint idx);

        [DllImport(Lib)]
        internal static extern IntPtr fido_credman_rk_new();

        [DllImport(Lib)]
        internal static extern void fido_credman_rk_free(ref IntPtr rk);

        /// <summary>
        /// rpId is sent as UTF-8 and selects whose credentials fill rk.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_credman_get_dev_rk(IntPtr dev,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string rpId, IntPtr rk, byte[]? pin);

        [DllImport(Lib)]
        internal static extern nuint fido_credman_rk_count(IntPtr rk);

        /// <summary>
        /// Returns a fido_cred_t owned by rk, which must not be freed on its own.
        /// </summary>
        [DllImport(Lib)]
        internal static extern IntPtr fido_credman_rk(IntPtr rk, nuint idx);

        /// <summary>
        /// The id is passed with its length; a null pin passes NULL.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_credman_del_dev_rk(IntPtr dev, byte[] credId, nuint credIdLen, byte[]? pin);

        /// <summary>
        /// cred must already carry the credential id and the new user.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_credman_set_dev_rk(IntPtr dev, IntPtr cred, byte[]? pin);

        // ----- credential -----

        [DllImport(Lib)]
        internal static extern IntPtr fido_cred_new();

        [DllImport(Lib)]
        internal static extern void fido_cred_free(ref IntPtr cred);

        [DllImport(Lib)]
        internal static extern int fido_cred_set_id(IntPtr cred, byte[] id, nuint len);

        /// <summary>
        /// Each string may be null, which passes NULL; FidoDeviceSession passes a null icon.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_cred_set_user(IntPtr cred, byte[] userId, nuint userIdLen,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? name,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? displayName,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? icon);

        /// <summary>
        /// The pointer and length getters below return data owned by cred.
        /// </summary>
        [DllImport(Lib)]
        internal static extern IntPtr fido_cred_id_ptr(IntPtr cred);

        [DllImport(Lib)]
        internal static extern nuint fido_cred_id_len(IntPtr cred);

        [DllImport(Lib)]
        internal static extern IntPtr fido_cred_user_id_ptr(IntPtr cred);

        [DllImport(Lib)]
        internal static extern nuint fido_cred_user_id_len(IntPtr cred);

        [DllImport(Lib)]
        internal static extern IntPtr fido_cred_user_name(IntPtr cred);

        [DllImport(Lib)]
        internal static extern IntPtr fido_cred_display_name(IntPtr cred);

        // ----- assertion -----

        [DllImport(Lib)]
        internal static extern IntPtr fido_assert_new();

        /// <summary>
        /// By ref, matching the fido_assert_t ** parameter.
        /// </summary>
        [DllImport(Lib)]
        internal static extern void fido_assert_free(ref IntPtr assert);

        [DllImport(Lib)]
        internal static extern int fido_assert_set_rp(IntPtr assert, [MarshalAs(UnmanagedType.LPUTF8Str)] string id);

        /// <summary>
        /// hash is the 32-byte client data hash from AssertionRequest.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_assert_set_clientdata_hash(IntPtr assert, byte[] hash, nuint len);

        /// <summary>up is a fido_opt_t (FidoConstants.FIDO_OPT_*).</summary>
        [DllImport(Lib)]
        internal static extern int fido_assert_set_up(IntPtr assert, int up);

        /// <summary>
        /// A null pin sends no PIN; this call blocks while the key waits.
        /// </summary>
        [DllImport(Lib)]
        internal static extern int fido_dev_get_assert(IntPtr dev, IntPtr assert, byte[]? pin);

        /// <summary>
        /// The number of assertions the key returned; each idx below it is valid.
        /// </summary>
        [DllImport(Lib)]
        internal static extern nuint fido_assert_count(IntPtr assert);

        /// <summary>
        /// Each pointer and length pair below addresses bytes owned by assert until it is freed.
        /// </summary>
        [DllImport(Lib)]
        internal static extern IntPtr fido_assert_id_ptr(IntPtr assert, nuint idx);

        [DllImport(Lib)]
        internal static extern nuint fido_assert_id_len(IntPtr assert, nuint idx);

        [DllImport(Lib)]
        internal static extern IntPtr fido_assert_authdata_ptr(IntPtr assert, nuint idx);

        [DllImport(Lib)]
        internal static extern nuint fido_assert_authdata_len(IntPtr assert, nuint idx);

        [DllImport(Lib)]
        internal static extern IntPtr fido_assert_sig_ptr(IntPtr assert, nuint idx);

        [DllImport(Lib)]
        internal static extern nuint fido_assert_sig_len(IntPtr assert, nuint idx);
    }
}
