/*
 * Checks the local settings page and its JSON API over plain HTTP. The page is served only with
 * the right key in the query string, the agent's own Host and no site Origin. API calls need the
 * key in the X-Bridge-Key header. It then walks through detect, save, find, open and test against
 * the Kodak fixture. It also checks that two new patients opened in a row get distinct folders.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using IxraTec;
using Xunit;

namespace Bridge.Tests;

/// <summary>Job 7 : la page de réglages locale et son API.</summary>
public class ReglagesTests
{
    /// <summary>
    /// One client shared by every test in the class.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Posts the JSON body, an empty object by default, to /reglages/api/{action}. It sends the
    /// stored key unless another is given and parses the reply whatever its status code.
    /// </summary>
    private static async Task<JsonNode> Api(Agent agent, string action, JsonObject? corps = null, string? cle = null)
    {
        var requete = new HttpRequestMessage(HttpMethod.Post, agent.Base + "/reglages/api/" + action)
        { Content = new StringContent((corps ?? new JsonObject()).ToJsonString(), Encoding.UTF8, "application/json") };
        requete.Headers.Add("X-Bridge-Key", cle ?? SettingsPage.GetOrCreateKey());
        return JsonNode.Parse(await (await Http.SendAsync(requete)).Content.ReadAsStringAsync())!;
    }

    [Fact]
    public async Task Page_AvecLaCle_Servie_SinonRefusee()
    {
        using Agent agent = await Banc.Demarrer();
        string page = agent.Base + "/reglages?k=" + SettingsPage.GetOrCreateKey();
        Assert.Contains("Réglages GalraTia Bridge", await Http.GetStringAsync(page));
        // A wrong key gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync(agent.Base + "/reglages?k=mauvaise")).StatusCode);

        var hote = new HttpRequestMessage(HttpMethod.Get, page);
        // The right key with a foreign Host header is still refused.
        hote.Headers.Host = "ailleurs.test:" + agent.Port;
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(hote)).StatusCode);
        var origine = new HttpRequestMessage(HttpMethod.Get, page);
        // A request carrying the site's Origin header is refused too, so the page only answers
        // direct requests.
        origine.Headers.Add("Origin", Banc.Origine);
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(origine)).StatusCode);

        // An API call without the key header gets 403.
        var sansCle = await Http.PostAsync(agent.Base + "/reglages/api/state", new StringContent("{}"));
        Assert.Equal(HttpStatusCode.Forbidden, sansCle.StatusCode);
    }

    [Fact]
    public async Task Api_Detecter_Enregistrer_Chercher_Ouvrir_Tester()
    {
        Banc.ViderBureau();
        string kodak = Banc.Kodak();
        Banc.Raccourci(Path.Combine(Banc.Bureau, "TW.lnk"), Path.Combine(kodak, "TW.exe"));
        using Agent agent = await Banc.Demarrer();
        JsonNode detecte = await Api(agent, "detect");
        Assert.Equal((true, "kodak", Path.Combine(kodak, "TW.exe")), ((bool)detecte["ok"]!, (string?)detecte["type"], (string?)detecte["exePath"]));

        // Saving with an executable that does not exist is rejected with this exact message.
        JsonNode refus = await Api(agent, "save", new() { ["type"] = "kodak", ["exePath"] = Path.Combine(kodak, "absent.exe") });
        Assert.Equal((false, "L'executable RVG selectionne est introuvable ou invalide."), ((bool)refus["ok"]!, (string?)refus["message"]));

        JsonNode etat = await Api(agent, "save", new() { ["type"] = "kodak", ["exePath"] = Path.Combine(kodak, "TW.exe"), ["databaseDir"] = kodak });
        Assert.Equal(("rvg_configured", true), ((string?)etat["status"], (bool)etat["databaseOk"]!));

        // find matches on names and birth date; Le Goff Anne, born 1962-02-27, is record H0000003
        // in the fixture.
        JsonNode trouve = await Api(agent, "find", new() { ["lastName"] = "Le Goff", ["firstName"] = "Anne", ["birthDate"] = "1962-02-27" });
        Assert.Equal("H0000003", (string?)trouve["numero"]);

        Assert.True((bool)(await Api(agent, "open", new() { ["lastName"] = "Martin", ["firstName"] = "Claire" }))["ok"]!);
        // Opening an existing patient launches with -P only.
        Assert.Equal($"{kodak} -P{kodak}/H0000002", Banc.Lancements(kodak).Single());
        Assert.True((bool)(await Api(agent, "test"))["ok"]!);
        // test launches the program with no arguments, recorded as the second launch.
        Assert.Equal(kodak + " ", Banc.Lancements(kodak, 2)[1]);
    }

    [Fact]
    public async Task Ouvrir_DeuxPatientsAbsents_ChacunSonDossier()
    {
        string kodak = Banc.Kodak();
        using Agent agent = await Banc.Demarrer(Banc.Config(Banc.PortLibre(), utilisateur: new JsonObject
        {
            ["rvg"] = new JsonObject { ["type"] = "kodak", ["exePath"] = Path.Combine(kodak, "TW.exe"), ["databaseDir"] = kodak },
        }.ToJsonString()));
        await Api(agent, "open", new() { ["lastName"] = "Nouveau", ["firstName"] = "Marc" });
        await Api(agent, "open", new() { ["lastName"] = "Autre", ["firstName"] = "Léa" });
        string[] lancements = Banc.Lancements(kodak, 2);
        // Les numéros attribués comptent pour toutes les bases : oubliés ici pour les autres tests.
        File.Delete(Path.Combine(Banc.DonneesLocales, "IxraTec", "kodak-dossiers-crees.json"));
        // The second space-separated token is the -P argument, so two distinct values mean two
        // distinct new folders.
        Assert.Equal(2, lancements.Select(l => l.Split(' ')[1]).Distinct().Count());
    }
}
