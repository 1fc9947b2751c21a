using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using IxraTec;
using Xunit;

// Les tests partagent un HOME temporaire (Bureau, LocalApplicationData) : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Tests;

/// <summary>Banc d'essai : HOME temporaire, copies du stand-in Kodak, raccourcis, agent et site.</summary>
internal static class Banc
{
    public const string Origine = "http://site.test";
    public const string BonJeton = "jeton-valide";

    public static string Maison { get; private set; } = "";
    public static string Bureau => Path.Combine(Maison, "Desktop");
    public static string DonneesLocales => Path.Combine(Maison, ".local", "share");

    /// <summary>Avant tout test : HOME et XDG pointent vers un dossier temporaire, jamais vers ceux de l'utilisateur.</summary>
    [ModuleInitializer]
    internal static void Initialiser()
    {
        Maison = Path.Combine(Path.GetTempPath(), "ixratec-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("HOME", Maison);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DonneesLocales);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Maison, ".config"));
        Directory.CreateDirectory(DonneesLocales);
        Directory.CreateDirectory(Bureau);
        // Comme Program.Main : les recherches bornées attendent sur le pool, qui ne doit pas manquer de threads.
        ThreadPool.GetMinThreads(out int travail, out int entreesSorties);
        ThreadPool.SetMinThreads(Math.Max(travail, 32), Math.Max(entreesSorties, 32));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Maison, true); } catch { } };
    }

    public static string Dossier()
    {
        string d = Path.Combine(Maison, "t", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Vide le Bureau : chaque test pose ses propres raccourcis.</summary>
    public static void ViderBureau()
    {
        foreach (string f in Directory.GetFiles(Bureau)) File.Delete(f);
    }

    /// <summary>Copie de stubs/kodak (TW.exe et PATIENTS.DBF) dans un dossier neuf.</summary>
    public static string Kodak()
    {
        string stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "kodak"))) stubs = Path.GetDirectoryName(stubs)!;
        string d = Dossier();
        foreach (string f in new[] { "TW.exe", "PATIENTS.DBF" })
            File.Copy(Path.Combine(stubs, "stubs", "kodak", f), Path.Combine(d, f));
        return d;
    }

    /// <summary>Les lancements notés par le stand-in TW.exe de ce dossier (attend le premier).</summary>
    public static string[] Lancements(string dossier, int attendus = 1)
    {
        string log = Path.Combine(dossier, "TW.log");
        for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < attendus); i++) Thread.Sleep(50);
        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }

    /// <summary>
    /// Écrit un raccourci Shell Link minimal : LinkInfo avec chemin local (ANSI), ou partage
    /// réseau et suffixe commun.
    /// </summary>
    public static void Raccourci(string fichier, string? local, string? partage = null, string suffixe = "")
    {
        var info = new MemoryStream();
        var w = new BinaryWriter(info);
        byte[] Z(string s) => Encoding.Latin1.GetBytes(s + "\0");
        const int entete = 0x1C;
        byte[] volume = [0x10, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0];
        byte[] corps;
        int flags, offVolume = 0, offLocal = 0, offReseau = 0, offSuffixe;
        if (local != null)
        {
            flags = 1;
            offVolume = entete;
            offLocal = offVolume + volume.Length;
            corps = [.. volume, .. Z(local)];
        }
        else
        {
            flags = 2;
            offReseau = entete;
            byte[] nom = Z(partage!);
            var cnrl = new MemoryStream();
            var c = new BinaryWriter(cnrl);
            c.Write(0x14 + nom.Length); c.Write(0); c.Write(0x14); c.Write(0); c.Write(0); c.Write(nom);
            corps = cnrl.ToArray();
        }
        offSuffixe = entete + corps.Length;
        byte[] suff = Z(suffixe);
        w.Write(entete + corps.Length + suff.Length); w.Write(entete); w.Write(flags);
        w.Write(offVolume); w.Write(offLocal); w.Write(offReseau); w.Write(offSuffixe);
        w.Write(corps); w.Write(suff);

        var lnk = new MemoryStream();
        var l = new BinaryWriter(lnk);
        l.Write(0x4C); l.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        l.Write(0x02); l.Write(new byte[0x4C - 24]);
        l.Write(info.ToArray()); l.Write(0);
        File.WriteAllBytes(fichier, lnk.ToArray());
    }

    public static int PortLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static string? _verification;

    /// <summary>Le stand-in de vérification des jetons (stubs/VerifyToken), démarré une fois.</summary>
    public static string Verification()
    {
        if (_verification != null) return _verification;
        string prefixe = $"http://127.0.0.1:{PortLibre()}/";
        var ecoute = new HttpListener();
        ecoute.Prefixes.Add(prefixe);
        ecoute.Start();
        _ = VerifyToken.Program.Servir(ecoute, new HashSet<string> { BonJeton });
        return _verification = prefixe + "verify-token";
    }

    /// <summary>Une configuration chargée comme au démarrage, depuis un appsettings.json d'installation.</summary>
    public static AgentConfig Config(int port = 8765, string? verification = null, string? utilisateur = null) =>
        Charger(new JsonObject
        {
            ["listenPrefix"] = $"http://127.0.0.1:{port}/",
            ["allowedOrigins"] = new JsonArray(Origine),
            ["tokenVerifyUrl"] = verification ?? Verification(),
        }, utilisateur);

    /// <summary>AgentConfig.Load sur ce fichier d'installation et, s'il est donné, ce fichier utilisateur.</summary>
    public static AgentConfig Charger(JsonObject installation, string? utilisateur = null, string? racine = null)
    {
        string dossier = Dossier();
        racine ??= Dossier();
        File.WriteAllText(Path.Combine(dossier, "appsettings.json"), installation.ToJsonString());
        if (utilisateur != null)
        {
            Directory.CreateDirectory(Path.Combine(racine, "IxraTec"));
            File.WriteAllText(Path.Combine(racine, "IxraTec", "appsettings.json"), utilisateur);
        }
        return AgentConfig.Load(dossier, racine);
    }

    /// <summary>Démarre l'agent (BridgeServer) sur un port libre et attend qu'il écoute.</summary>
    public static async Task<Agent> Demarrer(AgentConfig? config = null, string? verification = null)
    {
        config ??= Config(PortLibre(), verification);
        var arret = new CancellationTokenSource();
        _ = new BridgeServer(config, "0.1.1").RunAsync(arret.Token);
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, config.ListenPort); break; }
            catch (SocketException) { await Task.Delay(50); }
        }
        return new Agent(config, arret);
    }
}

