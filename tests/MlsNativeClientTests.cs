/*
 * Exercises MlsNativeClient directly, without the server or bridge. Each test gets a fresh alice
 * and bob, and the constructor builds a group they share. The tests cover message exchange, member
 * removal, snapshot export and import, exported secrets, and the error codes for bad input. Both
 * clients are disposed after every test.
 */
using System.Text;
using Selsarex.Messenger.Crypto;

namespace Selsarex.Tests;

// Runs Selsarex.Messenger.Crypto's MlsNativeClient against the native stand-in built from stubs/mls.
public sealed class MlsNativeClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with new clients and a new
    /// group.
    /// </summary>
    private readonly MlsNativeClient alice = MlsNativeClient.Create("alice"u8), bob = MlsNativeClient.Create("bob"u8);
    private readonly byte[] group;

    public MlsNativeClientTests()
    {
        group = alice.CreateGroup();
        // Bob joins through the Welcome that alice's AddMember produces from his key package. The
        // identity list names the members he expects to find.
        bob.JoinGroup(group, alice.AddMember(group, bob.CreateKeyPackage(), bob.GetIdentity()).Welcome, [alice.GetIdentity(), bob.GetIdentity()]);
    }

    public void Dispose() { alice.Dispose(); bob.Dispose(); }

    /// <summary>
    /// Pass encrypts on one side and decrypts on the other. It checks that the result is an
    /// application message carrying the sender's credential before returning the text.
    /// </summary>
    private static string Pass(MlsNativeClient from, MlsNativeClient to, byte[] group, string text)
    {
        using var received = to.Receive(group, from.Encrypt(group, Encoding.UTF8.GetBytes(text)));
        Assert.Equal(MlsReceiveKind.Application, received.Kind);
        Assert.Equal(from.GetIdentity().Credential, received.SenderCredential);
        return Encoding.UTF8.GetString(received.Plaintext.Span);
    }

    private static MlsErrorCode Code(Action action) => Assert.Throws<MlsException>(action).Code;

    [Fact]
    public void TwoClientsExchangeMessagesBothWaysUntilRemoved()
    {
        Assert.Equal("привет", Pass(alice, bob, group, "привет"));
        // An empty text round-trips as well.
        Assert.Equal("", Pass(bob, alice, group, ""));
        foreach (var status in new[] { alice.GetStatus(group), bob.GetStatus(group) })
            Assert.Equal((1ul, true, 2), (status.Epoch, status.Active, status.Members.Count));
        // Removal arrives as a commit: applying it deactivates the group for bob, while alice
        // moves to epoch 2 with one member.
        using var removed = bob.Receive(group, alice.RemoveMember(group, bob.GetIdentity()));
        Assert.Equal(MlsReceiveKind.CommitApplied, removed.Kind);
        Assert.False(bob.GetStatus(group).Active);
        Assert.Equal((2ul, 1), (alice.GetStatus(group).Epoch, alice.GetStatus(group).Members.Count));
    }

    [Fact]
    public void SnapshotRoundTripKeepsIdentityGroupsAndPendingKeyPackages()
    {
        // The key package is made before the export, so the imported client must still be able to
        // use it for the later join into second.
        var package = bob.CreateKeyPackage();
        using var snapshot = bob.ExportSnapshot();
        using var restored = MlsNativeClient.Import(snapshot);
        Assert.Equal(bob.GetIdentity().SignatureKey, restored.GetIdentity().SignatureKey);
        Assert.Equal("снова", Pass(alice, restored, group, "снова"));
        var second = alice.CreateGroup();
        restored.JoinGroup(second, alice.AddMember(second, package, bob.GetIdentity()).Welcome, [alice.GetIdentity(), bob.GetIdentity()]);
        Assert.Equal("ещё", Pass(restored, alice, second, "ещё"));
    }

    [Fact]
    public void BothMembersExportTheSameSecret()
    {
        // The same label and context give both members the same secret, and a different context
        // gives a different one.
        using var a = alice.ExportSecret(group, "SELSAREX_RTC_MEDIA_V1", "call"u8.ToArray());
        using var b = bob.ExportSecret(group, "SELSAREX_RTC_MEDIA_V1", "call"u8.ToArray());
        using var other = bob.ExportSecret(group, "SELSAREX_RTC_MEDIA_V1", "other"u8.ToArray());
        Assert.Equal(a.CopySensitiveBytes(), b.CopySensitiveBytes());
        Assert.NotEqual(a.CopySensitiveBytes(), other.CopySensitiveBytes());
    }

    [Fact]
    public void ErrorPathsMapToTheirCodes()
    {
        // A 16-byte group id that was never created is reported as UnknownGroup, and ForgetGroup
        // returns false for it.
        var unknown = new byte[16];
        Assert.Equal(MlsErrorCode.UnknownGroup, Code(() => alice.GetStatus(unknown)));
        Assert.False(alice.ForgetGroup(unknown));
        var other = alice.CreateGroup();
        var welcome = alice.AddMember(other, bob.CreateKeyPackage(), bob.GetIdentity()).Welcome;
        // Bob's expected list leaves out alice, so the join fails with IdentityMismatch.
        Assert.Equal(MlsErrorCode.IdentityMismatch, Code(() => bob.JoinGroup(other, welcome, [bob.GetIdentity()])));
        var wire = alice.Encrypt(group, "x"u8.ToArray());
        // Flipping one bit in the ciphertext makes Receive fail with InvalidMessage.
        wire[^70] ^= 1;
        Assert.Equal(MlsErrorCode.InvalidMessage, Code(() => bob.Receive(group, wire)));
        // A plaintext one byte over 1 MiB is refused before any encryption takes place.
        Assert.Throws<ArgumentOutOfRangeException>(() => alice.Encrypt(group, new byte[1024 * 1024 + 1]));
    }
}
