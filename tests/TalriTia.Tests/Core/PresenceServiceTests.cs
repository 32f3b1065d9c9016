/*
 * Checks that FidoPresenceService's touch check, run on a CoreRig, returns the expected error and
 * rejection flag, and that a rejected key is missing from the next device listing. The second test
 * puts a CancelOnOpen wrapper, holding the test's token source, between the service and the rig's
 * bus, and expects the wait to end as Cancelled.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TalriTia.Core.Services;
using TalriTia.Native.Interop;
using TalriTia.Stubs;
using Xunit;

namespace TalriTia.Tests.Core;

[Collection(NookkRegistryCollection.Name)]
public sealed class PresenceServiceTests
{
    /// <summary>A NOOKK key is refused without a touch and hidden from the next listing.</summary>
    [Theory]
    [InlineData("Stand-in Key", false, true, FidoNativeError.Ok, false)]
    [InlineData("Stand-in Key", false, false, FidoNativeError.ActionTimeout, false)]
    [InlineData("EvnoVik K1", true, false, FidoNativeError.Ok, true)]
    public async Task TouchUnlock(string productName, bool noModelAaguid, bool touched, FidoNativeError expected,
        bool rejected)
    {
        var rig = new CoreRig();
        var key = rig.Plug(new StandInKey(CoreRig.NewPath())
        {
            ProductName = productName,
            Aaguid = noModelAaguid ? new byte[16] : Guid.NewGuid().ToByteArray(),
            Touched = touched,
        });

        var outcome = await rig.Presence.VerifyTouchAsync(key.Path);

        // Error and rejection are compared as one tuple, so a failure shows both values.
        Assert.Equal((expected, rejected), (outcome.Result.Error, outcome.WasDeviceRejected));
        // A rejected key must be gone from GetDevicePathsAsync, while a kept key must still be
        // listed.
        Assert.Equal(!rejected, (await rig.Devices.GetDevicePathsAsync()).Contains(key.Path));
    }

    /// <summary>A cancel while the key waits for a touch ends the wait at once, not at the timeout.</summary>
    [Fact]
    public async Task TouchUnlock_CancelEndsTheWait()
    {
        var rig = new CoreRig();
        var key = rig.Plug(new StandInKey(CoreRig.NewPath()) { Touched = false });
        using var cts = new CancellationTokenSource();
        // Built by hand rather than taken from rig.Presence, so that the CancelOnOpen wrapper sits
        // in front of the bus.
        var presence = new FidoPresenceService(NullLogger<FidoPresenceService>.Instance, new CancelOnOpen(rig.Bus, cts), rig.Bus);

        var outcome = await presence.VerifyTouchAsync(key.Path, ct: cts.Token);

        Assert.Equal(FidoNativeError.Cancelled, outcome.Result.Error);
    }
}
