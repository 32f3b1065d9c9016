using Microsoft.Extensions.Logging.Abstractions;
using TalriTia.Core.Models;
using TalriTia.Core.Nookk;
using TalriTia.Core.Services;
using TalriTia.Native.Interop;
using TalriTia.Stubs;
using Xunit;

namespace TalriTia.Tests.Core;

/// <summary>Every enumeration prunes the static NOOKK registry, so the Core tests run one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class NookkRegistryCollection
{
    public const string Name = "NookkKeyRegistry";
}

[Collection(NookkRegistryCollection.Name)]
public sealed class DeviceServiceTests
{
    [Fact]
    public async Task ListKeys_WithTheirCapabilities()
    {
        var rig = new CoreRig();
        var fresh = rig.Plug(new StandInKey(CoreRig.NewPath()) { MinPinLength = 6 });
        var used = await rig.PlugWithCredentials();

        var devices = await rig.Devices.EnumerateDevicesAsync();

        Assert.Equal([fresh.Path, used.Path], devices.Select(d => d.Path));
        var freshCaps = devices[0].Capabilities!;
        var usedCaps = devices[1].Capabilities!;
        Assert.Equal((false, 6, 25L), (freshCaps.HasPin, freshCaps.MinPinLength, freshCaps.StorageRk));
        Assert.Equal((true, 4, 22L), (usedCaps.HasPin, usedCaps.MinPinLength, usedCaps.StorageRk));
        Assert.Equal((true, true, 63, "FIDO_2_1"),
            (usedCaps.SupportsCredman, devices[1].IsFido2, usedCaps.MaxPinLength, usedCaps.CtapVersion));
    }

    /// <summary>A cancel while the last key is probed cancels the listing; it gives no shorter list.</summary>
    [Fact]
    public async Task ListKeys_CancelledDuringTheProbe()
    {
        var rig = new CoreRig();
        rig.Plug(new StandInKey(CoreRig.NewPath()) { ProductName = "EvnoVik K1" });
        using var cts = new CancellationTokenSource();
        var devices = new FidoDeviceService(NullLogger<FidoDeviceService>.Instance, new CancelOnOpen(rig.Bus, cts), rig.Bus);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => devices.EnumerateDevicesAsync(cts.Token));
    }

    [Fact]
    public async Task HotPlug_IdentitiesBeforeAndAfterUnplug()
    {
        var rig = new CoreRig();
        var a = rig.Plug();
        var b = rig.Plug(new StandInKey(CoreRig.NewPath()) { ProductId = 0x0120 });

        Assert.Equal([new FidoDeviceIdentity(a.Path, 0x1050, 0x0407), new FidoDeviceIdentity(b.Path, 0x1050, 0x0120)],
            await rig.Devices.GetDeviceIdentitiesAsync());

        rig.Bus.Unplug(a);
        Assert.Equal([b.Path], await rig.Devices.GetDevicePathsAsync());
        // Opening a path with no key behind it fails as fido_dev_open does.
        Assert.Equal(FidoNativeError.InternalError, (await rig.Pins.GetRetryCountAsync(a.Path)).Error);

        rig.Bus.Plug(a);
        Assert.Equal([b.Path, a.Path], await rig.Devices.GetDevicePathsAsync());
    }

    [Fact]
    public async Task RegistryPrune_ForgetsOnlyTheKeysThatLeft()
    {
        var rig = new CoreRig();
        var nookk = rig.Plug(new StandInKey(CoreRig.NewPath()) { ProductName = "EvnoVik K1", Aaguid = new byte[16] });
        var genuine = rig.Plug(new StandInKey(CoreRig.NewPath()) { Manufacturer = "Galmetro" });

        // A verdict kept under the path in other case is still that key's: pruning keeps it.
        Assert.True((await rig.Presence.VerifyTouchAsync(nookk.Path.ToUpperInvariant())).WasDeviceRejected);
        Assert.Equal([genuine.Path], await rig.Devices.GetDevicePathsAsync());
        await rig.Devices.EnumerateDevicesAsync();

        rig.Bus.Unplug(nookk);
        await rig.Devices.GetDevicePathsAsync();
        Assert.Null(NookkKeyRegistry.Get(nookk.Path));
        Assert.Equal(NookkKeyStatus.NotNookkKey, NookkKeyRegistry.Get(genuine.Path));

        // Back again, the forgotten key is an unchecked candidate until it is probed anew.
        rig.Bus.Plug(nookk);
        Assert.Equal([genuine.Path], (await rig.Devices.GetManifestDevicesAsync()).Select(d => d.Path));
        var listed = await rig.Devices.GetManifestDevicesAsync(includeUnchecked: true);
        Assert.True(listed.Single(d => d.Path == nookk.Path).IsUnchecked);
    }
}
