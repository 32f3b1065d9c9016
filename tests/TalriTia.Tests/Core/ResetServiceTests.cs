/*
 * Drives ResetDeviceDoubleTouchAsync through a CoreRig on a key that already holds credentials.
 * Afterwards the PIN-protected overview and the enumerated capabilities show whether the PIN and
 * the stored credentials were cleared. A second test gives a key from "Galmetro Ltd" either a
 * zeroed or a random AAGUID, and checks whether the reset is blocked and whether the key stays
 * listed.
 */
using TalriTia.Native.Interop;
using TalriTia.Stubs;
using Xunit;

namespace TalriTia.Tests.Core;

[Collection(NookkRegistryCollection.Name)]
public sealed class ResetServiceTests
{
    /// <summary>
    /// The progress keys in the order they are reported; Take(stepsSeen) compares only the prefix a
    /// run reached.
    /// </summary>
    private static readonly string[] ProgressSteps = ["Reset.Progress.FirstTouch", "Reset.Progress.SecondTouch"];

    /// <summary>Driven as ResetDeviceViewModel drives it: unplug, plug back, then the two touches.</summary>
    [Theory]
    [InlineData(true, FidoNativeError.Ok, 2, FidoNativeError.PinNotSet, 25L)]
    [InlineData(false, FidoNativeError.ActionTimeout, 1, FidoNativeError.Ok, 22L)]
    public async Task GuidedReset_ClearsPinAndCredentials(bool touched, FidoNativeError expected, int stepsSeen,
        FidoNativeError overviewAfter, long storageAfter)
    {
        var rig = new CoreRig();
        var key = await rig.PlugWithCredentials();
        key.Touched = touched;
        // The key is unplugged and plugged back, with an empty listing asserted in between, before
        // the reset starts.
        rig.Bus.Unplug(key);
        Assert.Empty(await rig.Devices.GetDevicePathsAsync());
        rig.Bus.Plug(key);
        var steps = new ProgressKeys();

        var result = await rig.Resets.ResetDeviceDoubleTouchAsync(key.Path, steps);

        Assert.Equal(expected, result.Error);
        Assert.Equal(ProgressSteps.Take(stepsSeen), steps);
        using var pin = CoreRig.Pin(CoreRig.RightPin);
        Assert.Equal(overviewAfter, (await rig.Credentials.GetOverviewAsync(key.Path, pin)).Error);
        var caps = (await rig.Devices.EnumerateDevicesAsync()).Single().Capabilities!;
        // HasPin must be false exactly when the touches completed.
        Assert.Equal((!touched, storageAfter), (caps.HasPin, caps.StorageRk));
    }

    [Theory]
    [InlineData(true, FidoNativeError.NookkKeyBlocked, FidoNativeError.Ok)]
    [InlineData(false, FidoNativeError.Ok, FidoNativeError.PinNotSet)]
    public async Task GuidedReset_RefusesANookkKeyAndHidesIt(bool noModelAaguid, FidoNativeError expected,
        FidoNativeError overviewAfter)
    {
        var rig = new CoreRig();
        var key = await rig.PlugWithCredentials(new StandInKey(CoreRig.NewPath())
        {
            Manufacturer = "Galmetro Ltd",
            Aaguid = noModelAaguid ? new byte[16] : Guid.NewGuid().ToByteArray(),
        });

        var result = await rig.Resets.ResetDeviceDoubleTouchAsync(key.Path, new ProgressKeys());

        Assert.Equal(expected, result.Error);
        using var pin = CoreRig.Pin(CoreRig.RightPin);
        Assert.Equal(overviewAfter, (await rig.Credentials.GetOverviewAsync(key.Path, pin)).Error);
        // Only a key whose reset went ahead may remain in the device listing.
        Assert.Equal(!noModelAaguid, (await rig.Devices.GetDevicePathsAsync()).Contains(key.Path));
    }
}
