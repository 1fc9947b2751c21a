/*
 * Assigns a Kodak folder number to a patient who has none, and remembers it per database root and
 * patient in a JSON file in the user's local application data. A lock serialises the load, change
 * and save in Prepare, so two calls in this process cannot pick the same number. Numbers already
 * in the Kodak database and those already stored are both treated as taken.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxraTec;

/// <summary>
/// Attribue un numéro de dossier Kodak à un patient qui n'en a pas, et s'en
/// souvient pour ne pas en créer un second.
/// </summary>
public static class KodakCreation
{
    private static readonly object Gate = new();

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxraTec", "kodak-dossiers-crees.json");

    public static KodakMatch? Prepare(string racine, RvgPatient patient)
    {
        lock (Gate)
        {
            try
            {
                Dictionary<string, string> crees = Load();
                // The key ignores case and trailing slashes of the root: "D:\Kodak\" with patient
                // 42 gives "D:\KODAK|42".
                string cle = racine.TrimEnd('\\', '/').ToUpperInvariant() + "|" + patient.Id;
                if (crees.TryGetValue(cle, out string? numero))
                {
                    // A stored number that now has a database row is refused instead of being
                    // reused, so two patients never share a folder.
                    if (KodakDatabase.RowFor(racine, numero).HasValue)
                    {
                        Log.Warn("Dossier Kodak " + numero + " memorise pour ce patient mais enregistre sous un autre nom : creation refusee.");
                        return null;
                    }
                    Log.Info("Dossier Kodak " + numero + " deja attribue a ce patient : reutilise.");
                }
                else
                {
                    HashSet<string> pris = KodakDatabase.TakenNumeros(racine);
                    pris.UnionWith(crees.Values);
                    // The number is saved before it is returned, so a later call for the same
                    // patient reuses it.
                    numero = KodakDatabase.NextNumero(pris);
                    crees[cle] = numero;
                    Save(crees);
                    Log.Info("Nouveau dossier Kodak " + numero + " attribue.");
                }
                return new KodakMatch(true, "", "", numero, Path.Combine(racine, numero));
            }
            catch (Exception ex)
            {
                Log.Error("Creation du dossier Kodak impossible (" + ex.GetType().Name + ").");
                // Any failure, including a malformed store file, yields null rather than an
                // exception.
                return null;
            }
        }
    }

    private static Dictionary<string, string> Load()
    {
        Dictionary<string, string> crees = new();
        if (!File.Exists(StorePath)) return crees;
        // A store whose content is not a JSON object is read as empty, and entries with null or
        // empty values are skipped.
        if (JsonNode.Parse(File.ReadAllText(StorePath)) is JsonObject objet)
        {
            foreach ((string cle, JsonNode? valeur) in objet)
            {
                string? numero = valeur?.GetValue<string>();
                if (!string.IsNullOrEmpty(numero)) crees[cle] = numero;
            }
        }
        return crees;
    }

    private static void Save(Dictionary<string, string> crees)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        string temporaire = StorePath + ".tmp";
        JsonObject objet = new();
        foreach ((string cle, string numero) in crees)
            objet[cle] = numero;
        // Writing to a temporary file and then moving it over the store means a failed write never
        // truncates the existing file.
        File.WriteAllText(temporaire, objet.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaire, StorePath, true);
    }
}
