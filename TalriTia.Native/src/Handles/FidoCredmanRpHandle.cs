/*
 * Owns one object from fido_credman_rp_new. A zero pointer makes the constructor throw, so a
 * constructed instance starts valid, and ReleaseHandle passes the pointer to the matching free
 * function.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace TalriTia.Native.Handles
{
    /// <summary>
    /// 管理 fido_credman_rp_t* 原生記憶體，確保其必定被釋放。
    /// </summary>
    public sealed class FidoCredmanRpHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public FidoCredmanRpHandle() : base(ownsHandle: true)
        {
            IntPtr ptr = FidoNative.fido_credman_rp_new();
            if (ptr == IntPtr.Zero)
                throw new InvalidOperationException("fido_credman_rp_new() 回傳 NULL。");

            SetHandle(ptr);
        }

        protected override bool ReleaseHandle()
        {
            if (IsInvalid) return true;

            // The SafeHandle's own handle field is passed by ref, so the native free receives that
            // field directly.
            FidoNative.fido_credman_rp_free(ref handle);
            return true; // 成功標記為「記憶體已釋放」
        }
    }
}
