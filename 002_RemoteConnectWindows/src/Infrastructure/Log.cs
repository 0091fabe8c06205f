/*
 * One log file per program mode (service.log, agent.log, tray.log ...). Lines go to the shared log
 * folder when this process may write there, otherwise to the user's own log folder, and also to
 * standard error. A file past MaxBytes is rolled over to name.log.1 at start.
 */
namespace RemoteConnect.Windows.Infrastructure;

internal static class Log
{
    private const long MaxBytes = 4 * 1024 * 1024;
    private static readonly object Gate = new();
    private static string? _path;
    private static string _name = "remoteconnect";

    /// <summary>The per-user folder, for a mode that runs without rights to the shared one.</summary>
    public static string UserLogDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteConnect", "logs");

    public static void Initialize(string name)
    {
        lock (Gate)
        {
            _name = name;
            _path = null;
            foreach (var dir in new[] { AppPaths.LogDir, UserLogDir })
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, name + ".log");
                    if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                        File.Move(path, path + ".1", overwrite: true);
                    File.AppendAllText(path, "");
                    _path = path;
                    break;
                }
                catch (Exception) { }
            }
        }
        Info($"{name} starting, version {AppPaths.Version}, pid {Environment.ProcessId}");
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? error) =>
        Write("ERROR", error is null ? message : $"{message}: {error}");

    /// <summary>The last <paramref name="maxBytes"/> of a mode's log in the shared folder, or "" when there is none.</summary>
    public static string Tail(string name, int maxBytes)
    {
        var path = Path.Combine(AppPaths.LogDir, name + ".log");
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(Math.Max(0, stream.Length - maxBytes), SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
        catch (Exception) { return ""; }
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{_name}] {level} {message}{Environment.NewLine}";
        lock (Gate)
        {
            try { Console.Error.Write(line); } catch (Exception) { }
            if (_path is null) return;
            try { File.AppendAllText(_path, line); } catch (Exception) { }
        }
    }
}
