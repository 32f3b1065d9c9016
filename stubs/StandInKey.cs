// Stand-in for a USB FIDO2 security key as libfido2 reaches it: PIN with retry counter,
// resident credentials by relying party, getInfo, user touch and reset. These machines have no
// key; only tests plug it into a StandInKeyBus. Every answer is a libfido2 code (FidoConstants).
using TalriTia.Native;
using TalriTia.Native.Interop;
using TalriTia.Native.Security;

namespace TalriTia.Stubs;

/// <summary>
/// One stand-in key. Its state lives here, so it survives being unplugged and plugged again;
/// StandInKeySession hands the calls of an open session to it.
/// </summary>
public sealed class StandInKey
{
    private const int MaxRetries = 8;

    /// <summary>CTAP1_ERR_INVALID_PARAMETER, which libfido2 hands through as 0x02 (fido/err.h).</summary>
    private const int InvalidParameter = 0x02;

    private readonly object _gate = new();
    private readonly List<StoredCredential> _credentials = [];
    private SecurePin? _pin;
    private int _retries = MaxRetries;

    public StandInKey(string path)
    {
        Path = path;
    }

    public string Path { get; }
    public string ProductName { get; init; } = "Stand-in Key";
    public string Manufacturer { get; init; } = "Stand-in";
    public short VendorId { get; init; } = 0x1050;
    public short ProductId { get; init; } = 0x0407;

    /// <summary>The 16 bytes getInfo reports.</summary>
    public byte[] Aaguid { get; init; } = Guid.NewGuid().ToByteArray();

    public int MinPinLength { get; init; } = 4;
    public int MaxResidentCredentials { get; init; } = 25;

    /// <summary>False for a key without the getCredsMetadata subcommand, as some early ones are.</summary>
    public bool AnswersCredsMetadata { get; init; } = true;

    /// <summary>Whether the user touches the key when it asks; decided at once, no waiting.</summary>
    public bool Touched { get; set; } = true;

    /// <summary>Stores a resident credential, as a makeCredential with rk would have.</summary>
    public void AddCredential(string rpId, string? rpName, byte[] credentialId, byte[] userId,
        string? userName, string? displayName)
    {
        lock (_gate)
            _credentials.Add(new StoredCredential(rpId, rpName, credentialId, userId, userName, displayName));
    }

    internal bool HasPin
    {
        get { lock (_gate) return _pin is not null; }
    }

    internal CborInfo GetInfo()
    {
        lock (_gate)
            return new CborInfo(0, MinPinLength, MaxResidentCredentials - _credentials.Count, "FIDO_2_1",
                false, Aaguid.ToArray());
    }

    internal int Retries
    {
        get { lock (_gate) return _retries; }
    }

    /// <summary>setPIN when oldPin is null, else changePIN.</summary>
    internal int SetPin(SecurePin newPin, SecurePin? oldPin)
    {
        lock (_gate)
        {
            if (oldPin is null && _pin is not null)
                return FidoConstants.FIDO_ERR_NOT_ALLOWED;
            if (oldPin is not null)
            {
                int rc = VerifyPin(oldPin);
                if (rc != FidoConstants.FIDO_OK)
                    return rc;
            }
            if (newPin.Length < MinPinLength)
                return FidoConstants.FIDO_ERR_PIN_POLICY_VIOLATION;
            _pin?.Dispose();
            _pin = newPin.Clone();
            _retries = MaxRetries;
            return FidoConstants.FIDO_OK;
        }
    }

    internal int GetCredsMetadata(SecurePin pin, out long existing, out long remaining)
    {
        existing = remaining = 0;
        if (!AnswersCredsMetadata)
            return FidoConstants.FIDO_ERR_UNSUPPORTED_OPTION;
        lock (_gate)
        {
            int rc = VerifyPin(pin);
            if (rc != FidoConstants.FIDO_OK)
                return rc;
            existing = _credentials.Count;
            remaining = MaxResidentCredentials - _credentials.Count;
            return rc;
        }
    }

