// Stand-in for the tax administration's SDK: the client that talks JSON over HTTP to the tax server.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using TaxCollectData.Library.Dto;
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Properties;
using TaxCollectData.Library.Dto.Transfer;

namespace TaxCollectData.Library.Business;

public class TaxApiService
{
    public static TaxApiService Instance { get; } = new();
    public TaxApis TaxApis { get; private set; }
    public TaxIdGenerator TaxIdGenerator { get; } = new();

    public void Init(string clientId, SignatoryConfig signatoryConfig, NormalProperties properties, string apiUrl)
    {
        // The signatory config and properties are ignored here, so nothing sent is signed; the tax
        // administration's SDK uses the signatory's private key to sign its requests and invoices.
        TaxApis = new TaxApis(clientId, new HttpClient { BaseAddress = new Uri(apiUrl) });
    }
}

public class TaxApis
{
    private readonly string _clientId;
    private readonly HttpClient _client;
    private TokenModel _token;

    public TaxApis(string clientId, HttpClient client)
    {
        _clientId = clientId;
        _client = client;
    }

    public ServerInformationModel GetServerInformation()
    {
        return _client.GetFromJsonAsync<ServerInformationModel>("server-information").Result;
    }

    // Null when the server refuses a token.
    public TokenModel RequestToken()
    {
        var response = Post("token", new { username = _clientId }, null);
        return _token = response.IsSuccessStatusCode ? Read<TokenModel>(response) : null;
    }

    public HttpResponse<AsyncResponseModel> SendInvoices(List<InvoiceDto> invoices, Dictionary<string, string> headers)
    {
        return new(Read<AsyncResponseModel>(Post("invoices", invoices, headers).EnsureSuccessStatusCode()));
    }

    public List<InquiryResultModel> InquiryByUidAndFiscalId(List<UidAndFiscalId> uidAndFiscalIds)
    {
        return Read<List<InquiryResultModel>>(Post("inquiry", uidAndFiscalIds, null).EnsureSuccessStatusCode());
    }

    private HttpResponseMessage Post(string path, object value, Dictionary<string, string> headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(value) };
        if (_token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token.Token);
        foreach (var header in headers ?? new())
            request.Headers.Add(header.Key, header.Value);
        return _client.Send(request);
    }

    private static T Read<T>(HttpResponseMessage response)
    {
        return response.Content.ReadFromJsonAsync<T>().Result;
    }
}

// The 22-character tax id: memory id, days since 1970 (5 hex), serial (10 hex), Verhoeff check digit.
public class TaxIdGenerator
{
    private const string Multiplication = "0123456789123406789523401789563401289567401239567859876043216598710432765982104387659321049876543210";
    private const string Permutation = "1576283094";
    private const string Inverse = "0432156789";

    public string GenerateTaxId(string memoryId, long serial, DateTime date)
    {
        int days = (int)(date - DateTime.UnixEpoch).TotalDays;
        string digits = string.Concat(memoryId.Select(c => char.IsDigit(c) ? c.ToString() : ((int)c).ToString()))
            + days.ToString("D6") + serial.ToString("D12");
        return (memoryId + days.ToString("X5") + serial.ToString("X10") + CheckDigit(digits)).ToUpper();
    }

    // Verhoeff over the digits from the right, each permuted (i + 1) % 8 times by its place.
    private static int CheckDigit(string digits)
    {
        int check = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            int digit = digits[digits.Length - 1 - i] - '0';
            for (int n = 0; n < (i + 1) % 8; n++)
                digit = Permutation[digit] - '0';
            check = Multiplication[check * 10 + digit] - '0';
        }
        return Inverse[check] - '0';
    }
}
