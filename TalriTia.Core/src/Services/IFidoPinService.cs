/*
 * Declares PIN management for a device chosen by path: setting takes only the new PIN, changing
 * also needs the current one, and the retry count comes back as an int.
 */
using TalriTia.Core.Results;
using TalriTia.Native.Security;
using System.Threading;
using System.Threading.Tasks;

namespace TalriTia.Core.Services
{
    public interface IFidoPinService
    {
        Task<FidoResult> SetPinAsync(string devicePath, SecurePin newPin, CancellationToken ct = default);
        Task<FidoResult> ChangePinAsync(string devicePath, SecurePin currentPin, SecurePin newPin, CancellationToken ct = default);
        Task<FidoResult<int>> GetRetryCountAsync(string devicePath, CancellationToken ct = default);
    }
}
