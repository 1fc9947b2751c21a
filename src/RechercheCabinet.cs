#nullable enable
namespace IxraTec;

/// <summary>
/// Recherche sur les lecteurs du cabinet et dans les dossiers de réglages des logiciels. Chaque
/// accès qui peut bloquer (lecteur réseau absent) passe par <see cref="Borne"/>.
/// </summary>
public static class RechercheCabinet
{
    private static readonly TimeSpan DelaiParDefaut = TimeSpan.FromSeconds(3);

    /// <summary>Profondeur de recherche sous un dossier de premier niveau d'un lecteur.</summary>
    private const int ProfondeurLecteur = 3;

    /// <summary>Fichiers de réglages lus pour y trouver des chemins.</summary>
    private static readonly string[] ExtensionsReglages = { ".ini", ".cfg", ".conf", ".config", ".xml" };

    /// <summary>
    /// Exécute le test hors du thread appelant et n'attend pas plus que le délai : faux si le
    /// délai passe ou si le test lève une exception.
    /// </summary>
    public static bool Borne(Func<bool> test, TimeSpan? delai)
    {
        try
        {
            Task<bool> tache = Task.Run(test);
            return tache.Wait(delai ?? DelaiParDefaut) && tache.Result;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Les lecteurs prêts : fixes d'abord, puis réseau (reseau = true).</summary>
    public static List<(string racine, bool reseau)> Lecteurs()
    {
        DriveInfo[] lecteurs;
        try { lecteurs = DriveInfo.GetDrives(); }
        catch { return []; }
        return lecteurs
            .Where(l => l.DriveType is DriveType.Fixed or DriveType.Network && Borne(() => l.IsReady, null))
            .OrderBy(l => l.DriveType == DriveType.Network)
            .Select(l => (l.RootDirectory.FullName, l.DriveType == DriveType.Network))
            .ToList();
    }

    /// <summary>
    /// Le dossier du lecteur qui contient le fichier : la racine, puis les dossiers de premier
    /// niveau dont le nom contient un des mots, fouillés sur quelques niveaux.
    /// </summary>
    public static string? DossierSurLecteur(string racine, string fichier, string[] mots)
    {
        if (Borne(() => File.Exists(Path.Combine(racine, fichier)), null)) return racine;
        List<string> dossiers;
        try
        {
            dossiers = Directory.EnumerateDirectories(racine)
                .Where(d => mots.Any(m => Path.GetFileName(d).Contains(m, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        catch
        {
            return null;
        }
        return DossierAvec(fichier, dossiers, ProfondeurLecteur);
    }

    /// <summary>Les dossiers existants de ces noms sous ProgramData, AppData, LocalAppData et Program Files.</summary>
    public static List<string> DossiersDeReglages(params string[] noms)
    {
        var bases = new[]
        {
            Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
        }.Select(Environment.GetFolderPath).Where(b => !string.IsNullOrEmpty(b)).Distinct(StringComparer.OrdinalIgnoreCase);
        return bases.SelectMany(b => noms.Select(n => Path.Combine(b, n))).Where(Directory.Exists).ToList();
    }

    /// <summary>
    /// Les chemins complets que donnent, comme valeurs, les fichiers de réglages posés dans ces
    /// dossiers ; le chemin d'un fichier vaut pour son dossier.
    /// </summary>
    public static List<string> CheminsDesReglages(IEnumerable<string> dossiers, Func<string, bool>? filtre = null)
    {
        List<string> chemins = [];
        foreach (string dossier in dossiers)
        {
            List<string> fichiers;
            try
            {
                fichiers = Directory.EnumerateFiles(dossier)
                    .Where(f => ExtensionsReglages.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    .Where(f => filtre == null || filtre(f))
                    .ToList();
            }
            catch { continue; }
            foreach (string fichier in fichiers)
            {
                string[] lignes;
                try { lignes = File.ReadAllLines(fichier); }
                catch { continue; }
                // Une valeur est ce qui suit un « = », ou ce qui est entre guillemets ou entre balises.
                foreach (string valeur in lignes.SelectMany(l => l.Split('=', '"', '\'', '<', '>', ';')).Select(v => v.Trim()))
                {
                    if (!Path.IsPathFullyQualified(valeur) || Path.GetPathRoot(valeur) == valeur) continue;
                    string chemin = Borne(() => File.Exists(valeur), null) ? Path.GetDirectoryName(valeur) ?? valeur : valeur;
                    if (!chemins.Contains(chemin, StringComparer.OrdinalIgnoreCase)) chemins.Add(chemin);
                }
            }
        }
        return chemins;
    }

    /// <summary>
    /// Le premier dossier, dans l'ordre donné, qui contient directement le fichier ; chaque
    /// candidat est fouillé jusqu'à profondeurMax niveaux. Dossier absent ou illisible : passé.
    /// </summary>
    public static string? DossierAvec(string fichier, IEnumerable<string> dossiers, int profondeurMax)
    {
        foreach (string dossier in dossiers)
            if (Fouiller(dossier, fichier, profondeurMax) is { } trouve) return trouve;
        return null;
    }

    private static string? Fouiller(string dossier, string fichier, int profondeur)
    {
        try
        {
            if (File.Exists(Path.Combine(dossier, fichier))) return dossier;
            if (profondeur <= 0) return null;
            foreach (string sousDossier in Directory.EnumerateDirectories(dossier))
                if (Fouiller(sousDossier, fichier, profondeur - 1) is { } trouve) return trouve;
        }
        catch { }
        return null;
    }
}
