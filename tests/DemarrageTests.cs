/*
 * Runs the built agent as a real child process twice, with HOME, XDG_DATA_HOME and PATH pointed at
 * temporary folders. The first instance writes its port to a file and answers HTTP. The second
 * launch must exit with code 0 and make the system open the settings page with the stored key. A
 * stub xdg-open placed first on PATH records the URL it receives instead of opening a browser.
 */
using System.Diagnostics;
using Xunit;

namespace Bridge.Tests;

/// <summary>Jobs 1 et 2 : l'agent construit, démarré comme un utilisateur le démarre (Program.Main).</summary>
public class DemarrageTests
{
    [Fact]
    public async Task Demarre_Ecoute_PuisUnSecondLancementOuvreLesReglages()
    {
        string maison = Banc.Dossier();
        string donnees = Path.Combine(maison, ".local", "share");
        Directory.CreateDirectory(donnees);
        // xdg-open de remplacement : note l'adresse que le système devait ouvrir.
        string bin = Banc.Dossier(), ouvert = Path.Combine(bin, "ouvert.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{ouvert}'\n");
        // The stub needs execute bits (here rwxr-xr-x) to be runnable by the shell.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);

        // A local function gives both launches the same isolated environment, and putting bin
        // before the inherited PATH makes the stub shadow any installed xdg-open.
        Process Lancer()
        {
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Bridge.dll"))
            { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["HOME"] = maison;
            psi.Environment["XDG_DATA_HOME"] = donnees;
            psi.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(psi)!;
        }

        using Process agent = Lancer();
        try
        {
            string portActif = Path.Combine(donnees, "IxraTec", "port-actif.txt");
            // Polls up to 300 × 100 ms, about 30 s, for the port file; if it never appears,
            // ReadAllText below throws and the test fails.
            for (int i = 0; i < 300 && !File.Exists(portActif); i++) await Task.Delay(100);
            int port = int.Parse(File.ReadAllText(portActif));
            using var http = new HttpClient();
            Assert.Equal("GalraTia Bridge 0.1.1, agent RVG actif.\n", await http.GetStringAsync($"http://127.0.0.1:{port}/"));

            using Process second = Lancer();
            // The second instance must finish within 30 s with exit code 0 rather than keep
            // running beside the first.
            Assert.True(second.WaitForExit(30000));
            Assert.Equal(0, second.ExitCode);
            // The stub writes its file asynchronously, so the recorded URL is awaited for up to 10
            // s.
            for (int i = 0; i < 100 && !File.Exists(ouvert); i++) await Task.Delay(100);
            string cle = File.ReadAllText(Path.Combine(donnees, "IxraTec", "reglages.key")).Trim();
            Assert.Equal($"http://127.0.0.1:{port}/reglages?k={cle}", File.ReadAllText(ouvert).Trim());
        }
        finally
        {
            // Kill(true) also ends the process tree, so the agent does not outlive the test even
            // when an assertion fails.
            agent.Kill(true);
        }
    }
}
