/*
 * Puts desktop shortcuts to copies of the Kodak fixture executable, then checks over a session
 * that listSoftware returns each program once. Recognised catalogue entries come first. It also
 * checks that setSoftware saves the choice: a catalogue program keeps its key, an unrecognised one
 * becomes manual, and Kodak also gets its database folder. An unknown id is refused.
 */
using System.Text.Json.Nodes;
using IxraTec;
using Xunit;

namespace Bridge.Tests;

/// <summary>Job 6 : le site liste les programmes des raccourcis et choisit le logiciel.</summary>
public class LogicielTests
{
    [Fact]
    public async Task ListerPuisChoisir_LogicielDuCatalogueEnTete_ChoixEnregistre()
    {
        Banc.ViderBureau();
        string dossier = Banc.Kodak();
        string quickVision = Path.Combine(dossier, "QuickVision.exe"), visionneuse = Path.Combine(dossier, "Visionneuse.exe");
        File.Copy(Path.Combine(dossier, "TW.exe"), quickVision);
        File.Copy(Path.Combine(dossier, "TW.exe"), visionneuse);
        Banc.Raccourci(Path.Combine(Banc.Bureau, "QuickVision.lnk"), quickVision);
        Banc.Raccourci(Path.Combine(Banc.Bureau, "Radios.lnk"), quickVision);
        Banc.Raccourci(Path.Combine(Banc.Bureau, "Visionneuse - Raccourci.lnk"), visionneuse);
        Banc.Raccourci(Path.Combine(Banc.Bureau, "Kodak.lnk"), Path.Combine(dossier, "TW.exe"));
        // A shortcut to a data file, which must not appear in the list.
        Banc.Raccourci(Path.Combine(Banc.Bureau, "Notice.lnk"), Path.Combine(dossier, "PATIENTS.DBF"));

        using Agent agent = await Banc.Demarrer();
        using Site site = await agent.Site();
        await site.Bonjour();
        JsonArray liste = (await site.Demander(new() { ["type"] = "listSoftware", ["requestId"] = "l" }))["programmes"]!.AsArray();
        // Three entries are listed: kodak and owandy recognised, and Visionneuse with a null key
        // last; Notice is left out.
        Assert.Equal(["kodak", "owandy", null], liste.Select(p => (string?)p!["cle"]));
        // Deux raccourcis vers le même programme : listé une fois, sous le nom de l'un d'eux.
        Assert.Equal(("Kodak", "Visionneuse"), ((string?)liste[0]!["nom"], (string?)liste[2]!["nom"]));
        // Ids come from ChoixLogiciel.IdDe on the executable path, so the expected id is computed
        // the same way.
        Assert.Equal(ChoixLogiciel.IdDe(quickVision), (string?)liste[1]!["id"]);

        JsonNode choisi = await site.Demander(new() { ["type"] = "setSoftware", ["requestId"] = "s", ["id"] = ChoixLogiciel.IdDe(quickVision) });
        Assert.Equal("softwareSet", (string?)choisi["type"]);
        Assert.Equal("owandy", (string?)choisi["etat"]!["logiciel"]!["cle"]);
        Assert.Equal(("owandy", quickVision), (agent.Config.RvgType, agent.Config.RvgExePath));

        JsonNode etat = await site.Demander(new() { ["type"] = "getStatus", ["requestId"] = "g" });
        // After the choice, getStatus reports the program as found.
        Assert.True((bool)etat["etat"]!["logiciel"]!["trouve"]!);

        await site.Demander(new() { ["type"] = "setSoftware", ["requestId"] = "m", ["id"] = ChoixLogiciel.IdDe(visionneuse) });
        Assert.Equal("manual", agent.Config.RvgType);
        await site.Demander(new() { ["type"] = "setSoftware", ["requestId"] = "k", ["id"] = ChoixLogiciel.IdDe(Path.Combine(dossier, "TW.exe")) });
        // Choosing TW.exe also sets the database folder to the installation folder.
        Assert.Equal(("kodak", dossier), (agent.Config.RvgType, agent.Config.RvgDatabaseDir));

        // An id matching no listed program yields software_not_set.
        JsonNode inconnu = await site.Demander(new() { ["type"] = "setSoftware", ["requestId"] = "x", ["id"] = "000000000000" });
        Assert.Equal("software_not_set", (string?)inconnu["code"]);
    }
}
