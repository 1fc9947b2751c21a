/*
 * Starts an external dental imaging program for a patient, simulates that launch, or runs a bare
 * test launch, and reports each outcome as a LaunchResult holding a success flag, a short code and
 * a user message. Launch picks the route: a configured executable (re-detected first if no longer
 * usable), then simulation, then on-demand detection. For Kodak it finds or prepares the patient
 * folder in the Kodak database, writes a FILEDATA.TXT bridge file when a bridge directory is set,
 * and builds the argument string from a template. All settings are read from the shared
 * AgentConfig on every call. RvgTypeValidator checks type names against a fixed list.
 */
using System.Diagnostics;
using System.Text;

namespace IxraTec;

public sealed record RvgLocalConfiguration(
    string Type,
    string ExePath,
    string Args = "",
    string WorkingDir = "",
    string FileDataDir = "",
    /// <summary>Mode simulation (sans logiciel réel), désactivé par défaut.</summary>
    bool Simulate = false,
    string DatabaseDir = "");

public sealed record RvgDetectionResult(
    bool Found,
    RvgLocalConfiguration? Configuration,
    OrigineTrouvaille Origine = OrigineTrouvaille.Disque)
{
    /// <summary>
    /// When Configuration is null, an empty path is passed to Trouvaille.
    /// </summary>
    public string Ou => new Trouvaille(Configuration?.ExePath ?? "", Origine).Ou;
}

public sealed record RvgPatient(string Id, string LastName, string FirstName, string BirthDate)
{
    /// <summary>
    /// Trim drops the stray space when one part is empty: FirstName "" and LastName "Dupont" gives
    /// "Dupont".
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
    public string DisplayName => $"{LastName} {FirstName}".Trim();
}

public sealed record LaunchResult
{
    /// <summary>
    /// On success Code and Message are empty strings; failures carry a short key such as
    /// "exe_not_found" plus a French message for the user.
    /// </summary>
    public LaunchResult(bool ok, string code, string message, string software = "", string? patientFolder = null,
        string? copiedName = null, string softwareName = "")
    {
        Ok = ok;
        Code = code;
        Message = message;
        Software = software;
        PatientFolder = patientFolder;
        CopiedName = copiedName;
        SoftwareName = softwareName;
    }
    public bool Ok { get; }
    public string Code { get; }
    public string Message { get; }
    public string Software { get; }
    public string? PatientFolder { get; }
    public string? CopiedName { get; }
    public string SoftwareName { get; }
}

public sealed class RvgLauncher
{
    /// <summary>
    /// Read again on every call, so a path found by auto-detection in Launch is the one
    /// LaunchExecutable then reads.
    /// </summary>
    private readonly AgentConfig _cfg;

    public RvgLauncher(AgentConfig cfg) => _cfg = cfg;

    /// <summary>
    /// A configured path wins over simulation, so RvgSimulate is ignored whenever RvgExePath is
    /// set. If re-detection fails, LaunchExecutable still runs and reports exe_not_found.
    /// </summary>
    public LaunchResult Launch(RvgPatient patient)
    {
        // Un chemin est configuré : s'il n'est plus utilisable (exécutable déplacé ou
        // supprimé), on tente une re-détection automatique avant de lancer.
        if (!string.IsNullOrWhiteSpace(_cfg.RvgExePath))
        {
            // Thanks to short-circuiting, detection is only tried when the current configuration
            // is not usable.
            if (!_cfg.HasUsableRvgConfiguration() && _cfg.TryAutoDetectIfNotConfigured())
                Log.Info("Logiciel RVG retrouve automatiquement (ancien chemin introuvable).");
            // Complète un éventuel dossier Kodak non renseigné pour l'exécutable configuré.
            _cfg.TryDetectMissingDatabaseDir();
            return LaunchExecutable(patient);
        }
        if (_cfg.RvgSimulate) return Simulate(patient);
        // Aucun chemin configuré : détection à la demande.
        if (_cfg.TryAutoDetectIfNotConfigured())
        {
            Log.Info("Logiciel RVG detecte automatiquement a la demande.");
            return LaunchExecutable(patient);
        }
        return new LaunchResult(false, "rvg_not_configured",
            "Aucun logiciel RVG configuré sur ce poste (rvg.exePath vide, simulate désactivé).");
    }

