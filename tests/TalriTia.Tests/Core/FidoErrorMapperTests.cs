/*
 * Checks that FidoErrorMapper.Map sorts libfido2 return codes into FidoNativeError categories and
 * gives a message for every code except success.
 */
using TalriTia.Native.Interop;
using Xunit;

namespace TalriTia.Tests.Core;

public sealed class FidoErrorMapperTests
{
    /// <summary>One code per category, as fido/err.h numbers it; only Ok has an empty message.</summary>
    [Theory]
    [InlineData(0x00, FidoNativeError.Ok)]
    [InlineData(-1, FidoNativeError.DeviceDisconnected)]
    [InlineData(-2, FidoNativeError.DeviceDisconnected)]
    [InlineData(-9, FidoNativeError.InternalError)]
    [InlineData(-10, FidoNativeError.NotFound)]
    [InlineData(0x31, FidoNativeError.PinInvalid)]
    [InlineData(0x32, FidoNativeError.PinBlocked)]
    [InlineData(0x33, FidoNativeError.PinAuthBlocked)]
    [InlineData(0x35, FidoNativeError.PinNotSet)]
    [InlineData(0x36, FidoNativeError.PinRequired)]
    [InlineData(0x37, FidoNativeError.PinPolicyViolation)]
    [InlineData(0x38, FidoNativeError.PinTokenExpired)]
    [InlineData(0x30, FidoNativeError.NotAllowed)]
    [InlineData(0x3a, FidoNativeError.ActionTimeout)]
    [InlineData(0x2d, FidoNativeError.Cancelled)]
    [InlineData(0x2b, FidoNativeError.Unsupported)]
    [InlineData(0x2e, FidoNativeError.NoCredentials)]
    [InlineData(0x22, FidoNativeError.InvalidCredential)]
    [InlineData(0x28, FidoNativeError.KeyStoreFull)]
    [InlineData(0x19, FidoNativeError.CredentialExcluded)]
    [InlineData(0x3c, FidoNativeError.UvBlocked)]
    [InlineData(0x3f, FidoNativeError.UvInvalid)]
    [InlineData(-8, FidoNativeError.Unknown)]
    public void ErrorMapper_SortsCodesIntoCategories(int code, FidoNativeError expected)
    {
        // Map returns the category and its message together. Several codes can share one category,
        // as -1 and -2 both give DeviceDisconnected.
        var (error, message) = FidoErrorMapper.Map(code);

        Assert.Equal(expected, error);
        // Ties the message to the category: it is empty exactly when the code maps to Ok, and
        // non-empty for every failure, including the Unknown row.
        Assert.Equal(expected == FidoNativeError.Ok, message.Length == 0);
    }
}
