/*
 * Implements the enumerator interface by returning FidoDeviceEnumerator's device list unchanged,
 * with no state of its own.
 */
using System.Collections.Generic;

namespace TalriTia.Native
{
    /// <summary>Windows 版 <see cref="IFidoDeviceEnumerator"/>：直接轉呼叫原生 P/Invoke 實作。</summary>
    public sealed class WindowsFidoDeviceEnumerator : IFidoDeviceEnumerator
    {
        public IReadOnlyList<DeviceEntry> EnumerateDevicePaths() => FidoDeviceEnumerator.EnumerateDevicePaths();
    }
}