    private LaunchResult LaunchExecutable(RvgPatient patient)
    {
        var exe = _cfg.RvgExePath;
        if (!File.Exists(exe))
        {
            Log.Error("Executable RVG introuvable.");
            return new LaunchResult(false, "exe_not_found", "L'exécutable du logiciel RVG est introuvable à l'emplacement configuré.");
        }
        // Kodak : on cherche le dossier du patient dans la base ; s'il est absent,
        // on prépare sa création.
        KodakMatch? found = null;
        var folderJustCreated = false;
        if (_cfg.IsKodak && !string.IsNullOrWhiteSpace(_cfg.RvgDatabaseDir))
        {
            found = KodakDatabase.Find(_cfg.RvgDatabaseDir, patient);
            // Only a match that is both not found and marked Absent leads to folder creation; any
            // other not-found match is kept and gives a launch without arguments.
            if (found is { Found: false, Absent: true })
            {
                var created = KodakCreation.Prepare(_cfg.RvgDatabaseDir, patient);
                // If Prepare returns null, found stays the not-found match, so the program starts
                // without arguments and the call reports failure.
                if (created is not null) { found = created; folderJustCreated = true; }
            }
        }
        // Fichier pont écrit systématiquement (si rvg.fileDataDir configuré).
        string? fileWritten = null;
        // A bridge-file error is only logged, and the launch goes on.
        try
        {
            if (!string.IsNullOrWhiteSpace(_cfg.RvgFileDataDir))
                fileWritten = WriteBridgeFiles(_cfg.RvgFileDataDir, patient);
        }
        catch (Exception ex) { Log.Warn("Écriture du fichier pont impossible : " + ex.Message); }
        // Pour la création, les noms sont nettoyés (guillemets, apostrophes, séparateurs).
        string args;
        if (folderJustCreated)
        {
            // Creation ignores RvgArgs and uses a fixed template. A last name "O'Neil, Jr" and
            // first name "Jean" give "-P<folder> -NONeil Jr,Jean".
            args = ExpandArgs("-P{folder} -N{lastName},{firstName}",
                patient with { LastName = CleanForKodak(patient.LastName), FirstName = CleanForKodak(patient.FirstName) },
                found!.Folder);
            // For Kodak, the patient folder reported is the database folder, not the bridge root.
            fileWritten = found.Folder;
        }
        else if (found is { Found: true })
        {
            // Without configured arguments, the Kodak folder is passed as "-P<folder>".
            args = ExpandArgs(string.IsNullOrWhiteSpace(_cfg.RvgArgs) ? "-P{folder}" : _cfg.RvgArgs, patient, found.Folder);
            fileWritten = found.Folder;
        }
        else if (found is not null)
            args = ""; // Patient introuvable dans Kodak : lancement sans argument.
        else
            args = ExpandArgs(_cfg.RvgArgs, patient, fileWritten ?? "");
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = !string.IsNullOrWhiteSpace(_cfg.RvgWorkingDir) ? _cfg.RvgWorkingDir : Path.GetDirectoryName(exe) ?? "",
                UseShellExecute = true
            };
            Process.Start(psi);
            // Without a configured type, the lowercased file name is used: "C:\Apps\RvgView.exe"
            // gives "rvgview".
            var type = string.IsNullOrWhiteSpace(_cfg.RvgType) ? Path.GetFileNameWithoutExtension(exe).ToLowerInvariant() : _cfg.RvgType;
            // Nom du logiciel pour l'interface (« Kodak RVG », « Owandy Capteur »).
            var softwareName = _cfg.IsKodak ? "Kodak" : ChoixLogiciel.NomDe(exe);
            // Patient absent de Kodak, ou lancement sans argument : le nom du patient est copié
            // afin d'être collé (Ctrl+V) dans la recherche du logiciel.
            var copied = found is { Found: false } || (found is null && string.IsNullOrWhiteSpace(args))
                ? PressePapiers.Copier(patient.DisplayName) : false;
            // The copy is attempted for a Kodak patient who was not found, or for a non-Kodak
            // launch with empty arguments. The name is reported only if PressePapiers.Copier
            // returned true.
            var copiedName = copied ? patient.DisplayName : null;
            // The program has already started here, yet the result is a failure carrying the
            // lookup code, so the user knows the patient was not opened.
            if (found is { Found: false })
            {
                Log.Warn($"RVG lance ({type}) sans patient : {found.Code}.");
                var msg = copiedName is null
                    ? found.Message
                    : found.Message + " Le nom « " + copiedName + " » est copié : collez-le (Ctrl+V) dans la recherche de Kodak.";
                return new LaunchResult(false, found.Code, msg, software: type, copiedName: copiedName, softwareName: softwareName);
            }
            // found is non-null here because folderJustCreated is only set after it is assigned.
            Log.Info(folderJustCreated ? $"RVG lance ({type}) : creation du dossier {found!.Numero}." :
                found is { Found: true } ? $"RVG lance ({type}) sur le dossier {found.Numero}." : "RVG lance (" + type + ").");
            return new LaunchResult(true, "", "", software: type, patientFolder: fileWritten, copiedName: copiedName, softwareName: softwareName);
        }
        catch (Exception ex)
        {
            // The exception text goes only to the log; the caller gets a generic message.
            Log.Error("Lancement RVG échoué : " + ex.Message);
            return new LaunchResult(false, "launch_failed", "Impossible de lancer le logiciel RVG (voir le journal de l'agent).");
        }
    }

    /// <summary>
    /// Starts the executable with no arguments, without re-detection, bridge files or Kodak lookup.
    /// It checks a blank path first, then a missing file.
    /// </summary>
    public LaunchResult TestLaunch()
    {
        var exe = _cfg.RvgExePath;
        if (string.IsNullOrWhiteSpace(exe)) return new LaunchResult(false, "rvg_not_configured", "Aucun logiciel RVG n'est configure sur ce poste.");
        if (!File.Exists(exe)) return new LaunchResult(false, "exe_not_found", "L'executable du logiciel RVG est introuvable.");
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = !string.IsNullOrWhiteSpace(_cfg.RvgWorkingDir) ? _cfg.RvgWorkingDir : Path.GetDirectoryName(exe) ?? "",
                UseShellExecute = true
            };
            Process.Start(psi);
            Log.Info("Test d'ouverture RVG lance.");
            return new LaunchResult(true, "", "", _cfg.RvgType);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged here.
            Log.Error("Test RVG echoue : " + ex.GetType().Name);
            return new LaunchResult(false, "launch_failed", "Impossible de lancer le logiciel RVG.");
        }
    }

    /// <summary>
    /// Writes the bridge files under LocalApplicationData\IxraTec\simulation and returns their
    /// folder as the patient folder. No process is started.
    /// </summary>
    private LaunchResult Simulate(RvgPatient patient)
    {
        try
        {
            var path = WriteBridgeFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxraTec", "simulation"), patient);
            Log.Info("Simulation RVG terminee.");
            return new LaunchResult(true, "", "", string.IsNullOrWhiteSpace(_cfg.RvgType) ? "simulated" : _cfg.RvgType, path);
        }
        catch (Exception ex)
        {
            Log.Error("Simulation RVG échouée : " + ex.Message);
            return new LaunchResult(false, "launch_failed", "Simulation RVG échouée.");
        }
    }

    /// <summary>
    /// Returns the patient folder path written to the file. FILEDATA.TXT sits at the directory root
    /// and is overwritten on each call.
    /// </summary>
    private static string WriteBridgeFiles(string directory, RvgPatient patient)
    {
        Directory.CreateDirectory(directory);
        // Dossier patient au format Kodak : « H » suivi du numéro sur 7 chiffres,
        // sous la racine H.RVG.
        var code = long.TryParse(patient.Id, out var nombre)
            ? "H" + nombre.ToString("0000000")
            : "H" + patient.Id;
        var root = Path.Combine(directory, "H.RVG", code);
        var baseDir = Path.GetFullPath(Path.Combine(directory, "H.RVG"));
        // Rejects an Id whose path resolves outside H.RVG, such as one containing "..\". The
        // thrown exception is logged by LaunchExecutable, or turned into launch_failed by
        // Simulate.
        if (!Path.GetFullPath(root).StartsWith(Path.TrimEndingDirectorySeparator(baseDir) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Identifiant patient invalide pour le dossier H.RVG.");
        Directory.CreateDirectory(root);
        var sb = new StringBuilder();
        sb.AppendLine("[PATIENT]");
        sb.AppendLine("ID=" + patient.Id);
        sb.AppendLine("LASTNAME=" + patient.LastName);
        sb.AppendLine("FIRSTNAME=" + patient.FirstName);
        // Only the birth date is optional; the other keys are written even when their values are
        // empty.
        if (!string.IsNullOrWhiteSpace(patient.BirthDate)) sb.AppendLine("BIRTHDATE=" + patient.BirthDate);
        sb.AppendLine("FOLDER=" + root);
        File.WriteAllText(Path.Combine(directory, "FILEDATA.TXT"), sb.ToString(), Encoding.UTF8);
        return root;
    }

    /// <summary>Retire guillemets et apostrophes, puis réduit virgules, points-virgules
    /// et blancs à un seul espace entre les mots.</summary>
    private static string CleanForKodak(string? s) =>
        string.Join(' ', (s ?? "").Replace("\"", "").Replace("'", "")
            .Split(new[] { ',', ';', '\r', '\n', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Placeholders match case-insensitively. Patient values lose their double quotes, while the
    /// folder is inserted as is. With Id "42", folder "D:\p" and template "-P{folder} /id={ID}",
    /// the result is "-PD:\p /id=42".
    /// </summary>
    private static string ExpandArgs(string? args, RvgPatient patient, string folder)
    {
        if (string.IsNullOrWhiteSpace(args)) return "";
        return args
            .Replace("{folder}", folder, StringComparison.OrdinalIgnoreCase)
            .Replace("{id}", ArgValue(patient.Id), StringComparison.OrdinalIgnoreCase)
            .Replace("{lastName}", ArgValue(patient.LastName), StringComparison.OrdinalIgnoreCase)
            .Replace("{firstName}", ArgValue(patient.FirstName), StringComparison.OrdinalIgnoreCase)
            .Replace("{birthDate}", ArgValue(patient.BirthDate), StringComparison.OrdinalIgnoreCase)
            .Replace("{fullName}", ArgValue(patient.FullName), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Une valeur patient ne peut pas fermer un argument entre guillemets.</summary>
    private static string ArgValue(string? value) => (value ?? "").Replace("\"", "");
}

public static class RvgTypeValidator
{
    /// <summary>
    /// The set compares case-insensitively, and IsSupported also trims and lowercases the input
    /// first, so " Kodak " is accepted.
    /// </summary>
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        "auto","kodak","owandy","sidexis","vatech","manual","sopix","durr","mediadent","gendex","planmeca","myray","ray","twain"
    };

    /// <summary>
    /// Null becomes "", which is not in the set.
    /// </summary>
    public static string Normalize(string? type) => (type ?? "").Trim().ToLowerInvariant();
    public static bool IsSupported(string? type) => Supported.Contains(Normalize(type));
}
