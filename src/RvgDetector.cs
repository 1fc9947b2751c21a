namespace IxraTec;

/// <summary>Détection du logiciel Kodak / Carestream / Trophy (TW.exe).</summary>
public static class RvgDetector
{
    /// <summary>Mots du produit et de ses dossiers d'installation.</summary>
    public static readonly string[] MotsKodak = { "Kodak", "Carestream", "Trophy", "RVG" };

    /// <summary>Kodak, cherché comme les logiciels du catalogue (qui ne le contient pas).</summary>
    private static readonly LogicielImagerie Kodak =
        new("kodak", "Kodak / Carestream", "kodak", MotsKodak, ["TW.exe"], MotsKodak);

    /// <summary>TW.exe cherché aux mêmes endroits que les autres logiciels d'imagerie.</summary>
    public static RvgDetectionResult DetectKodak()
    {
        if (LogicielsImagerie.Chercher([Kodak]) is not { } trouve) return new RvgDetectionResult(false, null);
        return new RvgDetectionResult(true,
            new RvgLocalConfiguration("kodak", trouve.exe, "", Path.GetDirectoryName(trouve.exe) ?? ""),
            trouve.origine);
    }
}
