/*
 * Declares device reset in two forms; the double-touch form also accepts an optional
 * IProgress<string> for text progress updates.
 */
using TalriTia.Core.Results;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalriTia.Core.Services
{
    public interface IFidoResetService
    {
        Task<FidoResult> ResetDeviceAsync(string devicePath, CancellationToken ct = default);
        Task<FidoResult> ResetDeviceDoubleTouchAsync(string devicePath, IProgress<string>? progress = null, CancellationToken ct = default);
    }
}
