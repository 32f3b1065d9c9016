namespace TalriTia.Core.Nookk;

/// <summary>
/// Whether a key is a NOOKK key.
/// </summary>
public enum NookkKeyStatus
{
    /// <summary>Not a NOOKK key.</summary>
    NotNookkKey = 0,

    /// <summary>A NOOKK key.</summary>
    NookkKey = 1,

    /// <summary>The NOOKK status could not be confirmed.</summary>
    Unconfirmed = 2,
}
