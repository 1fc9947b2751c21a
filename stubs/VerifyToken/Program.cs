// Stand-in du service de vérification des jetons du site (un service de connexion, non
// reconstruit ici) : répond 200 à un GET portant « Authorization: Bearer T » quand T est un des
// jetons donnés sur la ligne de commande, 401 sinon.
//
//   dotnet run --project stubs/VerifyToken -- http://127.0.0.1:8780/ jeton-demo [autre-jeton …]
using System.Net;

namespace VerifyToken;

public static class Program
{
    public static async Task Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage : VerifyToken <préfixe http://127.0.0.1:PORT/> [jeton …]");
            return;
        }
        using var ecoute = new HttpListener();
        ecoute.Prefixes.Add(args[0]);
        ecoute.Start();
        Console.WriteLine("Vérification des jetons sur " + args[0]);
        await Servir(ecoute, args.Skip(1).ToHashSet());
    }

    public static async Task Servir(HttpListener ecoute, IReadOnlySet<string> jetons)
    {
        while (ecoute.IsListening)
        {
            HttpListenerContext requete = await ecoute.GetContextAsync();
            string entete = requete.Request.Headers["Authorization"] ?? "";
            bool valide = requete.Request.HttpMethod == "GET" && entete.StartsWith("Bearer ", StringComparison.Ordinal)
                          && jetons.Contains(entete["Bearer ".Length..]);
            requete.Response.StatusCode = valide ? 200 : 401;
            requete.Response.Close();
        }
    }
}
