/*
 * Reads the patient table of a Kodak imaging install, a dBase file named PATIENTS.DBF, to find the
 * install, match a patient to a record number, and choose unused numbers. DetectBaseDir locates
 * the folder holding the file. Find, TakenNumeros and RowFor each call ReadRows again, so every
 * call sees the file's current contents. Find compares names through Key and birth dates through
 * DigitsOnly, and NextNumero continues the numbering collected by TakenNumeros.
 */
#nullable enable
using System.Text;
using System.Text.RegularExpressions;

namespace IxraTec;

public static partial class KodakDatabase
{
    private const string PatientsFile = "PATIENTS.DBF";

    public static string? DetectBaseDir()
    {
        var drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady);
        foreach (var drive in drives)
        {
            var root = drive.RootDirectory.FullName;
            // The drive root is tried before its subfolders, and only one folder level below the
            // root is searched.
            if (File.Exists(Path.Combine(root, PatientsFile))) return root;
            IEnumerable<string> folders;
            try
            {
                // ToList forces the listing inside the try, so an unreadable root skips the drive
                // instead of throwing later in the loop.
                folders = Directory.EnumerateDirectories(root).ToList();
            }
            catch
            {
                continue;
            }
            // Folders whose names look like a Kodak install are tried first, so they win when
            // several folders hold the file.
            foreach (var folder in folders.OrderBy(d => LooksLikeKodak(d) ? 0 : 1))
            {
                try
                {
                    if (File.Exists(Path.Combine(folder, PatientsFile))) return folder;
                }
                catch { }
            }
        }
        return null;
    }

    private static bool LooksLikeKodak(string full)
    {
        var name = Path.GetFileName(full);
        // Substring match ignoring case, so a folder named "My_RVG_Data" qualifies; the short "tw"
        // matches any name containing those two letters.
        return new[] { "kodak", "rvg", "tw", "trophy", "carestream" }
            .Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    private sealed record Row(string Numero, string Nom, string Prenom, string Date);

    public static KodakMatch Find(string baseDir, RvgPatient patient)
    {
        var dbPath = Path.Combine(baseDir, PatientsFile);
        List<Row> rows;
        try
        {
            // Any read or format error becomes a kodak_db_error result rather than an exception,
            // and only the exception type is logged.
            rows = ReadRows(dbPath);
        }
        catch (Exception e)
        {
            Log.Error($"Lecture {PatientsFile} impossible ({e.GetType().Name}).");
            return new KodakMatch(false, "kodak_db_error",
                "Impossible de lire la base patients Kodak (voir les réglages de l'agent).", "", "");
        }
        var wantedNom = Key(patient.LastName);
        var wantedPrenom = Key(patient.FirstName);
        // Names are compared after Key folding, so case, accents, spaces and hyphens do not
        // prevent a match.
        var sameName = rows.Where(r => Key(r.Nom) == wantedNom && Key(r.Prenom) == wantedPrenom).ToList();
        // No row with that name gives NotFound with Absent set, the only outcome that marks the
        // patient as missing from the database.
        if (sameName.Count == 0)
            return KodakMatch.NotFound("Kodak ouvert sans patient : « " + patient.DisplayName +
                " » est introuvable dans la base Kodak. Créez-le dans Kodak ou vérifiez l'orthographe.") with { Absent = true };
        var wantedBirth = DigitsOnly(patient.BirthDate);
        List<Row> sameBirth;
        // The birth date is used only when it yields exactly eight digits; otherwise every
        // same-name row stays a candidate. Digits are compared in order, so both dates must list
        // year, month and day the same way.
        if (wantedBirth.Length == 8)
        {
            sameBirth = sameName.Where(r => r.Date == wantedBirth).ToList();
            // Rows with no stored date are accepted only when no row has the exact date.
            if (sameBirth.Count == 0)
                sameBirth = sameName.Where(r => r.Date.Length == 0).ToList();
            if (sameBirth.Count == 0)
                return KodakMatch.NotFound("Kodak ouvert sans patient : « " + patient.DisplayName +
                    " » existe dans Kodak avec une autre date de naissance.");
        }
        else
        {
            sameBirth = sameName;
        }
        // Two or more candidates give Ambiguous, so past this check sameBirth[0] is the single
        // remaining row.
        if (sameBirth.Count > 1)
            return KodakMatch.Ambiguous("Kodak ouvert sans patient : plusieurs patients « " + patient.DisplayName +
                " » dans Kodak. Sélectionnez-le dans Kodak.");
        var numero = sameBirth[0].Numero;
        // The folder path is the base directory joined with the record number, for example
        // base\H0000041.
        return new KodakMatch(true, "", "", numero, Path.Combine(baseDir, numero));
    }

    public static HashSet<string> TakenNumeros(string baseDir)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Errors reading the table reach the caller, while a failed folder listing is ignored and
        // leaves only the table's numbers.
        foreach (var row in ReadRows(Path.Combine(baseDir, PatientsFile)))
            taken.Add(row.Numero);
        try
        {
            // Folder names count as taken too, so no number is handed out that matches an existing
            // folder without a record.
            foreach (var folder in Directory.EnumerateDirectories(baseDir))
                taken.Add(Path.GetFileName(folder));
        }
        catch { }
        return taken;
    }

    /// <summary>
    /// Up to three letters followed by at least three digits: "H0000041" gives prefix "H" and
    /// digits "0000041".
    /// </summary>
    private static readonly Regex NumeroPattern = new(@"^([A-Za-z]{0,3})(\d{3,})$");

    public static string NextNumero(IEnumerable<string> taken)
    {
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        var prefix = "H";
        var width = 7;
        long max = 0;
        foreach (var n in used)
        {
            var m = NumeroPattern.Match(n);
            // Non-matching or unparsable numbers are skipped; a value equal to the current maximum
            // still replaces prefix and width.
            if (!m.Success || !long.TryParse(m.Groups[2].Value, out var value) || value < max) continue;
            max = value;
            prefix = m.Groups[1].Value.ToUpperInvariant();
            width = m.Groups[2].Value.Length;
        }
        string candidate;
        // Increments past the maximum until the candidate is free. Example: taken {"H0000041",
        // "K123"} keeps prefix K and width 3 from 123 and returns "K124"; with nothing taken the
        // defaults give "H0000001".
        while (used.Contains(candidate = prefix + (++max).ToString().PadLeft(width, '0'))) { }
        return candidate;
    }

    public static (string Nom, string Prenom)? RowFor(string baseDir, string numero)
    {
        var row = ReadRows(Path.Combine(baseDir, PatientsFile))
            .FirstOrDefault(r => string.Equals(r.Numero, numero, StringComparison.OrdinalIgnoreCase));
        // Null when no record has that number, compared ignoring case.
        return row == null ? null : (row.Nom, row.Prenom);
    }

    private static List<Row> ReadRows(string path)
    {
        byte[] data;
        // The share flags let the file be read while another program holds it open for writing.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete))
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            data = buffer.ToArray();
        }
        if (data.Length < 32) throw new InvalidDataException("en-tête dBase tronqué");
        // dBase header: record count at byte 4, header size at byte 8 and record size at byte 10,
        // read in the machine's byte order.
        var count = BitConverter.ToInt32(data, 4);
        var headerSize = BitConverter.ToInt16(data, 8);
        var recordSize = BitConverter.ToInt16(data, 10);
        var fields = new Dictionary<string, (int Offset, int Length)>(StringComparer.OrdinalIgnoreCase);
        // Field offsets start at 1 because byte 0 of each record is the deletion flag checked
        // below.
        var offset = 1;
        // Field descriptors are 32 bytes each from byte 32, ending at a 0x0D byte or the header
        // end; each holds an 11-byte name and its length at byte 16.
        for (var p = 32; p + 32 <= headerSize && data[p] != 0x0D; p += 32)
        {
            var name = Encoding.ASCII.GetString(data, p, 11).TrimEnd('\0', ' ');
            var length = data[p + 16];
            fields[name] = (offset, length);
            offset += length;
        }
        // DATE is optional: Field returns an empty string for it, just as for a field cut off by
        // the end of the file.
        foreach (var needed in new[] { "NUMERO", "NOM", "PRENOM" })
            if (!fields.ContainsKey(needed))
                throw new InvalidDataException($"champ {needed} absent");
        string Field(int rec, string name)
        {
            if (!fields.TryGetValue(name, out var f)) return "";
            var at = rec + f.Offset;
            if (at + f.Length > data.Length) return "";
            return Encoding.Latin1.GetString(data, at, f.Length).Trim('\0', ' ');
        }
        var rows = new List<Row>(Math.Max(count, 0));
        for (var i = 0; i < count; i++)
        {
            var at = headerSize + i * recordSize;
            // A truncated last record ends the loop; records flagged deleted with '*' or with an
            // empty number are skipped.
            if (at + recordSize > data.Length) break;
            if (data[at] == 0x2A) continue;
            var numero = Field(at, "NUMERO");
            if (numero.Length == 0) continue;
            rows.Add(new Row(numero, Field(at, "NOM"), Field(at, "PRENOM"),
                          DigitsOnly(Field(at, "DATE"))));
        }
        return rows;
    }

    /// <summary>Les chiffres ASCII de la chaîne : « 1980-05-12 » donne « 19800512 », null donne "".</summary>
    private static string DigitsOnly(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    public static string Key(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Accented Latin letters map position for position to their base letter, other
            // characters pass through, and only letters and digits are kept, so "Hélène-Marie"
            // becomes "HELENEMARIE".
            var decomposed = "ÀÁÂÃÄÅàáâãäåÇçÈÉÊËèéêëÌÍÎÏìíîïÑñÒÓÔÕÖØòóôõöøÙÚÛÜùúûüÝýÿ".IndexOf(ch);
            var folded = decomposed >= 0 ? "AAAAAAaaaaaaCcEEEEeeeeIIIIiiiiNnOOOOOOooooooUUUUuuuuYyy"[decomposed] : ch;
            if (char.IsLetterOrDigit(folded)) sb.Append(char.ToUpperInvariant(folded));
        }
        return sb.ToString();
    }
}
