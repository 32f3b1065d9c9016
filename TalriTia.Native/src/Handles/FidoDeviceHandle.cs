/*
 * Wraps two native objects as SafeHandles: a device object and a device-list buffer sized by a
 * maximum count. Allocating constructors throw on a zero pointer. Release closes a device before
 * freeing it, and it frees the list with the same count used to create it.
 */
using System;
using Microsoft.Win32.SafeHandles;
using TalriTia.Native.Interop;

namespace TalriTia.Native.Handles
{
    /// <summary>
    /// 管理 fido_dev_t* 原生記憶體生命週期。
    ///
    /// ReleaseHandle() 會先關閉裝置再釋放物件，
    /// 因此不會出現記憶體洩漏。
    /// </summary>
    public sealed class FidoDeviceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public FidoDeviceHandle() : base(ownsHandle: true)
        {
            IntPtr ptr = FidoNative.fido_dev_new();
            if (ptr == IntPtr.Zero)
                throw new InvalidOperationException("fido_dev_new() 回傳 NULL，無法建立裝置物件。");

            SetHandle(ptr);
        }

        /// <summary>
        /// 包裝既有的 fido_dev_t* 指標；<paramref name="ownsHandle"/> 決定是否由本物件釋放。
        /// </summary>
        internal FidoDeviceHandle(IntPtr ptr, bool ownsHandle) : base(ownsHandle)
        {
            // There is no zero check here: a zero or -1 pointer leaves the handle invalid, and
            // with ownsHandle false the runtime never calls ReleaseHandle, so the caller keeps the
            // pointer's lifetime.
            SetHandle(ptr);
        }

        protected override bool ReleaseHandle()
        {
            if (IsInvalid) return true;

            // The device is closed first, because freeing it first would leave the close call with
            // freed memory.
            FidoNative.fido_dev_close(handle);
            FidoNative.fido_dev_free(ref handle);
            return true; // 成功標記為「記憶體已釋放」
        }
    }

    /// <summary>
    /// 管理 fido_dev_info_t* 原生記憶體（列舉 USB 設備清單之結果描述）。
    /// </summary>
    public sealed class FidoDevInfoHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Kept so that fido_dev_info_free receives the same count that fido_dev_info_new was
        /// given.
        /// </summary>
        private readonly nuint _maxDevices;

        /// <param name="maxDevices">最多回傳的裝置數量，建議 64</param>
        public FidoDevInfoHandle(int maxDevices = FidoConstants.FIDO_MAX_DEVICES) : base(ownsHandle: true)
        {
            _maxDevices = (nuint)maxDevices;

            IntPtr ptr = FidoNative.fido_dev_info_new(_maxDevices);
            if (ptr == IntPtr.Zero)
                throw new InvalidOperationException("fido_dev_info_new() 回傳 NULL。");

            SetHandle(ptr);
        }

        protected override bool ReleaseHandle()
        {
            if (IsInvalid) return true;

            FidoNative.fido_dev_info_free(ref handle, _maxDevices);
            return true; // 成功標記為「記憶體已釋放」
        }
    }
}
