/*
 * Lists the FIDO devices available now, as DeviceEntry items to pick from.
 */
namespace TalriTia.Native;

public interface IFidoDeviceEnumerator
{
    /// <summary>列出目前可用的 FIDO 裝置。</summary>
    IReadOnlyList<DeviceEntry> EnumerateDevicePaths();
}