    /// <summary>A key with no resident credentials lists no relying parties.</summary>
    internal (int Rc, List<(string Id, string Name)> Rps) EnumerateRps(SecurePin pin)
    {
        lock (_gate)
        {
            int rc = VerifyPin(pin);
            if (rc != FidoConstants.FIDO_OK)
                return (rc, []);
            var rps = _credentials.DistinctBy(c => c.RpId).Select(c => (c.RpId, c.RpName ?? string.Empty)).ToList();
            return (rc, rps);
        }
    }

    /// <summary>A relying party with no credentials gives FIDO_ERR_NO_CREDENTIALS, as CTAP2.1 says.</summary>
    internal (int Rc, List<RkData> Rks) EnumerateRks(string rpId, SecurePin pin)
    {
        lock (_gate)
        {
            int rc = VerifyPin(pin);
            if (rc != FidoConstants.FIDO_OK)
                return (rc, []);
            var rks = _credentials.Where(c => c.RpId == rpId)
                .Select(c => new RkData(c.CredId.ToArray(), c.UserName, c.DisplayName, c.UserId.ToArray()))
                .ToList();
            return rks.Count == 0 ? (FidoConstants.FIDO_ERR_NO_CREDENTIALS, rks) : (rc, rks);
        }
    }

    internal int DeleteCredential(byte[] credentialId, SecurePin pin)
    {
        lock (_gate)
        {
            int rc = VerifyPin(pin);
            if (rc != FidoConstants.FIDO_OK)
                return rc;
            int index = IndexOf(credentialId);
            if (index < 0)
                return FidoConstants.FIDO_ERR_NO_CREDENTIALS;
            _credentials.RemoveAt(index);
            return rc;
        }
    }

    /// <summary>updateUserInformation: the user id must be the stored one; name and display name are replaced.</summary>
    internal int RenameCredential(byte[] credentialId, byte[] userId, string? userName, string newDisplayName,
        SecurePin pin)
    {
        lock (_gate)
        {
            int rc = VerifyPin(pin);
            if (rc != FidoConstants.FIDO_OK)
                return rc;
            int index = IndexOf(credentialId);
            if (index < 0)
                return FidoConstants.FIDO_ERR_NO_CREDENTIALS;
            if (!_credentials[index].UserId.AsSpan().SequenceEqual(userId))
                return InvalidParameter;
            _credentials[index] = _credentials[index] with { UserName = userName, DisplayName = newDisplayName };
            return rc;
        }
    }

    /// <summary>Needs the user's touch; clears PIN, retries and credentials.</summary>
    internal int Reset(CancellationToken ct)
    {
        int rc = WaitForTouch(ct);
        if (rc != FidoConstants.FIDO_OK)
            return rc;
        lock (_gate)
        {
            _pin?.Dispose();
            _pin = null;
            _retries = MaxRetries;
            _credentials.Clear();
        }
        return rc;
    }

    internal int WaitForTouch(CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
            return FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL;
        return Touched ? FidoConstants.FIDO_OK : FidoConstants.FIDO_ERR_ACTION_TIMEOUT;
    }

    /// <summary>Checks a PIN as getPinToken does; a right PIN restores the retries. Callers hold the gate.</summary>
    private int VerifyPin(SecurePin pin)
    {
        if (_pin is null)
            return FidoConstants.FIDO_ERR_PIN_NOT_SET;
        if (_retries == 0)
            return FidoConstants.FIDO_ERR_PIN_BLOCKED;
        if (!_pin.SequenceEqual(pin))
        {
            _retries--;
            return FidoConstants.FIDO_ERR_PIN_INVALID;
        }
        _retries = MaxRetries;
        return FidoConstants.FIDO_OK;
    }

    private int IndexOf(byte[] credentialId) =>
        _credentials.FindIndex(c => c.CredId.AsSpan().SequenceEqual(credentialId));

    private sealed record StoredCredential(string RpId, string? RpName, byte[] CredId, byte[] UserId,
        string? UserName, string? DisplayName);
}
