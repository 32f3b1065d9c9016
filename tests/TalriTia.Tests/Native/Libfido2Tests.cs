/*
 * Calls the Windows enumerator, session factory and error-text provider against the installed
 * libfido2 with no authenticator attached, so each call takes its no-device path.
 */
using TalriTia.Native;
using TalriTia.Native.Interop;
using Xunit;

namespace TalriTia.Tests.Native;

/// <summary>The Windows* classes through the real libfido2 on this machine, with no key attached.</summary>
public sealed class Libfido2Tests
{
    [Fact]
    public void Enumerator_ListsNoKey_WhenNoneIsAttached()
    {
        Assert.Empty(new WindowsFidoDeviceEnumerator().EnumerateDevicePaths());
    }

    [Fact]
    public void Open_OnAPathWithoutAKey_ThrowsLibfido2sCode()
    {
        var ex = Assert.Throws<FidoException>(() => new WindowsFidoDeviceSessionFactory().Open("/dev/no-such-key"));

        // Opening a path with no key behind it surfaces as a FidoException whose NativeCode is
        // FIDO_ERR_INTERNAL.
        Assert.Equal(FidoConstants.FIDO_ERR_INTERNAL, ex.NativeCode);
    }

    [Fact]
    public void ErrorText_IsLibfido2sOwn()
    {
        Assert.Equal("FIDO_ERR_PIN_INVALID",
            new WindowsFidoErrorTextProvider().GetErrorString(FidoConstants.FIDO_ERR_PIN_INVALID));
    }
}
