/*
 * Exercises automatic detection of an imaging program and its patient database from desktop
 * shortcuts, along with the helpers it relies on. These are shortcut reading, the catalogue of
 * known executables, and locating a Kodak database beside the executable or through a settings
 * file. They also include a depth-limited folder search and a time-limited call. Fixtures are
 * built in folders supplied by Banc.
 */
using System.Text.Json.Nodes;
using IxraTec;
using Xunit;

namespace Bridge.Tests;

/// <summary>Job 8 : détection de Kodak et de sa base, et les recherches sur lesquelles elle repose.</summary>
public class DetectionTests
{
    [Fact]
    public void RienDeConfigure_KodakEtSaBaseTrouvesParUnRaccourci_Enregistres()
    {
        // Clears leftover shortcuts so that only the one created below can drive detection.
        Banc.ViderBureau();
        string kodak = Banc.Kodak(), exe = Path.Combine(kodak, "TW.exe");
        Banc.Raccourci(Path.Combine(Banc.Bureau, "Kodak Dental Imaging.lnk"), exe);
        AgentConfig config = Banc.Config();

        // True means something was detected and saved; the saved rvg block is then read back from
        // the user configuration file.
        Assert.True(config.TryAutoDetectIfNotConfigured(marge: true));
        JsonNode rvg = JsonNode.Parse(File.ReadAllText(config.UserConfigPath))!["rvg"]!;
        Assert.Equal(("kodak", exe, kodak), ((string?)rvg["type"], (string?)rvg["exePath"], (string?)rvg["databaseDir"]));
        Assert.Equal($"Kodak trouvé dans l'installation ({exe}), base patients dans l'installation ({kodak}).", config.DerniereDetection);
    }

    [Fact]
    public void KodakConfigureSansBase_LaBaseEstCompletee()
    {
        string kodak = Banc.Kodak();
        AgentConfig config = Banc.Config(utilisateur: new JsonObject
        {
            ["rvg"] = new JsonObject { ["type"] = "kodak", ["exePath"] = Path.Combine(kodak, "TW.exe") },
        }.ToJsonString());
        Assert.True(config.TryDetectMissingDatabaseDir(marge: true));
        Assert.Equal(kodak, config.RvgDatabaseDir);
        // A second call returns false because databaseDir is now set, so this detection only fills
        // a missing value.
        Assert.False(config.TryDetectMissingDatabaseDir(marge: true));
    }

    [Fact]
    public void Raccourcis_CibleLocaleEtReseauLues_FichierIllisiblePasse()
    {
        Banc.ViderBureau();
        Banc.Raccourci(Path.Combine(Banc.Bureau, "Local.lnk"), "/opt/imagerie/QuickVision.exe");
        // A network shortcut has no local target, only a share and a relative path, which Lister
        // joins with a backslash.
        Banc.Raccourci(Path.Combine(Banc.Bureau, "Reseau.lnk"), null, @"\\serveur\partage", @"Imagerie\Romexis.exe");
        // A .lnk file with invalid content must be skipped rather than make Lister throw, so only
        // two entries come back.
        File.WriteAllText(Path.Combine(Banc.Bureau, "Abime.lnk"), "pas un raccourci");
        // Sorted by name because the order of Lister's results is not part of the contract tested
        // here.
        Assert.Equal(
            [new("Local", "/opt/imagerie/QuickVision.exe"), new("Reseau", @"\\serveur\partage\Imagerie\Romexis.exe")],
            Raccourcis.Lister().OrderBy(r => r.Nom));
    }

