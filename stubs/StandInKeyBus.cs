// Stand-in for libfido2's device manifest and fido_dev_open over USB: keys that tests plug in
// and unplug, behind the project's own IFidoDeviceEnumerator and IFidoDeviceSessionFactory.
using TalriTia.Native;
using TalriTia.Native.Interop;

namespace TalriTia.Stubs;

/// <summary>The USB bus the stand-in keys are plugged into.</summary>
public sealed class StandInKeyBus : IFidoDeviceEnumerator, IFidoDeviceSessionFactory
{
    private readonly List<StandInKey> _keys = [];

    public void Plug(StandInKey key)
    {
        lock (_keys)
            _keys.Add(key);
    }

    public void Unplug(StandInKey key)
    {
        lock (_keys)
            _keys.Remove(key);
    }

    public IReadOnlyList<DeviceEntry> EnumerateDevicePaths()
    {
        lock (_keys)
            return _keys.Select(k => new DeviceEntry(k.Path, k.ProductName, k.Manufacturer, k.VendorId, k.ProductId))
                .ToList();
    }

    /// <summary>Like fido_dev_open, a path with no key behind it fails with FIDO_ERR_INTERNAL.</summary>
    public IFidoDeviceSession Open(string path, int gateTimeoutMs = -1)
    {
        StandInKey? key;
        lock (_keys)
            key = _keys.FirstOrDefault(k => string.Equals(k.Path, path, StringComparison.OrdinalIgnoreCase));
        return key is null
            ? throw new FidoException(FidoConstants.FIDO_ERR_INTERNAL, $"fido_dev_open: no device at {path}")
            : new StandInKeySession(key);
    }
}
