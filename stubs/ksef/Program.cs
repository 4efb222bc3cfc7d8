// Stand-in for the KSeF API 2.0 (Krajowy System e-Faktur, Ministerstwo Finansów): only the endpoints that QuabeRa's
// KSeFClient calls, on 127.0.0.1. It holds its own token-encryption key pair (klucze/), the KSeF tokens issued to
// subjects (tokeny.txt) and FA(3) invoice XML files (the folder given as the first argument); the invoice metadata is
// computed from those files (Faktura.cs).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Serialization;
using System.Xml;
using KSeF;

CryptoConfig.AddAlgorithm(typeof(QuabeRa.EcdsaSha256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");

var katalogFaktur = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "faktury");
var port = args.Length > 1 ? args[1] : "18380";
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
var app = builder.Build();

using var klucz = RSA.Create();
klucz.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "klucze", "token.key.pem")));
var tokeny = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "tokeny.txt"))
    .Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(' ', 2)).ToDictionary(p => p[1], p => p[0]); // token -> NIP

var wyzwania = new ConcurrentDictionary<string, long>();     // challenge -> timestampMs
var operacje = new ConcurrentDictionary<string, Operacja>(); // referenceNumber -> uwierzytelnienie
var dostep = new ConcurrentDictionary<string, string>();     // accessToken -> NIP kontekstu

var api = app.MapGroup("/v2");

api.MapGet("/", () => new { status = "Healthy", product = "KSeF stand-in", version = "2.0", build = "stubs/ksef" });

api.MapPost("/auth/challenge", (HttpContext c) =>
{
    var teraz = DateTimeOffset.UtcNow;
    var challenge = $"{teraz:yyyyMMdd}-CR-{Hex(5)}-{Hex(5)}-{Hex(1)}";
    wyzwania[challenge] = teraz.ToUnixTimeMilliseconds();
    return new { challenge, timestamp = teraz.UtcDateTime, timestampMs = teraz.ToUnixTimeMilliseconds(), clientIp = c.Connection.RemoteIpAddress?.ToString() };
});

// Token KSeF: "{token}|{timestampMs}" zaszyfrowany RSA-OAEP-SHA256 kluczem publicznym z certyfikatu stand-inu
api.MapPost("/auth/ksef-token", (ZadanieTokenu z) =>
{
    string? nip = null, blad = null;
    if (!ZuzyjWyzwanie(z.Challenge, out var ts))
        blad = "Nieprawidłowe lub wygasłe wyzwanie autoryzacyjne.";
    else
    {
        try
        {
            var tekst = Encoding.UTF8.GetString(klucz.Decrypt(Convert.FromBase64String(z.EncryptedToken ?? ""), RSAEncryptionPadding.OaepSHA256));
            var i = tekst.LastIndexOf('|');
            if (i < 0 || !tokeny.TryGetValue(tekst[..i], out nip))
                blad = "Nieprawidłowy token.";
            else if (tekst[(i + 1)..] != ts.ToString())
                blad = "Nieprawidłowy znacznik czasu w tokenie.";
            else if (nip != z.ContextIdentifier?.Value)
                blad = $"Token nie uprawnia do kontekstu {z.ContextIdentifier?.Value}.";
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            blad = "Nie udało się odszyfrować tokenu.";
        }
    }
    // Authentication finishes before this reply: the operation is stored at once with code 200 or
    // the failure code. KSeF processes it asynchronously, so a status query there may first report
    // it as still in progress.
    return Results.Json(Rozpocznij(nip, blad, 450, "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu"), statusCode: 202);
});

// Podpis XAdES dokumentu AuthTokenRequest certyfikatem, którego podmiot zawiera NIP kontekstu
api.MapPost("/auth/xades-signature", async (HttpRequest r) =>
{
    var doc = new XmlDocument { PreserveWhitespace = true };
    try { doc.LoadXml(await new StreamReader(r.Body).ReadToEndAsync()); }
    catch (XmlException e) { return Blad(400, 21001, "Nieczytelna treść: " + e.Message); }
    var ns = new XmlNamespaceManager(doc.NameTable);
    ns.AddNamespace("a", "http://ksef.mf.gov.pl/auth/token/2.0");
    ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
    var nip = doc.SelectSingleNode("/a:AuthTokenRequest/a:ContextIdentifier/*", ns)?.InnerText ?? "";
    string? blad = null;
    if (!ZuzyjWyzwanie(doc.SelectSingleNode("/a:AuthTokenRequest/a:Challenge", ns)?.InnerText, out _))
        blad = "Nieprawidłowe lub wygasłe wyzwanie autoryzacyjne.";
    else
    {
        var podpis = new SignedXml(doc);
        X509Certificate2? cert = null;
        bool poprawny;
        try
        {
            podpis.LoadXml((XmlElement)doc.SelectSingleNode("/a:AuthTokenRequest/ds:Signature", ns)!);
            cert = podpis.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates!.Cast<X509Certificate2>()).First();
            // With true as the second argument, CheckSignature only verifies the signature against
            // the certificate carried in KeyInfo, without building or validating its chain. The
            // context check below only looks for the NIP anywhere in the subject text, whereas
            // KSeF also checks the certificate itself.
            poprawny = podpis.CheckSignature(cert, true);
        }
        catch (Exception) { poprawny = false; }
        if (!poprawny)
            blad = "Nieprawidłowy podpis dokumentu.";
        else if (nip.Length == 0 || !cert!.Subject.Contains(nip))
            blad = $"Certyfikat nie uprawnia do kontekstu {nip}.";
    }
    return Results.Json(Rozpocznij(nip, blad, 460, "Uwierzytelnianie zakończone niepowodzeniem z powodu błędu certyfikatu"), statusCode: 202);
});

