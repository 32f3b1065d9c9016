namespace TalriTia.Native;

/// <summary>An assertion request for one relying party; ClientDataHash is the 32-byte hash.</summary>
public sealed record AssertionRequest(
    string RpId,
    byte[] ClientDataHash,
    bool UserPresence = true);

/// <summary>One assertion the key returned.</summary>
public sealed record AssertionResult(
    byte[] CredentialId,
    byte[] AuthData,
    byte[] Signature);
