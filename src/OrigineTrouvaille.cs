namespace IxraTec;

/// <summary>
/// Where a discovered target came from: installation, disk scan or network.
/// </summary>
public enum OrigineTrouvaille
{
    Installation,
    Disque,
    Reseau
}

/// <summary>Un dossier ou un exécutable trouvé, et l'endroit d'où il vient.</summary>
public sealed record Trouvaille(string Chemin, OrigineTrouvaille Origine)
{
    /// <summary>
    /// Complète « Kodak trouvé … » ou « , base patients … » : « sur le disque (D:\Kodak) ».
    /// </summary>
    public string Ou
    {
        get
        {
            string lieu = Origine switch
            {
                OrigineTrouvaille.Installation => "dans l'installation",
                OrigineTrouvaille.Reseau => "sur le réseau",
                _ => "sur le disque",
            };
            return Chemin.Length == 0 ? lieu : lieu + " (" + Chemin + ")";
        }
    }
}
