using TalriTia.Core.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalriTia.Core.Services
{
    /// <summary>
    /// Service interface for device enumeration and high-level device operations.
    /// </summary>
    public interface IFidoDeviceService
    {
        /// <summary>
        /// Get paths for all connected FIDO2 devices.
        /// </summary>
        Task<IReadOnlyList<string>> GetDevicePathsAsync(CancellationToken ct = default);

        /// <summary>
        /// Get identities for all connected FIDO2 devices.
        /// </summary>
        Task<IReadOnlyList<FidoDeviceIdentity>> GetDeviceIdentitiesAsync(CancellationToken ct = default);

        /// <summary>
        /// Get detailed device information for all connected devices.
        /// </summary>
        Task<IReadOnlyList<FidoDeviceInfo>> EnumerateDevicesAsync(CancellationToken ct = default);

        /// <summary>
        /// Get device info for every device in the manifest.
        /// </summary>
        Task<IReadOnlyList<FidoDeviceInfo>> GetManifestDevicesAsync(
            CancellationToken ct = default,
            bool includeUnchecked = false);
    }
}
