/*
 * Tests the rules of AgentConfig.Load and TrySaveRvgConfiguration and the Kodak patient lookup.
 * Each configuration comes from Banc.Charger, which writes an installation appsettings.json in a
 * new folder and, if given, a user file under racine/IxraTec. Kodak tests work on a fresh copy of
 * stubs/kodak, so one test's writes never reach another.
 */
using System.Text.Json.Nodes;
using IxraTec;
using Xunit;

namespace Bridge.Tests;

/// <summary>Règles de la configuration et de la base patients Kodak.</summary>
public class ConfigTests
{
    [Fact]
    public void Load_UtilisateurPrimeCleParCle_PrefixeInvalideRepliLoopback()
    {
        // The installation prefix is not a URL, and the user file sets only tokenVerifyUrl.
        AgentConfig c = Banc.Charger(new() { ["listenPrefix"] = "pas une url", ["allowedOrigins"] = new JsonArray("https://site.test/"), ["tokenVerifyUrl"] = "http://a/" },
                                      new JsonObject { ["tokenVerifyUrl"] = "http://b/" }.ToJsonString());
        // An invalid prefix falls back to loopback on port 8765.
        Assert.Equal(("http://127.0.0.1:8765/", 8765), (c.ListenPrefix, c.ListenPort));
        // The trailing slash of the allowed origin is dropped.
        Assert.Equal(["https://site.test"], c.AllowedOrigins);
        // For a key present in both files the user value wins, while keys missing from the user
        // file still come from the installation.
        Assert.Equal("http://b/", c.TokenVerifyUrl);
    }

    [Fact]
    public void Load_ConfigurationRvgHeriteeMigreeUneSeuleFois()
    {
        string kodak = Banc.Kodak(), racine = Banc.Dossier();
        var installation = new JsonObject { ["rvg"] = new JsonObject { ["type"] = "kodak", ["exePath"] = Path.Combine(kodak, "TW.exe") } };
        AgentConfig c = Banc.Charger(installation, racine: racine);
        // An rvg section found only in the installation file is copied into the user file at load.
        Assert.Equal(Path.Combine(kodak, "TW.exe"), (string?)JsonNode.Parse(File.ReadAllText(c.UserConfigPath))!["rvg"]!["exePath"]);

        // The user file now has an rvg section of its own without exePath.
        File.WriteAllText(c.UserConfigPath, new JsonObject { ["rvg"] = new JsonObject { ["simulate"] = true } }.ToJsonString());
        Banc.Charger(installation, racine: racine);
        // Reloading does not copy exePath again, so the migration happens only while the user file
        // has no rvg section.
        Assert.Null(JsonNode.Parse(File.ReadAllText(c.UserConfigPath))!["rvg"]!["exePath"]);
    }

    [Fact]
    public void Enregistrer_RefusSelonLeTypeLExeEtLaBase_SinonEcrit()
    {
        string kodak = Banc.Kodak(), tw = Path.Combine(kodak, "TW.exe");
        AgentConfig c = Banc.Charger(new());
        // Refus checks that the save fails and returns the reason given.
        string Refus(RvgLocalConfiguration r) { Assert.False(c.TrySaveRvgConfiguration(r, out string motif)); return motif; }
        Assert.Equal("Type de logiciel RVG non autorise.", Refus(new("inconnu", tw)));
        Assert.StartsWith("TW.exe est le logiciel Kodak", Refus(new("owandy", tw)));
        Assert.Equal("L'executable RVG selectionne est introuvable ou invalide.", Refus(new("kodak", Path.Combine(kodak, "absent.exe"))));
        Assert.Equal("Le dossier de la base patients est introuvable.", Refus(new("kodak", tw, DatabaseDir: Path.Combine(kodak, "absente"))));
        // No refused save writes the user file.
        Assert.False(File.Exists(c.UserConfigPath));

        // The type " Kodak " is trimmed and lowercased, and the working folder defaults to the
        // folder of TW.exe.
        Assert.True(c.TrySaveRvgConfiguration(new(" Kodak ", tw, DatabaseDir: kodak), out _));
        JsonNode rvg = JsonNode.Parse(File.ReadAllText(c.UserConfigPath))!["rvg"]!;
        Assert.Equal(("kodak", tw, kodak, kodak), ((string?)rvg["type"], (string?)rvg["exePath"], (string?)rvg["workingDir"], (string?)rvg["databaseDir"]));
    }

    [Fact]
    public void Enregistrer_GardeLesAutresReglagesDuFichierUtilisateur()
    {
        string kodak = Banc.Kodak();
        AgentConfig c = Banc.Charger(new(), new JsonObject { ["allowedOrigins"] = new JsonArray("https://cabinet.test") }.ToJsonString());
        Assert.True(c.TrySaveRvgConfiguration(new("kodak", Path.Combine(kodak, "TW.exe")), out _));
        // Saving the rvg section keeps the allowedOrigins already in the user file.
        Assert.Equal(["https://cabinet.test"], Banc.Charger(new(), File.ReadAllText(c.UserConfigPath)).AllowedOrigins);
    }

    /// <summary>
    /// With the stub base, a wrong birth date gives patient_not_found, two matches give
    /// patient_ambiguous, and a lowercase name or a null birth date still matches.
    /// </summary>
    [Theory]
    [InlineData("Dupont", "Jean", "1980-05-12", true, "", "H0000001")]
    [InlineData("le goff", "Anne", null, true, "", "H0000003")]
    [InlineData("Bernard", "Luc", "1950-01-01", true, "", "H0000006")]
    [InlineData("Dupont", "Jean", "1981-05-12", false, "patient_not_found", "")]
    [InlineData("Durand", "Paul", "1990-01-01", false, "patient_ambiguous", "")]
    public void Find_ParNomPrenomPuisDateDeNaissance(string nom, string prenom, string? naissance, bool trouve, string code, string numero)
    {
        string kodak = Banc.Kodak();
        KodakMatch m = KodakDatabase.Find(kodak, new RvgPatient("1", nom, prenom, naissance));
        Assert.Equal((trouve, code, numero, false), (m.Found, m.Code, m.Numero, m.Absent));
    }

    [Fact]
    public void Find_PatientAbsent_MarqueAbsent()
    {
        KodakMatch m = KodakDatabase.Find(Banc.Kodak(), new RvgPatient("1", "Inconnu", "Zoé", null));
        // A name missing from the base sets Absent, unlike a known name with another birth date.
        Assert.Equal((false, "patient_not_found", true), (m.Found, m.Code, m.Absent));
    }

    [Fact]
    public void NextNumero_SuitLePlusHaut_EtCle()
    {
        // The highest number plus one, with its prefix in uppercase and its width kept; "divers"
        // has no number and is skipped.
        Assert.Equal("H0000042", KodakDatabase.NextNumero(["h0000041", "H0000007", "divers"]));
        Assert.Equal("AB0043", KodakDatabase.NextNumero(["AB0041", "ab0042"]));
        Assert.Equal("H0000001", KodakDatabase.NextNumero([]));
        Assert.Equal(KodakDatabase.Key("LE GOFF"), KodakDatabase.Key("Lé-Goff"));
    }
}
