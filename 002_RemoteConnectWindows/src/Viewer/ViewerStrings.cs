/*
 * Supplies every viewer sentence as an English/Hebrew pair, choosing one through T each time a
 * member is read. Because the members are computed rather than stored, a change to Strings.Hebrew
 * takes effect on the next read, though text already placed on screen stays as it was. Sentences
 * that embed a computer name wrap it with Isolate so its writing direction can't disturb the
 * sentence around it.
 */
using RemoteConnect.Windows.Ui;

namespace RemoteConnect.Windows.Viewer;

/// <summary>Every sentence the viewer shows, in English or Hebrew.</summary>
internal static class ViewerStrings
{
    /// <summary>
    /// Reads Strings.Hebrew on every call, so no string is cached in either language.
    /// </summary>
    private static string T(string en, string he) => Strings.Hebrew ? he : en;
    /// <summary>
    /// Wraps the text in the Unicode FIRST STRONG ISOLATE and POP DIRECTIONAL ISOLATE marks, so a
    /// Latin name inside a Hebrew sentence keeps its own order and the ellipsis or question mark
    /// after it stays at the sentence's end.
    /// </summary>
    private static string Isolate(string name) => "\u2068" + name + "\u2069";

    public static string Tagline => T("Your computer. Anywhere.", "המחשב שלך. מכל מקום.");
    public static string ConnectTitle => T("Connect to a computer", "התחברות למחשב");
    public static string ComputerId => T("Computer ID", "מזהה המחשב");
    public static string Connect => T("Connect", "התחבר");
    public static string EnterIdHint =>
        T("Enter the ID shown in DuoRemotes on the computer.",
          "הזן את המזהה שמוצג ב-DuoRemotes במחשב.");
    public static string MyComputers => T("My computers", "המחשבים שלי");
    public static string YourComputers => T("Your computers", "המחשבים שלך");
    public static string OrPickBelow => T("Or pick a computer below.", "או לבחור מחשב למטה.");
    public static string OnYourNetwork => T("On your network", "ברשת שלך");
    public static string LookingNearby =>
        T("Looking for computers on your network…", "מחפש מחשבים ברשת שלך…");
    public static string RenameComputer => T("Rename", "שינוי שם");
    /// <summary>
    /// Matches ViewerStore.Rename, which treats a blank name as clearing the override.
    /// </summary>
    public static string RenameHint =>
        T("Leave empty to use the computer's own name.", "השאר ריק כדי להשתמש בשם של המחשב.");
    public static string Forget => T("Forget", "הסר");
    /// <summary>
    /// Isolated in both languages: an English sentence can hold a Hebrew name just as a Hebrew one
    /// can hold a Latin name.
    /// </summary>
    public static string ForgetConfirm(string name) =>
        T("Remove " + Isolate(name) + " from this list?",
          "להסיר את " + Isolate(name) + " מהרשימה?");
    public static string ControlAnother =>
        T("Connect to another computer…", "התחברות למחשב אחר…");
    public static string Connecting(string name) =>
        T("Connecting to " + Isolate(name) + "…", "מתחבר אל " + Isolate(name) + "…");
    public static string WaitingApproval(string name) =>
        T("Waiting for someone at " + Isolate(name) + " to accept…",
          "ממתין לאישור ב-" + Isolate(name) + "…");
    public static string OrPassword =>
        T("Or enter the computer's access password",
          "או הזן את סיסמת הגישה של המחשב");
    public static string Password => T("Password", "סיסמה");
    public static string WrongPassword => T("Wrong password", "סיסמה שגויה");
    public static string Cancel => T("Cancel", "ביטול");

    // ---------------------------------------------------------- sessions ----
    public static string Disconnect => T("Disconnect", "התנתק");
    public static string WakingScreen => T("Waking up the screen…", "מעיר את המסך…");
    public static string Reconnecting => T("Reconnecting…", "מתחבר מחדש…");
    /// <summary>
    /// Key names stay in Latin letters in both languages.
    /// </summary>
    public static string CtrlAltDel => T("Ctrl+Alt+Del", "Ctrl+Alt+Del");
    public static string Screens => T("Screens", "מסכים");
    /// <summary>
    /// The number is inserted as given, so Screen(2) reads "Screen 2" or "מסך 2".
    /// </summary>
    public static string Screen(int n) => T($"Screen {n}", $"מסך {n}");
    public static string FullScreen => T("Full screen", "מסך מלא");
    public static string LockComputer => T("Lock", "נעילה");

    // Unlock password: typed for the user while the remote screen is locked.
    public static string Unlock => T("Unlock", "ביטול נעילה");
    public static string UnlockPassword => T("Unlock password…", "סיסמת ביטול נעילה…");
    public static string ChangeUnlockPassword => T("Change unlock password…", "שינוי סיסמת ביטול נעילה…");
    public static string RemoveUnlockPassword => T("Remove unlock password", "הסרת סיסמת ביטול נעילה");
    /// <summary>
    /// The promise about where it is kept matches ViewerStore, which writes the password only to
    /// its local encrypted file.
    /// </summary>
    public static string UnlockPasswordHint =>
        T("The computer's sign-in password. Click Unlock while it's locked and it's typed " +
          "for you. Kept only on this PC.",
          "סיסמת הכניסה של המחשב. כשהוא נעול, לוחצים על \"ביטול נעילה\" והסיסמה מוקלדת בשבילך. " +
          "נשמרת רק במחשב הזה.");

    public static string ConnectionFailed => T("Couldn't connect", "לא הצלחנו להתחבר");
    public static string WakingComputer(string name) =>
        T("Waking up " + Isolate(name) + "…", "מעיר את " + Isolate(name) + "…");
    public static string Asleep =>
        T("This computer is asleep or off. It can be woken while another computer with " +
          "DuoRemotes is on in its network.",
          "המחשב במצב שינה או כבוי. אפשר להעיר אותו כשמחשב אחר עם DuoRemotes דלוק באותה רשת.");
    /// <summary>
    /// One message covers both an unreachable computer and an unknown ID.
    /// </summary>
    public static string Offline =>
        T("This computer is offline, or the ID is wrong",
          "המחשב לא מחובר, או שהמזהה שגוי");
    public static string Declined =>
        T("The computer declined the connection", "המחשב דחה את החיבור");
    public static string ConnectionLost => T("The connection was lost", "החיבור נותק");
    /// <summary>
    /// One sentence pair split over two literals per language; each half is joined before T
    /// chooses.
    /// </summary>
    public static string NoHevc =>
        T("This computer sends HEVC video, which needs Microsoft's HEVC Video Extensions. " +
          "Update DuoRemotes on the computer, or install the extension.",
          "המחשב שולח וידאו HEVC, שדורש את הרחבת HEVC של מיקרוסופט. " +
          "עדכנו את DuoRemotes במחשב, או התקינו את ההרחבה.");

    public static string NoInternet =>
        T("No internet connection. Connect to reach your computers.",
          "אין חיבור לאינטרנט. התחברו כדי להגיע למחשבים.");
}
