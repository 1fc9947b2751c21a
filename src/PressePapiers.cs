using TextCopy;

namespace IxraTec;

/// <summary>
/// Presse-papiers du poste : le nom du patient y est copié pour être collé (Ctrl+V) dans la
/// recherche du logiciel d'imagerie.
/// </summary>
public static class PressePapiers
{
    /// <summary>Vrai si le texte est dans le presse-papiers ; un échec est noté, jamais levé.</summary>
    public static bool Copier(string texte)
    {
        try
        {
            ClipboardService.SetText(texte);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Copie dans le presse-papiers impossible (" + ex.GetType().Name + ").");
            return false;
        }
    }
}
