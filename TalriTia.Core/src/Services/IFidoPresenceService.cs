using System.Threading;
using System.Threading.Tasks;

namespace TalriTia.Core.Services
{
    /// <summary>
    /// Presence-only verification of a FIDO2 device via a touch.
    /// </summary>
    public interface IFidoPresenceService
    {
        /// <summary>
        /// Wait for the user to touch the key, capped at
        /// <paramref name="timeoutMs"/>.
        /// </summary>
        Task<UnlockOutcome> VerifyTouchAsync(string devicePath, int timeoutMs = 30000, CancellationToken ct = default);
    }
}
