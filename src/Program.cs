/*
 * Starts the agent as a single instance per machine. A second launch loads the settings, takes the
 * port the running instance recorded, opens the settings page and exits with 0. The first instance
 * loads the settings, ensures the key exists, raises the thread-pool minimums and starts a
 * background detection thread. It then optionally opens the settings page and runs the HTTP server
 * until it stops, exiting with 0 or 1.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using IxraTec;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        Log.Init();

        // Drops the build-metadata part after "+"; the literal is used only when the attribute is
        // absent.
        var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.1.1";
        var ouvrirReglages = args.Any(a => a.Equals("--reglages", StringComparison.OrdinalIgnoreCase));

        // The "Global\" prefix makes the mutex visible across Windows sessions, so a launch from
        // another session also counts as a second instance.
        using var unique = new Mutex(true,
            "Global\\IxraTecAgent",
            out var premiere);
        if (!premiere)
        {
            Log.Info("Une instance de GalraTia Bridge tourne déjà — ouverture des réglages.");
            var existante = AgentConfig.Load(AppContext.BaseDirectory);
            // Uses the port recorded by the running instance so the page address points at the
            // port it really listens on.
            existante.ReprendrePortActif();
            OuvrirPageReglages(existante);
            return 0;
        }

        // Le raccourci doit rester utilisable même si la detection initiale du logiciel RVG
        // bloque : chargement, cle, reglages et serveur ne dependent plus de la detection.
        var config = AgentConfig.Load(AppContext.BaseDirectory);
        SettingsPage.GetOrCreateKey();
        ThreadPool.GetMinThreads(out var threads, out var iocp);
        // Raises both minimums to at least 32 and never lowers them.
        ThreadPool.SetMinThreads(Math.Max(threads, 32), Math.Max(iocp, 32));

        // Premiere detection des le demarrage, hors thread principal (aucun blocage du port).
        new Thread(() =>
        {
            try
            {
                // marge bypasses the two-minute throttle, so startup detection always runs.
                if (config.TryAutoDetectIfNotConfigured(marge: true))
                {
                    Log.Info("Logiciel d'imagerie detecte et branche automatiquement au demarrage.");
                }

                config.TryDetectMissingDatabaseDir(marge: true);
            }
            catch (Exception ex)
            {
                Log.Warn("Detection au demarrage impossible (" + ex.GetType().Name + ").");
            }

            // Re-essais espaces pendant 2 h : laisse a Kodak le temps de demarrer et de creer PATIENTS.DBF.
            for (var i = 0; i < 24; i++)
            {
                Thread.Sleep(TimeSpan.FromMinutes(5));
                try
                {
                    var logicielTrouve = config.TryAutoDetectIfNotConfigured(marge: true);
                    var baseTrouvee = config.TryDetectMissingDatabaseDir(marge: true);
                    if (logicielTrouve || baseTrouvee)
                    {
                        Log.Info("Nouvel essai de detection : configuration RVG completee.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Nouvel essai de detection impossible (" + ex.GetType().Name + ").");
                }
            }
        })
        { IsBackground = true, Name = "GalraTia detection" }.Start();

        if (ouvrirReglages)
        {
            // Fire-and-forget after 800 ms; the server starts without waiting for the page to
            // open.
            _ = Task.Delay(800).ContinueWith(_ => OuvrirPageReglages(config));
        }

        if (config.DevAcceptAnyToken)
            Log.Warn("devAcceptAnyToken ACTIF : jetons non vérifiés (profil DEV uniquement).");

        try
        {
            var server = new BridgeServer(config, version);
            await server.RunAsync(CancellationToken.None);
            return 0;
        }
        catch (SocketException ex)
        {
            Log.Error($"Impossible d'écouter : ports {string.Join(", ", config.PortsAEssayer())} tous indisponibles " +
                      $"(dernière erreur : {ex.Message}).");
            return 1;
        }
        catch (Exception ex)
        {
            Log.Error("Erreur fatale : " + ex);
            return 1;
        }
    }

    internal static void OuvrirPageReglages(AgentConfig config)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = SettingsPage.Url(config), UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Ouverture des reglages impossible (" + ex.GetType().Name + ").");
        }
    }
}
