/*
 * Opens an IFidoDeviceSession on one device path the caller has chosen.
 */
namespace TalriTia.Native;

/// <summary>打開一個已選定路徑的裝置。</summary>
public interface IFidoDeviceSessionFactory
{
    IFidoDeviceSession Open(string path, int gateTimeoutMs = -1);
}
