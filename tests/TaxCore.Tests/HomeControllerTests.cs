using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using TaxCore.Controllers;
using Xunit;

namespace TaxCore.Tests;

// The tax server stand-in on a free loopback port, started before the app.
public class TaxServerFixture
{
    public readonly string SiteAddress;

    public TaxServerFixture()
    {
        // Port 0 lets the OS pick a free port, and the listener stops at once so the server can
        // bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        SiteAddress = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The entry point blocks in app.Run, so it runs on a pool thread, and the constructor goes
        // on to poll.
        Task.Run(() => Assembly.Load("TaxServer").EntryPoint.Invoke(null, [new[] { "--urls", SiteAddress }]));
        using var client = new HttpClient();
        // Polls up to 100 times, 100 ms apart (about 10 s). ContinueWith turns a refused
        // connection into false instead of an exception. If the server never answers, the
        // constructor still returns and the tests fail later.
        for (int i = 0; i < 100 && !client.GetAsync(SiteAddress + "/req/api/server-information").ContinueWith(t => t.IsCompletedSuccessfully).Result; i++)
            Thread.Sleep(100);
    }
}

/// <summary>
/// Class fixtures give every test in this class one shared tax server and one shared in-memory
/// site.
/// </summary>
public class HomeControllerTests : IClassFixture<TaxServerFixture>, IClassFixture<WebApplicationFactory<HomeController>>
{
    private readonly string _siteAddress;
    private readonly HttpClient _client;

    public HomeControllerTests(TaxServerFixture server, WebApplicationFactory<HomeController> app)
    {
        _siteAddress = server.SiteAddress;
        _client = app.CreateClient();
    }

    private async Task<JsonElement> Post(string action, JsonNode value)
    {
        var response = await _client.PostAsJsonAsync("/Home/" + action, value);
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
    }

    private JsonNode Invoice(string uniqueIdentifier)
    {
        // Reads invoice.json afresh on each call, so every caller gets its own node to edit.
        var invoice = JsonNode.Parse(File.ReadAllText("invoice.json"));
        invoice["TaxPayerSetting"]["UniqueIdentifier"] = uniqueIdentifier;
        invoice["TaxPayerSetting"]["SiteAddress"] = _siteAddress;
        return invoice;
    }

    [Fact]
    public async Task IndexShowsHomePage()
    {
        Assert.Contains("<h1>TaxCore</h1>", await _client.GetStringAsync("/"));
    }

    [Fact]
    public async Task SendAnswersStatusAndTaxIdOrErrorCodeWithoutToken()
    {
        // Fields are status, uid, reference, an empty field and the tax id. The tax id is 6 + 5 +
        // 10 + 1 = 22 characters: the memory id, hex days, hex serial and check digit.
        var parts = (await Post("Send", Invoice("A1B2C3"))).GetString().Split('#');
        Assert.Equal("SUCCESS", parts[0]);
        Assert.NotEmpty(parts[1]);
        Assert.NotEmpty(parts[2]);
        Assert.Equal("", parts[3]);
        Assert.Equal(22, parts[4].Length);
        // 1402/06/11 is 2023-09-02, day 19602 (4C92 hex) since 1970.
        Assert.StartsWith("A1B2C304C92", parts[4]);

        // A refused Send answers an object rather than a '#' string, so the code is read as a
        // property.
        var refused = await Post("Send", Invoice(""));
        Assert.Equal("101", refused.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task StatusInquiryAnswersSentInvoiceOrNotFound()
    {
        var uid = (await Post("Send", Invoice("A1B2C3"))).GetString().Split('#')[1];
        // The settings node is cloned because a JsonNode already attached to one parent cannot be
        // added to another.
        JsonNode Inquiry(string id) => new JsonObject { ["Uid"] = id, ["TaxPayerSetting"] = Invoice("A1B2C3")["TaxPayerSetting"].DeepClone() };

        var parts = (await Post("StatusInquiry", Inquiry(uid))).GetString().Split('#');
        Assert.Equal(["SUCCESS", uid], parts[..2]);
        Assert.NotEmpty(parts[2]);
        Assert.StartsWith("NOT_FOUND#", (await Post("StatusInquiry", Inquiry("unknown"))).GetString());

        // Two taxpayers' requests at the same time: each keeps its own taxpayer's token and endpoint.
        var answers = await Task.WhenAll(Enumerable.Range(0, 9).Select(i => Task.Run(() => i % 3 == 0 ? Post("StatusInquiry", Inquiry(uid)) : Post("Send", Invoice(i % 3 == 1 ? "A1B2C3" : "D4E5F6")))));
        Assert.All(answers, answer => Assert.StartsWith("SUCCESS#", answer.GetString()));
    }

    [Fact]
    public async Task PubicPrivateMakerAnswersMatchingRsa2048Keys()
    {
        var keys = await _client.GetFromJsonAsync<JsonElement>("/Home/PubicPrivateMaker");
        using var rsa = RSA.Create();
        // Importing the PKCS#8 private key lets its derived public key be compared with the one
        // answered, proving the two belong together.
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(keys.GetProperty("privateKey").GetString()), out _);
        Assert.Equal(2048, rsa.KeySize);
        Assert.Equal(keys.GetProperty("publicKey").GetString(), Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
    }
}
