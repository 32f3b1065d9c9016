
/*
 * Implements the error-text interface by passing each code to FidoNativeHelper.GetErrorString.
 */
namespace TalriTia.Native
{
    /// <summary>Windows 版 <see cref="IFidoErrorTextProvider"/>：以原生字串解譯錯誤碼。</summary>
    public sealed class WindowsFidoErrorTextProvider : IFidoErrorTextProvider
    {
        public string GetErrorString(int code) => FidoNativeHelper.GetErrorString(code);
    }
}
