/*
 * Turns a native error code into text; if the native call throws, it returns a hex form instead,
 * e.g. code 61 gives "error 0x3D".
 */
using System.Diagnostics.CodeAnalysis;

namespace TalriTia.Native
{
    public static class FidoNativeHelper
    {
        /// <summary>
        /// 將 fido_err_t 轉成可讀字串。<br/>
        /// 原生呼叫失敗時，改回傳錯誤碼的十六進位表示。
        /// </summary>
        public static string GetErrorString(int code)
        {
            try
            {
                return FidoNative.fido_strerr_safe(code);
            }
            catch
            {
                return $"error 0x{code:X2}";
            }
        }
    }
}
