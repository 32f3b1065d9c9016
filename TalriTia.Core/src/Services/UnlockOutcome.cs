using TalriTia.Core.Results;

namespace TalriTia.Core.Services;

/// <summary>
/// The result of a touch unlock. WasDeviceRejected is true when the key was refused as a NOOKK
/// key; Result is then Ok, since no touch was asked for.
/// </summary>
public sealed record UnlockOutcome(FidoResult Result, bool WasDeviceRejected);
