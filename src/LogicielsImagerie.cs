#nullable enable
using Microsoft.Win32;

namespace IxraTec;

/// <summary>
/// Les logiciels d'imagerie pris en charge autres que Kodak (Kodak : <see cref="RvgDetector"/>),
/// et la recherche de leur exécutable sur ce PC.
/// </summary>
public static class LogicielsImagerie
{
    public static readonly IReadOnlyList<LogicielImagerie> Catalogue =
    [
        new("owandy", "Owandy (QuickVision)", "owandy", ["QuickVision", "Owandy"], ["QuickVision.exe"], ["Owandy", "QuickVision"]),
        new("sidexis", "Dentsply Sirona (Sidexis)", "sidexis", ["Sidexis"], ["Sidexis.exe", "SIDEXIS4.exe", "SiDexis4.exe"], ["Sirona", "Sidexis"]),
        new("vatech", "Vatech (EzDent-i)", "vatech", ["EzDent-i", "EzDent", "Vatech"], ["EzDent-i.exe", "EzDenti.exe"], ["Vatech", "EzDent", "Ewoosoft"]),
        new("sopix", "Sopro (Sopro Imaging)", "sopix", ["Sopro Imaging", "Sopix"], ["SoproImaging.exe", "Sopix.exe"], ["Sopro", "Acteon"]),
        new("durr", "Dürr Dental (VistaSoft)", "durr", ["VistaSoft", "DBSWIN", "Dürr Dental", "Duerr Dental"], ["VistaSoft.exe", "DBSWIN.exe"], ["Duerr", "Dürr", "DBSWIN", "VistaSoft"]),
        new("mediadent", "Mediadent", "mediadent", ["Mediadent"], ["Mediadent.exe"], ["Mediadent", "ImageLevel"]),
        new("gendex", "Gendex (VixWin)", "gendex", ["VixWin", "Gendex"], ["VixWin.exe", "VixWinPlatinum.exe"], ["Gendex", "VixWin"]),
        new("planmeca", "Planmeca (Romexis)", "planmeca", ["Romexis", "Planmeca"], ["Romexis.exe"], ["Planmeca", "Romexis"]),
        new("myray", "MyRay (iRYS)", "myray", ["iRYS", "MyRay"], ["iRYS.exe"], ["MyRay", "iRYS", "Cefla"]),
        new("ray", "Ray (SMARTDent)", "ray", ["SMARTDent", "RAYSCAN"], ["SMARTDent.exe"], ["Ray", "RAYSCAN", "SMARTDent"]),
    ];

    /// <summary>Mots qui écartent un raccourci : désinstalleurs et programmes d'installation.</summary>
    private static readonly string[] MotsExclus = { "unins", "désinst", "desinst", "setup", "install" };

    /// <summary>L'entrée du catalogue dont un des exécutables porte le nom de ce fichier, sinon null.</summary>
    public static LogicielImagerie? DeLExe(string exe)
    {
        string nom = Path.GetFileName((exe ?? "").Trim());
        return Catalogue.FirstOrDefault(l => l.NomsExe.Contains(nom, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Vrai pour un raccourci vers un programme .exe (pas un document, un lien web, un dossier,
    /// un désinstalleur ni un programme d'installation).</summary>
    public static bool EstRaccourciDeProgramme(Raccourcis.Raccourci r)
    {
        if (!r.Cible.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        string fichier = Path.GetFileName(r.Cible);
        return !MotsExclus.Any(m => fichier.Contains(m, StringComparison.OrdinalIgnoreCase)
                                    || r.Nom.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Le premier logiciel du catalogue retenu par le filtre dont l'exécutable est sur ce PC.</summary>
    public static (LogicielImagerie logiciel, string exe)? Detecter(Func<LogicielImagerie, bool> filtre) =>
        Chercher(Catalogue.Where(filtre).ToList()) is { } t ? (t.logiciel, t.exe) : null;

    /// <summary>
    /// Cherche l'exécutable de ces logiciels : programmes installés (registre Windows),
    /// raccourcis, Program Files, puis les lecteurs. Rend aussi l'endroit où il a été trouvé.
    /// </summary>
    internal static (LogicielImagerie logiciel, string exe, OrigineTrouvaille origine)? Chercher(IReadOnlyList<LogicielImagerie> logiciels)
    {
        if (logiciels.Count == 0) return null;

        // 1) Programmes installés, puis raccourcis : l'installation elle-même.
        foreach (string exe in ExesInstalles(logiciels).Concat(Raccourcis.Lister().Select(r => r.Cible)))
        {
            LogicielImagerie? logiciel = logiciels.FirstOrDefault(l => l.NomsExe.Contains(Path.GetFileName(exe), StringComparer.OrdinalIgnoreCase));
            if (logiciel != null && RechercheCabinet.Borne(() => File.Exists(exe), null))
                return (logiciel, exe, OrigineTrouvaille.Installation);
        }

        // 2) Program Files, puis les lecteurs fixes et réseau.
        var lieux = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => (racine: p, origine: OrigineTrouvaille.Disque))
            .Concat(RechercheCabinet.Lecteurs().Select(l => (l.racine, origine: l.reseau ? OrigineTrouvaille.Reseau : OrigineTrouvaille.Disque)));
        foreach ((string racine, OrigineTrouvaille origine) in lieux)
            foreach (LogicielImagerie logiciel in logiciels)
                foreach (string nomExe in logiciel.NomsExe)
                    if (RechercheCabinet.DossierSurLecteur(racine, nomExe, logiciel.MotsDossier) is { } dossier)
                        return (logiciel, Path.Combine(dossier, nomExe), origine);
        return null;
    }

    /// <summary>
    /// Les exécutables des programmes installés dont le nom est celui d'un de ces logiciels :
    /// clés de désinstallation de HKLM (vues 64 et 32 bits) et de HKCU. Windows seulement.
    /// </summary>
    private static List<string> ExesInstalles(IReadOnlyList<LogicielImagerie> logiciels)
    {
        List<string> exes = [];
        if (!OperatingSystem.IsWindows()) return exes;
        const string Desinstallation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        var ruches = new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default),
        };
        foreach ((RegistryHive ruche, RegistryView vue) in ruches)
        {
            try
            {
                using RegistryKey? cles = RegistryKey.OpenBaseKey(ruche, vue).OpenSubKey(Desinstallation);
                if (cles == null) continue;
                foreach (string nomCle in cles.GetSubKeyNames())
                {
                    using RegistryKey? programme = cles.OpenSubKey(nomCle);
                    string nom = programme?.GetValue("DisplayName") as string ?? "";
                    LogicielImagerie? logiciel = logiciels.FirstOrDefault(l => l.NomsProduit.Any(p => nom.Contains(p, StringComparison.OrdinalIgnoreCase)));
                    if (logiciel == null) continue;
                    // L'icône désigne souvent l'exécutable lui-même (« C:\…\Logiciel.exe,0 »).
                    string icone = (programme!.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim().Trim('"');
                    if (icone.Length > 0) exes.Add(icone);
                    string dossier = (programme.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                    if (dossier.Length == 0) continue;
                    foreach (string nomExe in logiciel.NomsExe)
                        if (RechercheCabinet.DossierAvec(nomExe, [dossier], 2) is { } trouve)
                            exes.Add(Path.Combine(trouve, nomExe));
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Programmes installes illisibles (" + ex.GetType().Name + ").");
            }
        }
        return exes;
    }
}
