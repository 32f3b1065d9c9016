/*
 * Declares the asynchronous contract for reading and changing resident credentials on a FIDO2
 * device chosen by path; every member takes a SecurePin and a cancellation token and reports its
 * outcome through a FidoResult.
 */
using TalriTia.Core.Models;
using TalriTia.Core.Results;
using TalriTia.Native.Security;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalriTia.Core.Services
{
    public interface IFidoCredentialService
    {
        Task<FidoResult<CredentialMetadata>> GetMetadataAsync(string devicePath, SecurePin pin, CancellationToken ct = default);
        Task<FidoResult<IReadOnlyList<RelyingParty>>> GetRelyingPartiesAsync(string devicePath, SecurePin pin, CancellationToken ct = default);
        Task<FidoResult<CredentialOverview>> GetOverviewAsync(string devicePath, SecurePin pin, CancellationToken ct = default);
        Task<FidoResult<IReadOnlyList<ResidentCredential>>> GetCredentialsAsync(string devicePath, string rpId, SecurePin pin, CancellationToken ct = default);
        /// <summary>
        /// Takes the relying-party ids from the caller instead of finding them itself, and returns
        /// one flat list of credentials.
        /// </summary>
        Task<FidoResult<IReadOnlyList<ResidentCredential>>> GetAllCredentialsAsync(string devicePath, IReadOnlyList<string> rpIds, SecurePin pin, CancellationToken ct = default);
        /// <summary>
        /// Picks the credential by its raw id bytes alone, with no relying-party id.
        /// </summary>
        Task<FidoResult> DeleteCredentialAsync(string devicePath, byte[] credentialId, SecurePin pin, CancellationToken ct = default);
        Task<FidoResult> RenameCredentialAsync(string devicePath, ResidentCredential credential, string newDisplayName, SecurePin pin, CancellationToken ct = default);
    }
}
