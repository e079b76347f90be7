// Stand-in for the KSeF API (v1), the service KsefClient talks to, which can't be reached from here.
// It keeps its state in memory and does the service's work on what it is sent:
//   dotnet run --project stubs/KsefStub -- --urls http://127.0.0.1:5080 --nip 1111111111 --token SECRET --public-key ksef-public.pem
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

var app = WebApplication.Create(args);
string nip = app.Configuration["nip"] ?? throw new ArgumentException("--nip is required");
string authorisationToken = app.Configuration["token"] ?? throw new ArgumentException("--token is required");
using RSA rsa = RSA.Create(2048);
File.WriteAllText(app.Configuration["public-key"] ?? throw new ArgumentException("--public-key is required"), rsa.ExportSubjectPublicKeyInfoPem());

XNamespace types = "http://ksef.mf.gov.pl/schema/gtw/svc/online/types/2021/10/01/0001";
XNamespace commonTypes = "http://ksef.mf.gov.pl/schema/gtw/svc/types/2021/10/01/0001";
var challenges = new ConcurrentDictionary<string, (string Nip, long UnixMilliseconds)>();
var sessions = new ConcurrentDictionary<string, Session>();

string Timestamp(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
string Now() => Timestamp(DateTimeOffset.UtcNow);
string NewReference(string kind) =>
    $"{DateTime.UtcNow:yyyyMMdd}-{kind}-{RandomNumberGenerator.GetHexString(10)}-{RandomNumberGenerator.GetHexString(10)}-{RandomNumberGenerator.GetHexString(2)}";
Session? SessionOf(HttpRequest request) => sessions.GetValueOrDefault(request.Headers["SessionToken"].ToString());

IResult Refuse(HttpContext context, int status, int code, string description, string? referenceNumber = null) =>
    Results.Json(new
    {
        exception = new
        {
            serviceCtx = "srvKSEF",
            serviceCode = NewReference("EX"),
            serviceName = context.Request.Path.Value,
            timestamp = Now(),
            referenceNumber,
            exceptionDetailList = new[] { new { exceptionCode = code, exceptionDescription = description } }
        }
    }, statusCode: status);

var api = app.MapGroup("/api");

api.MapPost("online/Session/AuthorisationChallenge", async (HttpContext context) =>
{
    JsonNode? identifier = (await JsonNode.ParseAsync(context.Request.Body))?["contextIdentifier"];
    string? requestNip = (string?)identifier?["identifier"];
    if ((string?)identifier?["type"] != "onip" || string.IsNullOrEmpty(requestNip))
        return Refuse(context, 400, 21101, "Nieprawidłowy identyfikator kontekstu, oczekiwany typ onip z numerem NIP.");

    var time = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    string challenge = NewReference("CR");
    challenges[challenge] = (requestNip, time.ToUnixTimeMilliseconds());
    return Results.Json(new { timestamp = Timestamp(time), challenge }, statusCode: 201);
});

api.MapPost("online/Session/InitToken", async (HttpContext context) =>
{
    XDocument request;
    try { request = XDocument.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()); }
    catch (XmlException ex) { return Refuse(context, 400, 21102, "Nieprawidłowy dokument żądania: " + ex.Message); }
    string challenge = request.Descendants(types + "Challenge").FirstOrDefault()?.Value ?? "";
    string? requestNip = request.Descendants(commonTypes + "Identifier").FirstOrDefault()?.Value;
    if (!challenges.TryRemove(challenge, out var issued))
        return Refuse(context, 400, 21103, "Nieznane lub już użyte wyzwanie autoryzacyjne.");

    string decrypted;
    try { decrypted = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(request.Descendants(types + "Token").FirstOrDefault()?.Value ?? ""), RSAEncryptionPadding.Pkcs1)); }
    catch (Exception ex) when (ex is CryptographicException or FormatException) { decrypted = ""; }
    if (requestNip != issued.Nip || requestNip != nip || decrypted != $"{authorisationToken}|{issued.UnixMilliseconds}")
        return Refuse(context, 401, 21104, "Uwierzytelnienie nie powiodło się: nieprawidłowy token lub NIP.");

    var session = new Session(requestNip, NewReference("SE"));
    string token = RandomNumberGenerator.GetHexString(64);
    sessions[token] = session;
    return Results.Json(new
    {
        timestamp = Now(),
        referenceNumber = session.ReferenceNumber,
        sessionToken = new { token, context = new { contextIdentifier = new { type = "onip", identifier = requestNip } } }
    }, statusCode: 201);
});

