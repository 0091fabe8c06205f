/*
 * Picks English or Hebrew once, from the current UI culture, and exposes every piece of interface
 * text as a property or a formatting method. Each property calls T on every read, but the language
 * flag is fixed when the class is first used, so a culture change after that has no effect.
 * Members that take arguments (peer names, counts, versions, paths, seconds) place the caller's
 * value into both language forms and return whichever one applies. AppName is the one text that
 * stays the same in both languages.
 */
namespace RemoteConnect.Windows.Ui;

/// <summary>All user-visible text lives here.</summary>
internal static class Strings
{
    /// <summary>
    /// Computed once in the static initializer. Only a two-letter code of exactly "he" selects
    /// Hebrew, so "he-IL" gives true while "fr-FR" or "ar-SA" give false and fall back to English.
    /// </summary>
    public static readonly bool Hebrew = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "he";

    /// <summary>
    /// Both arguments are built before the choice is made, including any interpolation, and only
    /// one is returned. Every localized member below goes through this single switch.
    /// </summary>
    private static string T(string en, string he) => Hebrew ? he : en;

    /// <summary>
    /// Returned directly rather than through T, so the product name reads the same in both
    /// languages and is also what UiApp and the windows use as a title.
    /// </summary>
    public static string AppName => "DuoRemotes";
    /// <summary>
    /// Label for the identifier another device needs in order to reach this computer; the setup
    /// texts further down ask the user to enter that ID on the phone.
    /// </summary>
    public static string ThisComputerId => T("This computer's ID", "המזהה של המחשב הזה");
    public static string Copy => T("Copy", "העתק");
    public static string Settings => T("Settings", "הגדרות");
    public static string Updates => T("Updates", "עדכונים");
    public static string UnattendedOn => T("Unattended access on", "גישה ללא אישור פעילה");
    /// <summary>
    /// Pairs with UnattendedOn as the two states of a single status line. The wording of each
    /// matches the PasswordSet / PasswordNotSet explanations below.
    /// </summary>
    public static string UnattendedOff => T("Every new device needs approval", "כל מכשיר חדש צריך אישור");

    public static string ComputerNameTitle => T("Name on your phone", "השם בטלפון");
    public static string Rename => T("Rename…", "שינוי שם…");
    public static string RenameExplain => T(
        "Phones and tablets show this computer by this name.",
        "בשם הזה המחשב יופיע בטלפונים ובטאבלטים.");

    /// <summary>
    /// Fills the suggested computer name from a first name. FriendlyName.ForCurrentUser passes an
    /// already capitalised name, so "ann" becomes "Ann" there and then "Ann's PC" here in English.
    /// </summary>
    public static string DefaultName(string firstName) => T($"{firstName}'s PC", $"המחשב של {firstName}");

    public static string Copied => T("Copied", "הועתק");

    // ---- Status (the traffic light) ---------------------------------------

    public static string StatusReady => T("Ready to connect", "מוכן לחיבור");
    public static string StatusConnectingServer => T("Connecting to server…", "מתחבר לשרת…");
    public static string StatusServiceDown => T("Service is not running", "השירות לא פועל");
    /// <summary>
    /// The peer string is inserted exactly as given, with no trimming or length limit, in both
    /// languages.
    /// </summary>
    public static string StatusConnected(string peer) => T($"Connected: {peer}", $"מחובר: {peer}");
    public static string StatusNoAgent => T("Waiting for the desktop…", "ממתין לשולחן העבודה…");

    // ---- Settings ---------------------------------------------------------

    public static string UnattendedAccess => T("Unattended access", "גישה ללא אישור");
    public static string PasswordSet => T(
        "A password is set — devices that enter it connect without approval.",
        "מוגדרת סיסמה — מכשיר שמזין אותה מתחבר בלי אישור.");
    public static string PasswordNotSet => T(
        "No password. Every new device needs approval here.",
        "אין סיסמה. כל מכשיר חדש צריך אישור כאן.");
    public static string SetPassword => T("Set password…", "הגדרת סיסמה…");
    public static string ChangePassword => T("Change password…", "שינוי סיסמה…");
    /// <summary>
    /// The count is inserted as is, with no singular/plural handling: a count of 1 reads "Trusted
    /// devices: 1".
    /// </summary>
    public static string TrustedDevices(int count) => T($"Trusted devices: {count}", $"מכשירים מורשים: {count}");
    public static string ForgetAll => T("Forget all…", "שכח הכל…");
    public static string Disconnect => T("Disconnect", "נתק");
    public static string Diagnostics => T("Diagnostics…", "אבחון…");
    /// <summary>
    /// The version string is shown verbatim; no formatting or prefix is added beyond the word
    /// "Version".
    /// </summary>
    public static string Version(string v) => T($"Version {v}", $"גרסה {v}");

    // ---- Tray menu --------------------------------------------------------

    public static string Open => T("Open DuoRemotes", "פתח את DuoRemotes");
    public static string CopyId => T("Copy ID", "העתק מזהה");

    // ---- Approval prompt --------------------------------------------------

