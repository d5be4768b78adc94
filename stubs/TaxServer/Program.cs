// Stand-in for the tax administration's server: tokens, invoices and inquiries, kept in memory.
using System.Collections.Concurrent;

var app = WebApplication.Create(args);
var tokens = new ConcurrentDictionary<string, string>();
var invoices = new ConcurrentDictionary<string, Kept>();
string ClientOf(HttpRequest request) => tokens.GetValueOrDefault(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

var api = app.MapGroup("/req/api");
api.MapGet("server-information", () => new { serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
api.MapPost("token", (TokenRequest body) =>
{
    if (string.IsNullOrEmpty(body.Username))
        return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = body.Username;
    // expiresIn is reported but never enforced: a token stays valid for as long as this process
    // runs.
    return Results.Ok(new { token, expiresIn = 3600 });
});
api.MapPost("invoices", (HttpRequest request, List<Invoice> body) =>
{
    var client = ClientOf(request);
    if (client == null)
        return Results.Unauthorized();
    var result = body.Select(invoice =>
    {
        var kept = new Kept(Guid.NewGuid().ToString(), Random.Shared.NextInt64(1, 10_000_000_000).ToString(), client, "SUCCESS", null);
        var lines = invoice.Body.Sum(line => line.Tsstam);
        // The invoice total against the sum of line Tsstam values is the only check; signatures
        // and other fields are not verified here.
        if (invoice.Header.Tbill != lines)
            kept = kept with { Status = "FAILED", Data = $"tbill {invoice.Header.Tbill} is not the lines' total {lines}" };
        invoices[kept.Uid] = kept;
        return new { uid = kept.Uid, referenceNumber = kept.ReferenceNumber };
    });
    return Results.Ok(new { result = result.ToList() });
});
api.MapPost("inquiry", (HttpRequest request, List<Inquiry> body) =>
{
    if (ClientOf(request) == null)
        return Results.Unauthorized();
    return Results.Ok(body.Select(inquiry => invoices.TryGetValue(inquiry.Uid ?? "", out var kept) && kept.ClientId == inquiry.FiscalId
        ? (object)new { status = kept.Status, uid = kept.Uid, referenceNumber = kept.ReferenceNumber, data = kept.Data }
        : new { status = "NOT_FOUND" }));
});
app.Run();

record TokenRequest(string Username);
record Line(decimal Tsstam);
record Header(decimal Tbill);
record Invoice(Header Header, List<Line> Body);
record Inquiry(string Uid, string FiscalId);
record Kept(string Uid, string ReferenceNumber, string ClientId, string Status, string Data);