api.MapPut("online/Invoice/Send", async (HttpContext context) =>
{
    if (SessionOf(context.Request) is not { Open: true } session)
        return Refuse(context, 401, 21105, "Brak aktywnej sesji dla podanego tokena sesyjnego.");
    JsonNode request = (await JsonNode.ParseAsync(context.Request.Body))!;
    byte[] body = Convert.FromBase64String((string)request["invoicePayload"]!["invoiceBody"]!);
    string hash = Convert.ToBase64String(SHA256.HashData(body));
    if (body.Length != (long)request["invoiceHash"]!["fileSize"]! || hash != (string?)request["invoiceHash"]!["hashSHA"]!["value"])
        return Refuse(context, 400, 21106, "Skrót lub rozmiar dokumentu nie zgadza się z jego treścią.", session.ReferenceNumber);

    string? invoiceNumber = null, error = null;
    // Only checks that the XML is well formed; KSeF itself also validates the invoice against its
    // schema.
    try { invoiceNumber = XDocument.Load(new MemoryStream(body)).Descendants().FirstOrDefault(e => e.Name.LocalName == "P_2")?.Value; }
    catch (XmlException ex) { error = ex.Message; }
    var invoice = new Invoice(NewReference("EE"), hash, error == null ? $"{session.Nip}-{DateTime.UtcNow:yyyyMMdd}-{RandomNumberGenerator.GetHexString(12)}-{RandomNumberGenerator.GetHexString(2)}" : null,
        invoiceNumber, error, Now());
    session.Invoices.Add(invoice);
    return Results.Json(new
    {
        elementReferenceNumber = invoice.ElementReferenceNumber,
        processingCode = 100,
        processingDescription = "Rozpoczęto przetwarzanie dokumentu.",
        referenceNumber = session.ReferenceNumber,
        timestamp = Now()
    }, statusCode: 202);
});

api.MapGet("online/Invoice/Status/{elementReferenceNumber}", (HttpContext context, string elementReferenceNumber) =>
{
    Session? session = SessionOf(context.Request);
    Invoice? invoice = session?.Invoices.Find(i => i.ElementReferenceNumber == elementReferenceNumber);
    if (session == null || invoice == null)
        return Refuse(context, 404, 21107, "Nie znaleziono dokumentu o podanym numerze referencyjnym w tej sesji.", elementReferenceNumber);
    if (invoice.Error != null)
        return Refuse(context, 400, 21108, "Błąd weryfikacji dokumentu XML: " + invoice.Error, session.ReferenceNumber);
    return Results.Json(new
    {
        elementReferenceNumber,
        invoiceStatus = new { invoiceNumber = invoice.InvoiceNumber, ksefReferenceNumber = invoice.KsefNumber, acquisitionTimestamp = invoice.AcquisitionTimestamp },
        processingCode = 200,
        processingDescription = "Dokument został przetworzony poprawnie.",
        referenceNumber = session.ReferenceNumber,
        timestamp = Now()
    });
});

api.MapGet("online/Session/Terminate", (HttpContext context) =>
{
    if (SessionOf(context.Request) is not { Open: true } session)
        return Refuse(context, 401, 21105, "Brak aktywnej sesji dla podanego tokena sesyjnego.");
    session.Open = false;
    return Results.Json(new { processingCode = 200, processingDescription = "Sesja interaktywna została zakończona.", referenceNumber = session.ReferenceNumber, timestamp = Now() });
});

api.MapGet("common/Status/{referenceNumber}", (HttpContext context, string referenceNumber) =>
{
    Session? session = sessions.Values.FirstOrDefault(s => s.ReferenceNumber == referenceNumber);
    if (session == null)
        return Refuse(context, 404, 21109, "Nie znaleziono sesji o podanym numerze referencyjnym.", referenceNumber);
    if (session.Open)
        return Results.Json(new { processingCode = 310, processingDescription = "Sesja interaktywna jest w toku.", referenceNumber, timestamp = Now() });

    var upo = new XElement("Potwierdzenie",
        new XElement("Nip", session.Nip),
        new XElement("NumerReferencyjnySesji", referenceNumber),
        session.Invoices.Where(i => i.KsefNumber != null).Select(i => new XElement("Dokument",
            new XElement("NumerReferencyjny", i.ElementReferenceNumber),
            new XElement("NumerKSeFDokumentu", i.KsefNumber),
            new XElement("SkrotDokumentu", i.Hash))));
    return Results.Json(new
    {
        processingCode = 200,
        processingDescription = "Sesja przetworzona, wystawiono UPO.",
        referenceNumber,
        timestamp = Now(),
        upo = Convert.ToBase64String(Encoding.UTF8.GetBytes(upo.ToString()))
    });
});

app.Run();

// A session opened by InitToken, and the invoices sent in it.
record Session(string Nip, string ReferenceNumber)
{
    public bool Open { get; set; } = true;
    public List<Invoice> Invoices { get; } = new();
}

record Invoice(string ElementReferenceNumber, string Hash, string? KsefNumber, string? InvoiceNumber, string? Error, string AcquisitionTimestamp);
