using TalriTia.Native;
using TalriTia.Native.Diagnostics;
using TalriTia.Native.Interop;

namespace TalriTia.Core.Results;

/// <summary>
/// The outcome of one device operation. A failure carries its category, mapped from libfido2's
/// code by FidoErrorMapper, and a technical detail for the error dialog.
/// </summary>
public class FidoResult
{
    protected FidoResult(bool isSuccess, FidoNativeError error, string? technicalDetail)
    {
        IsSuccess = isSuccess;
        Error = error;
        TechnicalDetail = technicalDetail;
    }

    public bool IsSuccess { get; }
    public FidoNativeError Error { get; }
    public string? TechnicalDetail { get; }

    public static FidoResult Ok() => new(true, FidoNativeError.Ok, null);

    public static FidoResult Fail(int rc) => new(false, FidoErrorMapper.ToNativeError(rc), Detail(rc));

    public static FidoResult Fail(Exception ex) => new(false, FidoNativeError.Unknown, Detail(ex));

    /// <summary>
    /// A refusal that no native code gives, such as a NOOKK key, so it has no technical detail.
    /// </summary>
    public static FidoResult Fail(FidoNativeError error) => new(false, error, null);

    /// <summary>
    /// The code's name, then the library's own text when a provider is set, e.g.
    /// "0x31 (49) CTAP2_ERR_PIN_INVALID: FIDO_ERR_PIN_INVALID".
    /// </summary>
    protected static string Detail(int rc)
    {
        string? text = FidoErrorText.Provider?.GetErrorString(rc);
        return text is null ? CtapStatusNames.Format(rc) : $"{CtapStatusNames.Format(rc)}: {text}";
    }

    protected static string Detail(Exception ex) => $"{ex.GetType().Name}: {ex.Message}";
}

/// <summary>A result that carries a value when it succeeded.</summary>
public sealed class FidoResult<T> : FidoResult
{
    private FidoResult(bool isSuccess, FidoNativeError error, string? technicalDetail, T value)
        : base(isSuccess, error, technicalDetail)
    {
        Value = value;
    }

    /// <summary>Meaningful only when IsSuccess is true.</summary>
    public T Value { get; }

    public static FidoResult<T> Ok(T value) => new(true, FidoNativeError.Ok, null, value);

    public static new FidoResult<T> Fail(int rc) =>
        new(false, FidoErrorMapper.ToNativeError(rc), Detail(rc), default!);

    public static new FidoResult<T> Fail(Exception ex) =>
        new(false, FidoNativeError.Unknown, Detail(ex), default!);
}
