/*
 * Tracks failed password attempts in one Record per viewer key and one shared Record for all
 * viewers, all under a single lock. Check reads both records and reports the stricter outcome.
 * RecordFailure updates both, while RecordSuccess forgets only the viewer's own record, so the
 * shared count keeps running.
 */
namespace RemoteConnect.Core.Crypto;

/// Counts failed password attempts per viewer key and in total. The overall
/// ceiling stops rotating identities from getting around the per-device limit.
public sealed class PasswordAttemptLimiter
{
    public readonly record struct Decision(Verdict Verdict, TimeSpan Delay);

    public enum Verdict { Allowed, Wait, Locked }

    private readonly object _lock = new();
    private readonly Dictionary<string, Record> _devices = new();
    private readonly Record _overall = new();

    public PasswordAttemptLimiter(int perDeviceLimit = 5, int overallLimit = 10, TimeSpan? window = null, TimeSpan? lockout = null)
    {
        PerDeviceLimit = perDeviceLimit;
        OverallLimit = overallLimit;
        Window = window ?? TimeSpan.FromMinutes(15);
        Lockout = lockout ?? TimeSpan.FromMinutes(15);
    }

    public int PerDeviceLimit { get; }
    public int OverallLimit { get; }
    public TimeSpan Window { get; }
    public TimeSpan Lockout { get; }

    public Decision Check(byte[] device, DateTime? at = null)
    {
        var now = at ?? DateTime.UtcNow;
        lock (_lock)
        {
            // An unknown viewer gets a blank record with MinValue times, so only the shared record
            // can hold it back. Check never adds entries.
            var record = _devices.GetValueOrDefault(Convert.ToBase64String(device)) ?? new Record();
            var lockedUntil = Max(record.LockedUntil, _overall.LockedUntil);
            if (lockedUntil > now)
            {
                return new Decision(Verdict.Locked, lockedUntil - now);
            }

            var nextAllowed = Max(record.NextAllowed, _overall.NextAllowed);
            return nextAllowed > now
                ? new Decision(Verdict.Wait, nextAllowed - now)
                : new Decision(Verdict.Allowed, TimeSpan.Zero);
        }
    }

    /// Returns true when this failure locks the device or all devices.
    public bool RecordFailure(byte[] device, DateTime? at = null)
    {
        var now = at ?? DateTime.UtcNow;
        lock (_lock)
        {
            var key = Convert.ToBase64String(device);
            if (!_devices.TryGetValue(key, out var record)) _devices[key] = record = new Record();

            var lockedDevice = Fail(record, PerDeviceLimit, now);
            var lockedOverall = Fail(_overall, OverallLimit, now);

            // Once more than 1000 viewers are tracked, entries with no active lockout and no
            // failure inside Window are dropped, which keeps the dictionary from growing without
            // end.
            if (_devices.Count > 1000)
            {
                foreach (var stale in _devices
                             .Where(d => d.Value.LockedUntil <= now && d.Value.Failures.All(f => now - f >= Window))
                             .Select(d => d.Key).ToList())
                {
                    _devices.Remove(stale);
                }
            }

            return lockedDevice || lockedOverall;
        }
    }

    public void RecordSuccess(byte[] device)
    {
        lock (_lock) _devices.Remove(Convert.ToBase64String(device));
    }

    private bool Fail(Record record, int limit, DateTime now)
    {
        // Failures older than Window fall out before the new one is added.
        record.Failures = record.Failures.Where(f => now - f < Window).Append(now).ToList();
        // The wait doubles with each recent failure and is capped at 30 seconds: the first failure
        // waits 1 s and the fourth waits 8 s.
        record.NextAllowed = now + TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, record.Failures.Count - 1)));
        // Reaching the limit locks the record for Lockout and restarts its count from zero. With
        // the default limit of 5, the fifth failure within Window locks.
        if (record.Failures.Count < limit)
        {
            return false;
        }

        record.LockedUntil = now + Lockout;
        record.Failures.Clear();
        return true;
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private sealed class Record
    {
        public List<DateTime> Failures = new();
        public DateTime LockedUntil = DateTime.MinValue;
        public DateTime NextAllowed = DateTime.MinValue;
    }
}
