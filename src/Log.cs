/*
 * Writes timestamped lines to the console and, once Init has found a folder, to one file per local
 * day under the local application data folder; errors from either output are swallowed.
 */
#nullable enable
namespace IxraTec;

public static class Log
{
    private static readonly object Gate = new();
    private static string? _dir;

    /// Initialise le dossier de logs. Reste en échec silencieux si impossible (l'agent doit
    /// démarrer même sans écriture disque).
    public static void Init()
    {
        try
        {
            _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "IxraTec", "logs");
            Directory.CreateDirectory(_dir);
        }
        catch
        {
            _dir = null;
        }
    }

    public static void Info(string msg) => Write("INFO ", msg);
    public static void Warn(string msg) => Write("WARN ", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    private static void Write(string level, string msg)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {msg}";
        // The lock keeps lines from concurrent callers whole and in the same order in both
        // outputs.
        lock (Gate)
        {
            try { Console.WriteLine(line); } catch { }
            if (_dir == null) return;
            try { File.AppendAllText(Path.Combine(_dir, $"bridge-{DateTime.Now:yyyyMMdd}.log"), line + "\r\n"); }
            catch { }
        }
    }
}

/// <summary>
/// Describes an imaging program by key, label, agent type and lists of product names, executable
/// names and folder keywords.
/// </summary>
public sealed record LogicielImagerie(
    string Cle,
    string Libelle,
    string TypeAgent,
    string[] NomsProduit,
    string[] NomsExe,
    string[] MotsDossier);
