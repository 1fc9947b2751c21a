/*
 * Holds the agent's settings, layered in order: constructor defaults, then the JSON file in the
 * install folder, then the per-user JSON file under local application data, with each layer
 * overriding only the keys it actually contains. Load builds the instance, applies both files,
 * derives host and port from the listen prefix, and copies a usable inherited imaging setup into
 * the user file when no user file existed yet. The imaging fields, the detection timestamp and the
 * user-file rewrite are all guarded by one lock, _gate. Detection and manual edits both persist
 * through TrySaveRvgConfiguration, which validates first and then updates the fields and the file
 * together.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxraTec;

/// Configuration agent : configuration héritée puis appsettings.json utilisateur (LocalAppData).
public sealed partial class AgentConfig
{
    /// <summary>
    /// Guards every _rvg field and _derniereRecherche, and stays held during the user-file write so
    /// the saved file always matches the in-memory fields.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// An empty string means "not set"; the constructor, Apply and the save path never store null
    /// in these fields.
    /// </summary>
    private string _rvgType;
    private string _rvgExePath;
    private string _rvgArgs;
    private string _rvgWorkingDir;
    private string _rvgFileDataDir;
    private bool _rvgSimulate;

    public string UserConfigDirectory { get; }
    public string UserConfigPath { get; }
    public string LegacyConfigPath { get; }
    /// <summary>
    /// Also switches to true after any successful save, so the migration in Load cannot write a
    /// second time on this instance.
    /// </summary>
    public bool UserConfigExistedAtLoad { get; private set; }

    /// <summary>Préfixe d'écoute HTTP.</summary>
    public string ListenPrefix { get; private set; }

    /// <summary>Origines autorisées (CORS).</summary>
    public List<string> AllowedOrigins { get; private set; }

    /// <summary>URL de vérification des jetons.</summary>
    public string TokenVerifyUrl { get; private set; }

    // Profil DEV : jetons acceptés sans vérification.
    public bool DevAcceptAnyToken { get; private set; }

    /// <summary>
    /// Derived from ListenPrefix by NormalizeListener, or forced by UtiliserPort.
    /// </summary>
    public string ListenHost { get; private set; }
    public int ListenPort { get; private set; }
    /// <summary>
    /// Tried after ListenPort by PortsAEssayer; the first entry equals the port of the default
    /// prefix.
    /// </summary>
    public static readonly int[] PortsDeSecours = { 8765, 28765, 38765 };

    /// <summary>Valeurs par défaut, avant la lecture des fichiers de configuration.</summary>
    private AgentConfig(string installDir, string userConfigDirectory)
    {
        UserConfigDirectory = userConfigDirectory;
        UserConfigPath = Path.Combine(userConfigDirectory, "appsettings.json");
        LegacyConfigPath = Path.Combine(installDir, "appsettings.json");
        // Apply may replace this default; NormalizeListener falls back to the same address when
        // the final prefix does not parse.
        ListenPrefix = "http://127.0.0.1:8765/";
        AllowedOrigins = new List<string>();
        TokenVerifyUrl = "";
        _rvgType = "auto";
        _rvgExePath = _rvgArgs = _rvgWorkingDir = _rvgFileDataDir = _rvgDatabaseDir = "";
    }

    /// <summary>Vue atomique utilisée par les nouveaux débuts d'acquisition : tous les
    /// paramètres proviennent d'un seul verrou, jamais d'une lecture champ par champ.</summary>
    public RvgLocalConfiguration GetRvgConfiguration()
    {
        lock (_gate) return new(_rvgType, _rvgExePath, _rvgArgs, _rvgWorkingDir, _rvgFileDataDir, _rvgSimulate, _rvgDatabaseDir);
    }

    /// <summary>
    /// Each getter locks on its own, so reading two of them in a row can mix values from two
    /// different saves; GetRvgConfiguration returns a consistent set.
    /// </summary>
    public string RvgType { get { lock (_gate) return _rvgType; } }
    public string RvgExePath { get { lock (_gate) return _rvgExePath; } }
    public string RvgArgs { get { lock (_gate) return _rvgArgs; } }
    public string RvgWorkingDir { get { lock (_gate) return _rvgWorkingDir; } }
    public string RvgFileDataDir { get { lock (_gate) return _rvgFileDataDir; } }
    public bool RvgSimulate { get { lock (_gate) return _rvgSimulate; } }

    /// <summary>Dossier de la base patients du logiciel d'imagerie (Kodak : PATIENTS.DBF).</summary>
    public string RvgDatabaseDir { get { lock (_gate) return _rvgDatabaseDir; } }
    private string _rvgDatabaseDir;

    /// <summary>Charge la configuration héritée puis la configuration utilisateur.</summary>
    /// <param name="logRoot">Optionnel pour les tests : alternative à LocalAppData.</param>
    public static AgentConfig Load(string baseDir, string logRoot = null)
    {
        // A relative baseDir is resolved against the current directory.
        var root = Path.GetFullPath(baseDir);
        var localAppData = logRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // User settings live under LocalAppData\IxraTec, separate from the legacy file in the
        // install folder.
        var config = new AgentConfig(root, Path.Combine(localAppData, "IxraTec"));
        // A failure here is only logged; a later save will then fail and return false with the
        // exception name.
        try
        {
            Directory.CreateDirectory(config.UserConfigDirectory);
        }
        catch (Exception ex)
        {
            Log.Error("Dossier de configuration utilisateur indisponible (" + ex.GetType().Name + ").");
        }
        var legacyNode = ReadJson(config.LegacyConfigPath, "configuration heritee");
        // Existence is checked before reading, so an unreadable user file still counts as existing
        // and blocks the migration below.
        config.UserConfigExistedAtLoad = File.Exists(config.UserConfigPath);
        var userNode = ReadJson(config.UserConfigPath, "configuration utilisateur");
        // Order matters: keys in the user file are applied last and override the inherited ones.
        config.Apply(legacyNode);
        config.Apply(userNode);
        config.NormalizeListener();
        // Short-circuit order: the file is written only when no user file existed and the
        // inherited exe is present on disk right now.
        if (!config.UserConfigExistedAtLoad && config.HasUsableRvgConfiguration() && config.SaveUserConfiguration(out _))
            Log.Info("Configuration RVG heritee migree vers LocalAppData.");
        return config;
    }

    /// <summary>Recherche automatique permise au plus une fois toutes les 2 min, sauf avec marge.</summary>
    private bool PeutChercher(bool marge)
    {
        lock (_gate)
        {
            // Without marge, a call within two minutes of the last allowed call is refused. Every
            // allowed call resets the timestamp, including calls with marge, so a call with marge
            // at t=0 blocks a call without marge until t=2 min. The MinValue start lets the first
            // call through.
            if (!marge && DateTime.UtcNow - _derniereRecherche < PauseEntreRecherches) return false;
            _derniereRecherche = DateTime.UtcNow;
            return true;
        }
    }
    private static readonly TimeSpan PauseEntreRecherches = TimeSpan.FromMinutes(2);
    private DateTime _derniereRecherche = DateTime.MinValue;
    public string DerniereDetection { get; private set; }

    /// <summary>Bilan humain de la dernière recherche (pour la page de diagnostic).</summary>
    public void NoterDetection(string bilan) => DerniereDetection = bilan;

    /// <summary>Tente la détection seulement si rien n'est configuré (sinon une configuration manuelle sur un logiciel non reconnu serait écrasée).</summary>
    public bool TryAutoDetectIfNotConfigured(bool marge = false)
    {
        var configuration = GetRvgConfiguration();
        // A present exe or simulate mode means nothing is detected, so a manual setup is not
        // replaced.
        if (HasUsableRvgConfiguration() || configuration.Simulate) return false;
        if (!PeutChercher(marge)) return false;
        return TryAutoDetectRvg(out _);
    }

    /// <summary>Détecte le logiciel d'imagerie : Kodak d'abord, puis les autres logiciels pris en charge
    /// (limités au logiciel déjà réglé s'il y en a un). Enregistre la configuration trouvée.</summary>
    public bool TryAutoDetectRvg(out string motif)
    {
        var configuration = GetRvgConfiguration();
        // A configured exe narrows the search to the program it belongs to.
        var cibleConnue = (configuration.ExePath ?? "").Trim();
        var typeCoche = RvgTypeValidator.Normalize(configuration.Type);
        string cle = null;                                          // null = recherche sur toute la liste des logiciels pris en charge
        // With an exe set: TW.exe or type "kodak" gives key "kodak"; otherwise the catalogue entry
        // matching the exe is used, or else the first entry whose TypeAgent equals the normalized
        // type ("manual" never matches). If nothing matches, the method fails with a message. With
        // no exe set, the key stays null and every supported program is searched.
        if (cibleConnue.Length > 0)
        {
            if (!(IsKodakExe(cibleConnue) || typeCoche == "kodak"))
                cle = LogicielsImagerie.DeLExe(cibleConnue)?.Cle ?? LogicielsImagerie.Catalogue.FirstOrDefault(l => typeCoche != "manual" && l.TypeAgent == typeCoche)?.Cle;
            else
                cle = "kodak";
            if (cle == null) { motif = "Le logiciel regle a la main est introuvable : a corriger dans les reglages de l'agent."; return false; }
        }
        // Priorité à Kodak : son installation est cherchée avant les autres logiciels.
        if (cle is null or "kodak")
        {
            var kodak = RvgDetector.DetectKodak();
            if (kodak.Found && kodak.Configuration != null)
            {
                var baseKodak = BaseKodakCabinet.Detecter(kodak.Configuration.ExePath);      // Une configuration Kodak sans sa base patients resterait fermée : on cherche aussi la base dans le même passage.
                // DatabaseDir is the detected base folder, or "" when none is found; a failed save
                // returns its own motif.
                if (!TrySaveRvgConfiguration(kodak.Configuration with { DatabaseDir = baseKodak?.Chemin ?? "" }, out motif)) return false;
                DerniereDetection = "Kodak trouvé " + kodak.Ou + (baseKodak == null ? ", base patients introuvable." : ", base patients " + baseKodak.Ou + ".");
                Log.Info(DerniereDetection);
                return true;
            }
        }
        // Skipped when the key is "kodak", so a TW.exe target that was not found ends in the
        // "nothing found" branch.
        if (cle != "kodak")
        {
            var trouve = LogicielsImagerie.Detecter(l => cle == null || l.Cle == cle);
            if (trouve is { } t)
            {
                // Args are kept only when an exe was already configured; the working directory is
                // the exe's folder, the data and database folders are emptied and simulate is
                // switched off.
                var nouveau = new RvgLocalConfiguration(t.logiciel.TypeAgent, t.exe,
                    cibleConnue.Length > 0 ? configuration.Args : "", Path.GetDirectoryName(t.exe) ?? "", "", false, "");
                if (!TrySaveRvgConfiguration(nouveau, out motif)) return false;
                DerniereDetection = t.logiciel.Libelle + " trouvé sur ce PC.";
                Log.Info(DerniereDetection);
                return true;
            }
        }
        DerniereDetection = "Aucun logiciel d'imagerie reconnu sur ce poste.";
        motif = "Aucun logiciel d'imagerie reconnu n'a ete trouve sur ce poste ni sur les lecteurs reseau.";
        Log.Info("Aucun logiciel d'imagerie reconnu sur ce poste (programmes installés, raccourcis, Program Files, lecteurs).");
        return false;
    }

    /// <summary>TRUE si l'exe choisi est TW.exe (logiciel Kodak) — la coche « Logiciel » ne compte pas ici, le fait prime.</summary>
    public static bool IsKodakExe(string exePath) => string.Equals(Path.GetFileName((exePath ?? "").Trim()), "TW.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>TRUE si ce PC parle au logiciel du cabinet par la base Kodak (explicitement, ou à cause de l'exe choisi).</summary>
    public bool IsKodak { get { var c = GetRvgConfiguration(); return string.Equals(c.Type, "kodak", StringComparison.OrdinalIgnoreCase) || IsKodakExe(c.ExePath); } }

    /// <summary>Quand la cible est Kodak et que la base patients n'est pas encore connue (PATIENTS.DBF absent), relance la recherche de la base.</summary>
    public bool TryDetectMissingDatabaseDir(bool marge = false)
    {
        var configuration = GetRvgConfiguration();
        // Applies only to a target that is "kodak" by type or by exe, and only when an exe is set.
        if (!IsKodak || string.IsNullOrWhiteSpace(configuration.ExePath)) return false;
        var actuelle = configuration.DatabaseDir;
        if (actuelle.Length > 0 && RechercheCabinet.Borne(() => File.Exists(Path.Combine(actuelle, "PATIENTS.DBF")), null)) return false;  // Base vue en direct : rien à chercher
        // Shares its throttle with TryAutoDetectIfNotConfigured: without marge, an allowed call to
        // one blocks the other for two minutes.
        if (!PeutChercher(marge)) return false;
        var nouveau = BaseKodakCabinet.Detecter(configuration.ExePath);
        // A detected path equal to the current one, ignoring case, counts as no change and nothing
        // is saved.
        if (nouveau == null || string.Equals(nouveau.Chemin, actuelle, StringComparison.OrdinalIgnoreCase)) return false;
        if (!TrySaveRvgConfiguration(configuration with { DatabaseDir = nouveau.Chemin }, out _)) return false;
        DerniereDetection = "Base patients Kodak trouvée " + nouveau.Ou + ".";
        Log.Info(DerniereDetection);
        return true;
    }

    /// <summary>
    /// Validates and normalizes first; any validation failure returns before a field changes. If
    /// validation passes, the fields are updated even when the file write then fails, and false is
    /// returned with the exception name.
    /// </summary>
    public bool TrySaveRvgConfiguration(RvgLocalConfiguration value, out string motif)
    {
        var type = RvgTypeValidator.Normalize(value.Type);
        if (!RvgTypeValidator.IsSupported(type)) { motif = "Type de logiciel RVG non autorise."; return false; }
        var exePath = (value.ExePath ?? "").Trim();
        // TW.exe is accepted only with type "kodak" or "auto".
        if (IsKodakExe(exePath) && type is not ("kodak" or "auto"))
        {
            motif = "TW.exe est le logiciel Kodak / Carestream / Trophy : choisissez « Kodak » comme logiciel.";
            return false;
        }
        var args = (value.Args ?? "").Trim();
        var workingDir = (value.WorkingDir ?? "").Trim();
        var fileDataDir = (value.FileDataDir ?? "").Trim();
        // The trailing separator is removed so saved paths compare equal to detected ones; a drive
        // root such as "K:\\" keeps its own.
        var databaseDir = Path.TrimEndingDirectorySeparator((value.DatabaseDir ?? "").Trim());
        // Paths are checked only when an exe is given: it must be absolute, end in .exe and exist.
        if (exePath.Length > 0)
        {
            if (!Path.IsPathFullyQualified(exePath) ||
                !string.Equals(Path.GetExtension(exePath), ".exe", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(exePath))
            { motif = "L'executable RVG selectionne est introuvable ou invalide."; return false; }
            // An empty working directory defaults to the exe's folder, and that folder is then
            // checked for existence.
            if (workingDir.Length == 0) workingDir = Path.GetDirectoryName(exePath) ?? "";
            if (workingDir.Length > 0 && !Directory.Exists(workingDir)) { motif = "Le dossier de travail RVG est introuvable."; return false; }
            if (databaseDir.Length > 0 && (!Path.IsPathFullyQualified(databaseDir) || !Directory.Exists(databaseDir)))
            { motif = "Le dossier de la base patients est introuvable."; return false; }
        }
        else
        {
            // Without an exe, every dependent setting is cleared, while type and simulate are kept
            // as given.
            args = "";
            workingDir = "";
            fileDataDir = "";
            databaseDir = "";
        }
        lock (_gate)
        {
            _rvgType = type;
            _rvgExePath = exePath;
            _rvgArgs = args;
            _rvgWorkingDir = workingDir;
            _rvgFileDataDir = fileDataDir;
            _rvgSimulate = value.Simulate;
            _rvgDatabaseDir = databaseDir;
            return SaveUserConfigurationLocked(out motif);
        }
    }

    public RvgConfigStatus GetRvgStatus()
    {
        lock (_gate)
        {
            // Three states: an empty exe gives "rvg_not_configured"; a path set but missing from
            // disk gives "exe_not_found"; an existing file gives "rvg_configured".
            var exists = !string.IsNullOrWhiteSpace(_rvgExePath) && File.Exists(_rvgExePath);
            var status = exists ? "rvg_configured" :
                string.IsNullOrWhiteSpace(_rvgExePath) ? "rvg_not_configured" : "exe_not_found";
            return new RvgConfigStatus(_rvgType, exists, status);
        }
    }

    /// <summary>
    /// The exe's presence is checked on each call, so the result can change without any save.
    /// </summary>
    public bool HasUsableRvgConfiguration() => GetRvgStatus().Configured;

    public bool IsOriginAllowed(string origin)
    {
        if (string.IsNullOrWhiteSpace(origin)) return false;
        return AllowedOrigins.Contains(origin.Trim().TrimEnd('/'), StringComparer.OrdinalIgnoreCase);
    }

    private void Apply(JsonNode n)
    {
        if (n is null) return;
        // An absent key or a JSON null keeps the earlier layer's value.
        if (n["listenPrefix"] is not null) ListenPrefix = Str(n["listenPrefix"], ListenPrefix);
        if (n["tokenVerifyUrl"] is not null) TokenVerifyUrl = Str(n["tokenVerifyUrl"], TokenVerifyUrl);
        if (n["devAcceptAnyToken"] is not null) DevAcceptAnyToken = Bool(n["devAcceptAnyToken"], DevAcceptAnyToken);
        if (n["allowedOrigins"] is JsonArray arr)
        {
            var list = arr.Select(x => (x?.GetValue<string>() ?? "").Trim().TrimEnd('/'))
                          .Where(x => x.Length > 0).ToList();
            // An empty or all-blank array keeps the previous list instead of clearing it.
            if (list.Count > 0) AllowedOrigins = list;
        }
        // With no rvg section, rvg is null and every Str or Bool call below returns its fallback,
        // so the imaging fields stay unchanged.
        var rvg = n["rvg"];
        lock (_gate)
        {
            _rvgType = Str(rvg?["type"], _rvgType);
            _rvgExePath = Str(rvg?["exePath"], _rvgExePath);
            _rvgArgs = Str(rvg?["args"], _rvgArgs);
            _rvgWorkingDir = Str(rvg?["workingDir"], _rvgWorkingDir);
            _rvgFileDataDir = Str(rvg?["fileDataDir"], _rvgFileDataDir);
            _rvgSimulate = Bool(rvg?["simulate"], _rvgSimulate);
            _rvgDatabaseDir = Str(rvg?["databaseDir"], _rvgDatabaseDir);
        }
    }

    /// <summary>Port primaire puis ports de secours, sans doublon.</summary>
    public IReadOnlyList<int> PortsAEssayer() => new[] { ListenPort }.Concat(PortsDeSecours).Distinct().ToList();

    /// <summary>Bascule l'écoute sur un autre port loopback.</summary>
    public void UtiliserPort(int port)
    {
        // The host is forced to loopback whatever ListenHost held before.
        ListenHost = "127.0.0.1";
        ListenPort = port;
        ListenPrefix = "http://127.0.0.1:" + port + "/";
    }

    /// <summary>Fichier qui note le port réellement en usage.</summary>
    private string CheminPortActif => Path.Combine(UserConfigDirectory, "port-actif.txt");

    public void EnregistrerPortActif()
    {
        // Stores the port as decimal text; a failure is only logged as a warning.
        try { Directory.CreateDirectory(UserConfigDirectory); File.WriteAllText(CheminPortActif, ListenPort.ToString()); }
        catch (Exception ex) { Log.Warn("Port actif non enregistré (" + ex.GetType().Name + ")."); }
    }

    public void ReprendrePortActif()
    {
        try
        {
            if (!File.Exists(CheminPortActif)) return;
            // Only 1 to 65535 is accepted; any other content, or a missing file, leaves the
            // listener unchanged.
            if (int.TryParse(File.ReadAllText(CheminPortActif).Trim(), out var port) && port is > 0 and < 65536)
                UtiliserPort(port);
        }
        catch (Exception ex) { Log.Warn("Port actif illisible (" + ex.GetType().Name + ")."); }
    }

    private void NormalizeListener()
    {
        try
        {
            var uri = new Uri(ListenPrefix);
            ListenHost = uri.Host;
            ListenPort = uri.Port;
        }
        catch
        {
            Log.Error("listenPrefix invalide - repli loopback.");
            ListenPrefix = "http://127.0.0.1:8765/";
            ListenHost = "127.0.0.1";
            ListenPort = 8765;
        }
    }

    private bool SaveUserConfiguration(out string motif)
    {
        // Takes _gate for callers that do not already hold it.
        lock (_gate) return SaveUserConfigurationLocked(out motif);
    }

    /// <summary>
    /// The caller must hold _gate, because the rvg section is read straight from the fields.
    /// </summary>
    private bool SaveUserConfigurationLocked(out string motif)
    {
        try
        {
            Directory.CreateDirectory(UserConfigDirectory);
            // Only the rvg section is written; listener, origin and token settings already in the
            // user file are copied back as they are.
            var document = new JsonObject
            {
                ["rvg"] = new JsonObject
                {
                    ["type"] = _rvgType,
                    ["exePath"] = _rvgExePath,
                    ["args"] = _rvgArgs,
                    ["workingDir"] = _rvgWorkingDir,
                    ["fileDataDir"] = _rvgFileDataDir,
                    ["simulate"] = _rvgSimulate,
                    ["databaseDir"] = _rvgDatabaseDir
                }
            };
            // Other top-level keys are copied from the current file; each is cloned because a
            // JsonNode can belong to only one parent. If the file is missing, unreadable or not a
            // JSON object, only the rvg section is written.
            if (ReadJson(UserConfigPath, "configuration utilisateur") is JsonObject ancien)
                foreach (var (cle, valeur) in ancien)
                    if (cle != "rvg") document[cle] = valeur?.DeepClone();
            // A unique name in the same folder; CreateNew fails rather than overwrite an existing
            // file.
            var temp = Path.Combine(UserConfigDirectory, ".appsettings." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(document.ToJsonString(JsonOptions));
                    writer.Flush();
                    // Flushing to disk before the move means the move installs a fully written
                    // file in place of the old one.
                    stream.Flush(true);
                }
                File.Move(temp, UserConfigPath, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            UserConfigExistedAtLoad = true;
            motif = "";
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception type name is reported back as the reason.
            motif = ex.GetType().Name;
            Log.Error("Ecriture configuration utilisateur impossible (" + motif + ").");
            return false;
        }
    }

    private static JsonNode ReadJson(string path, string label)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var raw = File.ReadAllText(path);
            // A blank file is turned into a parse error so it is logged like any other invalid
            // file; missing or invalid files give null.
            if (string.IsNullOrWhiteSpace(raw)) throw new JsonException("empty");
            return JsonNode.Parse(raw);
        }
        catch (Exception ex)
        {
            Log.Error(label + " illisible (" + ex.GetType().Name + ") - fichier ignore.");
            return null;
        }
    }

    private static string Str(JsonNode n, string fallback)
    {
        try
        {
            // A non-string JSON value makes GetValue throw, and the fallback is used, so
            // "exePath": 5 keeps the earlier value.
            var value = n?.GetValue<string>()?.Trim();
            return value ?? fallback;
        }
        catch { return fallback; }
    }

    private static bool Bool(JsonNode n, bool fallback)
    {
        // Only a JSON boolean is accepted; a string such as "true" falls back to the earlier
        // value.
        try { return n?.GetValue<bool>() ?? fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// Written indented for readability; the encoding is UTF-8 without a byte-order mark.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