api.MapGet("/auth/{referenceNumber}", (HttpContext c, string referenceNumber) =>
{
    if (!operacje.TryGetValue(referenceNumber, out var op) || op.Token != Bearer(c))
        return Blad(401, 21301, "Brak autoryzacji.");
    return Results.Json(new { status = new { code = op.Kod, description = op.Opis, details = op.Szczegoly == null ? null : new[] { op.Szczegoly } } });
});

api.MapPost("/auth/token/redeem", (HttpContext c) =>
{
    var op = operacje.Values.FirstOrDefault(o => o.Token == Bearer(c));
    if (op == null || op.Kod != 200 || op.Odebrany)
        return Blad(400, 21301, "Brak uwierzytelnienia lub tokeny zostały już pobrane.");
    op.Odebrany = true;
    var token = Hex(32);
    dostep[token] = op.Nip!;
    var waznosc = DateTime.UtcNow.AddHours(12);
    return Results.Json(new { accessToken = new { token, validUntil = waznosc }, refreshToken = new { token = Hex(32), validUntil = waznosc.AddDays(7) } });
});

// Metadane faktur podmiotu: Subject1 - sprzedawca, Subject2 - nabywca, Subject3 - podmiot trzeci; strony po pageSize
api.MapPost("/invoices/query/metadata", (HttpContext c, ZapytanieMetadanych q, int pageOffset = 0, int pageSize = 10, string sortOrder = "Asc") =>
{
    if (!dostep.TryGetValue(Bearer(c), out var nip))
        return Blad(401, 21301, "Brak autoryzacji.");
    // Only the PermanentStorage date type is accepted. KSeF also lets the range be given by issue
    // or invoicing date.
    if (q.DateRange?.DateType != "PermanentStorage" || pageSize is < 10 or > 250 || pageOffset < 0)
        return Blad(400, 21405, "Nieprawidłowe parametry zapytania.");
    var lista = Faktura.Wczytaj(katalogFaktur)
        .Where(f => q.SubjectType switch { "Subject1" => f.Sprzedawca == nip, "Subject2" => f.Nabywca == nip, "Subject3" => f.Trzeci.Contains(nip), _ => false })
        .Where(f => f.Zapis >= q.DateRange.From && (q.DateRange.To == null || f.Zapis <= q.DateRange.To))
        .OrderBy(f => sortOrder == "Desc" ? -f.Zapis.Ticks : f.Zapis.Ticks).ToList();
    const int limit = 10000; // więcej wyników nie jest stronicowanych: isTruncated, klient przesuwa początek zakresu
    var obciete = lista.Count > limit;
    lista = lista.Take(limit).ToList();
    var ostatnia = (pageOffset + 1) * pageSize >= lista.Count;
    return Results.Json(new
    {
        hasMore = !ostatnia || obciete,
        isTruncated = ostatnia && obciete,
        invoices = lista.Skip(pageOffset * pageSize).Take(pageSize).Select(f => f.Metadane)
    });
});

api.MapGet("/invoices/ksef/{ksefNumber}", (HttpContext c, string ksefNumber) =>
{
    if (!dostep.TryGetValue(Bearer(c), out var nip))
        return Blad(401, 21301, "Brak autoryzacji.");
    var f = Faktura.Wczytaj(katalogFaktur).FirstOrDefault(f => f.Numer == ksefNumber && (f.Sprzedawca == nip || f.Nabywca == nip || f.Trzeci.Contains(nip)));
    return f == null ? Blad(404, 21164, $"Faktura o numerze KSeF {ksefNumber} nie istnieje.") : Results.File(f.Xml, "application/xml");
});

app.Run();

bool ZuzyjWyzwanie(string? challenge, out long ts) =>
    wyzwania.TryRemove(challenge ?? "", out ts) && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ts < 600_000;

object Rozpocznij(string? nip, string? blad, int kodBledu, string opisBledu)
{
    var teraz = DateTime.UtcNow;
    var op = new Operacja(Hex(32), nip, blad == null ? 200 : kodBledu, blad == null ? "Uwierzytelnianie zakończone sukcesem" : opisBledu, blad);
    var referenceNumber = $"{teraz:yyyyMMdd}-AU-{Hex(5)}-{Hex(5)}-{Hex(1)}";
    operacje[referenceNumber] = op;
    return new { referenceNumber, authenticationToken = new { token = op.Token, validUntil = teraz.AddMinutes(15) } };
}

static string Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";

static string Hex(int bajty) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bajty));

static IResult Blad(int http, int kod, string opis) => Results.Json(new
{
    exception = new { exceptionDetailList = new[] { new { exceptionCode = kod, exceptionDescription = opis } }, timestamp = DateTime.UtcNow }
}, statusCode: http);

record Identyfikator(string? Type, string? Value);
record ZadanieTokenu(string? Challenge, Identyfikator? ContextIdentifier, string? EncryptedToken);
record ZakresDat(string? DateType, DateTime From, DateTime? To);
record ZapytanieMetadanych(string? SubjectType, ZakresDat? DateRange);

record Operacja(string Token, string? Nip, int Kod, string Opis, string? Szczegoly)
{
    public bool Odebrany { get; set; }
}
