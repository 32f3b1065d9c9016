using TalriTia.Core.Models;
using TalriTia.Native.Interop;
using TalriTia.Stubs;
using Xunit;

namespace TalriTia.Tests.Core;

[Collection(NookkRegistryCollection.Name)]
public sealed class CredentialServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own rig, bus and keys.
    /// </summary>
    private readonly CoreRig _rig = new();

    [Fact]
    public async Task CredentialOverview_GivesMetadataAndRelyingParties()
    {
        var key = await _rig.PlugWithCredentials();
        using var pin = CoreRig.Pin(CoreRig.RightPin);

        var overview = (await _rig.Credentials.GetOverviewAsync(key.Path, pin)).Value;

        // Three credentials on a key that holds 25 leave 22 remaining. Relying parties come in the
        // order they were first stored, and the nameless login.test reads as an empty name.
        Assert.Equal(new CredentialMetadata(3, 22), overview.Metadata);
        Assert.Equal([new RelyingParty("example.com", "Example"), new RelyingParty("login.test", "")],
            overview.RelyingParties);
    }

    [Fact]
    public async Task Credentials_OfOneRelyingParty()
    {
        var key = await _rig.PlugWithCredentials();
        using var pin = CoreRig.Pin(CoreRig.RightPin);

        var creds = (await _rig.Credentials.GetCredentialsAsync(key.Path, "example.com", pin)).Value;

        Assert.Equal([("example.com", "01", "alice", "Alice", "A1"), ("example.com", "02", "bob", "Bob", "B2")],
            creds.Select(c => (c.RpId, c.CredentialIdHex, c.UserName, c.DisplayName, c.UserIdHex)));
    }

    [Fact]
    public async Task Credentials_OfAllRelyingParties()
    {
        var key = await _rig.PlugWithCredentials();
        using var pin = CoreRig.Pin(CoreRig.RightPin);

        var creds = (await _rig.Credentials.GetAllCredentialsAsync(key.Path, ["example.com", "login.test"], pin)).Value;

        Assert.Equal([("example.com", "01"), ("example.com", "02"), ("login.test", "03")],
            creds.Select(c => (c.RpId, c.CredentialIdHex)));
    }

    [Fact]
    public async Task DeleteCredential_RemovesThatOneOnly()
    {
        var key = await _rig.PlugWithCredentials();
        using var pin = CoreRig.Pin(CoreRig.RightPin);

        Assert.True((await _rig.Credentials.DeleteCredentialAsync(key.Path, [0x02], pin)).IsSuccess);

        var left = (await _rig.Credentials.GetAllCredentialsAsync(key.Path, ["example.com", "login.test"], pin)).Value;
        Assert.Equal(["01", "03"], left.Select(c => c.CredentialIdHex));
        // Removing one of three credentials leaves 2 existing and 23 of 25 remaining.
        Assert.Equal(new CredentialMetadata(2, 23), (await _rig.Credentials.GetMetadataAsync(key.Path, pin)).Value);
    }

    [Fact]
    public async Task RenameCredential_ChangesTheDisplayNameOnly()
    {
        var key = await _rig.PlugWithCredentials();
        using var pin = CoreRig.Pin(CoreRig.RightPin);
        // Index 1 is bob, since the key keeps credentials in the order they were added.
        var bob = (await _rig.Credentials.GetCredentialsAsync(key.Path, "example.com", pin)).Value[1];

        // The key accepts the rename only when the user id passed along matches the stored B2; the
        // user name stays bob.
        Assert.True((await _rig.Credentials.RenameCredentialAsync(key.Path, bob, "Robert", pin)).IsSuccess);

        var after = (await _rig.Credentials.GetCredentialsAsync(key.Path, "example.com", pin)).Value[1];
        Assert.Equal(("02", "bob", "Robert", "B2"),
            (after.CredentialIdHex, after.UserName, after.DisplayName, after.UserIdHex));
    }

    /// <summary>
    /// PIN failures end the overview at the metadata step (one retry spent); a blank PIN is refused
    /// before the key is asked; any other metadata failure leaves the overview without metadata.
    /// </summary>
    [Theory]
    [InlineData(true, "1234", false, FidoNativeError.Ok, 8)]
    [InlineData(true, "9999", true, FidoNativeError.PinInvalid, 7)]
    [InlineData(true, "9999", false, FidoNativeError.PinInvalid, 7)]
    [InlineData(true, "", true, FidoNativeError.PinRequired, 8)]
    [InlineData(false, "1234", true, FidoNativeError.PinNotSet, 8)]
    public async Task CredentialOverview_MetadataRule(bool keyHasPin, string typed, bool answersMetadata,
        FidoNativeError expected, int retriesAfter)
    {
        // With AnswersCredsMetadata false, the key refuses metadata before checking the PIN. So in
        // the wrong-PIN row that passes false, the one retry is spent by a later PIN check
        // instead.
        var key = _rig.Plug(new StandInKey(CoreRig.NewPath()) { AnswersCredsMetadata = answersMetadata });
        key.AddCredential("example.com", "Example", [0x01], [0xA1], "alice", "Alice");
        if (keyHasPin)
            await _rig.SetPin(key);
        using var pin = CoreRig.Pin(typed);

        var result = await _rig.Credentials.GetOverviewAsync(key.Path, pin);

        Assert.Equal(expected, result.Error);
        // Retries start at eight and each right PIN resets them, so only the wrong-PIN rows read
        // seven. A key with no PIN never touches the counter.
        Assert.Equal(retriesAfter, (await _rig.Pins.GetRetryCountAsync(key.Path)).Value);
        // Only the first row succeeds, and because that key does not answer metadata, the overview
        // keeps its relying parties but has no metadata.
        if (result.IsSuccess)
        {
            Assert.Null(result.Value.Metadata);
            Assert.Equal([new RelyingParty("example.com", "Example")], result.Value.RelyingParties);
        }
    }
}
