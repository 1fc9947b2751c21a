#nullable enable
using System.Text;

namespace IxraTec;

/// <summary>
/// Les raccourcis (.lnk) du menu Démarrer et du Bureau, lus dans le fichier lui-même (format
/// Shell Link), sans COM.
/// </summary>
public static class Raccourcis
{
    /// <summary>Un raccourci : le nom de son fichier et le chemin qu'il lance.</summary>
    public sealed record Raccourci(string Nom, string Cible);

    // En-tete Shell Link : 76 octets, puis la liste d'identifiants si elle est presente.
    private const int TailleEntete = 0x4C;
    private const int AvecListeId = 0x01;
    private const int AvecLinkInfo = 0x02;
    private const int LocalAvecChemin = 0x01;
    private const int ReseauAvecSuffixe = 0x02;

    /// <summary>
    /// Menu Démarrer de l'utilisateur et commun (avec leurs sous-dossiers), puis Bureau de
    /// l'utilisateur et Bureau public. Un dossier absent ou un fichier illisible est passé.
    /// </summary>
    public static List<Raccourci> Lister()
    {
        List<Raccourci> trouves = [];
        var dossiers = new (Environment.SpecialFolder Dossier, bool SousDossiers)[]
        {
            (Environment.SpecialFolder.StartMenu, true),
            (Environment.SpecialFolder.CommonStartMenu, true),
            (Environment.SpecialFolder.DesktopDirectory, false),
            (Environment.SpecialFolder.CommonDesktopDirectory, false),
        };
        foreach ((Environment.SpecialFolder dossier, bool sousDossiers) in dossiers)
        {
            string chemin = Environment.GetFolderPath(dossier);
            if (string.IsNullOrEmpty(chemin) || !Directory.Exists(chemin)) continue;
            IEnumerable<string> fichiers;
            try
            {
                fichiers = Directory.EnumerateFiles(chemin, "*.lnk", new EnumerationOptions
                {
                    RecurseSubdirectories = sousDossiers,
                    IgnoreInaccessible = true,
                    MatchCasing = MatchCasing.CaseInsensitive,
                }).ToList();
            }
            catch { continue; }
            foreach (string fichier in fichiers)
            {
                string? cible = Cible(fichier);
                if (!string.IsNullOrEmpty(cible))
                    trouves.Add(new Raccourci(Path.GetFileNameWithoutExtension(fichier), cible));
            }
        }
        return trouves;
    }

    /// <summary>
    /// Le chemin cible d'un fichier .lnk : chemin local de base + suffixe commun, ou partage
    /// réseau + suffixe. Null si le fichier n'est pas un raccourci lisible.
    /// </summary>
    private static string? Cible(string fichier)
    {
        try
        {
            byte[] d = File.ReadAllBytes(fichier);
            if (d.Length < TailleEntete || BitConverter.ToInt32(d, 0) != TailleEntete) return null;
            int drapeaux = BitConverter.ToInt32(d, 20);
            if ((drapeaux & AvecLinkInfo) == 0) return null;
            int info = TailleEntete;
            if ((drapeaux & AvecListeId) != 0) info += 2 + BitConverter.ToUInt16(d, TailleEntete);

            int tailleEnteteInfo = BitConverter.ToInt32(d, info + 4);
            int drapeauxInfo = BitConverter.ToInt32(d, info + 8);
            // Les champs Unicode n'existent que si l'en-tete LinkInfo fait au moins 0x24 octets.
            bool unicode = tailleEnteteInfo >= 0x24;
            string suffixe = unicode && BitConverter.ToInt32(d, info + 32) is > 0 and var s
                ? ChaineUnicode(d, info + s)
                : ChaineAnsi(d, info + BitConverter.ToInt32(d, info + 24));

            if ((drapeauxInfo & LocalAvecChemin) != 0)
            {
                string local = unicode && BitConverter.ToInt32(d, info + 28) is > 0 and var l
                    ? ChaineUnicode(d, info + l)
                    : ChaineAnsi(d, info + BitConverter.ToInt32(d, info + 16));
                return local + suffixe;
            }
            if ((drapeauxInfo & ReseauAvecSuffixe) != 0)
            {
                int reseau = info + BitConverter.ToInt32(d, info + 20);
                int offsetNom = BitConverter.ToInt32(d, reseau + 8);
                string partage = offsetNom > 0x14 && BitConverter.ToInt32(d, reseau + 20) is > 0 and var n
                    ? ChaineUnicode(d, reseau + n)
                    : ChaineAnsi(d, reseau + offsetNom);
                return suffixe.Length == 0 ? partage : partage.TrimEnd('\\') + "\\" + suffixe;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static string ChaineAnsi(byte[] d, int debut)
    {
        int fin = Array.IndexOf(d, (byte)0, debut);
        return Encoding.Latin1.GetString(d, debut, (fin < 0 ? d.Length : fin) - debut);
    }

    private static string ChaineUnicode(byte[] d, int debut)
    {
        int fin = debut;
        while (fin + 1 < d.Length && (d[fin] != 0 || d[fin + 1] != 0)) fin += 2;
        return Encoding.Unicode.GetString(d, debut, fin - debut);
    }
}
