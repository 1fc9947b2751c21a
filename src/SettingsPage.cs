/*
 * Serves a local settings page and its JSON API over a raw NetworkStream supplied by a separate
 * HTTP host, which calls Handles to route a request and then HandleAsync with the method, target
 * and parsed headers. Every request must first pass Host and Origin checks. The HTML page also
 * needs the per-user key in its query string, and it embeds that key so its scripts send it back
 * in a header on each API POST. API actions go through Dispatch to the configuration object, the
 * detector, the patient database lookup and the launcher, and each answer is a JSON object
 * carrying an ok flag. The key is reread from disk, or created, on every check, so its file is the
 * state shared between the link built by Url and the request handling.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace IxraTec;

// Mini serveur web local : les reglages de l'agent s'administrent depuis le navigateur,
// plus de fichier JSON a editer a la main.
//
// Securite : une cle aleatoire est creee au premier usage et stockee dans le profil local de
// l'utilisateur. La page transmet la cle en en-tete, le serveur compare en temps constant.
// Les en-tetes Host et Origin sont restreints a 127.0.0.1 / localhost.
public sealed class SettingsPage
{
    /// <summary>
    /// Provides the listening port used in the Host and Origin checks, the imaging settings read
    /// and saved by the API, the stored database folder used by find, and the overall status shown
    /// on the page.
    /// </summary>
    private readonly AgentConfig _cfg;
    /// <summary>
    /// Starts the imaging software for the test and open actions; FromLaunch turns its results into
    /// JSON.
    /// </summary>
    private readonly RvgLauncher _launcher;
    /// <summary>
    /// Only echoed back by State, where the page shows it in the footer.
    /// </summary>
    private readonly string _version;

    public SettingsPage(AgentConfig cfg, RvgLauncher launcher, string version) =>
        (_cfg, _launcher, _version) = (cfg, launcher, version);

    // Fichier de la cle, dans le dossier local de l'utilisateur.
    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxraTec", "reglages.key");

    // Relit la cle existante, ou en cree une nouvelle si elle manque ou est trop courte.
    public static string GetOrCreateKey()
    {
        // Any exception while reading, creating the folder or writing is caught, logged with only
        // its type name, and turned into an empty string; KeyMatches treats an empty expected key
        // as no match, so every keyed request is then refused.
        try
        {
            if (File.Exists(KeyPath))
            {
                string existing = File.ReadAllText(KeyPath).Trim();
                // A stored value of at least 32 characters after trimming is reused as is; a
                // shorter or empty file falls through and is overwritten with a fresh key.
                if (existing.Length >= 32) return existing;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            // 24 random bytes become 48 lowercase hexadecimal characters, above the 32-character
            // threshold, so the next call reads this same value back instead of replacing it.
            string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            // Callers reread this file on each request, so if it is deleted the next check writes
            // a new key, and a page still holding the old key then gets 403 on every call.
            File.WriteAllText(KeyPath, key);
            return key;
        }
        catch (Exception ex)
        {
            Log.Error("Cle des reglages indisponible (" + ex.GetType().Name + ").");
            return "";
        }
    }

    // URL a ouvrir. La cle passe en query string pour ce premier GET, puis la page la
    // renvoie en en-tete pour les appels suivants.
    // C'est une valeur aleatoire par utilisateur : ni secret d'entreprise ni autorisation, juste un
    // filtre anti-link.
    public static string Url(AgentConfig cfg) => $"http://127.0.0.1:{cfg.ListenPort}/reglages?k={GetOrCreateKey()}";

    // Comparaison en temps constant. Evite l'espace d'enumeration d'un attaquant
    // tiers qui testerait caractere par caractere.
    private static bool KeyMatches(string? provided)
    {
        // The expected key is read from disk on every call, so the link built by Url and this
        // check agree only while the file is unchanged.
        string expected = GetOrCreateKey();
        // A missing or empty candidate, or an unavailable stored key, is refused before any
        // comparison.
        if (expected.Length == 0 || string.IsNullOrEmpty(provided)) return false;
        // FixedTimeEquals compares the two ASCII byte arrays without stopping at the first
        // differing byte when their lengths are equal.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(provided));
    }

    // Vrai si la requete vise cette page. Sert a l'hebergeur HTTP.
    public static bool Handles(string path) => path == "/reglages" || path.StartsWith("/reglages?", StringComparison.Ordinal)
                                            || path.StartsWith("/reglages/", StringComparison.Ordinal);

    /// <summary>
    /// Header lookups below use lowercase names, so the caller's dictionary must hold them that
    /// way; target is the raw request target with any query string. Outcomes are 403 for host,
    /// origin or key failures, 200 with HTML or JSON, and 404 for everything else.
    /// </summary>
    public async Task HandleAsync(NetworkStream stream, string method, string target, Dictionary<string, string> headers)
    {
        // Defense en profondeur contre DNS rebinding + CSRF cross-origin :
        // host et origin DOIVENT etre reduits a notre base, sinon refus 403.
        int port = _cfg.ListenPort;
        if (!headers.TryGetValue("host", out string? host) || host is null
            || !host.Equals($"127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)
            && !host.Equals($"localhost:{port}", StringComparison.OrdinalIgnoreCase))
        { await WriteAsync(stream, "403 Forbidden", "text/plain; charset=utf-8", "Hôte refusé.\n"); return; }
        // Origin is checked only when the header is present; a request without it goes on, while
        // any other origin, including an https one on the same host and port, is refused.
        if (headers.TryGetValue("origin", out string? origin) && !origin.Equals($"http://127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)
            && !origin.Equals($"http://localhost:{port}", StringComparison.OrdinalIgnoreCase))
        { await WriteAsync(stream, "403 Forbidden", "text/plain; charset=utf-8", "Origin refusée.\n"); return; }

        // The target is split at the first '?': "/reglages?k=ab" gives path "/reglages" and query
        // "k=ab"; with no '?', the query is empty.
        int q = target.IndexOf('?');
        string path = q >= 0 ? target[..q] : target;
        string query = q >= 0 ? target[(q + 1)..] : "";

        // Only GET on exactly "/reglages" serves the page; GET on "/reglages/" or on an API path
        // ends in 404.
        if (method == "GET" && path == "/reglages")
        {
            // Cle dans la barre d'adresse ? il faut etre passe par l'URL avec la cle.
            string? provided = query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0] == "k").Select(p => WebUtility.UrlDecode(p[1])).FirstOrDefault();
            // The candidate is the first "k" pair, URL-decoded; pairs without '=' are skipped, so
            // "x&k=ab%20c" yields "ab c", and a query with no "k" yields null and a 403.
            if (!KeyMatches(provided)) { await WriteAsync(stream, "403 Forbidden", "text/plain; charset=utf-8", "Ouvrez les réglages depuis le menu Démarrer : GalraTia Bridge → Réglages de l'agent.\n"); return; }
            // After a match the provided key equals the stored one, so putting it into the
            // script's KEY constant gives the page the value to send in X-Bridge-Key; Replace
            // fills both logo placeholders, the icon and the header image.
            await WriteAsync(stream, "200 OK", "text/html; charset=utf-8", Html.Replace("__KEY__", provided!).Replace("__LOGO__", LogoDataUri));
            return;
        }
        // Any POST under /reglages/api/ lands here, and the rest of the path names the action.
        if (method == "POST" && path.StartsWith("/reglages/api/", StringComparison.Ordinal))
        {
            // Toutes les actions de l'API exigent la cle en en-tete.
            headers.TryGetValue("x-bridge-key", out string? key);
            // The key is checked before the body is read, so a refused call never consumes its
            // body.
            if (!KeyMatches(key)) { await WriteJsonAsync(stream, "403 Forbidden", Error("forbidden", "Clé de réglages invalide.")); return; }
            string body = await ReadBodyAsync(stream, headers);
            // An empty, whitespace-only or unparseable body leaves json null; Str then returns ""
            // for every field, so the action runs as if all fields were blank.
            JsonNode? json = null; try { if (!string.IsNullOrWhiteSpace(body)) json = JsonNode.Parse(body); } catch { }
            // "/reglages/api/save" gives "save"; "/reglages/api/" gives an empty name, which
            // Dispatch answers as unknown.
            string action = path["/reglages/api/".Length..];
            // Status is 200 even when the action fails; the page reads the ok flag and message,
            // not the status.
            await WriteJsonAsync(stream, "200 OK", Dispatch(action, json));
            return;
        }
        // Other methods, a POST outside the API, or a GET on anything but the page path.
        await WriteAsync(stream, "404 Not Found", "text/plain; charset=utf-8", "Introuvable.\n");
    }

    /// <summary>
    /// Maps an action name to its handler; each result carries an ok flag, and failures use Error
    /// with a short machine code and a message for the page.
    /// </summary>
    private JsonObject Dispatch(string action, JsonNode? body)
    {
        switch (action)
        {
            case "state":
                return State();
            case "detect":
            {
                // Detection a la demande : le logiciel Kodak et sa base peuvent etre installes
                // apres l'agent.
                RvgDetectionResult detected = RvgDetector.DetectKodak();
                string? baseDir = KodakDatabase.DetectBaseDir();
                // ok is true when either the program or its database folder was found, so a
                // partial detection still supplies what it has. Nothing is saved here; the page
                // copies the values into the form and asks the user to click Save.
                return new JsonObject
                {
                    ["ok"] = detected.Found || baseDir != null,
                    ["type"] = detected.Found ? "kodak" : "",
                    ["exePath"] = detected.Configuration?.ExePath ?? "",
                    ["databaseDir"] = baseDir ?? "",
                    ["message"] = detected.Found
                        ? baseDir != null ? "Kodak et sa base patients ont été détectés." : "Kodak détecté, base patients introuvable."
                        : "Aucun logiciel Kodak/Trophy détecté sur ce poste.",
                };
            }
            case "save":
            {
                // The current configuration is the base of the with-expression, so properties not
                // listed below keep their stored values.
                RvgLocalConfiguration current = _cfg.GetRvgConfiguration();
                // Fields are trimmed and a missing one becomes "", which overwrites the stored
                // value. Working-folder example: "C:\A\TW.exe" resent as "c:\a\tw.exe" keeps the
                // folder because the comparison ignores case, while "C:\B\TW.exe" clears it.
                string exePath = Str(body, "exePath");
                // Le dossier de travail n'est conserve que si l'executable reste le meme.
                RvgLocalConfiguration r = current with
                {
                    Type = Str(body, "type"),
                    ExePath = exePath,
                    Args = Str(body, "args"),
                    DatabaseDir = Str(body, "databaseDir"),
                    WorkingDir = string.Equals(exePath, current.ExePath, StringComparison.OrdinalIgnoreCase) ? current.WorkingDir : "",
                };

                // Validation belongs to the configuration object; its error text is returned under
                // code "invalid" and nothing is logged.
                if (!_cfg.TrySaveRvgConfiguration(r, out string error))
                    return Error("invalid", error);

                Log.Info("Reglages RVG enregistres depuis la page locale.");
                // On success the page refills its form from this fresh state, so it shows what was
                // actually stored.
                JsonObject state = State();
                state["message"] = "Réglages enregistrés.";
                return state;
            }
            case "test":
                return FromLaunch(_launcher.TestLaunch(), "Logiciel ouvert.");   // sans patient : un test n'est pas une recherche
            case "find":
            {
                // Null unless both names are non-empty after trimming; the birth date is optional.
                RvgPatient? patient = PatientFrom(body);
                if (patient is null) return Error("bad_request", "Indiquez au moins le nom et le prénom.");

                // Uses the saved database folder, not the one typed in the form, so a folder that
                // was typed but not saved has no effect here.
                if (string.IsNullOrWhiteSpace(_cfg.RvgDatabaseDir))
                    return Error("no_database", "Renseignez d'abord le dossier de la base patients Kodak.");

                // A match whose image folder does not exist yet still counts as found, with a note
                // added; when nothing is found, the lookup's own message and code are returned.
                KodakMatch match = KodakDatabase.Find(_cfg.RvgDatabaseDir, patient);
                return new JsonObject
                {
                    ["ok"] = match.Found,
                    ["code"] = match.Code,
                    ["message"] = match.Found
                        ? "Trouvé : dossier " + match.Numero + (Directory.Exists(match.Folder) ? "" : " (dossier d'images encore vide)")
                        : match.Message,
                    ["numero"] = match.Numero,
                    ["folder"] = match.Folder,
                };
            }
            case "open":
                // Same name requirement as find, but with no database-folder check; what happens
                // with the patient is left to the launcher.
                return PatientFrom(body) is { } po
                    ? FromLaunch(_launcher.Launch(po), "Logiciel ouvert sur le dossier du patient.")
                    : Error("bad_request", "Indiquez au moins le nom et le prénom.");
            default:
                return Error("unknown", "Action inconnue.");
        }
    }

    /// <summary>
    /// Snapshot of the saved settings plus derived status, returned by the state action and after a
    /// successful save.
    /// </summary>
    private JsonObject State()
    {
        RvgLocalConfiguration r = _cfg.GetRvgConfiguration();
        // The page compares this string with "rvg_configured" and "exe_not_found"; any other value
        // shows as not configured.
        RvgConfigStatus status = _cfg.GetRvgStatus();
        // databaseOk is true only when the folder is non-empty and contains PATIENTS.DBF; an empty
        // folder skips the file check entirely.
        return new JsonObject
        {
            ["ok"] = true,
            ["version"] = _version,
            ["configPath"] = _cfg.UserConfigPath,
            ["type"] = r.Type,
            ["exePath"] = r.ExePath,
            ["args"] = r.Args,
            ["databaseDir"] = r.DatabaseDir,
            ["defaultKodakArgs"] = "-P{folder}",
            ["status"] = status.Status,
            ["databaseOk"] = r.DatabaseDir.Length > 0 && File.Exists(Path.Combine(r.DatabaseDir, "PATIENTS.DBF")),
        };
    }

    private static RvgPatient? PatientFrom(JsonNode? body)
    {
        // Both values come through Str, so an absent, non-string or whitespace-only name counts as
        // missing and the caller gets null.
        string lastName = Str(body, "lastName"), firstName = Str(body, "firstName");
        if (lastName.Length == 0 || firstName.Length == 0) return null;
        // An empty birth date becomes null on the patient but still adds an empty last part to the
        // id, which then ends with "-".
        string birthDate = Str(body, "birthDate");
        // The page has no patient id: one is made from the names and the date, so each patient
        // keeps his own Kodak folder number.
        return new RvgPatient($"reglages-{KodakDatabase.Key(lastName)}-{KodakDatabase.Key(firstName)}-{KodakDatabase.Key(birthDate)}",
                              lastName, firstName, birthDate.Length == 0 ? null : birthDate);
    }

    /// <summary>
    /// On success the caller's message replaces the launcher's; on failure the launcher's message
    /// is kept. The code passes through in both cases.
    /// </summary>
    private static JsonObject FromLaunch(LaunchResult r, string okMessage) => new()
    {
        ["ok"] = r.Ok, ["code"] = r.Code, ["message"] = r.Ok ? okMessage : r.Message,
    };

    // Reponse d'erreur : `ok = false`, un code machine et un message pour l'utilisateur.
    private static JsonObject Error(string code, string message) =>
        new() { ["ok"] = false, ["code"] = code, ["message"] = message };

    /// <summary>
    /// Returns "" for a null body, a missing field, a non-string value such as a number, or a body
    /// that is not an object, because each of these either yields null or throws into the catch.
    /// </summary>
    private static string Str(JsonNode? node, string name)
    { try { return node?[name]?.GetValue<string>()?.Trim() ?? ""; } catch { return ""; } }

    /// <summary>
    /// Reads up to Content-Length bytes from the same stream the headers came from, with a fixed
    /// cap.
    /// </summary>
    private static async Task<string> ReadBodyAsync(NetworkStream stream, Dictionary<string, string> headers)
    {
        // A missing, non-numeric, zero or negative Content-Length means no body.
        if (!headers.TryGetValue("content-length", out string? lenText) || !int.TryParse(lenText, out int length) || length <= 0) return "";
        length = Math.Min(length, 16 * 1024);                 // un reglage, jamais plus
        // A declared length of 20000 allocates and reads only 16384 bytes; the rest stays unread
        // on the stream.
        byte[] buffer = new byte[length];
        int total = 0;
        // ReadAsync can return fewer bytes than asked, hence the loop; 0 means the peer closed, so
        // it stops with what arrived.
        while (total < length) { int r = await stream.ReadAsync(buffer.AsMemory(total, length - total)); if (r == 0) break; total += r; }
        // Decodes only the bytes actually received.
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// Sends every JSON answer through the same writer with a JSON content type.
    /// </summary>
    private static Task WriteJsonAsync(NetworkStream stream, string status, JsonObject body) => WriteAsync(stream, status, "application/json; charset=utf-8", body.ToJsonString());

    // En-tetes communs : pas de cache, pas d'inclusion en cadre, scripts et styles inline de la page seulement.
    private const string CommonHeaders = "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Frame-Options: DENY\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src data:; connect-src 'self'; frame-ancestors 'none'\r\nConnection: close\r\n\r\n";

    /// <summary>
    /// Writes a status line, content headers and the shared headers, whose trailing blank line ends
    /// the header block, then the body.
    /// </summary>
    private static async Task WriteAsync(NetworkStream stream, string status, string contentType, string body)
    {
        // Content-Length counts UTF-8 bytes, not characters: "Hôte refusé.\n" has 13 characters
        // but 15 bytes, since each accented letter takes two.
        byte[] data = Encoding.UTF8.GetBytes(body);
        string head = $"HTTP/1.1 {status}\r\n" +
                      $"Content-Type: {contentType}\r\n" +
                      $"Content-Length: {data.Length}\r\n" +
                      CommonHeaders;
        // The header block is encoded as ASCII; every status and content type passed in here is
        // plain ASCII.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        // The shared headers declare Connection: close, so each connection carries a single
        // response.
        await stream.WriteAsync(data);
    }

    /// <summary>
    /// The icon is inlined as a data URI because the page's policy allows images only from data:
    /// URIs; HandleAsync puts it in place of both logo placeholders.
    /// </summary>
    private const string LogoDataUri = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAASRElEQVR42r2bfYxk11nmf8977q3qz+kZfySYLAYbBYUQkjUsbIBF2QRDYkPCl0ACBAoWArGIXQSC1W4WCZY4IWw2RnwEIkBkpQURabVAMJkkKE4CTuwQy44T2wR/TDLOkLFnxuOZ7unuqrrnvC9/3Fvd1d1VPT2OZ05rVKdu3a6+z3Pe93k/zhnxJQx7670gIAAQIiEccFVqb3KuxrgJ6RsQL8W4EemFiEOIHiYkBohVTKcQxxAPY7of8SDiGQDNGYABhqkAQbRXmh96xXPGoOcE/C33drPogCshCkspGAU0/mKk10u8FuMbkK5B3V8zMTnXeC618HbOzyDdj/EBib/B9FisZXRV3ZJtKh0NyGD0/S+/vATYmz8GMqIE8ega9tJDCSnw8G4134D4OaT/IFG1IAQiMLybtz+T4LdJCaTowBuSUAsOKWPcjXgn0ntJDDGZDLFUF0YOjRMSzRte9vwTYLffs/P3hFEoiJqkn0D8V8SLkUICjNIBMAx14Peu/KRF7LWCkPCOlNRdF+JxjN9C+j9KGmEkjCDw9mHF6LsPRsKBCNgFvl11cCJuRvptjK9DhCTvAKQtwNtWsDXXDHfYTYT2klK67xlbxz/J+AXggyR1FFlpb86Mbr24S1yUAHvzPWORA6PCyZ2A3YF0G0YgXNJ4rblM4Cfn3rmVqSXizzD+M9JZkSvJ8xje4NabnjsB9uZ7Ju+sCDLwzYi/QLoBIyMkKc140L3gJ0mZQcRFwDOhC45wjArpBOLHEH+vaCpRiogA2Lz1m2ZjPDB4yMAbEXdjW+CrywLe9gFvW+Dp9KVCyoh/I/zDivyzYBlIEJIKC0fvZSbOqRdvnwI++G+IP6XVXUdUOsCDSmCK7hXUzcefja+bovuc1qu6uXZ/53QXq4Q7eIh4p8i3BylDdHcUFo9+7GAuYLff014ttD7fgv+fiF/FlLtkR5qh3uMHDxNuhsvGCCfup0O5tfra/o7xve3HSb5FSGwzNGFlgWg1WXhAZOE1+B1B+kXTKIGKMQTEhVteNZuArZU3gcfY7H8FeNtM8Dv8FrIlMEOKmI8mVmKgQz6M5RixGI3mongPpyKUiEBQMBWzaMwYWKX1qhdrVU/ne3M635tjo+4RKclw6nAwiL3godXjAM9S1OBvAXuTyNV6+ba8lD6CCNZuec1eAvSWe7svE8QW+B8F/gxTaROT2eBb4Ipry4W4IT8b1+c1XRMDllXUN6k2kZJhZsi6KNaxpnGYiSC8zauKwzCINUucrubi8wsr8cTSET29sGQS9GKcBO4A375vo3QWXkH8J9AfiFIZgxwkJGf1dd8FQLXNxBZ4I8iImxB/NCE2kmaATxVfns/7N238S9wYF2ypwuq5Pqk3T93rUdU1dVVRVYkqGcmss/oxCW2kjQh8TEBxSs56YdNwQ9PoGzdPs7p+Kh7rL/k/XHUdTy4s2ZwXmA4e4QkihP8u+COgjzq9ZAzLVlgfW4C9tVNJD9FEUGsB8XGkVyAKRtJU9RZuFt86fNJf2Zy0xX6tamGRhfl5Fuf7LPR7zPV79HsVvareQYA6EsYPsUVABO4tAU0pNDkzbDKDYcNgMCSvr3NhMIy/W74mPnTkWvWiiLElaBcZhIObiM+J8s2BnQFkDAOC87d894QFrFTE+Wz0VIDfQLwCkTEq7VXdbuVTfMfgWHxreTrZygqHlhY5srTAoaUFlhbmWZjrM9fv0atr6ipRVald/S0L2ClDEbFFQnGnlEKTC6MmMxyN2ByMWNscsra+rh85d17L56P85eGrbd5dsRc8LXjPEDdAvB14oyg2iqtLX6da3Pab3eoHRoSDvqWN9V2KMyVmm6BJFV+bT/sPNsfUO3RE1x5e5urDy1y1sszK0iKL83PM93v06rHppwng2+A1IcMRsWUJrRYEpRRyaUkYjBo2Noesrm9wdm2d4TPPxh3VQvnk3Fy14JnYMv892lDAk4jXg+6ESCIXqVCNQ54qAhcRvLmrxIrUFSA7hA9cwvD49+U0i0vLOnLVCtddfZhrr1rhyKFllhfmmevX9OqKNAv4tCA81kKCiO51gogmF4aLDcuL8ywszHGhrvR959b0Kc+B2rqJ6cI4/ux20+iDYCOPSkYTVRtXI4VTgO/DeM1s8EIKshkviE2+ole0vHKEF161wpddc4RrjqxwaGmB+X5vy9zHQjfGKu1GPX20SWy0+VwEXlX0ameuVzPXr+n3as6mxE2gF61u+gki9XFirxsg3Lr84OUR6TbgD0UxiFLhgSo5DhHxixdLW9VlOodp4nC/p5VDS1y90pr+4eVFFub6VFW76roEwLvHpD60dVabCKVkrVXJ8ABrsq7bGMbx3GAKfFpYHOtBqxP/RTTvBg2CJEOkKBER8Wqkb1dbZe0sZ3e5AILKxOJ8n+XFbdGb6/eoq2pHmHs+hySSjCol+v2ahfk+h5cWWaiMiNJl6FPBI7lBFOEvAfuB1g09mUzjVf3JbuV9Sq49YQXte0+Jfq+n+X6PuX6ffq/uhO75B76ThTZzTpbo1RX9fk/FEDho0v8nXvdECL+t+zI3goK4VsatHWCbWsvv6OJAlpGqFHVVUVepy/IuM/gdJNBaWpVihGN7/b4FrR1kWPf6KmP0EmPo1pn0qxFXdx0X7d/IaF9HZoQSydSae/dzxYbav+vAppe24tyx8pPgt0hRJ4YVxC1t7G+BvXarDp0FfksL2s8GaqujKwh5zzDBKIJ1z6SLg6dzg9Zd8NdCUOFRkeyVE53Y/RsZXXU76BJKwvE2Zo071FdkRIAhNrzEumeSgu2UeEaR1EWDrn64KfAXVFT2YsSNWzFrotaeBj6kLQLWQ4G7vEthr+xojfV8zqyXrHQw8NC6AYG/AOLrDfF1iDnajq72Az/ZjxvJWHUR7rhHl8dfOfjePdLpZhSbuy1gNng68KV7f5MhXrrdh+rA22zwbVuqjUXPRIJSKD52gytnCRGBAr44HDKKItsd+maDn3jvL6sw3TjZ2tKsHt+eiCBORWqLFXfc/YpaQMt3cHy4gVO6GDRd+MaAY5cbgN9QIa4b+/+BwXfzk5FocqGUsuUGV5AC3J1jmxud+c8GH7uIgFB3/QWGOLzvyk+4w7hlHR0pT1FrPXuUvO0GV4KDaFuJXMg5jg3WVas17QOCn7x+yGTqb/fZJzqzu+Zb/Xq1/CULTitxNgeeM7kUwuOKhMIAEuLUcBgnRhv0xYQFbPv4Ln+fdr1vqBO/fYRPewoikQSrljhRFNE0NMUpcWV0wCNIwOObF+KZZqC6I0BTxW6WCAa0gU+DyR7fVPBTKkMTINMTXlGahlHOePGtttblJoCAB9fOxTCyTPuA3Ac8+KjCOHeR/beplWF09/5z1GyOmmiarNwRcCWG5xKfXDvbHUSZNO+9/r7juiZ1IM4b4qndecCu/beplWFImMEx1ZxunNI0NKVc9nAYnfk/NdyMz6w/q3kDj3Kp4KOzhqcN07E9e3oz3GG3FdSCM0p6tCFiOGKUM8X9sgphiSBhPLj6bJwYrqtnIi555T26zz9niH+arAN2bE1fxArayGC636tohkOGTSYXv6w5gUeAB3c9+1SMokiXDr6bBxCPGOKhVggxqduFnJEE7UiFu3CIwQP0dGbYRDMckXPGwy8L+Ii2AFodDvzD557SnAm/WKjT1PDXVYT+gOE8jvFEt/IxKwkai+LkJkmY6Ct4EtPDI4/orKBcJjH0CCoZnzx/Jj67cc7mkzqydyp97FR6dkWAaFNhPwX+aVPfssS9HWC/1IhgOKHQRxtjuDlgc9S0qfFlCIclWtf9q1PHGXqWXTzMMSUseuceDwCnuv6fPtAB1rRUeBZ4dWzXOJ8I8YXNkefhiFHTpsbP54gIaokvbqz50bMntJjaQ2pTs77pZj/+N44AHwh8qyX2YcQztMddYmpE2O0OE6z25JwG+8iw4JubbDYNpWx3ip6PkSMQxl89/fk4Pli1OVO7k7dbBDW1+mMi/FUQGeIo7fEiJZLOYPrbbuV935Nae5qPToSTCP628Ti9MfDhYMioyV1O8KWTMBa/jeHQ333yUfpmW+J3CeCJzvzBPwJ8lu3tG0D8aecOtj/4vV2XwJmX81i4fWh9GNFpwfOVGeZo93D+/9PH/FNrZ2wxGR7lUsx+R/gT/ieiILK1m6A9k+bsI5g+2u4JUw4KfrIPVyv0F8Mhp9c3fDgc0jSZ8iXmBOPV3xyO/HeefEg9k3Yo/cw4v0cEvd3OyY/M2+AvF22dpFLaDbYIowSId0w9pjbF7HeDD5x5gke9pPesXghtDFgfjchdRHiuo3EnmfGuLzwcD6ydssVklCiXCh6IqJSplO/wsOEoeskjRdsGTyokSXP2XkwfpD3qWnaCn7rftoMMx1lS8Mcb63b3ufOuzSEbo+cuiNmdXkp84sxJ/41j99mhqlar/LPAz6r7wys1qaa5f1Gb7355/xF6arw7bArRRBsCWyt4E+3JbLs4+L3XE0GW63+cPa0nzq9GDEdsNs0lC2J2pzLj5PoFv+0zdzH0rKTYUv7pPj9dBCtlemqolN+USfmR0dekQcxFUsaaH3g5MuHniyMSle7D+F/tDoDnSwGvzgoWFPxLafTzJ5+Mk+dXg2HTJkgHJGEM/txw4D/8wPvjic1z26av7SQnZtT+u8DnnkZWkf9YxPsLKd3QO15qGk591+3tSdGwwA4lZOHNC68nSL8u/JPgVXe8ZNdOq8/WBNrO0LLBZ0abdtvxx+LYuXNRN4XNpiHvQ4JH0IxXfuOCv+G+O+MTq0+llbomj8FftO73SfDeU1PVNI/Wyr+yZBv0NPInRl+FqU3Utrb2enc+1B2AaEzCI3ipiI+Dr7THUMP22W/buj6ZIFUKLnjDV9S1v/36r+HWL3uR0a8oqa28zNpmdnuqQ12zSfGx01+Mn3roLj63ed5W6ors5aJiN3ldLfio1dDTqEn4fxRxT8FSiVQAnvzOtwMTZ4VH3/MyUBBUTnhl5EeEv7EDGZKHJkDOmk8SUaKwbOKpPLQff+JB/cKjD/hnz571unF6GFV7/m581D+evLDmv/TQ3eV1971XJ4ZrtlI9V/BN1Bp5TyMlys904KsSqbTPtm2BOzZ3++97kDZ0JBKDSsoZ9HMQv9fpQRrvru5nBZM6MRbGwFktI66pqnjVytXxLYev5SsXlpDgC8MLfPzc09z1zAlONxt2uK5bPYmLh7md4AuVcvTUlJ6aKlH+e8BbHavOl5V8KK1iBMduvmM6AQBz77sfKPR1loaVSuQM+mXw3xKRaQ8Z2CwR3G9rulLQRGG9jCjhVIoIXDna/f2llKglCqU7sXfQRmcLvm7NvvQ0qhLl1x37tUBVX8P80/Pv4vc3fp4nbv7tHXinbu/Pv+8fASE1QFTG2BL89zo9iPYo6sHBT2qDdVllTBAY+Dbw/cvZPdeFU6sptRr11FhF+eWCvT1QVavJEa3hP37z7+zBOvN8w8LRe7obHCgdCXwvxP8VvgSeRSS2z+AdCPwBMrZLBd+telPVajYT5ScDvSdQValkWgXjsSng9yUAYPHoP2zdIppK5Cx4CfifC7+pO3UFRLpy4LdDoPDSa5U+VcqPVJQfAT7tWFUp53b/1GaCh33+ywzA+i3fjsj09RTGMIMlUT4LeiXE2zpwSfICXmblBhev0g5e0XXgi1FKT6PU00iVyh19jf7dom182lF6Ue+LecE2Lwr+ohYwHstHP4Qo418xkSWVQsS/lfwd4K/uVty7/7qS1O3A7real1jLB0QBN6Oop0aV8t9Xyr8UoftAqVIOb1kkUab6/CVZwHis3fIdjJVWZAd5hKWkjU+J/BoRr4P4eBsdvOrAF9rQ6dt9+EsCH7TH3XN7oiMEXiWy1WruqZRvPXHyba/6/OAb70OkpOxdtxPDDwT+wBYwOQ4fvRPTiPZweUrCY8D1vpCOgw+/TfhPg78e/Ei3ahpXZHRExKR17AQ/3rAQXajtyBPEOaPcWSu/653X3X73xza+lvesvsESRaOoS6Ziydb5/M3vuCQ8z+mU25H3/3X7wJEAYWpSW2+fcY8lwA9D3Bz4LeCvBP9qiP4eEdw/yRkGfow2HT8KflegZ4c+z6G0apWy5jQogWiiJqlw/Ob/fclYvqRjfle9//91LbHUfVlOIrRRPZvnc0XrYV4BN4K/LIivB/8q8OuQr0DMgyvwAcSz4E9DPAb+MPjDHQHZgOt7j3N8dGNVKcechgVgFDUm5+R3/uZzxvCvW4ViWgbMEMIAAAAASUVORK5CYII=";

    /// <summary>
    /// Page template served by the GET route. On load it calls state and fills the form. Each
    /// button posts to its action with the key header and shows the reply's message, and a thrown
    /// error shows "Agent injoignable". Detect only fills fields, while save refills the form from
    /// the stored state. The connect-src 'self' policy keeps its fetch calls on the agent.
    /// </summary>
    private const string Html = """
<!doctype html>
<html lang="fr">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>Réglages GalraTia Bridge</title>
<link rel="icon" type="image/png" href="__LOGO__">
<style>
  :root { --bg:#eef2f7; --card:#fff; --ink:#1f2937; --muted:#6b7280; --line:#d8dee8;
          --brand:#0e7490; --ok:#047857; --okbg:#ecfdf5; --err:#b91c1c; --errbg:#fef2f2; }
  * { box-sizing:border-box; }
  body { margin:0; background:var(--bg); color:var(--ink); font:15px/1.45 "Segoe UI", system-ui, sans-serif; }
  main { max-width:760px; margin:0 auto; padding:24px 16px 48px; }
  .brand { display:flex; align-items:center; gap:12px; margin:0 0 4px; }
  .brand img { width:40px; height:40px; flex:none; }
  h1 { font-size:22px; margin:0; }
  .sub { color:var(--muted); margin:0 0 20px; }
  section { background:var(--card); border:1px solid var(--line); border-radius:10px; padding:18px 20px; margin-bottom:16px; }
  h2 { font-size:16px; margin:0 0 12px; }
  label { display:block; font-weight:600; margin:12px 0 4px; }
  .hint { color:var(--muted); font-size:13px; margin-top:3px; }
  input, select { width:100%; padding:8px 10px; border:1px solid var(--line); border-radius:6px; font:inherit; background:#fff; color:inherit; }
  .row { display:flex; gap:10px; flex-wrap:wrap; }
  .row > div { flex:1 1 180px; }
  .actions { display:flex; gap:10px; flex-wrap:wrap; margin-top:16px; }
  button { padding:8px 14px; border-radius:6px; border:1px solid var(--brand); background:#fff; color:var(--brand); font:inherit; font-weight:600; cursor:pointer; }
  button.primary { background:var(--brand); color:#fff; }
  button:disabled { opacity:.5; cursor:wait; }
  .msg { margin-top:12px; padding:9px 12px; border-radius:6px; display:none; }
  .msg.ok { display:block; background:var(--okbg); color:var(--ok); }
  .msg.err { display:block; background:var(--errbg); color:var(--err); }
  .status { display:inline-block; padding:2px 8px; border-radius:99px; font-size:13px; font-weight:600; }
  .status.ok { background:var(--okbg); color:var(--ok); }
  .status.err { background:var(--errbg); color:var(--err); }
  code { font-family:Consolas, monospace; font-size:13px; }
  footer { color:var(--muted); font-size:12px; }
</style>
</head>
<body>
<main>
  <div class="brand"><img src="__LOGO__" alt="GalraTia"><h1>Réglages GalraTia Bridge</h1></div>
  <p class="sub">Logiciel d'imagerie RVG ouvert par le bouton « RVG » de la fiche patient. <span id="status" class="status"></span></p>

  <section>
    <h2>Logiciel RVG</h2>
    <label for="type">Logiciel</label>
    <select id="type">
      <option value="kodak">Kodak / Carestream / Trophy</option>
      <option value="owandy">Owandy (QuickVision)</option>
      <option value="sidexis">Dentsply Sirona (Sidexis)</option>
      <option value="vatech">Vatech (EzDent-i)</option>
      <option value="manual">Autre (manuel)</option>
    </select>
    <div class="hint">Le pré-chargement du patient n'est disponible que pour Kodak / Carestream / Trophy. Les autres logiciels s'ouvrent sans patient.</div>

    <label for="exePath">Exécutable</label>
    <input id="exePath" placeholder="C:\Program Files (x86)\Kodak\KODAK Dental Imaging Software\TW.exe">

    <label for="databaseDir">Dossier de la base patients Kodak</label>
    <input id="databaseDir" placeholder="C:\kodak rvg">
    <div class="hint">Dossier qui contient <code>PATIENTS.DBF</code>. Il est lu sans jamais être modifié.</div>

    <label for="args">Arguments</label>
    <input id="args" placeholder="">
    <div class="hint">Laisser vide pour Kodak (<code id="defArgs"></code>). Variables : <code>{folder}</code> <code>{lastName}</code> <code>{firstName}</code> <code>{birthDate}</code> <code>{id}</code>.</div>

    <div class="actions">
      <button class="primary" id="save">Enregistrer</button>
      <button id="detect">Détecter automatiquement</button>
      <button id="test">Tester l'ouverture</button>
    </div>
    <div id="msgConfig" class="msg"></div>
  </section>

  <section>
    <h2>Vérifier un patient Kodak</h2>
    <p class="hint">Recherche par nom, prénom et date de naissance, comme le fera le bouton RVG.</p>
    <div class="row">
      <div><label for="lastName">Nom</label><input id="lastName"></div>
      <div><label for="firstName">Prénom</label><input id="firstName"></div>
      <div><label for="birthDate">Date de naissance</label><input id="birthDate" type="date"></div>
    </div>
    <div class="actions">
      <button id="find">Rechercher</button>
      <button id="open">Ouvrir dans Kodak</button>
    </div>
    <div id="msgPatient" class="msg"></div>
  </section>

  <footer>Version <span id="version"></span> · configuration : <code id="configPath"></code></footer>
</main>
<script>
const KEY = "__KEY__";
const $ = (id) => document.getElementById(id);

async function api(action, body) {
  const res = await fetch("/reglages/api/" + action, {
    method: "POST",
    headers: { "Content-Type": "application/json", "X-Bridge-Key": KEY },
    body: JSON.stringify(body || {}),
  });
  return res.json();
}

function show(id, r) {
  const el = $(id);
  el.className = "msg " + (r.ok ? "ok" : "err");
  el.textContent = r.message || (r.ok ? "OK" : "Erreur");
}

function fill(s) {
  if (s.type) $("type").value = s.type;
  $("exePath").value = s.exePath || "";
  $("databaseDir").value = s.databaseDir || "";
  $("args").value = s.args || "";
  $("defArgs").textContent = s.defaultKodakArgs;
  $("version").textContent = s.version;
  $("configPath").textContent = s.configPath;
  const ok = s.status === "rvg_configured";
  const st = $("status");
  st.className = "status " + (ok ? "ok" : "err");
  st.textContent = ok ? "Configuré" : (s.status === "exe_not_found" ? "Exécutable introuvable" : "Non configuré");
}

async function run(btn, fn) {
  btn.disabled = true;
  try { await fn(); } catch (e) { show("msgConfig", { ok: false, message: "Agent injoignable." }); }
  finally { btn.disabled = false; }
}

const patient = () => ({ lastName: $("lastName").value, firstName: $("firstName").value, birthDate: $("birthDate").value });

$("save").onclick = (e) => run(e.target, async () => {
  const r = await api("save", { type: $("type").value, exePath: $("exePath").value, args: $("args").value, databaseDir: $("databaseDir").value });
  if (r.ok) fill(r);
  show("msgConfig", r);
});
$("detect").onclick = (e) => run(e.target, async () => {
  const r = await api("detect");
  if (r.type) $("type").value = r.type;
  if (r.exePath) $("exePath").value = r.exePath;
  if (r.databaseDir) $("databaseDir").value = r.databaseDir;
  if (r.ok) r.message += " Cliquez sur Enregistrer pour valider.";
  show("msgConfig", r);
});
$("test").onclick = (e) => run(e.target, async () => show("msgConfig", await api("test")));
$("find").onclick = (e) => run(e.target, async () => show("msgPatient", await api("find", patient())));
$("open").onclick = (e) => run(e.target, async () => show("msgPatient", await api("open", patient())));

api("state").then(fill).catch(() => show("msgConfig", { ok: false, message: "Agent injoignable." }));
</script>
</body>
</html>
""";
}
