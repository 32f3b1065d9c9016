/*
 * Owns one object from fido_credman_rk_new. The constructor throws instead of wrapping a zero
 * pointer, and the runtime later calls ReleaseHandle to hand the pointer to the matching free
 * function.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace TalriTia.Native.Handles
{
    /// <summary>
    /// 管理 fido_credman_rk_t* 原生記憶體，確保其必定被釋放。
    /// </summary>
    public sealed class FidoCredmanRkHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public FidoCredmanRkHandle() : base(ownsHandle: true)
        {
            IntPtr ptr = FidoNative.fido_credman_rk_new();
            if (ptr == IntPtr.Zero)
                throw new InvalidOperationException("fido_credman_rk_new() 回傳 NULL。");

            SetHandle(ptr);
        }

        protected override bool ReleaseHandle()
        {
            if (IsInvalid) return true;

            // The handle field itself goes by ref, so the free function works on the field's
            // storage and not on a local copy of the pointer.
            FidoNative.fido_credman_rk_free(ref handle);
            return true; // 成功標記為「記憶體已釋放」
        }
    }
}
