/*
 * Checks browser access to the agent. The CORS preflight answers 204 with allow-origin and
 * private-network headers for Banc.Origine, and 403 for another origin. A WebSocket session
 * refuses openRvg before hello, accepts hello with a valid token and reports unknown types. A
 * rejected or unverifiable token gets an error and then a close. A WebSocket upgrade from a
 * foreign origin fails with 403.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using IxraTec;
using Xunit;

namespace Bridge.Tests;

/// <summary>Jobs 3 et 4 : préflight du navigateur et session du site.</summary>
public class SiteTests
{
    [Fact]
    public async Task Preflight_OrigineAutorisee204_Autre403()
    {
        using Agent agent = await Banc.Demarrer();
        using var http = new HttpClient();
        var ok = new HttpRequestMessage(HttpMethod.Options, agent.Base + "/");
        ok.Headers.Add("Origin", Banc.Origine);
        HttpResponseMessage r = await http.SendAsync(ok);
        Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
        Assert.Equal(Banc.Origine, r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // This header allows a public page to reach a private or loopback address under the
        // Private Network Access preflight.
        Assert.Equal("true", r.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

        var autre = new HttpRequestMessage(HttpMethod.Options, agent.Base + "/");
        autre.Headers.Add("Origin", "http://ailleurs.test");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(autre)).StatusCode);
    }

    [Fact]
    public async Task Session_HelloAvecBonJeton_Welcome_AvantHelloRefus_TypeInconnu()
    {
        using Agent agent = await Banc.Demarrer();
        using Site site = await agent.Site();
        JsonNode avant = await site.Demander(new() { ["type"] = "openRvg", ["requestId"] = "1" });
        Assert.Equal("not_authenticated", (string?)avant["code"]);

        JsonNode bienvenue = await site.Demander(new() { ["type"] = "hello", ["token"] = Banc.BonJeton });
        Assert.Equal("welcome", (string?)bienvenue["type"]);
        // welcome carries the agent state, including its listening port.
        Assert.Equal(agent.Port, (int)bienvenue["etat"]!["port"]!);

        Assert.Equal("unknown_type", (string?)(await site.Demander(new() { ["type"] = "bizarre" }))["code"]);
    }

    [Theory]
    [InlineData(true, "invalid_token")]
    [InlineData(false, "not_authenticated")]
    public async Task Session_JetonRefuseOuVerificationInjoignable_ErreurEtFermeture(bool verificationJoignable, string code)
    {
        // Null keeps Banc's verification endpoint, which rejects "faux" as invalid_token. A free
        // port with nothing listening makes verification fail, which is reported as
        // not_authenticated.
        string? verification = verificationJoignable ? null : $"http://127.0.0.1:{Banc.PortLibre()}/verify-token";
        using Agent agent = await Banc.Demarrer(verification: verification);
        using Site site = await agent.Site();
        Assert.Equal(code, (string?)(await site.Demander(new() { ["type"] = "hello", ["token"] = "faux" }))["code"]);
        // A null from Recevoir shows the agent closed the socket after sending the error.
        Assert.Null(await site.Recevoir());
    }

    [Fact]
    public async Task Session_OrigineNonAutorisee_403()
    {
        using Agent agent = await Banc.Demarrer();
        // The upgrade from a foreign origin is refused, surfacing as a WebSocketException whose
        // message mentions 403.
        var e = await Assert.ThrowsAsync<WebSocketException>(() => agent.Site("http://ailleurs.test"));
        Assert.Contains("403", e.Message);
    }
}