/// <summary>Un agent démarré pour un test, arrêté à la fin.</summary>
internal sealed record Agent(AgentConfig Config, CancellationTokenSource Arret) : IDisposable
{
    public int Port => Config.ListenPort;
    public string Base => $"http://127.0.0.1:{Port}";

    public void Dispose() => Arret.Cancel();

    /// <summary>Une session WebSocket du site, avec son Origin.</summary>
    public async Task<Site> Site(string origine = Banc.Origine)
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", origine);
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/"), CancellationToken.None);
        return new Site(ws);
    }
}

internal sealed record Site(ClientWebSocket Ws) : IDisposable
{
    public void Dispose() => Ws.Dispose();

    public async Task<JsonNode> Demander(JsonObject message)
    {
        await Ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        return (await Recevoir())!;
    }

    /// <summary>Le message suivant, ou null si l'agent ferme la session.</summary>
    public async Task<JsonNode?> Recevoir()
    {
        var tampon = new byte[256 * 1024];
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var r = await Ws.ReceiveAsync(tampon, delai.Token);
        return r.MessageType == WebSocketMessageType.Close ? null : JsonNode.Parse(Encoding.UTF8.GetString(tampon, 0, r.Count));
    }

    public async Task Bonjour() => Assert.Equal("welcome", (string?)(await Demander(new() { ["type"] = "hello", ["token"] = Banc.BonJeton }))["type"]);
}
