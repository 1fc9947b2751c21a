using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace IxraTec;

/// <summary>
/// Liste les logiciels pouvant être gérés à partir des raccourcis Windows de
/// l'ordinateur.
/// </summary>
public static class ChoixLogiciel
{
    /// <summary>Noms connus, pour pouvoir les dire dans les bilans.</summary>
    private static Dictionary<string, string>? _noms;

    /// <summary>
    /// Guards _noms, which Lister replaces while NomDe may be reading it from another thread.
    /// </summary>
    private static readonly object Verrou = new();

    /// <summary>
    /// Plusieurs raccourcis peuvent désigner le même programme : on ne le
    /// retient qu'une fois.
    /// </summary>
    public static List<Programme> Lister(IEnumerable<Raccourcis.Raccourci>? raccourcis = null)
    {
        List<Programme> trouves = [];
        HashSet<string> vus = new(StringComparer.OrdinalIgnoreCase);
        foreach (Raccourcis.Raccourci r in raccourcis ?? Raccourcis.Lister())
        {
            // Duplicate targets are dropped case-insensitively, so the first shortcut seen for a
            // program supplies its name.
            if (!LogicielsImagerie.EstRaccourciDeProgramme(r) || !vus.Add(r.Cible)) continue;
            // A missing or slow network target is skipped after one second rather than blocking
            // the whole list.
            if (!RechercheCabinet.Borne(() => File.Exists(r.Cible), TimeSpan.FromSeconds(1))) continue;

            string nom = Propre(r.Nom);
            trouves.Add(new Programme(IdDe(r.Cible), nom, r.Cible, CleDe(nom, r.Cible)));
        }
        // Rebuilt on every call, so NomDe only knows the programs of the latest listing.
        lock (Verrou) { _noms = trouves.ToDictionary(p => p.Exe, p => p.Nom, StringComparer.OrdinalIgnoreCase); }
        // Programs with no known key sort last, because OrderBy puts false before true.
        return trouves
            .OrderBy(p => p.Cle is null)                       // les prêts d'abord
            .ThenBy(p => p.Nom, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Un identifiant sûr sur la ligne de commande comme dans le chemin de la
    /// demande. Il part du chemin, jamais du nom : deux raccourcis vers la même
    /// cible ont le même identifiant.
    /// </summary>
    public static string IdDe(string cible) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cible.Trim().ToLowerInvariant()))).Substring(0, 12).ToLowerInvariant();

    /// <summary>
    /// La clé du logiciel d'imagerie : Kodak, le programme reconnu du catalogue,
    /// ou un produit du catalogue dont le nom figure dans celui du raccourci.
    /// </summary>
    public static string? CleDe(string nom, string cible)
    {
        if (AgentConfig.IsKodakExe(cible)) return "kodak";
        if (LogicielsImagerie.DeLExe(cible) is { } p) return p.Cle;      // cas normal
        // With an empty name, Contains would match any product name, so the catalogue search is
        // skipped.
        if (nom.Length == 0) return null;

        return LogicielsImagerie.Catalogue.FirstOrDefault(
            l => l.NomsProduit.Any(m => nom.Contains(m, StringComparison.OrdinalIgnoreCase)))?.Cle;
    }

    /// <summary>
    /// Le nom du logiciel qui se lance avec ce programme, pour les bilans.
    /// </summary>
    public static string NomDe(string? cible)
    {
        if (string.IsNullOrWhiteSpace(cible)) return "";
        if (AgentConfig.IsKodakExe(cible)) return "Kodak / Carestream";
        if (LogicielsImagerie.DeLExe(cible) is { } logiciel) return logiciel.Libelle;

        Dictionary<string, string>? noms;
        lock (Verrou) { noms = _noms; }
        // The first call before any listing triggers one, so the shortcut name can be reported.
        if (noms is null)
        {
            Lister();
            lock (Verrou) { noms = _noms; }
        }
        // A path never listed falls back to the file name, e.g. "C:\\X\\Viewer.exe" gives
        // "Viewer".
        return noms is not null && noms.TryGetValue(cible, out string? nom)
            ? nom
            : Path.GetFileNameWithoutExtension(cible);
    }

    // ---- Le choix, fait par l'interface réglages --------------------------

    /// <summary>
    /// Retient le logiciel que l'interface vient de désigner.
    /// </summary>
    public static bool Choisir(AgentConfig agent, string logicielId, out Programme? programme,
                               out string erreur,
                               IEnumerable<Raccourcis.Raccourci>? raccourcis = null)
    {
        // The list is read again so an identifier from an outdated screen is rejected rather than
        // pointing at a removed program.
        Programme? trouve = Lister(raccourcis).FirstOrDefault(p => p.Id == logicielId);
        programme = trouve;
        if (trouve is null)
        {
            erreur = "Ce programme n'est plus sur ce poste. Rouvrez la liste.";
            return false;
        }
        bool kodak = AgentConfig.IsKodakExe(trouve.Exe);
        LogicielImagerie? imager = LogicielsImagerie.Catalogue.FirstOrDefault(l => l.Cle == trouve.Cle);

        // Les arguments et le dossier de base ne sont repris que si le même
        // programme était déjà configuré.
        RvgLocalConfiguration old = agent.GetRvgConfiguration();
        // Old arguments and database folder belong to the former program; carrying them over to
        // another one could break its launch.
        bool dossierConnu = string.Equals(old.ExePath, trouve.Exe, StringComparison.OrdinalIgnoreCase);

        // Kodak takes precedence over the catalogue; an unknown program falls back to "manual".
        RvgLocalConfiguration nouveau = new(kodak ? "kodak" : imager?.TypeAgent ?? "manual", trouve.Exe,
            dossierConnu ? old.Args : "",
            Path.GetDirectoryName(trouve.Exe) ?? "",
            old.FileDataDir, false,               // pas de détection dans le même geste
            dossierConnu ? old.DatabaseDir : "");

        if (!agent.TrySaveRvgConfiguration(nouveau, out erreur)) return false;
        // Runs only after a successful save, so detection works from the new path.
        if (kodak) agent.TryDetectMissingDatabaseDir(true);

        agent.NoterDetection(trouve.Nom + " choisi depuis GalraTia.");
        Log.Info("Logiciel choisi depuis GalraTia : " + trouve.Nom + ".");
        return true;
    }

    /// <summary>
    /// Le logiciel configuré et l'occupant du port, tels que GalraTia les
    /// affiche.
    /// </summary>
    public static JsonObject Etat(AgentConfig agent, int portRegle, string occupant)
    {
        RvgLocalConfiguration l = agent.GetRvgConfiguration();
        JsonObject? logiciel = null;
        if (!string.IsNullOrWhiteSpace(l.ExePath))
        {
            string exe = l.ExePath;
            string nom = NomDe(exe);
            logiciel = new JsonObject
            {
                ["nom"] = nom,
                ["cle"] = CleDe(nom, exe),
                ["exe"] = exe,
                ["trouve"] = RechercheCabinet.Borne(() => File.Exists(exe), TimeSpan.FromSeconds(2)),
            };
        }
        return new JsonObject
        {
            ["poste"] = Environment.MachineName,
            ["port"] = agent.ListenPort,
            ["portRegle"] = portRegle,
            ["occupant"] = occupant,
            ["logiciel"] = logiciel,
            ["simulation"] = l.Simulate,
            ["detection"] = agent.DerniereDetection,
        };
    }

    /// <summary>
    /// Suffixes are removed in array order, so "X - Copie - Raccourci" loses only " - Raccourci".
    /// </summary>
    private static string Propre(string nom)
    {
        // Le nom est d'abord celui du fichier raccourci : « eXam - Raccourci ».
        foreach (string suffixe in new[] { " - Raccourci", " - Shortcut", " - Copie" })
            if (nom.EndsWith(suffixe, StringComparison.OrdinalIgnoreCase))
                nom = nom[..^suffixe.Length];
        return nom.Trim();
    }

    /// <summary>Un logiciel de clinique que l'opérateur peut choisir.</summary>
    public sealed record Programme(string Id, string Nom, string Exe, string? Cle);
}