    public static string ApprovalTitle(string peer) => T($"{peer} wants to connect", $"{peer} רוצה להתחבר");
    public static string ApprovalBody => T(
        "It will see this screen and control the mouse and keyboard.",
        "המכשיר יראה את המסך הזה וישלוט בעכבר ובמקלדת.");
    public static string AlwaysAllow => T("Always allow this device", "אפשר תמיד למכשיר הזה");
    public static string Accept => T("Accept", "אשר");
    public static string Decline => T("Decline", "דחה");
    /// <summary>
    /// First called with the request's full timeout, then once a second by ApprovalWindow with the
    /// seconds still left. A 30-second request starts at "Declines automatically in 30s" and counts
    /// down.
    /// </summary>
    public static string AutoDecline(int seconds) => T($"Declines automatically in {seconds}s", $"יידחה אוטומטית בעוד {seconds} שניות");

    // ---- Password field ---------------------------------------------------

    public static string PasswordTitle => T("Unattended-access password", "סיסמה לגישה ללא אישור");
    public static string PasswordExplain => T(
        "A device that enters this password once connects from then on without anyone approving here — even when the computer is locked.",
        "מכשיר שמזין את הסיסמה פעם אחת יתחבר מאז בלי שמישהו יאשר כאן — גם כשהמחשב נעול.");
    public static string NewPassword => T("New password", "סיסמה חדשה");
    public static string ConfirmPassword => T("Confirm password", "אימות סיסמה");
    public static string Save => T("Save", "שמור");
    public static string Cancel => T("Cancel", "ביטול");
    public static string RemovePassword => T("Remove password", "הסר סיסמה");
    /// <summary>
    /// Only the message lives here; no length check is made in this class.
    /// </summary>
    public static string PasswordTooShort => T("Use at least 6 characters.", "לפחות 6 תווים.");
    public static string PasswordMismatch => T("The passwords don't match.", "הסיסמאות לא תואמות.");

    public static string ForgetAllConfirm => T(
        "Remove all trusted devices? They will need approval or the password again.",
        "להסיר את כל המכשירים המורשים? הם יצטרכו שוב אישור או סיסמה.");
    public static string Remove => T("Remove", "הסר");

    // ---- Setup window -----------------------------------------------------

    public static string SetupTitle => T("Install DuoRemotes", "התקנת DuoRemotes");
    public static string SetupBody => T(
        "Control this computer from your iPhone, iPad or Mac — including the lock screen and administrator prompts.",
        "שליטה במחשב הזה מהאייפון, האייפד או המק — כולל מסך הנעילה וחלונות מנהל.");
    public static string SetupPasswordOptional => T("Unattended-access password (optional)", "סיסמה לגישה ללא אישור (לא חובה)");
    public static string SetupPasswordHint => T(
        "Without a password, someone has to approve each new device at this computer.",
        "בלי סיסמה, מישהו צריך לאשר כל מכשיר חדש ליד המחשב.");
    public static string Install => T("Install", "התקן");
    public static string Reinstall => T("Update", "עדכן");
    public static string Uninstall => T("Uninstall", "הסר התקנה");
    public static string Installing => T("Installing…", "מתקין…");
    public static string Uninstalling => T("Uninstalling…", "מסיר…");
    public static string Installed => T("DuoRemotes is installed", "DuoRemotes הותקן");
    public static string InstalledBody => T(
        "On your iPhone, open DuoRemotes and enter this ID:",
        "באייפון, פתח את DuoRemotes והזן את המזהה:");
    public static string Uninstalled => T("DuoRemotes was removed.", "DuoRemotes הוסר.");
    public static string Done => T("Done", "סיום");
    public static string Close => T("Close", "סגור");
    /// <summary>
    /// The message follows the prefix unchanged, so whatever text the caller passes appears after
    /// "Something went wrong:".
    /// </summary>
    public static string Failed(string message) => T($"Something went wrong: {message}", $"משהו השתבש: {message}");
    public static string UninstallConfirm => T(
        "Remove DuoRemotes from this computer? Remote access will stop.",
        "להסיר את DuoRemotes מהמחשב? הגישה מרחוק תיפסק.");

    // ---- Diagnostics ------------------------------------------------------

    public static string DiagnoseRunning => T("Running diagnostics…", "מריץ אבחון…");
    /// <summary>
    /// The path is shown exactly as passed in, with no shortening.
    /// </summary>
    public static string DiagnoseDone(string path) => T($"Report saved to {path}", $"הדוח נשמר ב-{path}");
    public static string ShowInFolder => T("Show in folder", "הצג בתיקייה");

    // ---- Updates ----------------------------------------------------------

    public static string UpdateAvailable(string version) => T($"Version {version} is available", $"גרסה {version} זמינה");
    public static string UpdateBody => T(
        "Remote access pauses for about 20 seconds while it installs.",
        "הגישה מרחוק תיעצר לכ-20 שניות בזמן ההתקנה.");
    public static string UpdateNow => T("Update now", "עדכן עכשיו");
    public static string Later => T("Later", "אחר כך");
    public static string CheckForUpdates => T("Check for updates", "בדוק עדכונים");
    public static string Checking => T("Checking…", "בודק…");
    public static string UpToDate => T("Up to date", "הגרסה מעודכנת");
    public static string Downloading => T("Downloading update…", "מוריד עדכון…");
    /// <summary>
    /// Kept in the update section as the progress text while an update installs; Installing above
    /// belongs to the setup window texts.
    /// </summary>
    public static string Installing2 => T("Updating… DuoRemotes reopens in a moment", "מעדכן… DuoRemotes ייפתח שוב בעוד רגע");
    public static string UpdateFailed => T("Couldn't check for updates", "לא הצלחתי לבדוק עדכונים");
}
