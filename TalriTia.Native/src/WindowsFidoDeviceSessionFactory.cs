
/*
 * Each Open call creates a new FidoDeviceSession for the given path and gate timeout, which
 * defaults to -1.
 */
namespace TalriTia.Native
{
    /// <summary>Windows 版 <see cref="IFidoDeviceSessionFactory"/>。</summary>
    public sealed class WindowsFidoDeviceSessionFactory : IFidoDeviceSessionFactory
    {
        public IFidoDeviceSession Open(string path, int gateTimeoutMs = -1) =>
            new FidoDeviceSession(path, gateTimeoutMs);
    }
}
