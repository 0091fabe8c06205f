/*
 * Suggests a first-time display name for this computer. ForCurrentUser takes the first word of the
 * Windows account's full name, read through netapi32, falls back to the login name, and formats it
 * with Strings.DefaultName. Any lookup failure simply yields no full name. IsGeneric recognises
 * machine names made of a stock prefix, a hyphen and five or more letters or digits.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RemoteConnect.Windows.Ui;

namespace RemoteConnect.Windows.Tray;

/// <summary>What to call a computer the first time, as a suggestion the person can edit.</summary>
internal static partial class FriendlyName
{
    // `DESKTOP-`, `LAPTOP-` and the like aren't a name a person chose, so they aren't worth
    // suggesting verbatim. A custom name on purpose (`KIDS-PC`, `WIN11-BED`) is left alone and
    // simply used.
    [GeneratedRegex(@"^(DESKTOP|LAPTOP|PC|WIN)-[A-Z0-9]{5,}$", RegexOptions.IgnoreCase)]
    private static partial Regex GenericPattern();

    /// <summary>
    /// "DESKTOP-AB12C" matches; "KIDS-PC" does not because KIDS is not one of the prefixes, and
    /// "PC-123" does not because it has fewer than five characters after the hyphen.
    /// </summary>
    public static bool IsGeneric(string name) => GenericPattern().IsMatch(name);

    /// <summary>A "first name's PC" suggestion built from the person's own name when there is one,
    /// otherwise from the account name. `null` for Administrator and the like, which aren't
    /// anybody's name.</summary>
    public static string? ForCurrentUser()
    {
        // A full name such as "Ann Lee" gives "Ann". When no full name is found, the whole login
        // name is used without splitting.
        var firstName = FullName()?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            ?? Environment.UserName;
        if (string.IsNullOrWhiteSpace(firstName)
            || firstName.Equals("Administrator", StringComparison.OrdinalIgnoreCase)
            || firstName.Equals("Admin", StringComparison.OrdinalIgnoreCase))
            return null;
        // Only the first character is upper-cased and the rest is kept as is, so "ann" becomes
        // "Ann" and "mcDonald" becomes "McDonald".
        var capitalised = char.ToUpper(firstName[0]) + firstName[1..];
        return Strings.DefaultName(capitalised);
    }

    private static string? FullName()
    {
        try
        {
            // Level 10 matches the UserInfo10 layout below; any non-zero status means no full
            // name.
            if (NetUserGetInfo(null, Environment.UserName, 10, out var buffer) != 0) return null;
            try
            {
                var info = Marshal.PtrToStructure<UserInfo10>(buffer);
                var full = info.FullName?.Trim();
                return string.IsNullOrEmpty(full) ? null : full;
            }
            finally
            {
                // Freed in finally, whether or not reading the structure succeeds.
                NetApiBufferFree(buffer);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string? server, string user, int level, out nint buffer);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    /// <summary>
    /// Field order and Unicode strings follow the level-10 user record that netapi32 returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo10
    {
        public string Name;
        public string? Comment;
        public string? UserComment;
        public string? FullName;
    }
}
