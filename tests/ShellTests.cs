/*
 * Exercises the shell's client-side guards using test doubles. An app-password vault must keep its
 * sealed data across reopening and a password change. An auto-lock policy and an ALARM hold
 * coordinator run on a clock the test advances by hand, and an auto-lock settings store is backed
 * by a temporary file. TickClock, FileStorage and IdentityProtector are the shared doubles. Each
 * test builds fresh instances, and the settings test deletes its file in a finally block.
 */
using Selsarex.Messenger.Client;

namespace Selsarex.Tests;

/// <summary>The shell's portable jobs: the app password, auto-lock and the ALARM hold.</summary>
public sealed class ShellTests
{
    const string App = "SELSAREX-Messenger";

    [Fact]
    public void PasswordSetupThenUnlockRefusesWrongAndChanges()
    {
        // Every vault below is built on this one platform object, so what the first vault writes
        // is what the reopened ones read.
        var platform = new MemoryVault();
        using (var setup = new AppPasswordVault(platform, App))
        {
            Assert.False(setup.HasPassword);
            setup.SetPassword("first password");
            setup.Write("identity"u8.ToArray());
        }
        using var vault = new AppPasswordVault(platform, App);
        // A wrong password makes Unlock return false rather than throw; only ChangePassword with a
        // wrong old password throws.
        Assert.False(vault.Unlock("wrong password"));
        Assert.True(vault.Unlock("first password"));
        Assert.Equal("identity"u8.ToArray(), vault.Read());
        Assert.Throws<InvalidOperationException>(() => vault.ChangePassword("wrong password", "second password"));
        vault.ChangePassword("first password", "second password");

        // A third vault on the same platform object shows the change was stored: the old password
        // now fails, and the sealed bytes still read back under the new one.
        using var restarted = new AppPasswordVault(platform, App);
        Assert.False(restarted.Unlock("first password"));
        Assert.True(restarted.Unlock("second password"));
        Assert.Equal("identity"u8.ToArray(), restarted.Read());
    }

    [Fact]
    public void AutoLockFiresAfterIdleTimeoutAndAtOnceInBackgroundWithZero()
    {
        var clock = new TickClock();
        var policy = new AutoLockPolicy(new AutoLockSettings(60), clock);
        // Activity at second 59 restarts the idle count. Fifty-nine more seconds (t=118) stay
        // under 60, and one more (t=119) reaches exactly 60 and locks, so the limit is inclusive.
        clock.Advance(59); policy.Activity();
        clock.Advance(59); Assert.False(policy.ShouldLock());
        clock.Advance(1); Assert.True(policy.ShouldLock());
        // Once a lock is due it stays due despite new activity, until ResetAfterUnlock clears it.
        policy.Activity(); Assert.True(policy.ShouldLock());
        policy.ResetAfterUnlock(); policy.SetTimeoutSeconds(0);
        // A zero timeout turns off idle locking, so a whole hour passes unlocked, yet going to the
        // background locks at once.
        clock.Advance(3600); Assert.False(policy.ShouldLock());
        policy.Background(); Assert.True(policy.ShouldLock());
    }

    [Fact]
    public void AutoLockSettingsSurviveANewStoreAndBadDataGivesDefault()
    {
        var path = Path.Combine(Path.GetTempPath(), "autolock-" + Guid.NewGuid().ToString("N"));
        try
        {
            // With no file yet, Load gives the default of 300 seconds.
            Assert.Equal(300, new AutoLockSettingsStore(new FileStorage(path), new IdentityProtector(), App).Load().TimeoutSeconds);
            new AutoLockSettingsStore(new FileStorage(path), new IdentityProtector(), App).Save(new AutoLockSettings(900));
            Assert.Equal(900, new AutoLockSettingsStore(new FileStorage(path), new IdentityProtector(), App).Load().TimeoutSeconds);
            // The same file read under another app name falls back to 300. IdentityProtector does
            // nothing, so that scoping comes from the store itself.
            Assert.Equal(300, new AutoLockSettingsStore(new FileStorage(path), new IdentityProtector(), "SELSAREX-Owner").Load().TimeoutSeconds);
            // Three arbitrary bytes cannot be read as settings, so Load returns the default
            // instead of throwing.
            File.WriteAllBytes(path, [1, 2, 3]);
            Assert.Equal(300, new AutoLockSettingsStore(new FileStorage(path), new IdentityProtector(), App).Load().TimeoutSeconds);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AlarmHoldConfirmsOnlyBetweenFiveAndThirtySecondsWithTheSameMarks()
    {
        var clock = new TickClock();
        using var hold = new AlarmHoldCoordinator(clock);
        var arm = hold.Start(1, 7, "marks");
        // Five seconds after Start is the earliest point at which a confirmation is accepted.
        clock.Advance(5);
        var lease = hold.BeginConfirmation(arm, 1, 7, "marks", out var reason);
        Assert.NotNull(lease); Assert.Empty(reason);
        Assert.True(hold.IsCurrent(lease, 1, 7, "marks"));
        // An arm yields one lease only, so a second attempt on the same arm is refused.
        Assert.Null(hold.BeginConfirmation(arm, 1, 7, "marks", out _));
        hold.Finish(lease); Assert.True(lease.Token.IsCancellationRequested);

        arm = hold.Start(1, 7, "marks");
        // Confirming at once is refused with a reason, and the refusal also ends the arm, so
        // Cancel finds nothing to cancel.
        Assert.Null(hold.BeginConfirmation(arm, 1, 7, "marks", out reason));
        Assert.NotEmpty(reason); Assert.False(hold.Cancel(arm));

        // Thirty-one seconds is past the thirty-second limit.
        arm = hold.Start(1, 7, "marks"); clock.Advance(31);
        Assert.Null(hold.BeginConfirmation(arm, 1, 7, "marks", out _));

        arm = hold.Start(1, 7, "marks"); clock.Advance(5);
        // Marks that differ from those given to Start are refused, and this also spends the arm.
        Assert.Null(hold.BeginConfirmation(arm, 1, 7, "changed marks", out _));
        Assert.False(hold.Cancel(arm));
    }

    /// <summary>
    /// With TimestampFrequency 1, each timestamp tick is one second, and the clock moves only when
    /// Advance is called.
    /// </summary>
    sealed class TickClock : TimeProvider
    {
        long seconds;
        public override long TimestampFrequency => 1;
        public override long GetTimestamp() => seconds;
        public void Advance(long by) => seconds += by;
    }

    /// <summary>Plain file store and a pass-through protector in place of the DPAPI ones.</summary>
    sealed class FileStorage(string path) : IAutoLockSettingsStorage
    {
        public byte[]? Read(int maximumBytes) => File.Exists(path) ? File.ReadAllBytes(path) : null;
        public void Write(byte[] protectedBytes) => File.WriteAllBytes(path, protectedBytes);
    }

    /// <summary>
    /// Returns copies unchanged, so the stored bytes are the plain serialized settings, and
    /// Unprotect never returns null.
    /// </summary>
    sealed class IdentityProtector : IAutoLockSettingsProtector
    {
        public byte[] Protect(byte[] plaintext) => plaintext.ToArray();
        public byte[]? Unprotect(byte[] protectedBytes) => protectedBytes.ToArray();
    }
}
