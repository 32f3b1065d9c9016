namespace TalriTia.Native;

/// <summary>One resident credential as credential management enumerates it.</summary>
public sealed record RkData(
    byte[] CredId,
    string? UserName,
    string? DisplayName,
    byte[] UserId);
