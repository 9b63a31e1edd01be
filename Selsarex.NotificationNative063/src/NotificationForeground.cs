/*
 * Decides which messages that appear during a native sync earn a foreground notice, and keeps ids
 * already noticed from being noticed again while they stay recorded. A caller publishes access
 * state with PublishAccess, opens a SyncObservation with the pre-sync rows through BeginSync, then
 * passes the post-sync rows to CompleteSyncAsync. That method diffs the two, reserves the new ids
 * in the shared seen table and publishes through the sink outside the lock. Every shared field is
 * read and written under one lock object, and Trim prunes seen ids that no reservation, live
 * snapshot or pending observation still needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selsarex.NotificationNative063;

/// <summary>Exact-once foreground materialization.</summary>
public sealed class NotificationForeground
{
    /// <summary>
    /// When true, Allowed is false, so BeginSync returns null and every completion reports stale
    /// access without publishing.
    /// </summary>
    private readonly bool ownerMode;

    /// <summary>Maximum retained native history rows.</summary>
    public const int MaximumHistory = 10000;

    /// <summary>Maximum incoming rows one native history limit may request.</summary>
    public const int MaximumSyncReceived = 72;

    /// <summary>Maximum concurrent native materializations.</summary>
    public const int MaximumOutstanding = 4;

    /// <summary>Maximum simultaneously retained suppression identities.</summary>
    public const int MaximumRetained = MaximumHistory + MaximumSyncReceived * MaximumOutstanding;

    /// <summary>
    /// Guards every mutable field below, including the state held inside SyncObservation and
    /// SeenEntry instances.
    /// </summary>
    private readonly object sync;
    /// <summary>
    /// Message ids already handed to a completion, keyed ordinally; a candidate whose id is present
    /// here is skipped, which is what prevents a second notice for the same id.
    /// </summary>
    private readonly Dictionary<string, SeenEntry> seen;
    /// <summary>
    /// Observations begun and not yet removed, whether eligible or completing; BeginSync keeps the
    /// count at or below MaximumOutstanding.
    /// </summary>
    private readonly HashSet<SyncObservation> active;
    /// <summary>
    /// Ids of the most recent accepted snapshot, replaced wholesale on each completion; Trim keeps
    /// any seen id still in it.
    /// </summary>
    private HashSet<string> live;
    private NotificationAccess access;
    /// <summary>
    /// Incremented on each accepted access change; an observation whose captured revision differs
    /// is treated as stale when it completes or publishes.
    /// </summary>
    private long revision;
    /// <summary>
    /// Serial of the last observation begun; also stamped onto new seen entries as their
    /// FirstSeenSerial.
    /// </summary>
    private long nextSerial;
    /// <summary>
    /// Highest native snapshot serial accepted; a completion must exceed it, and a generation
    /// change resets it to 0.
    /// </summary>
    private long latestSnapshot;
    /// <summary>
    /// Count of retirements exposed by Status; a generation change does not reset it.
    /// </summary>
    private long retired;
    /// <summary>
    /// False until the first PublishAccess, which skips the staleness check and always clears the
    /// tables.
    /// </summary>
    private bool initialized;

    internal sealed class SeenEntry
    {
        internal readonly string Id;
        /// <summary>
        /// Value of nextSerial when the entry was created; Trim keeps the entry while an open
        /// observation with a serial at or below it exists, because that observation's baseline may
        /// lack the id and would otherwise offer it again.
        /// </summary>
        internal readonly long FirstSeenSerial;
        /// <summary>
        /// Number of in-flight completions holding this entry; a nonzero count pins it against
        /// Trim.
        /// </summary>
        internal int Reservations;

        public SeenEntry(string id, long firstSeenSerial)
        {
            Id = id;
            FirstSeenSerial = firstSeenSerial;
        }
    }
    public NotificationForeground(bool ownerMode = false)
    {
        this.ownerMode = ownerMode;
        this.sync = new object();
        this.seen = new Dictionary<string, SeenEntry>(StringComparer.Ordinal);
        this.active = new HashSet<SyncObservation>();
        this.live = new HashSet<string>(StringComparer.Ordinal);
        // Starts at generation 0 and epoch 0; since initialized is false, the first PublishAccess
        // replaces this regardless of its values.
        this.access = new NotificationAccess(0, 0, false, false, true, null);
    }

    private bool Allowed
    {
        get
        {
            // Observations may start and notices may publish only in non-owner mode while access
            // is unlocked, in the foreground and not closed.
            return !this.ownerMode && this.access.Unlocked && this.access.Foreground && !this.access.Closed;
        }
    }

    private static bool IsHexId(string value)
    {
        // Accepts exactly 32 lowercase hex characters; an uppercase letter or a null value fails.
        return value is not null && value.Length == 32 && value.All(
            c => c is >= 'a' and <= 'f' or >= '0' and <= '9');
    }

    private static NativeMessageIdentity[] Copy(
        IEnumerable<NativeMessageIdentity> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        List<NativeMessageIdentity> copied = new List<NativeMessageIdentity>();
        HashSet<string> unique = new HashSet<string>(StringComparer.Ordinal);
        foreach (NativeMessageIdentity row in rows)
        {
            // Rejects the whole input on the first bad row: the 10,001st row, a null row, a
            // malformed message or conversation id, or a repeated message id; no partial copy is
            // returned.
            if (
                copied.Count == NotificationForeground.MaximumHistory
                || row is null
                || !NotificationForeground.IsHexId(row.MessageId)
                || !NotificationForeground.IsHexId(row.ConversationId)
                || !unique.Add(row.MessageId)
            )
            {
                throw new ArgumentException("NOTIFICATION_PROJECTION");
            }

            copied.Add(row);
        }

        // The sequence is enumerated once and fully validated here, before any caller takes the
        // lock.
        return copied.ToArray();
    }

    private void Retire(SyncObservation observation)
    {
        // Idempotent: a second call on the same observation does nothing and is not counted again.
        if (!observation.Eligible)
        {
            return;
        }

        observation.Eligible = false;
        this.retired++;
        // A completing observation stays in active and keeps its sets, because CompleteSyncAsync's
        // finally block removes it and releases its reservations; clearing Eligible alone makes
        // its pending publishes suppress.
        if (!observation.Completing)
        {
            this.active.Remove(observation);
            observation.Before.Clear();
        }
    }

    private void Trim()
    {
        SeenEntry[] entries = this.seen.Values.ToArray();
        for (int index = 0; index < entries.Length; index++)
        {
            SeenEntry row = entries[index];
            // Kept while reserved by a running completion or present in the latest snapshot.
            bool current = row.Reservations != 0 || this.live.Contains(row.Id);
            // Also kept while an open, non-completing observation began at or before the entry's
            // creation; an entry stamped 5 survives while observation 5 is open, but not for
            // observation 6 alone.
            bool needed = this.active.Any(
                o =>
                    o.Eligible && !o.Completing && o.Serial <= row.FirstSeenSerial);
            if (!current && !needed)
            {
                this.seen.Remove(row.Id);
            }
        }
    }

    public void PublishAccess(NotificationAccess value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Generation < 0 || value.Epoch < 0
            || (value.SelectedConversationId != null
            && !IsHexId(value.SelectedConversationId)))
        {
            throw new ArgumentException("NOTIFICATION_ACCESS");
        }

        lock (this.sync)
        {
            // Access must not move backwards: generation 3 epoch 2 after generation 3 epoch 4
            // throws, while generation 4 with any epoch is accepted.
            if (
                this.initialized
                && (
                    value.Generation < this.access.Generation
                    || (
                        value.Generation == this.access.Generation
                        && value.Epoch < this.access.Epoch
                    )
                )
            )
            {
                throw new ArgumentException("NOTIFICATION_STALE_ACCESS");
            }

            // Republishing an equal value is a no-op, so pending observations survive it.
            if (!this.initialized || value != this.access)
            {
                // A real change retires every observation, including ones mid-completion, whose
                // remaining publishes then suppress through the cleared flag and the revision
                // bump.
                foreach (SyncObservation pending in this.active.ToArray())
                {
                    this.Retire(pending);
                }

                // Only a new generation forgets seen ids, the live set and the snapshot floor; an
                // epoch change within a generation keeps suppression history.
                if (!this.initialized || value.Generation != this.access.Generation)
                {
                    this.seen.Clear();
                    this.live.Clear();
                    this.latestSnapshot = 0;
                }

                this.revision++;
                this.access = value;
                this.initialized = true;
                this.Trim();
            }
        }
    }

    /// <summary>Begins a native sync observation.</summary>
    public SyncObservation BeginSync(
        IEnumerable<NativeMessageIdentity> before
    )
    {
        // Validated outside the lock; a bad baseline throws before any state changes.
        NativeMessageIdentity[] baseline = Copy(before);
        lock (this.sync)
        {
            // Null, not an exception, signals that syncs are not currently allowed.
            if (!this.Allowed)
            {
                return null;
            }

            // At capacity the oldest non-completing observation is evicted to make room; if all
            // four are completing, the caller gets a busy exception instead.
            if (this.active.Count == NotificationForeground.MaximumOutstanding)
            {
                SyncObservation idle = this.active
                    .Where(o => !o.Completing)
                    .OrderBy(static o => o.Serial)
                    .FirstOrDefault();
                if (idle is null)
                {
                    throw new NotificationBusyException(
                        "NOTIFICATION_OBSERVATIONS_BUSY");
                }

                this.Retire(idle);
                this.Trim();
            }

            // Serials increase strictly, so they order observations for eviction and for Trim's
            // FirstSeenSerial comparison.
            SyncObservation observation = new SyncObservation(
                this,
                ++this.nextSerial,
                this.revision,
                baseline.Select(static r => r.MessageId).ToHashSet(StringComparer.Ordinal)
            );
            this.active.Add(observation);
            return observation;
        }
    }

    public void Abort(SyncObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        lock (this.sync)
        {
            // Observations are bound to the instance that created them.
            if (!ReferenceEquals(observation.Owner, this))
            {
                throw new ArgumentException("NOTIFICATION_OBSERVATION");
            }

            this.Retire(observation);
            this.Trim();
        }
    }

    public NotificationRetentionStatus Status()
    {
        lock (this.sync)
        {
            // The reserved total counts entries held by completions that are still publishing.
            return new NotificationRetentionStatus(
                this.seen.Count,
                this.active.Count(o => !o.Completing),
                this.active.Count(static o => o.Completing),
                this.active.Sum(static o => o.Reserved.Count),
                this.latestSnapshot,
                this.retired
            );
        }
    }

    /// <summary>Emits exactly one notice for each qualified new row.</summary>
    public async Task<NotificationDelivery> CompleteSyncAsync(
        SyncObservation observation,
        IEnumerable<NativeMessageIdentity> after,
        int actualReceived,
        long nativeSnapshotSerial,
        INotificationSink sink,
        CancellationToken ct = default
    )
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(sink);
        // actualReceived must lie in 0..72 and the snapshot serial must be positive.
        if (
            actualReceived < 0
            || actualReceived > NotificationForeground.MaximumSyncReceived
            || nativeSnapshotSerial <= 0
        )
        {
            throw new ArgumentException("NOTIFICATION_SYNC_RESULT");
        }

        NativeMessageIdentity[] snapshot = Copy(after);
        NativeMessageIdentity[] candidates;
        NativeMessageIdentity[] publishable;
        int suppressed;

        lock (this.sync)
        {
            // Each observation completes at most once; a second call throws even if the first
            // returned stale.
            if (
                !ReferenceEquals(observation.Owner, this)
                || observation.Consumed
            )
            {
                throw new ArgumentException("NOTIFICATION_OBSERVATION");
            }

            observation.Consumed = true;
            // A retired observation, disallowed access or an access change since BeginSync yields
            // an empty stale result rather than an exception.
            if (
                !observation.Eligible
                || !this.Allowed
                || observation.Revision != this.revision
            )
            {
                this.Retire(observation);
                return new NotificationDelivery(0, 0, "STALE_ACCESS");
            }

            // Snapshots must arrive in increasing serial order; an equal or older one is dropped.
            if (nativeSnapshotSerial <= this.latestSnapshot)
            {
                this.Retire(observation);
                return new NotificationDelivery(0, 0, "STALE_SNAPSHOT");
            }

            // New rows are incoming user messages absent from the baseline: with before {A} and
            // after {A, B, C} where B and C are incoming user messages, incoming is {B, C}.
            NativeMessageIdentity[] incoming = snapshot
                .Where(
                    r =>
                        r.Incoming
                        && r.UserMessage
                        && !observation.Before.Contains(r.MessageId)
                )
                .ToArray();
            // The diff may not exceed what the native sync reported; in the example,
            // actualReceived 1 throws and 2 passes.
            if (incoming.Length > actualReceived)
            {
                this.Retire(observation);
                this.Trim();
                throw new ArgumentException("NOTIFICATION_UNBOUND_SYNC_DELTA");
            }

            // Ids recorded by earlier completions are dropped here, which is where duplicate
            // suppression happens.
            candidates = incoming
                .Where(r => !this.seen.ContainsKey(r.MessageId))
                .ToArray();
            // From here the snapshot is accepted: the floor and live set advance and the baseline
            // is released before any notice is sent.
            this.latestSnapshot = nativeSnapshotSerial;
            this.live = snapshot.Select(static r => r.MessageId).ToHashSet(StringComparer.Ordinal);
            observation.Completing = true;
            observation.Before.Clear();
            this.Trim();

            // If the new ids would push seen past MaximumRetained (10288), other pending
            // observations are retired so Trim can release entries only they were keeping.
            if (this.seen.Count + candidates.Length > NotificationForeground.MaximumRetained)
            {
                foreach (SyncObservation other in this.active.Where(o => !o.Completing).ToArray())
                {
                    this.Retire(other);
                }

                this.Trim();
            }

            // Still over the bound: this observation is removed and nothing is reserved or
            // published.
            if (this.seen.Count + candidates.Length > NotificationForeground.MaximumRetained)
            {
                this.Retire(observation);
                this.active.Remove(observation);
                throw new InvalidOperationException("NOTIFICATION_RETENTION_INVARIANT");
            }

            foreach (NativeMessageIdentity candidate in candidates)
            {
                // Each new entry starts with one reservation so Trim cannot drop it while notices
                // are being sent.
                SeenEntry entry = new SeenEntry(candidate.MessageId, this.nextSerial)
                {
                    Reservations = 1
                };
                this.seen.Add(candidate.MessageId, entry);
                observation.Reserved.Add(entry);
            }

            // Rows in the conversation currently selected are reserved but counted as suppressed
            // instead of notified.
            publishable = candidates
                .Where(r => r.ConversationId != this.access.SelectedConversationId)
                .ToArray();
            suppressed = candidates.Length - publishable.Length;
        }

        int published = 0;
        string failure = null;
        try
        {
            foreach (NativeMessageIdentity row in publishable)
            {
                IPreparedNotification prepared = null;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // Preparation runs outside the lock, so access may change while it is awaited.
                    prepared = await sink.PrepareAsync(
                        new GenericNotice(),
                        ct
                    ).ConfigureAwait(false);
                    if (prepared is null)
                    {
                        throw new InvalidOperationException("NOTIFICATION_PREPARED_NULL");
                    }

                    lock (this.sync)
                    {
                        // Rechecked under the lock right before publishing, so a change of access,
                        // a newly selected conversation or a cancellation turns this row into a
                        // suppression.
                        if (
                            !observation.Eligible
                            || !this.Allowed
                            || observation.Revision != this.revision
                            || row.ConversationId == this.access.SelectedConversationId
                            || ct.IsCancellationRequested
                        )
                        {
                            suppressed++;
                            continue;
                        }

                        prepared.Publish();
                        published++;
                        continue;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation or a sink failure counts the row as suppressed and moves on to
                    // the next row; failure keeps the last reason seen.
                    suppressed++;
                    failure = "CANCELLED";
                    continue;
                }
                catch (Exception exception) when (
                    exception is not OutOfMemoryException
                )
                {
                    suppressed++;
                    failure = "SINK_FAILED";
                    continue;
                }
                finally
                {
                    try
                    {
                        // The prepared notice is disposed whether or not it was published; a
                        // disposal error is recorded without stopping the loop.
                        prepared?.Dispose();
                    }
                    catch (Exception exception) when (
                        exception is not OutOfMemoryException
                    )
                    {
                        failure = "SINK_CLEANUP_FAILED";
                    }
                }
            }

            return new NotificationDelivery(published, suppressed, failure);
        }
        finally
        {
            lock (this.sync)
            {
                // Runs on success, failure or cancellation: releases this completion's
                // reservations and removes it, so its entries then survive only if live or needed
                // by an open observation.
                foreach (SeenEntry entry in observation.Reserved)
                {
                    entry.Reservations--;
                }

                observation.Reserved.Clear();
                observation.Eligible = false;
                this.active.Remove(observation);
                this.Trim();
            }
        }
    }
}

/// <summary>Opaque observation captured before requesting sync.</summary>
public sealed class SyncObservation : IDisposable
{
    internal readonly NotificationForeground Owner;
    internal readonly long Serial;
    internal readonly long Revision;
    internal readonly HashSet<string> Before;
    /// <summary>
    /// Set by the first CompleteSyncAsync call.
    /// </summary>
    internal bool Consumed;
    /// <summary>
    /// True from the point CompleteSyncAsync accepts the snapshot until its finally block removes
    /// it; BeginSync never evicts such observations.
    /// </summary>
    internal bool Completing;
    /// <summary>
    /// Seen entries this completion created and holds one reservation on each.
    /// </summary>
    internal readonly List<NotificationForeground.SeenEntry> Reserved = [];
    /// <summary>
    /// Cleared when retired or finished; CompleteSyncAsync treats a cleared flag as stale access.
    /// </summary>
    internal bool Eligible = true;

    internal SyncObservation(
        NotificationForeground owner,
        long serial,
        long revision,
        HashSet<string> before
    )
    {
        this.Owner = owner;
        this.Serial = serial;
        this.Revision = revision;
        this.Before = before;
    }

    public void Dispose()
    {
        // After completion this only runs Trim, since Retire ignores an observation that is no
        // longer eligible.
        this.Owner.Abort(this);
    }

    public override string ToString()
    {
        // Keeps message ids and serials out of diagnostic output.
        return "SyncObservation(<native-only>)";
    }
}
