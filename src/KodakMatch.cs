namespace IxraTec;

/// <summary>Le dossier Kodak trouvé (ou non) pour un patient.</summary>
public sealed record KodakMatch(bool Found, string Code, string Message, string Numero = "", string Folder = "")
{
    /// <summary>
    /// Set only through init (KodakDatabase.Find, for a patient missing from the base); the factories leave it false.
    /// </summary>
    public bool Absent { get; init; }

    public static KodakMatch NotFound(string message) => new(false, "patient_not_found", message);

    public static KodakMatch Ambiguous(string message) => new(false, "patient_ambiguous", message);
}
