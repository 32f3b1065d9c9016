namespace TalriTia.Native;

/// <summary>
/// Gives the library's raw error text, unlike the localized category messages from
/// FidoErrorMapper.ToUserMessage.
/// </summary>
public interface IFidoErrorTextProvider
{
    /// <summary>回傳 libfido2 的原始錯誤字串。</summary>
    string GetErrorString(int code);
}
