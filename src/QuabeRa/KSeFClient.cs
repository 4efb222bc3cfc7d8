/*
 * Connects to the KSeF REST API over a single lazily created HttpClient, logs in, lists invoice
 * metadata for a date range and downloads single invoice XML files. LoginAsync must run before any
 * invoice call. It fetches a challenge, authenticates with either an encrypted token or a
 * XAdES-signed XML document, polls until the session is active, and then redeems an access token.
 * That token becomes the client's default Bearer header, and every later request reuses it.
 * Private fields carry state from one login step to the next. Every HTTP call goes through
 * ExecuteWithRetryAsync, and non-success responses go through LogKsefErrors.
 */
using ZalleVia;
using ZalleVia.Entities;
using static ZalleVia.Utils;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace QuabeRa
{
  /// <summary>
  /// Keeps per-login state in instance fields, so one instance serves one login flow at a time;
  /// disposing it drops the HttpClient together with its Bearer header.
  /// </summary>
  public class KSeFClient : IDisposable
  {
    /// <summary>
    /// Set by FetchChallengeAsync; both authentication methods read them, so a successful challenge
    /// fetch must come first.
    /// </summary>
    private string challenge = string.Empty;
    private long timestampMs = 0;
    /// <summary>
    /// Set by whichever authentication method succeeds; CheckAuthStatus uses both to poll
    /// auth/{referenceNumber} with the authentication token as Bearer.
    /// </summary>
    private string referenceNumber = string.Empty;
    private string authenticationToken = string.Empty;
    /// <summary>
    /// Last status reported by CheckAuthStatus; WaitForSessionActiveAsync reads code to tell "still
    /// in progress" (100) apart from a real failure.
    /// </summary>
    private int code = 0;
    private string description = string.Empty;
    private string details = string.Empty;
    /// <summary>
    /// Redeemed token; GetAccessToken also installs it as the default Authorization header, which
    /// is what later invoice requests actually send.
    /// </summary>
    private string accessToken = string.Empty;
    /// <summary>
    /// Values sent as subjectType in the metadata query; GetInvoicesAsync picks one from the
    /// invoice type id.
    /// </summary>
    public string SPRZEDAZ_SUBJECT => "Subject1";
    public string ZAKUP_SUBJECT => "Subject2";
    public string INNE_SUBJECT => "Subject3";
    private ZalleVia.Entities.Ksefkonf Ksefkonf { get; init; }
    private ZalleVia.Interfaces.ILogger L { get; init; }
    private HttpClient? _client;
    /// <summary>
    /// Created on first access and reused afterwards; Dispose clears it, so the next access builds
    /// a fresh client without any Authorization header.
    /// </summary>
    private HttpClient Client
    {
      get
      {
        if (_client == null)
        {
          // Relative request paths such as "auth/challenge" resolve against this address by Uri
          // rules, so a base path not ending in a slash has its last segment replaced rather than
          // extended.
          _client = new HttpClient { BaseAddress = new Uri(Ksefkonf.Url) };
          _client.DefaultRequestHeaders.Add("Accept", "application/json");
        }
        return _client;
      }
    }

    static KSeFClient()
    {
      // Registers an ECDSA-SHA256 signature description under the XML-DSig algorithm URI so that
      // SignedXml can resolve that algorithm when the locally built signature is checked in
      // AuthenticateByCertAsync; it runs once per process, before any instance exists.
      System.Security.Cryptography.CryptoConfig.AddAlgorithm(
        typeof(EcdsaSha256SignatureDescription),
        "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
    }

    /// <summary>
    /// Only stores the configuration and L; no network call happens until a method is invoked.
    /// </summary>
    public KSeFClient(ZalleVia.Entities.Ksefkonf ksefkonf, ZalleVia.Interfaces.ILogger L)
    {
      this.Ksefkonf = ksefkonf;
      this.L = L;
    }

    /// <summary>
    /// Sends a GET to the base address and returns true only when the JSON body has status,
    /// product, version and build, and status equals "Healthy" ignoring case; any other outcome,
    /// including an exception, is logged and returns false.
    /// </summary>
    public async Task<bool> TestAsync()
    {
      Stoper.Start();
      L?.Debug(" [test] Testowanie połączenia ...");
      try
      {
        // A null response means the retry helper gave up on network errors or hit an unexpected
        // exception and has already logged it.
        using var response = await ExecuteWithRetryAsync(() => Client.GetAsync(""), " [test]");
        if (response == null) return false;

        if (response.IsSuccessStatusCode)
        {
          var content = await response.Content.ReadAsStringAsync();
          using var doc = JsonDocument.Parse(content);
          if (doc != null)
          {
            var root = doc.RootElement;
            // All four properties must be present; if even one is missing, the whole body is
            // logged as an error.
            if (root.TryGetProperty("status", out var xstatus) && root.TryGetProperty("product", out var xproduct) && root.TryGetProperty("version", out var xversion) && root.TryGetProperty("build", out var xbuild))
            {
              var status = xstatus.GetString();
              var product = xproduct.GetString();
              var version = xversion.GetString();
              var build = xbuild.GetString();
              if (status.Equals("Healthy", StringComparison.OrdinalIgnoreCase))
              {
                L?.Debug(" [test] - product: " + product);
                L?.Debug(" [test] - version: " + version);
                L?.Debug(" [test] - build: " + build);
                L?.Debug(" [test] Połączenie OK " + Stoper.Stop());
                return true;
              }
              else
              {
                L?.Debug(" [test] - product: " + product);
                L?.Debug(" [test] - version: " + version);
                L?.Debug(" [test] - build: " + build);
                L?.Error($" [test] Awaria KSeF: {status} {Stoper.Stop()}");
                return false;
              }
            }
            else
            {
              L?.Error($" [test] Status 200, ale brak wymaganych pól w JSON: {content} {Stoper.Stop()}");
              return false;
            }
          }
          else
          {
            L?.Error($" [test] Status 200, wynik nie jest obiektem JSON: {content} {Stoper.Stop()}");
            return false;
          }
        }

        // Reached for every non-success status, including a 429 that the retry helper returned
        // without retrying again.
        await LogKsefErrors(response, " [test]", Stoper.Stop());
        return false;
      }
      catch (Exception ex)
      {
        L?.LogException(ex, " [test] Wyjątek krytyczny " + Stoper.Stop());
        return false;
      }
    }

    /// <summary>
    /// Runs the login steps in a fixed order and stops at the first one that fails. The order
    /// matters because each step reads fields or headers set by the step before it. The elapsed
    /// time is logged only when all four steps succeed.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
      var sw = new System.Diagnostics.Stopwatch();
      sw.Start();

      var res = await this.FetchChallengeAsync();
      if (res)
      {
        // Authtype 0 selects token authentication; every other value selects certificate (XAdES)
        // authentication.
        if (this.Ksefkonf.Authtype == 0)
          res = await this.AuthenticateByTokenAsync();
        else
          res = await this.AuthenticateByCertAsync();

        if (res)
        {
          // Authentication is asynchronous on the server, so the access token can only be redeemed
          // after the status poll reports code 200.
          res = await WaitForSessionActiveAsync();
          if (res)
          {
            // Redeem sends no body; it authenticates with the Bearer header that CheckAuthStatus
            // left holding the authentication token.
            res = await this.GetAccessToken();
          }

          if (res)
          {
            this.L?.Info("Zalogowano do systemu KSeF w czasie " + string.Format("{0:0.0}", sw.ElapsedMilliseconds / 1000.0) + " s.");
          }
          // Logged whenever authentication succeeded, even if a later step failed.
          this.L?.Info("");
        }
      }
      return res;
    }

    /// <summary>
    /// Collects invoice metadata from fromDate until now, for the subject type chosen by idtypu.
    /// The range is queried in windows of up to 90 days, paging 100 records at a time. It returns
    /// whatever was gathered: Sukces is true when at least one invoice came back or no error
    /// happened. So a partial download after an error still reports success together with its list.
    /// </summary>
    public async Task<(bool Sukces, List<ZalleVia.Entities.Ksef> Ksef)> GetInvoicesAsync(DateTime fromDate, int idtypu)
    {
      Stoper.Start();
      var totalInvoices = new List<ZalleVia.Entities.Ksef>();
      // Dates earlier than the fixed lower bound are raised to it; later dates pass unchanged.
      fromDate = fromDate < new DateTime(2026, 4, 1) ? new DateTime(2026, 4, 1) : fromDate;
      DateTime toDate = DateTime.UtcNow;
      // The start is moved back three hours so that the windows overlap the previous run;
      // duplicates inside one call are removed by number below. If the start is not before now, no
      // windows are made, and the method returns (true, empty list).
      var periods = CreateDayPeriods(fromDate.AddHours(-3), toDate);
      var anyError = false;
      string subjectType;
      // Purchase maps to Subject2, sales to Subject1, and any other id to Subject3.
      switch (idtypu)
      {
        case (int)Ksef.Typ.Zakupu:
          subjectType = ZAKUP_SUBJECT;
          break;
        case (int)Ksef.Typ.Sprzedazy:
          subjectType = SPRZEDAZ_SUBJECT;
          break;
        default:
          subjectType = INNE_SUBJECT;
          break;
      }
      try
      {
        foreach (var (periodFrom, periodTo) in periods)
        {
          // ToUniversalTime treats a DateTime of kind Unspecified as local time, so the caller's
          // DateTime kind decides the exact instant sent.
          var currentFrom = periodFrom.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
          var currentTo = periodTo.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
          int pageOffset = 0;
          bool continuePeriod = true;
          L?.Debug($" [invoices/query/metadata] Pobieranie dokumentów ({subjectType}) od {currentFrom:HH:mm dd-MM-yyyy} od {currentTo:HH:mm dd-MM-yyyy} ...");
          while (continuePeriod)
          {
            // The page index is zero-based and sorting is ascending, so the last record of a page
            // has the latest permanent-storage date seen so far; the truncation handling below
            // depends on this.
            var url = $"invoices/query/metadata?pageSize=100&pageOffset={pageOffset}&sortOrder=Asc";

            // The date filter uses the permanent storage date, the same field that MapToKsef
            // stores as Datazapisu and that is reused when shifting the window start.
            var payload = new
            {
              subjectType = subjectType,
              dateRange = new
              {
                dateType = "PermanentStorage",
                from = currentFrom,
                to = currentTo
              }
            };
            using var response = await ExecuteWithRetryAsync(() => Client.PostAsJsonAsync(url, payload), " [invoices/query/metadata]");
            // The retry helper already logged the reason; the method returns the invoices gathered
            // so far instead of moving on to later windows.
            if (response == null)
            {
              anyError = true;
              return (totalInvoices.Count > 0, totalInvoices);
            }

            if (response.IsSuccessStatusCode)
            {
              var responseContent = await response.Content.ReadAsStringAsync();
              using var doc = JsonDocument.Parse(responseContent);
              if (doc != null)
              {
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                  var root = doc.RootElement;
                  // If any of the three fields is missing, the fetch stops with an error.
                  // GetBoolean and EnumerateArray throw if a value has the wrong JSON kind, which
                  // lands in the outer catch.
                  if (root.TryGetProperty("hasMore", out var xhasMore) && root.TryGetProperty("isTruncated", out var xisTruncated) && root.TryGetProperty("invoices", out var xinvoices))
                  {
                    bool hasMore = xhasMore.GetBoolean();
                    bool isTruncated = xisTruncated.GetBoolean();
                    var invoicesArray = xinvoices.EnumerateArray();

                    Ksef? last = null;
                    // Exists scans the whole list for each invoice, so a record repeated after a
                    // window shift is kept only once, by its KSeF number.
                    foreach (var invoice in invoicesArray)
                    {
                      last = MapToKsef(invoice);
                      if (!totalInvoices.Exists(k => k.Numerksef == last.Numerksef)) // po przesunięciu 'from' ostatni dokument wraca w wynikach
                        totalInvoices.Add(last);
                    }

                    // No more pages, so move on to the next date window.
                    if (!hasMore)
                    {
                      continuePeriod = false;
                    }
                    else if (hasMore && !isTruncated)
                    {
                      // More pages within the server's limit, so request the next page with the
                      // same filter.
                      pageOffset++;
                    }
                    else if (hasMore && isTruncated)
                    {
                      // The server stopped paging for this filter, so the window start moves up to
                      // the last record's storage date and paging restarts at offset 0. For
                      // example, if the last record was stored at 10:15:00.123Z, the next query
                      // starts there, and that record comes back again and is skipped as a
                      // duplicate.
                      if (last != null)
                      {
                        currentFrom = last.Datazapisu.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                        pageOffset = 0;
                        L?.Debug(" [invoices/query/metadata] Truncated (limit 10k). Przesuwam 'from' na " + currentFrom + " i zeruję offset.");
                      }
                      else
                      {
                        // A truncated but empty page gives no date to move the start to, so the
                        // window is abandoned and marked as an error.
                        anyError = true;
                        continuePeriod = false;
                      }
                    }

                    // Waits four seconds after every successful page before the next request or
                    // window.
                    await Task.Delay(4000);
                  }
                  else
                  {
                    L?.Error($" [invoices/query/metadata] Status 200, ale brak wymaganych pól w JSON: {responseContent} {Stoper.Stop()}");
                    anyError = true;
                    return (totalInvoices.Count > 0, totalInvoices);
                  }
                }
                else
                {
                  L?.Error(" [invoices/query/metadata] Status 200, wynik nie jest obiektem JSON " + Stoper.Stop());
                  anyError = true;
                  return (totalInvoices.Count > 0, totalInvoices);
                }
              }
            }
            else
            {
              // Non-success statuses end the whole fetch; the JSON error details are logged first.
              await LogKsefErrors(response, " [invoices/query/metadata]", Stoper.Stop());
              anyError = true;
              return (totalInvoices.Count > 0, totalInvoices);
            }
          }
        }
      }
      catch (Exception ex)
      {
        L?.LogException(ex, " [invoices/query/metadata] Wyjątek krytyczny " + Stoper.Stop());
        anyError = true;
      }

      if (totalInvoices.Count > 0)
      {
        L?.Debug($" [invoices/query/metadata] Pobrano {ZalleVia.Utils.String.Odmien(totalInvoices.Count, "dokument", "dokumenty", "dokumentów")} {Stoper.Stop()}");
        if (anyError) L?.Warning(" [invoices/query/metadata] Nie wszystkie dokumenty zostały pobrane");
      }
      else
        L?.Debug(" [invoices/query/metadata] Nie znaleziono nowych dokumentów " + Stoper.Stop());
      // Sukces is false only when nothing was collected and an error occurred; an empty result
      // with no error counts as success.
      return (totalInvoices.Count > 0 || !anyError, totalInvoices);
    }

    /// <summary>
    /// Turns one metadata JSON element into a Ksef entity. Required properties are read with
    /// GetProperty and throw KeyNotFoundException when missing. That exception ends the whole
    /// GetInvoicesAsync run through its catch, so the invoices gathered so far are kept. Optional
    /// properties are read with TryGetProperty and stay unset when absent.
    /// </summary>
    private Ksef MapToKsef(JsonElement invoice)
    {
      var ksef = new Ksef
      {
        Idksefkonf = this.Ksefkonf.Id,
        Numerksef = invoice.GetProperty("ksefNumber").GetString(),
        Numerfv = invoice.GetProperty("invoiceNumber").GetString().Trim().ToUpper(),
        Datawystawienia = invoice.GetProperty("issueDate").GetDateTime(),
        Dataprzyjecia = invoice.GetProperty("invoicingDate").GetDateTime(),
        Datanadania = invoice.GetProperty("acquisitionDate").GetDateTime(),
        Datazapisu = invoice.GetProperty("permanentStorageDate").GetDateTime(),
        Sprzedawcanip = invoice.GetProperty("seller").GetProperty("nip").GetString()
      };
      if (invoice.GetProperty("seller").TryGetProperty("name", out var xseller))
        ksef.Sprzedawcanazwa = xseller.GetString();
      // Text codes such as the identifier type are turned into ids through lookup tables whose
      // contents are defined elsewhere; this code does not handle an unknown code itself.
      ksef.Kupujacyidenttype = ZalleVia.Consts.FieldValues.KSEF.IDENTTYPE.Instance.Get(invoice.GetProperty("buyer").GetProperty("identifier").GetProperty("type").GetString());
      if (invoice.GetProperty("buyer").GetProperty("identifier").TryGetProperty("value", out var xbuyerIdentifier))
        ksef.Kupujacyidentvalue = xbuyerIdentifier.GetString();
      if (invoice.GetProperty("buyer").TryGetProperty("name", out var xbuyerName))
        ksef.Kupujacynazwa = xbuyerName.GetString();
      ksef.Netto = invoice.GetProperty("netAmount").GetDecimal();
      ksef.Brutto = invoice.GetProperty("grossAmount").GetDecimal();
      ksef.Vat = invoice.GetProperty("vatAmount").GetDecimal();
      ksef.Waluta = invoice.GetProperty("currency").GetString();
      // Equals here is ordinal and case-sensitive, so only the exact text "Online" gives 1; every
      // other mode gives 0.
      ksef.Online = invoice.GetProperty("invoicingMode").GetString().Equals("Online") ? 1 : 0;
      ksef.Idrodzaj = ZalleVia.Consts.FieldValues.KSEF.IDRODZAJ.Instance.Get(invoice.GetProperty("invoiceType").GetString());
      ksef.Idformat = ZalleVia.Consts.FieldValues.KSEF.IDFORMAT.Instance.Get(invoice.GetProperty("formCode").GetProperty("systemCode").GetString());
      // JSON booleans are stored as 1 or 0 integers.
      ksef.Samofakturowanie = invoice.GetProperty("isSelfInvoicing").GetBoolean() ? 1 : 0;
      ksef.Zalaczniki = invoice.GetProperty("hasAttachment").GetBoolean() ? 1 : 0;
      ksef.Hashcode = invoice.GetProperty("invoiceHash").GetString();
      if (invoice.TryGetProperty("hashOfCorrectedInvoice", out var xhashOfCorrectedInvoice))
        ksef.Hashcodekor = xhashOfCorrectedInvoice.GetString();

      if (invoice.TryGetProperty("authorizedSubject", out var xauthorizedSubject))
      {
        ksef.Upowaznionynip = xauthorizedSubject.GetProperty("nip").GetString();
        ksef.Upowaznionyrola = xauthorizedSubject.GetProperty("role").GetInt32();
        if (xauthorizedSubject.TryGetProperty("name", out var xname))
          ksef.Upowaznionynazwa = xname.GetString();
      }
      // Only the first third-party subject is kept; any others in the array are ignored.
      if (invoice.TryGetProperty("thirdSubjects", out var xthirdSubjects) && xthirdSubjects.ValueKind == JsonValueKind.Array)
      {
        var firstThird = xthirdSubjects.EnumerateArray().FirstOrDefault();
        // FirstOrDefault on an empty array returns a default JsonElement, whose ValueKind is
        // Undefined, so an empty array leaves the third-party fields unset.
        if (firstThird.ValueKind != JsonValueKind.Undefined)
        {
          ksef.Innyidenttype = ZalleVia.Consts.FieldValues.KSEF.IDENTTYPE.Instance.Get(firstThird.GetProperty("identifier").GetProperty("type").GetString());
          ksef.Innyrola = firstThird.GetProperty("role").GetInt32();
          if (firstThird.TryGetProperty("name", out var xthirdName))
            ksef.Innynazwa = xthirdName.GetString();
          if (firstThird.GetProperty("identifier").TryGetProperty("value", out var xthirdValue))
            ksef.Innyidentvalue = xthirdValue.GetString();
        }
      }
      return ksef;
    }

    /// <summary>
    /// Splits [start, end] into consecutive windows of at most cnt days; the last window is cut
    /// short at end. For example, for a range of 100 days with cnt 90, the windows are day 0 to day
    /// 90, then day 90 plus 1 ms to day 100. If start is not before end, the list is empty.
    /// </summary>
    private List<(DateTime Start, DateTime End)> CreateDayPeriods(DateTime start, DateTime end, int cnt=90)
    {
      var days = new List<(DateTime Start, DateTime End)>();
      var currentStart = start;
      while (currentStart < end)
      {
        var currentEnd = currentStart.AddDays(cnt);
        if (currentEnd > end) currentEnd = end;
        days.Add((currentStart, currentEnd));
        // Starting the next window 1 ms later keeps the shared boundary instant from being queried
        // twice.
        currentStart = currentEnd.AddMilliseconds(1);
      }
      return days;
    }

    /// <summary>
    /// Downloads the raw XML bytes for one KSeF number. It returns (true, bytes) only when the body
    /// is not empty. A 429, a failed request, an error status and an exception all return false. An
    /// error status also logs the server's JSON error details.
    /// </summary>
    public async Task<(bool Sukces, byte[]? xml)> GetInvoiceAsync(string numerksef)
    {
      Stoper.Start();
      var prefix = " [invoices/ksef/" + numerksef + "]";
      L?.Debug(prefix + " Pobranie pliku xml faktury ...");

      byte[]? xml = null;
      try
      {
        using var response = await ExecuteWithRetryAsync(() => Client.GetAsync($"invoices/ksef/{numerksef}"), prefix);
        if (response == null) return (false, null);

        // A 429 arrives here only after the retry helper has already logged it and stopped
        // retrying, so the caller simply gets false and can try later.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
          // Tu nic nie robimy, będzie za jakiś czas ponawiane
          return (false, null);
        }

        if (response.IsSuccessStatusCode)
        {
          xml = await response.Content.ReadAsByteArrayAsync();

          // IsEmpty comes from ZalleVia.Utils; an empty body still returns the array, but with
          // Sukces false.
          if (xml.IsEmpty())
          {
            L?.Error(prefix + " Nie udało się pobrać pliku xml " + Stoper.Stop());
          }
          else
          {
            L?.Debug($"{prefix} Pobrano plik xml ({ZalleVia.Utils.IO.FormatFileSize(xml.Length)}) {Stoper.Stop()}");
          }

          // Jeśli xml jest pusty, zwracamy false
          return (!xml.IsEmpty(), xml);
        }

        await LogKsefErrors(response, prefix, Stoper.Stop());
      }
      catch (Exception ex)
      {
        L?.LogException(ex, prefix + " Wyjątek krytyczny " + Stoper.Stop());
      }

      // Reached after an error status or an exception; xml is still null in both cases.
      return (false, xml);
    }

    /// <summary>
    /// Safe to call more than once; nulling the field lets the Client property build a new client
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
      _client?.Dispose();
      _client = null;
    }

    // 1. Inicjalizacja
    private async Task<bool> FetchChallengeAsync()
    {
      // Posts an empty body to auth/challenge and stores challenge and timestampMs for the
      // authentication step. It returns false if either field is missing, on error statuses and on
      // exceptions.
      Stoper.Start();
      L?.Debug(" [auth/challenge] Inicjalizacja ...");
      try
      {
        using var response = await ExecuteWithRetryAsync(() => Client.PostAsync("auth/challenge", null), " [auth/challenge]");
        if (response == null) return false;

        if (response.IsSuccessStatusCode)
        {
          var content = await response.Content.ReadAsStringAsync();
          using var doc = JsonDocument.Parse(content);
          if (doc != null)
          {
            var root = doc.RootElement;
            // GetInt64 throws if timestampMs is not an integer; that is caught below and reported
            // as a critical exception.
            if (root.TryGetProperty("challenge", out var xchallenge) && root.TryGetProperty("timestampMs", out var xtimestampMs))
            {
              this.challenge = xchallenge.GetString();
              this.timestampMs = xtimestampMs.GetInt64();
              L?.Debug(" [auth/challenge] - challenge: " + challenge);
              L?.Debug($" [auth/challenge] - timestampMs: {timestampMs}");
              L?.Debug(" [auth/challenge] Pobrano dane inicjalizacyjne " + Stoper.Stop());
              return true;
            }
            L?.Error($" [auth/challenge] Status 200, ale brak wymaganych pól w JSON: {content} {Stoper.Stop()}");
            return false;
          }
          L?.Error($" [auth/challenge] Status 200, wynik nie jest obiektem JSON: {content} {Stoper.Stop()}");
          return false;

        }

        await LogKsefErrors(response, " [auth/challenge]", Stoper.Stop());
        return false;
      }
      catch (Exception ex)
      {
        L?.LogException(ex, " [auth/challenge] Wyjątek krytyczny " + Stoper.Stop());
        return false;
      }
    }

    /// <summary>
    /// Uwierzytelnianie za pomocą tokena KsefToken
    /// </summary>
    private async Task<bool> AuthenticateByTokenAsync()
    {
      // Token authentication sends the configured token, RSA-encrypted together with the challenge
      // timestamp, along with the challenge and the context identifier. On success it stores the
      // reference number and the authentication token.
      Stoper.Start();
      L?.Debug(" [auth/ksef-token] Uwierzytelnienie przez token KSeF ...");
      try
      {
        // With token "abc" and timestampMs 12345, the plaintext is "abc|12345", encoded as UTF-8
        // before encryption.
        var tokenWithTimestamp = $"{Ksefkonf.Token}|{timestampMs}";
        var tokenBytes = Encoding.UTF8.GetBytes(tokenWithTimestamp);

        L?.Debug(" [auth/ksef-token] Szyfrowanie tokenu KSeF ...");
        var cert = Ksefkonf.Tokencert;
        // Only the certificate's public RSA key is used; if the certificate carries no RSA key,
        // rsa is null and the Encrypt call throws, which the outer catch reports as an encryption
        // error.
        using var publicKey = new X509Certificate2(cert);
        using var rsa = publicKey.GetRSAPublicKey();

        // OAEP padding with SHA-256 is randomized, so the same token encrypts to different
        // ciphertext on every call.
        var encryptedToken = Convert.ToBase64String(rsa!.Encrypt(tokenBytes, RSAEncryptionPadding.OaepSHA256));

        // The nested try keeps request failures apart from encryption failures, so each gets its
        // own log message.
        try
        {
          var payload = new
          {
            challenge = challenge,
            contextIdentifier = new
            {
              type = Ksefkonf.Identtype,
              value = Ksefkonf.Identvalue
            },
            encryptedToken = encryptedToken
          };

          L?.Debug(" [auth/ksef-token] Uwierzytelnienie ...");
          using var response = await ExecuteWithRetryAsync(() => Client.PostAsJsonAsync("auth/ksef-token", payload), " [auth/ksef-token]");
          if (response == null) return false;

          if (response.IsSuccessStatusCode)
          {
            var content = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(content);
            if (doc != null)
            {
              var root = doc.RootElement;
              // The token is nested under authenticationToken.token; a flat string there fails
              // TryGetProperty and is logged as missing fields.
              if (root.TryGetProperty("referenceNumber", out var xreferenceNumber) && root.TryGetProperty("authenticationToken", out var xauthenticationToken) && xauthenticationToken.TryGetProperty("token", out var xtoken))
              {
                this.referenceNumber = xreferenceNumber.GetString();
                this.authenticationToken = xtoken.GetString();
                L?.Debug(" [auth/ksef-token]  - referenceNumber: " + referenceNumber);
                L?.Debug(" [auth/ksef-token]  - authenticationToken: ***");
                L?.Debug(" [auth/ksef-token] Uwierzytelniono przez token KSeF " + Stoper.Stop());
                return true;
              }
              L?.Error($" [auth/ksef-token] Status 200, ale brak wymaganych pól w JSON: {content} {Stoper.Stop()}");
              return false;
            }
            L?.Error($" [auth/ksef-token] Status 200, wynik nie jest obiektem JSON: {content} {Stoper.Stop()}");
            return false;
          }

          await LogKsefErrors(response, " [auth/ksef-token]", Stoper.Stop());
          return false;

        }
        catch (Exception ex)
        {
          L?.LogException(ex, " [auth/ksef-token] Wyjątek krytyczny " + Stoper.Stop());
          return false;
        }
      }
      catch (Exception ex)
      {
        L?.LogException(ex, " [auth/ksef-token] Błąd szyfrowania tokenu KSeF " + Stoper.Stop());
        return false;
      }
    }

    /// <summary>
    /// Uwierzytelnianie za pomocą certyfikatu
    /// </summary>
    private async Task<bool> AuthenticateByCertAsync()
    {
      // Certificate authentication loads an encrypted PEM certificate and key, and builds and
      // signs an AuthTokenRequest document. The signature is checked locally before the signed XML
      // is posted. Any failure before sending is logged and makes the method return false without
      // any request being made.
      Stoper.Start();
      L?.Debug(" [auth/xades-signature] Uwierzytelnienie przez certyfikat KSeF ...");
      try
      {
        L?.Debug(" [auth/xades-signature] Wczytywanie certyfikatu KSeF ...");
        // Only lengths are logged, never the certificate, key or password contents.
        L?.Debug(" [auth/xades-signature] - certyfikat: " + ZalleVia.Utils.String.Odmien(Ksefkonf?.Cert?.Length ?? 0, "bajt", "bajty", "bajtów"));
        L?.Debug(" [auth/xades-signature] - klucz pryvatny: " + ZalleVia.Utils.String.Odmien(Ksefkonf?.Certkey?.Length ?? 0, "bajt", "bajty", "bajtów"));
        L?.Debug(" [auth/xades-signature] - hasło: " + ZalleVia.Utils.String.Odmien(Ksefkonf?.Certpass?.Length ?? 0, "znak", "znaki", "znaków"));
        string unsignedXml = "";
        string signedXml = "";
        try
        {
          // Cert and Certkey are decoded as UTF-8 PEM text, and Certpass decrypts the private key;
          // a wrong password or a malformed PEM throws here.
          using var certificate = X509Certificate2.CreateFromEncryptedPem(
            Encoding.UTF8.GetString(Ksefkonf.Cert),
            Encoding.UTF8.GetString(Ksefkonf.Certkey),
            Ksefkonf.Certpass);

          LogCertificateInfo(" [auth/xades-signature]", certificate);

          // Budujemy AuthTokenRequest
          L?.Debug(" [auth/xades-signature] Budowanie dokumentu AuthTokenRequest ...");
          // The fixed subject identifier type "certificateSubject" is passed together with the
          // configured context identifier and the stored challenge.
          unsignedXml = BuildAuthTokenRequestXml(challenge, Ksefkonf.Identtype!, Ksefkonf.Identvalue!, "certificateSubject");

          L?.Debug(" [auth/xades-signature] Podpisywanie dokumentu XAdES ...");
          // SignatureService is defined elsewhere; its output is treated as a complete XML
          // document containing an xmldsig Signature element.
          signedXml = SignatureService.Sign(unsignedXml, certificate);

          // Weryfikacja podpisu po stronie klienta przed wysłaniem
          var verifyDoc = new XmlDocument { PreserveWhitespace = true };
          // The document is loaded with whitespace preserved, because signature checking works on
          // the exact document content, and reformatted whitespace would change it and make the
          // check fail.
          verifyDoc.LoadXml(signedXml);
          var verifySignedXml = new SignedXml(verifyDoc);
          var signatureNode = verifyDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")[0]!;
          verifySignedXml.LoadXml((XmlElement)signatureNode);
          // verifySignatureOnly true checks the signature against the certificate's key without
          // validating the certificate chain; the ECDSA algorithm registered in the static
          // constructor is needed here for EC keys.
          bool isValid = verifySignedXml.CheckSignature(certificate, verifySignatureOnly: true);
          L?.Debug(" [auth/xades-signature] Weryfikowanie podpisu lokalnie: " + (isValid ? "poprawny" : "niepoprawny"));

          if (!isValid)
            throw new InvalidOperationException("Podpis nie przechodzi weryfikacji lokalnej");
        }
        catch (Exception)
        {
          // Whichever XML stage was reached is logged for diagnosis; the empty initial values show
          // how far the process got.
          if (unsignedXml.IsNotEmpty()) L?.Debug(" [auth/xades-signature] XML do podpisu: \n" + unsignedXml);
          if (signedXml.IsNotEmpty()) L?.Debug(" [auth/xades-signature] Podpisany XML: \n" + signedXml);
          // Rethrowing passes the failure to the outer catch, which logs it and returns false.
          throw;
        }
        L?.Debug(" [auth/xades-signature] Wysyłanie podpisanego dokumentu ...");
        try
        {
          // The signed text is posted unchanged as application/xml, so the bytes sent match the
          // ones that were checked.
          var httpContent = new StringContent(signedXml, Encoding.UTF8, "application/xml");
          using var response = await ExecuteWithRetryAsync(() => Client.PostAsync("auth/xades-signature", httpContent), " [auth/xades-signature]");
          if (response == null) return false;
          if (response.IsSuccessStatusCode)
          {
            var content = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(content);
            if (doc != null)
            {
              var root = doc.RootElement;
              if (root.TryGetProperty("referenceNumber", out var xreferenceNumber) && root.TryGetProperty("authenticationToken", out var xauthenticationToken) && xauthenticationToken.TryGetProperty("token", out var xtoken))
              {
                this.referenceNumber = xreferenceNumber.GetString();
                this.authenticationToken = xtoken.GetString();
                L?.Debug(" [auth/xades-signature]  - referenceNumber: " + referenceNumber);
                L?.Debug(" [auth/xades-signature]  - authenticationToken: ***");
                L?.Debug(" [auth/xades-signature] Uwierzytelniono przez certyfikat KSeF " + Stoper.Stop());
                return true;
              }
              L?.Error($" [auth/xades-signature] Status 200, ale brak wymaganych pól w JSON: {content} {Stoper.Stop()}");
              return false;
            }
            L?.Error($" [auth/xades-signature] Status 200, wynik nie jest obiektem JSON: {content} {Stoper.Stop()}");
            return false;
          }

          await LogKsefErrors(response, " [auth/xades-signature]", Stoper.Stop());
          return false;

        }
        catch (Exception ex)
        {
          L?.LogException(ex, " [auth/xades-signature] Wyjątek krytyczny " + Stoper.Stop());
          return false;
        }
      }
      catch (Exception ex)
      {
        L?.LogException(ex, " [auth/xades-signature] Wyjątek krytyczny " + Stoper.Stop());
        return false;
      }
    }

    /// <summary>
    /// Writes the subject and issuer name parts, serial number, validity period, private-key
    /// presence and key algorithm of a certificate at debug level. It is for diagnostics only and
    /// does not change the certificate.
    /// </summary>
    private void LogCertificateInfo(string prefix, X509Certificate2 cert)
    {
      L?.Debug(prefix + " Dane certyfikatu:");

      // Podmiot
      L?.Debug(prefix + "   - podmiot (Subject):");
      foreach (var segmentRelative in cert.SubjectName.EnumerateRelativeDistinguishedNames())
      {
        var oid = segmentRelative.GetSingleElementType().Value;
        var friendlyName = segmentRelative.GetSingleElementType().FriendlyName;
        var value = segmentRelative.GetSingleElementValue();

        // Known attribute OIDs get short labels; any other OID falls back to the framework's
        // friendly name, or to the dotted OID when no friendly name exists.
        var key = oid switch
        {
          "2.5.4.3" => "CN",
          "2.5.4.10" => "O",
          "2.5.4.97" => "OID",
          "2.5.4.6" => "C",
          "2.5.4.5" => "SN",
          "2.5.4.42" => "GVN",
          "2.5.4.4" => "SRN",
          _ => friendlyName ?? oid
        };

        L?.Debug($"{prefix}      {key} = {value}");
      }

      // Wystawca
      L?.Debug(prefix + "   - wystawca (Issuer):");
      // The issuer uses its own, smaller label set, which includes OU; attributes not listed fall
      // back the same way as for the subject.
      foreach (var segmentRelative in cert.IssuerName.EnumerateRelativeDistinguishedNames())
      {
        var oid = segmentRelative.GetSingleElementType().Value;
        var friendlyName = segmentRelative.GetSingleElementType().FriendlyName;
        var value = segmentRelative.GetSingleElementValue();

        var key = oid switch
        {
          "2.5.4.3" => "CN",
          "2.5.4.11" => "OU",
          "2.5.4.10" => "O",
          "2.5.4.6" => "C",
          _ => friendlyName ?? oid
        };

        L?.Debug($"{prefix}      {key} = {value}");
      }

      L?.Debug(prefix + "   - numer seryjny: " + cert.GetSerialNumberString());
      L?.Debug($"{prefix}   - ważny od: {cert.NotBefore:yyyy-MM-dd HH:mm}");
      L?.Debug($"{prefix}   - ważny do: {cert.NotAfter:yyyy-MM-dd HH:mm}");
      L?.Debug(prefix + "   - klucz prywatny: " + (cert.HasPrivateKey ? "TAK" : "NIE"));
      L?.Debug($"{prefix}   - algorytm klucza: {cert.PublicKey.Oid.FriendlyName} ({cert.PublicKey.Oid.Value})");

      // Each getter returns null when the key is of the other type, so normally only one of the
      // two lines reports TAK.
      var rsa = cert.GetRSAPublicKey();
      var ec = cert.GetECDsaPublicKey();
      L?.Debug(prefix + "   - RSA: " + (rsa != null ? $"TAK, {rsa.KeySize} bit" : "NIE"));
      L?.Debug(prefix + "   - ECDSA: " + (ec != null ? $"TAK, {ec.KeySize} bit" : "NIE"));

      // Both getters return new key objects that this method owns, so they are disposed here.
      rsa?.Dispose();
      ec?.Dispose();
    }

    /// <summary>
    /// Tworzy dokument AuthTokenRequest jako tekst XML
    /// </summary>
    private static string BuildAuthTokenRequestXml(string challenge, string identType, string identValue, string subjectIdentifierType)
    {
      // The identifier type is matched ignoring case; an unknown or null type falls back to a Nip
      // element. For example, ("InternalId", "123") gives <InternalId>123</InternalId>.
      var xContextIdentifier = identType?.ToLowerInvariant() switch
      {
        "nip" => $"<Nip>{SecurityElement.Escape(identValue)}</Nip>",
        "internalid" => $"<InternalId>{SecurityElement.Escape(identValue)}</InternalId>",
        "nipvatue" => $"<NipVatUe>{SecurityElement.Escape(identValue)}</NipVatUe>",
        _ => $"<Nip>{SecurityElement.Escape(identValue)}</Nip>"
      };

      // The raw string literal removes the indentation of its closing quotes from every line, so
      // the XML declaration starts at the very beginning of the text. The challenge and identifier
      // values are escaped with SecurityElement.Escape.
      return $"""
              <?xml version="1.0" encoding="utf-8"?>
              <AuthTokenRequest xmlns="{"http://ksef.mf.gov.pl/auth/token/2.0"}">
                <Challenge>{SecurityElement.Escape(challenge)}</Challenge>
                <ContextIdentifier>
                  {xContextIdentifier}
                </ContextIdentifier>
                <SubjectIdentifierType>{subjectIdentifierType}</SubjectIdentifierType>
              </AuthTokenRequest>
              """;
    }

    // 2.5. Czekamy na aktywację sesji
    private async Task<bool> WaitForSessionActiveAsync()
    {
      // Polls the authentication status while the server reports code 100: at most 10 checks,
      // three seconds apart, which is about 30 seconds plus request time. It returns true on code
      // 200; any other status, or a failed check, ends polling at once with false.
      var prefix = " [auth/" + referenceNumber + "]";
      int attempts = 0;
      while (attempts < 10)
      {
        if (!await CheckAuthStatus())
        {
          // code holds the value left by the most recent CheckAuthStatus, so a check that failed
          // before parsing a status is judged by the value from before it.
          if (this.code == 100)
          {
            attempts++;
            await Task.Delay(3000);
          }
          else
            return false;
        }
        else
        {
          return true;
        }
      }
      L?.Error(prefix + " Przekroczono czas oczekiwania na aktywację sesji");
      return false;
    }

    /// <summary>
    /// Queries auth/{referenceNumber} and records the status code, description and first detail. It
    /// returns true only for code 200. Code 100 returns false with a debug log, so that the caller
    /// keeps polling, while other codes are logged as errors.
    /// </summary>
    private async Task<bool> CheckAuthStatus()
    {
      Stoper.Start();
      var prefix = " [auth/" + referenceNumber + "]";
      L?.Debug(prefix + " Pobranie statusu sesji ...");

      try
      {
        // This header stays on the shared client after the method returns; GetAccessToken depends
        // on it for the redeem call.
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authenticationToken);
        using var response = await ExecuteWithRetryAsync(() => Client.GetAsync($"auth/{referenceNumber}"), prefix);
        if (response == null) return false;

        if (response.IsSuccessStatusCode)
        {
          var content = await response.Content.ReadAsStringAsync();
          using var doc = JsonDocument.Parse(content);
          if (doc != null)
          {
            var root = doc.RootElement;
            if (root.TryGetProperty("status", out var xstatus) && xstatus.TryGetProperty("code", out var xcode) && xstatus.TryGetProperty("description", out var xdescription))
            {
              this.code = xcode.GetInt32();
              this.description = xdescription.GetString();
              if (xstatus.TryGetProperty("details", out var xdetails))
              {
                try
                {
                  // Only the first detail entry is kept; indexing fails on a missing element or a
                  // non-array value, and the catch then resets details to empty.
                  this.details = xdetails[0].GetString();
                }
                catch { this.details = string.Empty; }
              }
              switch (this.code)
              {
                case 100:
                  L?.Debug($"{prefix} - code: {this.code}");
                  L?.Debug(prefix + " - description: " + this.description);
                  L?.Debug(prefix + " - details: " + this.details);
                  L?.Debug(prefix + " Trwa uwierzytelnianie " + Stoper.Stop());
                  return false;
                case 200:
                  L?.Debug($"{prefix} - code: {this.code}");
                  L?.Debug(prefix + " - description: " + this.description);
                  L?.Debug(prefix + " - details: " + this.details);
                  L?.Debug(prefix + " Sesja otwarta " + Stoper.Stop());
                  return true;
              }
              L?.Error($"{prefix} Błąd uwierzytelniania: {this.code} {this.description} {this.details} {Stoper.Stop()}");
              return false;
            }
            L?.Error($"{prefix} Status 200, ale brak wymaganych pól w JSON: {content} {Stoper.Stop()}");
            return false;
          }
          L?.Error($"{prefix} Status 200, wynik nie jest obiektem JSON: {content} {Stoper.Stop()}");
          return false;
        }
        await LogKsefErrors(response, prefix, Stoper.Stop());
        return false;
      }
      catch (Exception ex)
      {
        L?.LogException(ex, prefix + " Wyjątek krytyczny " + Stoper.Stop());
        return false;
      }
    }

    /// <summary>
    /// Redeems the authentication token for an access token. It then replaces the client's default
    /// Bearer header, so every later request authenticates with the access token.
    /// </summary>
    private async Task<bool> GetAccessToken()
    {
      Stoper.Start();
      L?.Debug(" [auth/token/redeem] Pobieranie tokenów dostępowych ...");
      try
      {
        // No Authorization header is set here; the request carries the authentication token that
        // CheckAuthStatus installed.
        using var response = await ExecuteWithRetryAsync(() => Client.PostAsync("auth/token/redeem", null), " [auth/token/redeem]");
        if (response == null) return false;

        if (response.IsSuccessStatusCode)
        {
          var content = await response.Content.ReadAsStringAsync();
          using var doc = JsonDocument.Parse(content);
          if (doc != null)
          {
            var root = doc.RootElement;
            if (root.TryGetProperty("accessToken", out var xaccessToken) && xaccessToken.TryGetProperty("token", out var xtoken))
            {
              this.accessToken = xtoken.GetString();
              // After this, auth status polls would send the access token instead of the
              // authentication token.
              Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
              L?.Debug(" [auth/token/redeem] - accessToken: ***");
              L?.Debug(" [auth/token/redeem] Pobrano token dostępowy " + Stoper.Stop());
              return true;
            }
            L?.Error(" [auth/token/redeem] Status 200, ale brak wymaganych pól w JSON: " + content + " " + Stoper.Stop());
            return false;
          }
          L?.Error(" [auth/token/redeem] Status 200, wynik nie jest obiektem JSON: " + content + " " + Stoper.Stop());
          return false;

        }
        await LogKsefErrors(response, " [auth/token/redeem]", Stoper.Stop());
        return false;
      }
      catch (Exception ex)
      {
        L?.LogException(ex, " [auth/token/redeem] Wyjątek krytyczny " + Stoper.Stop());
        return false;
      }
    }

    // --- Metoda do ponownego wykonania zapytania z backoff w razie 429
    private async Task<HttpResponseMessage?> ExecuteWithRetryAsync(Func<Task<HttpResponseMessage>> action, string prefix)
    {
      // Makes up to three attempts (retryCount 0, 1 and 2). Throttling (429) and
      // HttpRequestException can trigger a retry; any other status is returned to the caller
      // unchanged. Null means the helper gave up and has already logged why. The action is invoked
      // again on every attempt, so it must build a new request each time.
      int retryCount = 0;
      while (retryCount <= 2)
      {
        try
        {
          var response = await action();
          // Every non-429 status, including errors, is returned at once for the caller to handle.
          if (response.StatusCode != System.Net.HttpStatusCode.TooManyRequests)
            return response;

          // Wykryto 429
          var retryHeader = response.Headers.RetryAfter;
          // Without a Retry-After header, a five-second wait is assumed; that passes the
          // five-second limit below, so a bare 429 is still retried.
          var waitTime = TimeSpan.FromSeconds(5); // domyślny backoff
          var specificDelay = false;
          if (retryHeader != null)
          {
            if (retryHeader.Delta.HasValue)
            {
              waitTime = retryHeader.Delta.Value;
              specificDelay = true;
            }
            else if (retryHeader.Date.HasValue)
            {
              // An absolute Retry-After date is turned into a wait measured from now.
              waitTime = retryHeader.Date.Value - DateTimeOffset.Now;
              specificDelay = true;
            }
          }

          // Retries only on the first two attempts and only for waits of at most 5 seconds. For
          // example, a 3 s Retry-After means waiting 3 s and trying again, while a 10 s one
          // returns the 429 response immediately.
          if (retryCount < 2 && waitTime.TotalSeconds <= 5)
          {
            L?.Info($"{prefix} Zbyt wiele zapytań do KSeF - ponawianie za {Math.Ceiling(waitTime.TotalSeconds)}s (próba {retryCount + 1}) ...");
            await Task.Delay(waitTime);
            retryCount++;
          }
          else
          {
            // When the server gave an exact delay, the log includes the local time from which a
            // retry should work.
            var logmsg = specificDelay ? $"{prefix} Zbyt wiele zapytań do KSeF (odczekaj {Math.Ceiling(waitTime.TotalSeconds)}s - ponów próbę około {DateTime.Now.Add(waitTime):HH:mm:ss})" : (prefix + " Zbyt wiele zapytań do KSeF");
            L?.Error(logmsg);
            return response;
          }
        }
        catch (HttpRequestException ex) when (retryCount < 2)
        {
          // Network failures on the first two attempts are retried after a fixed one-second pause.
          L?.Warning($"{prefix} Błąd połączenia ({ex.Message}). Ponawiam próbę {retryCount + 1}...");
          retryCount++;
          await Task.Delay(1000);
        }
        catch (HttpRequestException ex)
        {
          // Reached only when a network failure happens on the third attempt.
          L?.LogException(ex, $"{prefix} Błąd sieciowy po {2} próbach");
          return null;
        }
        catch (Exception ex)
        {
          // Non-network exceptions are not retried; after logging, the caller gets null just as
          // for exhausted network retries.
          L?.LogException(ex, prefix + " Nieoczekiwany wyjątek");
          return null;
        }
      }
      return null;
    }

    /// <summary>
    /// Reads an error body and logs one error line for each reported problem, with the caller's
    /// prefix and suffix. It handles three cases: an exception detail list, a status object, or any
    /// other content logged raw. An empty body logs only the HTTP status code.
    /// </summary>
    private async Task LogKsefErrors(HttpResponseMessage response, string prefix, string sufix)
    {
      var content = await response.Content.ReadAsStringAsync();

      // Whitespace-only bodies are treated as empty, so nothing reaches the JSON parser.
      if (string.IsNullOrWhiteSpace(content))
      {
        L?.Error($"{prefix} Błąd HTTP {(int)response.StatusCode}: Pusta odpowiedź {sufix}");
        return;
      }

      try
      {
        using var doc = JsonDocument.Parse(content);

        var root = doc.RootElement;

        // --- Tryb 1: Standardowy błąd HTTP z KSeF (exceptionGroupId -> exception -> exceptionDetailList)
        if (root.TryGetProperty("exception", out var exception) && exception.TryGetProperty("exceptionDetailList", out var errorsList))
        {
          // Each entry in the detail list gives its own error line; a missing code shows "???" and
          // a missing description shows a default text.
          foreach (var item in errorsList.EnumerateArray())
          {
            // https://github.com/CIRFMF/ksef-docs/blob/main/kody-bledow.md?plain=1
            var code = item.TryGetProperty("exceptionCode", out var exceptionCode) ? exceptionCode.GetInt32().ToString() : "???";
            var description = item.TryGetProperty("exceptionDescription", out var exceptionDescription) ? exceptionDescription.GetString() : "Brak opisu";

            L?.Error($"{prefix} Błąd KSeF: {code} - {description} {sufix}");
          }
        }
        // --- Tryb 2: Błąd w sekcji 'status' (kod 100-499/500 w procesie)
        else if (root.TryGetProperty("status", out var status))
        {
          // https://github.com/CIRFMF/ksef-docs/blob/main/kody-odpowiedzi.md?plain=1
          var code = status.TryGetProperty("code", out var xcode) ? xcode.GetInt32().ToString() : "???";
          // The status shape is the same one that auth status polling reads, with code,
          // description and an optional details array.
          var description = status.TryGetProperty("description", out var xdescription) ? xdescription.GetString() : "Brak opisu";

          // Szczegóły często znajdują się w tablicy 'details'
          var details = string.Empty;
          // All details are joined with "; ", so several messages share one log line.
          if (status.TryGetProperty("details", out var xdetails) && xdetails.ValueKind == JsonValueKind.Array)
          {
            // Łączenie wszystkich elementów tablicy details w jeden string
            details = string.Join("; ", xdetails.EnumerateArray().Select(x => x.GetString()));
          }

          L?.Error($"{prefix} Błąd KSeF: {code} - {description}. Szczegóły: {details} {sufix}");
        }
        else
        {
          L?.Error($"{prefix} Nieoczekiwany format błędu KSeF: {content} {sufix}");
        }
      }
      catch
      {
        // Used when the body is not valid JSON, or when a field has an unexpected type, such as a
        // non-integer code.
        L?.Error($"{prefix} Błąd surowy {(int)response.StatusCode}: {content} {sufix}");
      }
    }

  }
}
