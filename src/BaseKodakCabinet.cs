using System.Diagnostics;

namespace IxraTec;

public static class BaseKodakCabinet
{
    public static readonly TimeSpan BudgetRecherche = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The Kodak words plus "tw" serve both for choosing folders during the drive scan and for
    /// filtering settings files by name in the Windows folder.
    /// </summary>
    private static readonly string[] MotsBase =
        RvgDetector.MotsKodak.Concat(new[] { "tw" }).ToArray();

    /// <summary>Dernier recours uniquement : a appeler si les chemins memorises n'ont rien donne.</summary>
    public static Trouvaille? Detecter(string cheminExe)
    {
        // The timer starts before the installation search, so time spent there counts against the
        // drive-scan budget.
        Stopwatch chrono = Stopwatch.StartNew();

        // 1) Dossiers de l'installation + chemins connus.
        string? depuisInstall = DepuisInstallation(cheminExe);
        if (depuisInstall != null)
            return new Trouvaille(depuisInstall, OrigineTrouvaille.Installation);

        // 2) Parcours des lecteurs, dans la limite du budget de recherche.
        foreach ((string racine, bool reseau) in RechercheCabinet.Lecteurs())
        {
            // The budget is only checked between drives, so one slow drive scan can run past the
            // 20 seconds before the loop stops.
            if (chrono.Elapsed > BudgetRecherche)
            {
                Log.Warn("Recherche de la base Kodak arretee (duree maximale atteinte).");
                break;
            }
            string? dossier = RechercheCabinet.DossierSurLecteur(racine, "PATIENTS.DBF", MotsBase);
            if (dossier != null)
                return new Trouvaille(dossier, reseau ? OrigineTrouvaille.Reseau : OrigineTrouvaille.Disque);
        }
        return null;
    }

    // Le parametre facultatif remplace les dossiers de reglages et desactive
    // la lecture du dossier Windows.
    public static string? DepuisInstallation(string cheminExe, IEnumerable<string>? supplementaires = null)
    {
        var candidats = new List<string>();

        // On part du dossier de l'executable, puis du dossier juste au-dessus.
        string exe = (cheminExe ?? "").Trim().Trim('"');
        if (exe.Length > 0)
        {
            string? depart = Path.GetDirectoryName(exe);
            if (!string.IsNullOrEmpty(depart))
            {
                candidats.Add(depart);
                string? parent = Path.GetDirectoryName(depart);
                if (!string.IsNullOrEmpty(parent)) candidats.Add(parent);
            }
        }

        candidats.AddRange(supplementaires
                           ?? RechercheCabinet.DossiersDeReglages("Carestream", "Carestream Dental",
                                                                  "Kodak", "Trophy", "CSD"));

        // Chemins cites dans les fichiers de reglages des dossiers candidats.
        var aLire = new List<string>(candidats);
        aLire.AddRange(RechercheCabinet.CheminsDesReglages(candidats));

        // Reglages du dossier Windows dont le nom commence par un mot connu.
        if (supplementaires == null)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrWhiteSpace(windows))
                aLire.AddRange(RechercheCabinet.CheminsDesReglages(new[] { windows },
                    f => MotsBase.Any(k => Path.GetFileNameWithoutExtension(f).StartsWith(k, StringComparison.OrdinalIgnoreCase))));
        }

        // Candidate folders come first, then paths cited in their settings, so a folder beside the
        // executable is checked before any path a settings file names.
        return RechercheCabinet.DossierAvec("PATIENTS.DBF", aLire, profondeurMax: 3);
    }
}
