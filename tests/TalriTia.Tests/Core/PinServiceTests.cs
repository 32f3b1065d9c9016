using TalriTia.Native.Interop;
using Xunit;

namespace TalriTia.Tests.Core;

[Collection(NookkRegistryCollection.Name)]
public sealed class PinServiceTests
{
    [Fact]
    public async Task SetPin_ThenChangeIt()
    {
        var rig = new CoreRig();
        var key = rig.Plug();
        using var first = CoreRig.Pin("1234");
        using var wrong = CoreRig.Pin("9999");
        using var second = CoreRig.Pin("567890");

        Assert.True((await rig.Pins.SetPinAsync(key.Path, first)).IsSuccess);

        // A wrong old PIN is checked before anything changes and costs one of eight retries.
        Assert.Equal(FidoNativeError.PinInvalid, (await rig.Pins.ChangePinAsync(key.Path, wrong, second)).Error);
        Assert.Equal(7, (await rig.Pins.GetRetryCountAsync(key.Path)).Value);

        Assert.True((await rig.Pins.ChangePinAsync(key.Path, first, second)).IsSuccess);
        // The right old PIN restores the counter to eight before the new PIN is stored, so first
        // is no longer current afterwards.
        Assert.Equal(8, (await rig.Pins.GetRetryCountAsync(key.Path)).Value);
        Assert.Equal(FidoNativeError.PinInvalid, (await rig.Pins.ChangePinAsync(key.Path, first, second)).Error);
    }
}
