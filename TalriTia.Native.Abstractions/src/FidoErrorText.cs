namespace TalriTia.Native;

/// <summary>
/// The library's own error text for technical details. Set once at startup; null leaves the
/// details with the code's name only.
/// </summary>
public static class FidoErrorText
{
    public static IFidoErrorTextProvider? Provider { get; set; }
}
