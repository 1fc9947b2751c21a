/*
 * Runs a local bridge that accepts TCP connections on the loopback address only, reads a raw HTTP
 * request head by hand, and then serves the settings page, answers a CORS/Private Network
 * preflight, returns a plain status text, or upgrades to a WebSocket once the Origin header passes
 * the config check. RunAsync binds a port from the configured range, records which port was taken,
 * and hands each accepted client to its own detached task. Inside a WebSocket session, JSON text
 * messages are dispatched on their "type" field. A "hello" carrying a valid token must arrive
 * before openRvg, listSoftware, setSoftware or getStatus are served. Every reply is one text
 * frame, and errors carry a code, a message and, when known, the requestId.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace IxraTec;

/// <summary>
/// State shared by all connections: _portRegle and _occupant are written once in RunAsync before
/// the first accept, then only read by sessions through ChoixLogiciel.Etat.
/// </summary>
public sealed class BridgeServer
{
    private readonly AgentConfig _cfg;
    private readonly string _agentVersion;
    private readonly TokenValidator _tokens;
    private readonly RvgLauncher _launcher;
    private readonly SettingsPage _settings;

    /// <summary>Port prévu par la configuration (peut différer de celui réellement
    /// utilisé par l'écoute quand il était pris par un autre programme).</summary>
    private int _portRegle;
    /// <summary>Programme occupant le port de la config s'il n'est pas le nôtre.</summary>
    private string _occupant;

    /// <summary>
    /// All collaborators are built from the same config instance, and nothing listens until
    /// RunAsync is called.
    /// </summary>
    public BridgeServer(AgentConfig cfg, string agentVersion)
    {
        _cfg = cfg;
        _agentVersion = agentVersion;
        _tokens = new TokenValidator(cfg);
        _launcher = new RvgLauncher(cfg);
        _settings = new SettingsPage(cfg, _launcher, agentVersion);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Plage de ports : on essaye le port préféré puis les suivants s'il est pris.
        int portAttendu = _cfg.ListenPort;
        // EcoutePort.Ouvrir gets the loopback address and the candidate ports and returns the
        // started listener together with the port it actually bound.
        var (listener, portUtilise) = EcoutePort.Ouvrir(IPAddress.Parse(ResolveLoopback(_cfg.ListenHost)),
            _cfg.PortsAEssayer());
        // The config learns the bound port and EnregistrerPortActif runs before the first client
        // is accepted.
        _cfg.UtiliserPort(portUtilise);
        _cfg.EnregistrerPortActif();

        // _portRegle keeps the configured port even when a fallback was bound. _occupant stays
        // null when the configured port was obtained, and otherwise holds what QuiEcoute reports
        // for it.
        _portRegle = portAttendu;
        if (portUtilise != portAttendu) _occupant = EcoutePort.QuiEcoute(portAttendu);

        if (portUtilise != portAttendu)
            Log.Warn($"Port {portAttendu} pris par un autre programme : l'agent utilise le port de secours {portUtilise} (le site le trouve tout seul).");
        Log.Info($"GalraTia Bridge {_agentVersion} : écoute sur {_cfg.ListenPrefix} " +
                 $"(origins autorisées : {string.Join(", ", _cfg.AllowedOrigins)})");

        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation makes AcceptTcpClientAsync throw OperationCanceledException, which
            // leaves the loop so listener.Stop still runs.
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            // The client task is not awaited, so a slow connection never holds up the accept loop.
            // The token only stops a task that has not started yet; sessions already running are
            // not cut short by cancellation.
            _ = Task.Run(() => HandleClientSafeAsync(client), ct);
        }

        listener.Stop();
    }

    private static string ResolveLoopback(string host)
    {
        // Sécurité : on n'écoute QUE sur l'interface loopback, même si la config
        // demandait « localhost » (résolution IP explicite).
        if (host == "127.0.0.1" || host == "localhost") return "127.0.0.1";
        Log.Warn($"Hôte '{host}' non loopback : binding forcé sur 127.0.0.1 (sécurité).");
        return "127.0.0.1";
    }

    /// <summary>
    /// Wrapper for the detached task: any exception is logged instead of being lost, and the using
    /// block disposes the TcpClient on every path.
    /// </summary>
    private async Task HandleClientSafeAsync(TcpClient client)
    {
        try
        {
            using (client)
            {
                // 10000 ms applies while the HTTP head is read; it is reset to 0 after a
                // successful handshake.
                client.ReceiveTimeout = 10000;
                await HandleClientAsync(client);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Connexion terminée sur erreur : {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Checks run in a fixed order: settings page, then OPTIONS preflight, then plain status text,
    /// then Origin check, then handshake. The settings page and status text are served before any
    /// Origin check.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var head = await ReadHttpHeadAsync(stream);
        if (head is null) return;

        var (method, path, headers) = head.Value;
        // origin stays null when the header is absent, and IsOriginAllowed receives that null.
        headers.TryGetValue("origin", out string origin);

        // Page de paramétrage du pont (GET /reglages) : non-WebSocket, servie localement.
        if (SettingsPage.Handles(path))
        {
            await _settings.HandleAsync(stream, method, path, headers);
            return;
        }

        // CORS / Private Network Access : réponse au préflight AVANT tout.
        if (method == "OPTIONS")
        {
            await WritePreflightAsync(stream, origin);
            return;
        }

        // An upgrade needs an Upgrade header containing "websocket" in any case plus a
        // Sec-WebSocket-Key. "Upgrade: WebSocket" without a key gets the status text instead.
        bool isUpgrade = headers.TryGetValue("upgrade", out var up)
                         && up.Contains("websocket", StringComparison.OrdinalIgnoreCase)
                         && headers.ContainsKey("sec-websocket-key");

        if (!isUpgrade)
        {
            await WriteHttpAsync(stream, "200 OK", "text/plain; charset=utf-8",
                $"GalraTia Bridge {_agentVersion}, agent RVG actif.\n");
            return;
        }

        if (!_cfg.IsOriginAllowed(origin))
        {
            Log.Warn($"Origin refusée : « {origin ?? "(absente)"} »");
            await WriteHttpAsync(stream, "403 Forbidden", "text/plain; charset=utf-8",
                "Origin non autorisée.\n");
            return;
        }

        // Handshake WebSocket RFC 6455.
        var accept = Convert.ToBase64String(SHA1.HashData(
            Encoding.ASCII.GetBytes(
                headers["sec-websocket-key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        // The accept value is the Base64 SHA-1 of the client key joined with the RFC 6455 GUID. No
        // Sec-WebSocket-Protocol is sent, which matches subProtocol: null below.
        var response =
            "HTTP/1.1 101 Switching Protocols\r\n" +
            "Upgrade: websocket\r\n" +
            "Connection: Upgrade\r\n" +
            $"Sec-WebSocket-Accept: {accept}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
        client.ReceiveTimeout = 0; // la session WS gère ses propres délais

        // The WebSocket wraps the same NetworkStream. Because the head reader consumes bytes one
        // at a time and stops at the blank line, any frame bytes the browser sent early are still
        // unread here.
        var ws = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null,
            keepAliveInterval: TimeSpan.FromSeconds(30));
        try
        {
            await RunSessionAsync(ws, origin);
        }
        finally
        {
            // Only the WebSocket is disposed here; the TcpClient is disposed by the caller's using
            // block.
            ws.Dispose();
        }
    }

    private async Task RunSessionAsync(WebSocket ws, string origin)
    {
        // Authentication is per connection and starts false for every new socket.
        bool authenticated = false;
        while (ws.State == WebSocketState.Open)
        {
            string raw = await ReceiveTextAsync(ws);
            // null covers a close frame, a receive error and an oversized message; each one ends
            // the loop and leads to CloseAsync.
            if (raw is null) break;

            JsonNode json;
            // Text that is not JSON is skipped with no reply. The literal text null parses to a
            // null node; GetString then yields "" and the message falls to the default case.
            try { json = JsonNode.Parse(raw)!; }
            catch { continue; }

            string type = GetString(json, "type");
            switch (type)
            {
                case "hello":
                {
                    string token = GetString(json, "token");
                    // Only Valid marks the session authenticated; Invalid and Unreachable both
                    // close the socket, so a backend outage never lets a client through.
                    var verdict = await _tokens.ValidateAsync(token);
                    // hello may be sent again. A later Valid keeps the session authenticated,
                    // while a later Invalid or Unreachable closes even an already authenticated
                    // session.
                    if (verdict == TokenVerdict.Valid)
                    {
                        authenticated = true;
                        await SendAsync(ws, new JsonObject
                        {
                            ["type"] = "welcome",
                            ["agentVersion"] = _agentVersion,
                            ["protocol"] = 1,
                            ["etat"] = ChoixLogiciel.Etat(_cfg, _portRegle, _occupant)
                        });
                        Log.Info($"Session ouverte (origin {origin}).");
                    }
                    else if (verdict == TokenVerdict.Invalid)
                    {
                        await SendErrorAsync(ws, "invalid_token",
                            "Jeton de session invalide ou expiré.");
                        await CloseAsync(ws);
                        return;
                    }
                    else // Unreachable
                    {
                        await SendErrorAsync(ws, "not_authenticated",
                            "Impossible de vérifier la session (backend injoignable).");
                        await CloseAsync(ws);
                        return;
                    }
                    break;
                }
                case "openRvg":
                {
                    string requestId = GetString(json, "requestId");
                    // An unauthenticated request gets an error, but the socket stays open so the
                    // client can still send hello.
                    if (!authenticated)
                    {
                        await SendErrorAsync(ws, "not_authenticated",
                            "Session non authentifiée (hello attendu).", requestId);
                        break;
                    }

                    // patientNode is null when "patient" is missing; GetString accepts null and
                    // yields "" for each field, which the check below rejects.
                    var patientNode = json["patient"];
                    var req = new RvgPatient(
                        GetString(patientNode, "id"),
                        GetString(patientNode, "lastName"),
                        GetString(patientNode, "firstName"),
                        NullIfEmpty(GetString(patientNode, "birthDate")));

                    // requestId and patient id are required, plus at least one name; birthDate is
                    // optional and becomes null. For example, id "42" with lastName "" and
                    // firstName "Ana" passes.
                    if (requestId.Length == 0 || req.Id.Length == 0
                        || (req.LastName.Length == 0 && req.FirstName.Length == 0))
                    {
                        await SendErrorAsync(ws, "bad_request",
                            "Requête RVG invalide.", requestId);
                        break;
                    }

                    // Launch is called synchronously on the session's task, so no other message on
                    // this socket is read until it returns.
                    var result = _launcher.Launch(req);
                    if (result.Ok)
                    {
                        var launched = new JsonObject
                        {
                            ["type"] = "rvgLaunched",
                            ["requestId"] = requestId,
                            ["software"] = result.Software
                        };
                        // Optional fields are added only when the launcher produced them, so
                        // clients must tolerate their absence.
                        if (result.PatientFolder != null) launched["patientFolder"] = result.PatientFolder;
                        if (result.CopiedName != null) launched["copiedName"] = result.CopiedName;
                        if (result.SoftwareName.Length > 0) launched["softwareName"] = result.SoftwareName;
                        await SendAsync(ws, launched);
                    }
                    else
                    {
                        await SendErrorAsync(ws, result.Code, result.Message, requestId);
                    }
                    break;
                }
                case "listSoftware":
                case "setSoftware":
                case "getStatus":
                {
                    // Paramétrage du pont depuis le site — protégé comme tout
                    // le reste : il faut une session authentifiée.
                    string requestId = GetString(json, "requestId");
                    if (!authenticated)
                    {
                        await SendErrorAsync(ws, "not_authenticated",
                            "Session non authentifiée (hello attendu).", requestId);
                        break;
                    }
                    if (type == "listSoftware")
                    {
                        // Windows Installer peut être long : jamais bloquer la session.
                        var trouves = await Task.Run(() => ChoixLogiciel.Lister(null));
                        string cheminActuel = _cfg.RvgExePath;
                        var liste = new JsonArray();
                        // At most 400 entries are sent. "actuel" is null when no executable path
                        // is configured, and otherwise holds ChoixLogiciel.IdDe of that path.
                        foreach (var p in trouves.Take(400)) // plafond de bon sens
                            liste.Add(new JsonObject
                            {
                                ["id"] = p.Id, ["nom"] = p.Nom, ["exe"] = p.Exe, ["cle"] = p.Cle
                            });
                        await SendAsync(ws, new JsonObject
                        {
                            ["type"] = "softwareList",
                            ["requestId"] = requestId,
                            ["programmes"] = liste,
                            ["actuel"] = string.IsNullOrWhiteSpace(cheminActuel) ? null
                                : ChoixLogiciel.IdDe(cheminActuel)
                        });
                    }
                    else if (type == "setSoftware")
                    {
                        // Le .exe doit venir d'une liste blanche sûre côté site
                        //→ on re-vérifie côté agent. Une fois enregistré, tout le monde le
                        // sait (bridge-state + réponse) : plus de déduction impossible.
                        string id = GetString(json, "id");
                        // erreur is initialised because it is written inside the lambda; the
                        // compiler cannot see that the lambda ran, so it must be definitely
                        // assigned before it is read in the error reply.
                        string erreur = "";
                        bool ok = await Task.Run(() => ChoixLogiciel.Choisir(_cfg, id, out _, out erreur));
                        if (!ok)
                            await SendErrorAsync(ws, "software_not_set", erreur, requestId);
                        else
                            await SendAsync(ws, new JsonObject
                            {
                                ["type"] = "softwareSet",
                                ["requestId"] = requestId,
                                ["etat"] = ChoixLogiciel.Etat(_cfg, _portRegle, _occupant)
                            });
                    }
                    else
                    {
                        // getStatus only reports the current state and changes nothing.
                        await SendAsync(ws, new JsonObject
                        {
                            ["type"] = "status",
                            ["requestId"] = requestId,
                            ["etat"] = ChoixLogiciel.Etat(_cfg, _portRegle, _occupant)
                        });
                    }
                    break;
                }
                // The error frame sent here never carries a requestId, even if the message
                // included one, and the session stays open.
                default:
                {
                    // Type inconnu : on ignore proprement (pas d'erreur qui casserait le site).
                    await SendErrorAsync(ws, "unknown_type", $"Type de message inconnu : « {type} ».");
                    break;
                }
            }
        }

        // Reached when the loop ends: on a close frame, a read failure, an oversized message, or a
        // state other than Open.
        await CloseAsync(ws);
    }

    // ---------------------------------------------------------------------
    // WebSocket helpers
    // ---------------------------------------------------------------------

    private static async Task CloseAsync(WebSocket ws)
    {
        // Closing is attempted only in Open or CloseReceived, where a close frame can still be
        // sent. Other states do nothing, and any exception from the close is swallowed.
        if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
            catch { }
    }

    private static async Task<string> ReceiveTextAsync(WebSocket ws)
    {
        // Frames arrive in chunks of up to 8 KiB and are accumulated until EndOfMessage.
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // Returning on a close frame leaves the socket in CloseReceived, which CloseAsync
                // then answers.
                if (result.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, result.Count);
                // The cap is tested after each write. A 65536-byte message passes, but a
                // 65537-byte one reaches 65537 on its ninth chunk and is rejected.
                if (ms.Length > 64 * 1024) return null; // message anormalement gros : on coupe
                if (result.EndOfMessage) break;
            }
        }
        catch
        {
            return null;
        }
        // Bytes are decoded as UTF-8 whatever the frame type, so binary frames are handled like
        // text.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// String values are trimmed. Non-string values make GetValue&lt;string&gt; throw, so the JSON
    /// text is used instead with surrounding quotes trimmed. For example, {"id": 42} gives "42",
    /// {"id": true} gives "true", and a missing key gives "".
    /// </summary>
    private static string GetString(JsonNode node, string name)
    {
        try { return node?[name]?.GetValue<string>()?.Trim() ?? ""; }
        catch
        {
            try { return node?[name]?.ToJsonString()?.Trim('"') ?? ""; }
            catch { return ""; }
        }
    }

    private static string NullIfEmpty(string s) => s.Length == 0 ? null : s;

    /// <summary>
    /// Each payload goes out as one complete text frame.
    /// </summary>
    private static async Task SendAsync(WebSocket ws, JsonObject payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text,
            endOfMessage: true, CancellationToken.None);
    }

    private static Task SendErrorAsync(WebSocket ws, string code, string message, string requestId = null)
    {
        var o = new JsonObject
        {
            ["type"] = "error",
            ["code"] = code,
            ["message"] = message
        };
        // requestId is left out when null or empty, so a client must not rely on it being present
        // in error frames.
        if (!string.IsNullOrEmpty(requestId)) o["requestId"] = requestId;
        return SendAsync(ws, o);
    }

    // ---------------------------------------------------------------------
    // HTTP helpers (lecture du head, réponses simples, préflight CORS/PNA)
    // ---------------------------------------------------------------------

    private static async Task<(string method, string path, Dictionary<string, string> headers)?>
        ReadHttpHeadAsync(NetworkStream stream)
    {
        // The head is read one byte at a time so nothing past the terminating blank line is
        // consumed; the WebSocket layer reads the rest of the stream.
        using var ms = new MemoryStream();
        var buf = new byte[1];
        while (true)
        {
            int read = await stream.ReadAsync(buf);
            if (read == 0) return null;
            ms.WriteByte(buf[0]);
            if (ms.Length >= 4)
            {
                // GetBuffer exposes the internal array without copying; only positions below
                // ms.Length are valid. The test looks for CR LF CR LF (13, 10, 13, 10) at the end.
                var arr = ms.GetBuffer();
                if (arr[ms.Length - 4] == 13 && arr[ms.Length - 3] == 10 &&
                    arr[ms.Length - 2] == 13 && arr[ms.Length - 1] == 10)
                {
                    var lines = Encoding.ASCII.GetString(ms.ToArray())
                        .Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length == 0) return null;
                    // The request line is split on spaces. With only one token, path becomes "/",
                    // and any query string stays inside path.
                    var reqParts = lines[0].Split(' ');
                    string method = reqParts[0].ToUpperInvariant();
                    string path = reqParts.Length > 1 ? reqParts[1] : "/";
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in lines.Skip(1))
                    {
                        // Header names are lowercased, and a repeated header keeps its last value.
                        // Lines without a colon, or with a colon in first position, are skipped.
                        int colon = line.IndexOf(':');
                        if (colon > 0)
                            headers[line.Substring(0, colon).Trim().ToLowerInvariant()] =
                                line.Substring(colon + 1).Trim();
                    }
                    return (method, path, headers);
                }
            }
            // A head reaching 16 KiB without a blank line returns null, and the connection is
            // closed with no response.
            if (ms.Length >= 16 * 1024) return null;
        }
    }

    private async Task WritePreflightAsync(NetworkStream stream, string origin)
    {
        // A refused or missing Origin gets a 403, so no CORS headers are ever sent for it.
        if (!_cfg.IsOriginAllowed(origin))
        {
            await WriteHttpAsync(stream, "403 Forbidden", "text/plain; charset=utf-8",
                "Origin non autorisée.\n");
            return;
        }
        // The allowed origin is echoed back trimmed. Max-Age 86400 seconds lets the browser cache
        // this preflight for one day.
        var response =
            "HTTP/1.1 204 No Content\r\n" +
            $"Access-Control-Allow-Origin: {origin.Trim()}\r\n" + // echo d'UNE origin autorisée
            "Access-Control-Allow-Private-Network: true\r\n" +
            "Access-Control-Allow-Methods: GET, OPTIONS\r\n" +
            "Access-Control-Allow-Headers: *\r\n" +
            "Access-Control-Max-Age: 86400\r\n" +
            "Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
    }

    private static async Task WriteHttpAsync(NetworkStream stream, string status,
        string contentType, string body)
    {
        // Content-Length counts UTF-8 bytes, not characters; an "é" in the body counts as two.
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        string head =
            $"HTTP/1.1 {status}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {bytes.Length}\r\n" +
            "Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(bytes);
    }
}
