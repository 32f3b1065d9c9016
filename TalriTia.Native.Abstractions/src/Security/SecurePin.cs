using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TalriTia.Native.Security;

/// <summary>
/// A PIN in a buffer of its own, wiped on Dispose. Disposing leaves an empty PIN, so the shared
/// Empty stays usable however often it is disposed.
/// </summary>
public sealed class SecurePin : IDisposable
{
    private char[] _chars;

    private SecurePin(char[] chars)
    {
        _chars = chars;
    }

    public static SecurePin Empty { get; } = new([]);

    /// <summary>Copies the characters of a PasswordBox value.</summary>
    public static SecurePin FromWpfPassword(string password) => new(password.ToCharArray());

    public int Length => _chars.Length;

    public bool IsEmpty => _chars.Length == 0;

    public bool SequenceEqual(SecurePin? other) =>
        other is not null && _chars.AsSpan().SequenceEqual(other._chars);

    public SecurePin Clone() => new((char[])_chars.Clone());

    /// <summary>
    /// The PIN as NUL-terminated UTF-8, the form libfido2 takes. The caller wipes the array with
    /// CryptographicOperations.ZeroMemory once the native call returns.
    /// </summary>
    public byte[] ToUtf8Z()
    {
        var bytes = new byte[Encoding.UTF8.GetByteCount(_chars) + 1];
        Encoding.UTF8.GetBytes(_chars, bytes);
        return bytes;
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(_chars.AsSpan()));
        _chars = [];
    }
}
