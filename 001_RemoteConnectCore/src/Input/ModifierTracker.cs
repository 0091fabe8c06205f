/*
 * Keeps the set of modifier keys taken to be held on the guest, and turns each incoming key event
 * into the presses and releases that make the guest match. Apply and ReleaseAll both go through
 * Sync, which compares each modifier family's flag with the held set and records a step for every
 * change. Apply then handles the event's own key. Clear empties the set without producing any
 * steps.
 */
using RemoteConnect.Core.Protocol;

namespace RemoteConnect.Core.Input;

/// <summary>
/// A key's scan code + extended flag, plus its virtual key.
/// </summary>
public readonly record struct ScanCode(ushort Code, bool Extended, ushort VirtualKey = 0);

/// <summary>
/// The modifier keys currently held down, as hardware SCAN CODES (left/right-specific).
///
/// Each key event's modifier flags are brought in line with what is held here before (or after)
/// the key itself, and everything held can be released at once on disconnect, so a dropped
/// modifier key-UP cannot leave the peer's modifier state stuck.
/// </summary>
public sealed class ModifierTracker
{
    /// <summary>
    /// Holds modifier keys only. Non-modifier keys pass through Apply without being recorded.
    /// </summary>
    readonly HashSet<ScanCode> _down = new();

    // One row per family, left-specific first (emit order); aliases of a family deduplicate.
    static readonly (KeyModifiers Flag,
        ScanCode Left, ScanCode Right)[] Families = new[]
    {
        (KeyModifiers.Control, WindowsKeyMap.LeftControl,
            new ScanCode(0x1D, true)),            // right-control: extended left-ctrl
        (KeyModifiers.Option, WindowsKeyMap.LeftAlt,
            new ScanCode(0x38, true)),            // right-alt: extended left-alt
        (KeyModifiers.Shift, WindowsKeyMap.LeftShift,
            new ScanCode(0x36, false)),           // right-shift: NON-extended (0x36, not 0x2A)
        (KeyModifiers.Command, WindowsKeyMap.LeftWindows, new ScanCode(0x5C, true)),
    };

    /// <summary>
    /// Exposes the live set itself, so it changes whenever Apply, ReleaseAll or Clear runs.
    /// </summary>
    public IReadOnlyCollection<ScanCode> Down => _down;

    /// <summary>
    /// The (scan code, extended, down) steps that turn a key event into what the guest will
    /// actually do. No-op steps are omitted; a left/right FLIP is one release +
    /// one press, both in order, so the guest never holds both twins.
    /// </summary>
    public List<(ScanCode Key, bool Down)> Apply(ScanCode key, KeyModifiers modifiers, bool down)
    {
        var steps = new List<(ScanCode, bool)>();
        // Record struct equality compares Code, Extended and VirtualKey, so a key matches a family
        // row only when all three agree.
        int family = Array.FindIndex(Families, f => f.Left == key || f.Right == key);

        if (family >= 0)
        {
            // The event's own family is skipped so that its flag cannot press or release the key
            // the event handles. For example, Shift down with flags Control|Shift and nothing held
            // presses left Control first, then Shift.
            Sync(modifiers, skip: family, steps);
            var (_, left, right) = Families[family];
            if (down)
            {
                // A left/right flip releases the twin first.
                var other = key == left ? right : left;
                if (_down.Remove(other)) steps.Add((other, false));
                if (_down.Add(key)) steps.Add((key, true));
            }
            else if (_down.Remove(key)) steps.Add((key, false));
            return steps;
        }

        // Non-modifier key: the flags must match the guest's modifier state before it arrives.
        if (down)
        {
            // On a press, modifiers are synced before the key so it lands under the intended
            // chord. On a release, the key goes first, and only then are modifiers the flags no
            // longer carry released.
            Sync(modifiers, skip: -1, steps);
            steps.Add((key, true));
        }
        else
        {
            steps.Add((key, false));
            Sync(modifiers, skip: -1, steps);
        }
        return steps;
    }

    /// <summary>
    /// Releases every held modifier (disconnect cleanup), whichever twin of each family is down.
    /// </summary>
    public List<(ScanCode Key, bool Down)> ReleaseAll()
    {
        var steps = new List<(ScanCode, bool)>();
        // With no flags wanted, every family releases whichever of its twins are held, left first.
        Sync(KeyModifiers.None, skip: -1, steps);
        return steps;
    }

    /// <summary>
    /// Forgets the held set without producing release steps, unlike ReleaseAll.
    /// </summary>
    public void Clear() => _down.Clear();

    void Sync(KeyModifiers modifiers, int skip, List<(ScanCode, bool)> steps)
    {
        for (int i = 0; i < Families.Length; i++)
        {
            if (i == skip) continue;
            var (flag, left, right) = Families[i];
            bool wanted = modifiers.HasFlag(flag);

            // A wanted family with either twin already held needs nothing. Otherwise its left key
            // is pressed.
            if (wanted && !_down.Contains(left) && !_down.Contains(right))
            {
                _down.Add(left);
                steps.Add((left, true));   // left-specific
            }
            else if (!wanted)
            {
                // Either twin may be down (fresh connect mid-hold, or a dropped flip release).
                foreach (var key in new[] { left, right })
                    if (_down.Remove(key)) steps.Add((key, false));
            }
        }
    }
}
