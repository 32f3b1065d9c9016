namespace TalriTia.Native;

/// <summary>
/// A libfido2 call that failed where no return code can be handed back, such as opening a device.
/// NativeCode is libfido2's code.
/// </summary>
public sealed class FidoException : Exception
{
    public int NativeCode { get; }

    public FidoException(int nativeCode, string message) : base(message)
    {
        NativeCode = nativeCode;
    }
}