    [Fact]
    public void Catalogue_ExeReconnu_RaccourcisDeProgrammeTries()
    {
        // An upper-case ROMEXIS.EXE still maps to planmeca, while TW.exe under an unrelated folder
        // maps to no catalogue entry.
        Assert.Equal("planmeca", LogicielsImagerie.DeLExe("/opt/Planmeca/ROMEXIS.EXE")?.Cle);
        Assert.Null(LogicielsImagerie.DeLExe("/opt/Autre/TW.exe"));
        Assert.True(LogicielsImagerie.EstRaccourciDeProgramme(new("VixWin", "/opt/Gendex/VixWin.exe")));
        // Uninstallers, setup programs and non-executable targets are filtered out; a plain
        // program .exe is kept.
        Assert.False(LogicielsImagerie.EstRaccourciDeProgramme(new("Désinstaller VixWin", "/opt/Gendex/unins000.exe")));
        Assert.False(LogicielsImagerie.EstRaccourciDeProgramme(new("Setup", "/opt/Gendex/Setup.exe")));
        Assert.False(LogicielsImagerie.EstRaccourciDeProgramme(new("Manuel", "/opt/Gendex/Manuel.pdf")));
    }

    [Fact]
    public void Detecter_LogicielDuCatalogueParUnRaccourci_SelonLeFiltre()
    {
        Banc.ViderBureau();
        string dossier = Banc.Kodak(), exe = Path.Combine(dossier, "QuickVision.exe");
        // Renaming TW.exe to QuickVision.exe turns the Kodak fixture into an owandy installation.
        File.Move(Path.Combine(dossier, "TW.exe"), exe);
        Banc.Raccourci(Path.Combine(Banc.Bureau, "Radios.lnk"), exe);
        // The predicate limits which catalogue entries are tried: owandy is found through the
        // Radios shortcut, sidexis finds nothing.
        Assert.Equal(("owandy", exe), LogicielsImagerie.Detecter(l => l.Cle == "owandy") is { } t ? (t.logiciel.Cle, t.exe) : default);
        Assert.Null(LogicielsImagerie.Detecter(l => l.Cle == "sidexis"));
    }

    [Fact]
    public void BaseKodak_ACoteDeLExe_OuParUnFichierDeReglages()
    {
        string kodak = Banc.Kodak();
        // With no settings folders given, the database is found in the executable's own folder.
        Assert.Equal(kodak, BaseKodakCabinet.DepuisInstallation(Path.Combine(kodak, "TW.exe"), []));

        string installation = Banc.Dossier(), reglages = Banc.Dossier();
        // The executable is placed in an unrelated folder, so only this ini file can lead back to
        // the database. Its Chemin names the DBF file, and the expected result is that file's
        // directory.
        File.WriteAllText(Path.Combine(reglages, "imagerie.ini"), $"[Base]\r\nChemin={Path.Combine(kodak, "PATIENTS.DBF")}\r\n");
        Assert.Equal(kodak, BaseKodakCabinet.DepuisInstallation(Path.Combine(installation, "bin", "TW.exe"), [reglages]));
    }

    [Fact]
    public void DossierAvec_OrdreDesCandidats_ProfondeurBornee()
    {
        string a = Banc.Dossier(), b = Banc.Dossier();
        Directory.CreateDirectory(Path.Combine(a, "x", "y"));
        File.WriteAllText(Path.Combine(a, "x", "y", "F.DBF"), "");
        File.WriteAllText(Path.Combine(b, "F.DBF"), "");
        // At depth 2 the nested file in a is found first because a is listed before b. At depth 1,
        // a's file lies two levels down and is out of reach, so b wins.
        Assert.Equal(Path.Combine(a, "x", "y"), RechercheCabinet.DossierAvec("F.DBF", [a, b], 2));
        Assert.Equal(b, RechercheCabinet.DossierAvec("F.DBF", [a, b], 1));
        // A missing candidate folder is passed over without error, and with nothing found the
        // result is null.
        Assert.Null(RechercheCabinet.DossierAvec("F.DBF", [a, Path.Combine(b, "absent")], 1));
    }

    [Fact]
    public void Borne_FauxApresLeDelaiOuSurException()
    {
        // A null limit means no time limit. A delegate slower than the limit, or one that throws,
        // yields false instead of blocking or propagating.
        Assert.True(RechercheCabinet.Borne(() => true, null));
        Assert.False(RechercheCabinet.Borne(() => { Thread.Sleep(2000); return true; }, TimeSpan.FromMilliseconds(100)));
        Assert.False(RechercheCabinet.Borne(() => throw new IOException(), null));
    }
}
