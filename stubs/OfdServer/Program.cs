// Stand-in for the HTTP APIs of the three fiscal data operators (Taxcom, Kontur OFD, Platforma
// OFD), which cannot be reached from here. It answers on loopback from a JSON data file
// (sample-data.json beside it, or the file named by --DataFile), checks the credentials of its
// appsettings.json, issues session tokens at login and answers 401 to a token it did not issue.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;

namespace OfdServer;

public static class OfdServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var settings = app.Configuration;
        var dataFile = settings["DataFile"]!;
        var data = JsonNode.Parse(File.ReadAllText(File.Exists(dataFile) ? dataFile : Path.Combine(AppContext.BaseDirectory, dataFile)))!;

        // Taxcom: Login gives a Session-Token; documents are listed by drive and shift, page by page
        var taxcomTokens = new ConcurrentDictionary<string, bool>();
        var taxcomDocuments = data["taxcom"]!.AsArray();
        var taxcom = app.MapGroup("/taxcom/API/v2");
        taxcom.MapPost("/Login", (HttpRequest request, TaxcomLogin body) =>
            request.Headers["Integrator-ID"] == settings["Taxcom:IntegratorId"] &&
            body.Login == settings["Taxcom:Login"] && body.Password == settings["Taxcom:Password"]
                ? Results.Ok(new { sessionToken = NewToken(taxcomTokens) })
                : Results.Unauthorized());
        taxcom.MapGet("/DocumentList", (HttpRequest request, string fn, int shift, int pn, int? ps) =>
        {
            // Tokens stay valid for as long as this server runs, unlike Taxcom's sessions, which
            // expire. A 401 therefore comes only for a token this process never issued.
            if (!taxcomTokens.ContainsKey(request.Headers["Session-Token"].ToString()))
                return Results.Unauthorized();
            var ofDrive = taxcomDocuments.Where(d => (string?)d!["list"]!["fnFactoryNumber"] == fn).ToList();
            var ofShift = ofDrive.Where(d => (int)d!["list"]!["shiftNumber"]! == shift).ToList();
            if (ofShift.Count == 0)
                return Results.NotFound(new { commonDescription = $"Смена {shift} не найдена" });
            var pageSize = ps ?? 1000;
            var page = ofShift.Skip((pn - 1) * pageSize).Take(pageSize).Select(d => d!["list"]!.DeepClone()).ToList();
            return Results.Ok(new
            {
                reportDate = DateTime.Now.ToString("s"),
                counts = new { recordCount = ofDrive.Count, recordFilteredCount = ofShift.Count, recordInResponceCount = page.Count },
                records = page
            });
        });
        taxcom.MapGet("/DocumentInfo", (HttpRequest request, string fn, int fd) =>
        {
            if (!taxcomTokens.ContainsKey(request.Headers["Session-Token"].ToString()))
                return Results.Unauthorized();
            var document = taxcomDocuments.FirstOrDefault(d =>
                (string?)d!["list"]!["fnFactoryNumber"] == fn && (int)d["list"]!["fdNumber"]! == fd);
            // documentType is always "receipt" here, whereas the service names the actual kind of
            // fiscal document.
            return document?["document"] == null
                ? Results.NotFound()
                : Results.Ok(new { reportDate = DateTime.Now.ToString("s"), documentType = "receipt", document = document["document"]!.DeepClone() });
        });

        // Kontur OFD: a sid for login and password, then the API key and the sid on every call
        var konturSids = new ConcurrentDictionary<string, bool>();
        app.MapPost("/kontur-auth/auth/authenticate-by-pass", async (HttpRequest request, string login) =>
        {
            var password = await new StreamReader(request.Body).ReadToEndAsync();
            return login == settings["Kontur:Login"] && password == settings["Kontur:Password"]
                ? Results.Ok(new Dictionary<string, string> { ["Sid"] = NewToken(konturSids), ["RefreshToken"] = Guid.NewGuid().ToString("N") })
                : Results.Unauthorized();
        });
        IResult? KonturRefusal(HttpRequest request)
        {
            if (request.Headers["X-Kontur-Ofd-ApiKey"] != settings["Kontur:ApiKey"])
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var sid = request.Headers.Authorization.ToString();
            return sid.StartsWith("auth.sid ") && konturSids.ContainsKey(sid["auth.sid ".Length..]) ? null : Results.Unauthorized();
        }
        app.MapGet("/kontur/v2/organizations", (HttpRequest request) =>
            KonturRefusal(request) ?? Results.Ok(data["kontur"]!["organizations"]!.DeepClone()));
        app.MapGet("/kontur/v2/organizations/{organizationId}/cashboxes/{kktRegId}/documents", (HttpRequest request, string organizationId, string kktRegId, string date) =>
            KonturRefusal(request) ?? Results.Ok(data["kontur"]!["receipts"]!.AsArray()
                .Where(r => (string?)r!["organizationId"] == organizationId &&
                            (string?)r["receipt"]!["kktRegId"] == kktRegId &&
                            ((string)r["receipt"]!["dateTime"]!).StartsWith(date + "T"))
                .Select(r => new { receipt = r!["receipt"]!.DeepClone() })
                .ToList()));

        // Platforma OFD: the Token header; receipts of one register whose receiptDate lies in the range
        var platformaReceipts = data["platforma"]!.AsArray();
        List<JsonNode> InRange(string dateFrom, string dateTo, string kktRegId)
        {
            var (from, to) = (ParseDate(dateFrom, "yyyy-MM-dd HH:mm:ss"), ParseDate(dateTo, "yyyy-MM-dd HH:mm:ss"));
            return platformaReceipts.Where(e =>
            {
                var receipt = e!["receipt"]!;
                var date = ParseDate((string)receipt["receiptDate"]!, "yyyy.MM.dd HH:mm:ss.fff");
                return (string?)receipt["kktRegId"] == kktRegId && date >= from && date <= to;
            }).ToList()!;
        }
        var platforma = app.MapGroup("/platforma").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["Token"] == settings["Platforma:Token"] ? await next(context) : Results.Unauthorized());
        platforma.MapGet("/receipts", (string dateFrom, string dateTo, string kktRegId) =>
            Results.Ok(new { receipts = InRange(dateFrom, dateTo, kktRegId).Select(e => e["receipt"]!.DeepClone()).ToList() }));
        platforma.MapGet("/receipts/status", (string dateFrom, string dateTo, string kktRegId) =>
            Results.Ok(new
            {
                statusAggregates = InRange(dateFrom, dateTo, kktRegId).Select(e => new
                {
                    status = (string?)e["status"],
                    document = ReceiptHeader(e["receipt"]!),
                    messages = e["messages"]?.DeepClone() ?? new JsonArray()
                }).ToList()
            }));

        return app;
    }

    private record TaxcomLogin(string Login, string Password);

    private static string NewToken(ConcurrentDictionary<string, bool> tokens)
    {
        var token = Guid.NewGuid().ToString("N");
        tokens[token] = true;
        return token;
    }

    private static DateTime ParseDate(string value, string format) =>
        DateTime.ParseExact(value, format, CultureInfo.InvariantCulture);

    /// <summary>The header of a receipt as the status list gives it.</summary>
    private static JsonObject ReceiptHeader(JsonNode receipt)
    {
        JsonNode? Copy(string name) => receipt[name]?.DeepClone();
        return new JsonObject
        {
            ["rqId"] = Copy("requestNumber"),
            ["code"] = Copy("receiptCode"),
            ["fiscalDocumentFormatVer"] = Copy("fiscalDocumentFormatVer"),
            ["userInn"] = Copy("userInn"),
            ["userName"] = Copy("user"),
            ["kktRegId"] = Copy("kktRegId"),
            ["retailPlace"] = Copy("retailPlace"),
            ["retailPlaceAddress"] = Copy("retailPlaceAddress"),
            ["isoDateTime"] = ParseDate((string)receipt["receiptDate"]!, "yyyy.MM.dd HH:mm:ss.fff").ToString("s"),
            ["fiscalDriveNumber"] = Copy("fiscalDriveNumber"),
            ["fiscalDocumentNumber"] = Copy("fiscalDocumentNumber"),
            ["fiscalSign"] = Copy("fiscalSign")
        };
    }
}
