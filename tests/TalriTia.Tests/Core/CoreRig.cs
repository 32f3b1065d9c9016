using Microsoft.Extensions.Logging.Abstractions;
using TalriTia.Core.Services;
using TalriTia.Native;
using TalriTia.Native.Security;
using TalriTia.Stubs;
using Xunit;

namespace TalriTia.Tests.Core;

/// <summary>
/// The Core services joined as App.ConfigureServices joins them, with a stand-in key bus where the
/// program has WindowsFidoDeviceSessionFactory and WindowsFidoDeviceEnumerator.
/// </summary>
internal sealed class CoreRig
{
    public const string RightPin = "1234";

    public CoreRig()
    {
        Devices = new FidoDeviceService(NullLogger<FidoDeviceService>.Instance, Bus, Bus);
        Pins = new FidoPinService(NullLogger<FidoPinService>.Instance, Bus);
        Credentials = new FidoCredentialService(NullLogger<FidoCredentialService>.Instance, Bus);
        Resets = new FidoResetService(NullLogger<FidoResetService>.Instance, Bus, Bus);
        Presence = new FidoPresenceService(NullLogger<FidoPresenceService>.Instance, Bus, Bus);
    }

    public StandInKeyBus Bus { get; } = new();
    public IFidoDeviceService Devices { get; }
    public IFidoPinService Pins { get; }
    public IFidoCredentialService Credentials { get; }
    public IFidoResetService Resets { get; }
    public IFidoPresenceService Presence { get; }

    /// <summary>A path of its own, since NookkKeyRegistry is one per process.</summary>
    public static string NewPath() => $@"\\?\hid#vid_1050&pid_0407#{Guid.NewGuid():N}";

    public static SecurePin Pin(string text) => SecurePin.FromWpfPassword(text);

    public StandInKey Plug(StandInKey? key = null)
    {
        key ??= new StandInKey(NewPath());
        Bus.Plug(key);
        return key;
    }

    /// <summary>Sets RightPin through the PIN service.</summary>
    public async Task SetPin(StandInKey key)
    {
        using var pin = Pin(RightPin);
        Assert.True((await Pins.SetPinAsync(key.Path, pin)).IsSuccess);
    }

    /// <summary>
    /// A key with RightPin and three credentials: 01 alice and 02 bob at example.com ("Example"),
    /// 03 carol at login.test (no name).
    /// </summary>
    public async Task<StandInKey> PlugWithCredentials(StandInKey? key = null)
    {
        key = Plug(key);
        key.AddCredential("example.com", "Example", [0x01], [0xA1], "alice", "Alice");
        key.AddCredential("example.com", "Example", [0x02], [0xB2], "bob", "Bob");
        key.AddCredential("login.test", null, [0x03], [0xC3], "carol", "Carol");
        await SetPin(key);
        return key;
    }
}

/// <summary>Opens from the bus and then cancels, as a caller would while the key is in use.</summary>
internal sealed class CancelOnOpen(StandInKeyBus bus, CancellationTokenSource cts) : IFidoDeviceSessionFactory
{
    public IFidoDeviceSession Open(string path, int gateTimeoutMs = -1)
    {
        var session = bus.Open(path, gateTimeoutMs);
        cts.Cancel();
        return session;
    }
}

/// <summary>Keeps the progress keys in order, at once (Progress&lt;T&gt; would post them later).</summary>
internal sealed class ProgressKeys : List<string>, IProgress<string>
{
    public void Report(string value) => Add(value);
}
