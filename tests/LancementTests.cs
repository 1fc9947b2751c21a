/*
 * Drives openRvg requests through an authenticated session and checks both the reply and the
 * command lines recorded by Banc.Lancements. The Kodak cases cover a known patient, a new patient
 * and homonyms. It also covers a catalogue program fed by a bridge file and an argument template,
 * simulation mode, and an agent with nothing configured. The agent is kept in a field so Dispose
 * stops it even when an assertion fails.
 */
using System.Text.Json.Nodes;
using IxraTec;
using Xunit;

namespace Bridge.Tests;

/// <summary>Job 5 : openRvg ouvre le logiciel d'imagerie sur le patient.</summary>
public class LancementTests : IDisposable
{
    /// <summary>
    /// The requestId is built from the patient id, and birthDate stays null when omitted.
    /// </summary>
    private static JsonObject OpenRvg(string id, string nom, string prenom, string? naissance = null) => new()
    {
        ["type"] = "openRvg", ["requestId"] = "r-" + id,
        ["patient"] = new JsonObject { ["id"] = id, ["lastName"] = nom, ["firstName"] = prenom, ["birthDate"] = naissance },
    };

    /// <summary>
    /// Set by Session and null if the test failed before the agent started, hence the
    /// null-conditional in Dispose.
    /// </summary>
    private Agent? _agent;

    public void Dispose() => _agent?.Dispose();

    /// <summary>L'agent démarré avec cette configuration RVG de l'utilisateur, et une session ouverte.</summary>
    private async Task<Site> Session(JsonObject? rvg)
    {
        // Uses a free port, with the given rvg block passed as the user configuration.
        _agent = await Banc.Demarrer(Banc.Config(Banc.PortLibre(), utilisateur: rvg?.ToJsonString()));
        Site site = await _agent.Site();
        // The hello handshake comes first, because the agent refuses openRvg before
        // authentication.
        await site.Bonjour();
        return site;
    }

    /// <summary>
    /// Kodak with both executable and databaseDir set, so no detection is involved.
    /// </summary>
    private Task<Site> KodakConfigure(string kodak) => Session(new JsonObject
    {
        ["rvg"] = new JsonObject { ["type"] = "kodak", ["exePath"] = Path.Combine(kodak, "TW.exe"), ["databaseDir"] = kodak },
    });

    [Fact]
    public async Task Kodak_PatientConnu_OuvertSurSonDossier()
    {
        string kodak = Banc.Kodak();
        using Site site = await KodakConfigure(kodak);
        JsonNode r = await site.Demander(OpenRvg("12", "Dupont", "Jean", "1980-05-12"));
        Assert.Equal("rvgLaunched", (string?)r["type"]);
        // Dupont Jean, born 1980-05-12, matches an existing fixture record whose folder is
        // H0000001.
        Assert.Equal(Path.Combine(kodak, "H0000001"), (string?)r["patientFolder"]);
        // The expected line is the installation folder followed by the arguments. For a known
        // patient, only -P with the patient folder is passed.
        Assert.Equal($"{kodak} -P{kodak}/H0000001", Banc.Lancements(kodak).Single());
    }

    [Fact]
    public async Task Kodak_PatientAbsent_NouveauDossierApresLePlusHaut_PuisReutilise()
    {
        string kodak = Banc.Kodak();
        using Site site = await KodakConfigure(kodak);
        // Two identical requests: the first creates H0000007, after the highest existing number,
        // and the second must reuse it rather than allocate another. -N carries last name,first
        // name.
        for (int i = 0; i < 2; i++)
            Assert.Equal("rvgLaunched", (string?)(await site.Demander(OpenRvg("77", "Nouveau", "Marc", "2001-02-03")))["type"]);
        Assert.All(Banc.Lancements(kodak, 2), l => Assert.Equal($"{kodak} -P{kodak}/H0000007 -NNouveau,Marc", l));
    }

    [Fact]
    public async Task Kodak_Homonymes_OuvertSansPatient_Ambigu()
    {
        string kodak = Banc.Kodak();
        using Site site = await KodakConfigure(kodak);
        JsonNode r = await site.Demander(OpenRvg("5", "Durand", "Paul", "1990-01-01"));
        Assert.Equal("patient_ambiguous", (string?)r["code"]);
        // An ambiguous match still launches the program with no arguments and reports the error
        // code.
        Assert.Equal(kodak + " ", Banc.Lancements(kodak).Single());
    }

    [Fact]
    public async Task Requete_SansIdentifiantNiNoms_BadRequest()
    {
        using Site site = await KodakConfigure(Banc.Kodak());
        // An empty id, or empty last and first names, are each rejected as bad_request.
        Assert.Equal("bad_request", (string?)(await site.Demander(OpenRvg("", "Dupont", "Jean")))["code"]);
        Assert.Equal("bad_request", (string?)(await site.Demander(OpenRvg("9", "", "")))["code"]);
    }

    [Fact]
    public async Task AutreLogiciel_FichierPontEtArgumentsRemplis()
    {
        string dossier = Banc.Kodak();
        string exe = Path.Combine(dossier, "QuickVision.exe");
        File.Move(Path.Combine(dossier, "TW.exe"), exe);
        string pont = Banc.Dossier();
        using Site site = await Session(new JsonObject
        {
            ["rvg"] = new JsonObject { ["type"] = "owandy", ["exePath"] = exe, ["args"] = "/id={id} /nom={lastName} /dossier={folder}", ["fileDataDir"] = pont },
        });

        JsonNode r = await site.Demander(OpenRvg("42", "Dupont", "Jean"));
        string dossierPatient = Path.Combine(pont, "H.RVG", "H0000042");
        Assert.Equal(dossierPatient, (string?)r["patientFolder"]);
        // FILEDATA.TXT in fileDataDir carries patient fields as KEY=value lines.
        Assert.Contains("LASTNAME=Dupont", File.ReadAllText(Path.Combine(pont, "FILEDATA.TXT")));
        Assert.Equal($"{dossier} /id=42 /nom=Dupont /dossier={dossierPatient}", Banc.Lancements(dossier).Single());
    }

    [Fact]
    public async Task Simulation_FichierPontDansLesDonneesLocales()
    {
        using Site site = await Session(new JsonObject { ["rvg"] = new JsonObject { ["simulate"] = true } });
        JsonNode r = await site.Demander(OpenRvg("3", "Martin", "Claire"));
        string simulation = Path.Combine(Banc.DonneesLocales, "IxraTec", "simulation");
        Assert.Equal(Path.Combine(simulation, "H.RVG", "H0000003"), (string?)r["patientFolder"]);
        Assert.Contains("FIRSTNAME=Claire", File.ReadAllText(Path.Combine(simulation, "FILEDATA.TXT")));
    }

    [Fact]
    public async Task RienDeConfigureNiTrouve_RvgNotConfigured()
    {
        // The desktop is emptied so no program can be found, leaving the agent unconfigured.
        Banc.ViderBureau();
        using Site site = await Session(null);
        Assert.Equal("rvg_not_configured", (string?)(await site.Demander(OpenRvg("3", "Martin", "Claire")))["code"]);
    }
}
