/*
 * Runs the QuabeRa program as a child process through Program.Uruchom, then checks its exit code,
 * its console output and the KSEF and KSEFHEAD rows it writes. Most tests first clone KSEFKONF row
 * 1 with NowaKonfiguracja, so that Dokumenty, which filters by IDKSEFKONF, reads back only
 * documents created under that test's configuration. The download test runs the program twice on
 * one configuration. Between the runs it drops an extra invoice XML into KatalogFaktur and deletes
 * it in a finally block. The recognition test inserts KSEF and FAKHEAD rows directly, runs the
 * program once, and reads single columns back by document id.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using ZalleVia;

namespace MilaFen.Tests;

/// <summary>
/// QuabeRa (003): pobieranie dokumentów z KSeF - program uruchamiany z przełącznikami na stand-inach
/// (baza MilaFen, API KSeF 127.0.0.1:18380 z fakturami w /var/lib/milafen-ksef/faktury, polecenie XML2PDF)
/// </summary>
public class QuabeRaTests
{
    /// <summary>
    /// Directory the KSeF service serves invoices from; the download test writes a temporary XML
    /// file here so that one new invoice appears between its two runs.
    /// </summary>
    const string KatalogFaktur = "/var/lib/milafen-ksef/faktury";

    /// <summary>
    /// Every call passes the same database host and path first and then the test's own switches,
    /// spread after them by the collection expression.
    /// </summary>
    static (int ExitCode, string Output) QuabeRa(params string[] args) =>
        Program.Uruchom("src/QuabeRa", "QuabeRa", ["-dbhost=127.0.0.1", "-dbpath=milafen", .. args]);

    /// <summary>Kopia konfiguracji 1 (token KSeF) - własne dokumenty testu; opcjonalnie inny token lub DODATKOWE</summary>
    static int NowaKonfiguracja(MilaFenDb d, string? token = null, string? dodatkowe = null)
    {
        // The new id comes from the KSEFKONF_ID generator. INSERT ... SELECT then copies URL,
        // identity, auth type, token, certificate and DODATKOWE from row 1, so only NAZWA differs.
        var id = d.GEN_ID("KSEFKONF_ID", 1);
        d.ExecuteNonQuery(@"INSERT INTO KSEFKONF (ID, NAZWA, URL, QRLINK, IDENTTYPE, IDENTVALUE, AUTHTYPE, TOKEN, TOKENCERT, DODATKOWE)
SELECT @ID, 'test', URL, QRLINK, IDENTTYPE, IDENTVALUE, AUTHTYPE, TOKEN, TOKENCERT, DODATKOWE FROM KSEFKONF WHERE ID = 1", d.P("ID", id));
        // The overrides are separate UPDATEs after the copy, so a null argument keeps the value
        // copied from row 1.
        if (token != null)
            d.ExecuteNonQuery("UPDATE KSEFKONF SET TOKEN = @TOKEN WHERE ID = @ID", d.P("TOKEN", token), d.P("ID", id));
        // Bare \n becomes \r\n, so a raw string literal in a test is stored with CRLF line ends
        // between its KEY=VALUE lines.
        if (dodatkowe != null)
            d.ExecuteNonQuery("UPDATE KSEFKONF SET DODATKOWE = @D WHERE ID = @ID", d.P("D", dodatkowe.Replace("\n", "\r\n")), d.P("ID", id));
        return id;
    }

    static Dictionary<string, DataRow> Dokumenty(MilaFenDb d, int konf)
    {
        // LEFT JOIN keeps documents that have no KSEFHEAD row; their header columns come back as
        // DBNull rather than dropping the document.
        d.GetDataTable(@"SELECT K.*, H.WERSJAPARSERA, H.NETTO23, H.NETTO5, H.TERMINPLATNOSCI, H.RACHUNEK, H.SERIA, H.LICZBAWIERSZY
FROM KSEF K LEFT JOIN KSEFHEAD H ON H.ID = K.ID WHERE K.IDKSEFKONF = @K", out var t, d.P("K", konf));
        // Keyed by NUMERFV, so ToDictionary throws if two documents of one configuration share an
        // invoice number; the download test gives its added invoice a random number for this
        // reason.
        return t.Rows.Cast<DataRow>().ToDictionary(r => r.Get<string>("NUMERFV"));
    }

    [Fact]
    public void Pomoc_IBladBrakuKonfiguracjiKSeF()
    {
        // Help output must list the switches without an unhandled exception.
        var (kod, wynik) = QuabeRa("-help");
        Assert.Contains("-dbpath", wynik);
        Assert.Contains("Uruchom tylko tryb testowy", wynik);
        Assert.DoesNotContain("Unhandled exception", wynik);

        (kod, wynik) = QuabeRa();
        Assert.Equal(1, kod);
        Assert.Contains("BŁĄD: Nie określono konfiguracji KSeF (ksefkonf_id)!", wynik);
        Assert.Contains("-ksefkonf_id=1", wynik);
        Assert.DoesNotContain("Łączenie z bazą danych", wynik);
    }

    [Fact]
    public void Test_StandInZdrowyLogowanieTokenemICertyfikatem()
    {
        // Configuration 1 logs in with a token and configuration 2 with a certificate; -test stops
        // after the connection and login checks.
        var (kod, wynik) = QuabeRa("-test", "-loglevel=0", "-ksefkonf_id=1");
        Assert.Equal(0, kod);
        Assert.Contains("[test] - product: KSeF stand-in", wynik);
        Assert.Contains("[test] Połączenie OK", wynik);
        Assert.Contains("typ autoryzacji: token KSeF", wynik);
        Assert.Contains("Sesja otwarta", wynik);
        Assert.Contains("Zalogowano do systemu KSeF", wynik);

        (kod, wynik) = QuabeRa("-test", "-loglevel=0", "-ksefkonf_id=2");
        Assert.Equal(0, kod);
        Assert.Contains("typ autoryzacji: certyfikat KSeF", wynik);
        Assert.Contains("ECDSA: TAK, 256 bit", wynik);
        Assert.Contains("Weryfikowanie podpisu lokalnie: poprawny", wynik);
        Assert.Contains("Zalogowano do systemu KSeF", wynik);

        // baza MilaFen z pliku MilaFen.ini podanego ścieżką (-inipath) zamiast -dbhost/-dbpath
        var ini = Path.Combine(Directory.CreateTempSubdirectory().FullName, "MilaFen.ini");
        // Program.Uruchom is called directly, not through QuabeRa, so -dbhost and -dbpath are
        // absent and the connection must come from the ini file.
        File.WriteAllLines(ini, ["SQLHOST=127.0.0.1", "SQLPATH=milafen"]);
        (kod, wynik) = Program.Uruchom("src/QuabeRa", "QuabeRa", "-test", $"-inipath={ini}", "-ksefkonf_id=1");
        Assert.Equal(0, kod);
        Assert.Contains("Zalogowano do systemu KSeF", wynik);
    }

    [Fact]
    public void Test_BlednyTokenOdrzuconyIZalogowany()
    {
        // A configuration copied from row 1 but given an altered token, so only authentication can
        // fail.
        var konf = NowaKonfiguracja(Baza.MilaFen(), token: "20261101-EC-0000000000-0000000000-00|nip-5213001204|zly");

        var (kod, wynik) = QuabeRa("-test", $"-ksefkonf_id={konf}");
        // A rejected token gives exit code 1, the service's error text in the output and no login
        // message.
        Assert.Equal(1, kod);
        Assert.Contains("Błąd uwierzytelniania: 450 Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu Nieprawidłowy token.", wynik);
        Assert.DoesNotContain("Zalogowano do systemu KSeF", wynik);
    }

    [Fact]
    public void Uruchomienie_PobieraIPrzetwarzaDokumenty_DrugieDodajeTylkoNowe()
    {
        var d = Baza.MilaFen();
        var konf = NowaKonfiguracja(d);

        // The first run on a fresh configuration downloads every invoice the service holds.
        var (kod, wynik) = QuabeRa($"-ksefkonf_id={konf}");
        Assert.DoesNotContain("BŁĄD", wynik);
        Assert.Contains("UWAGA: Nierozpoznane waluty: GBP", wynik);
        Assert.Equal(3, kod); // ostrzeżenia: waluta GBP, nierozpoznany nabywca Beta

        var dok = Dokumenty(d, konf);
        // Keys are sorted before comparing because dictionary order is not guaranteed; six
        // documents are expected.
        Assert.Equal(new[] { "DM/1123/2026", "FV/2026/11/001", "FV/2026/11/002", "PAL/77/2026", "PAR/2026/11/001", "Z/2026/0451" }, dok.Keys.Order());
        // Expected IDTYPU values, in the same order as the invoice numbers listed after them.
        Assert.Equal(new[] { 2, 2, 2, 1, 1, 0 }, new[] { "FV/2026/11/001", "FV/2026/11/002", "PAR/2026/11/001", "DM/1123/2026", "PAL/77/2026", "Z/2026/0451" }
            .Select(n => dok[n].Get<int>("IDTYPU")));
        // zakup od NIP z C_KNF_KSEF_AUTOUKRYWANIE_NIP ukryty
        Assert.Equal(1, dok["PAL/77/2026"].Get<int>("UKRYTY"));
        // A year after 1899 shows that a real hide date was stored alongside UKRYTY.
        Assert.True(dok["PAL/77/2026"].Get<DateTime>("DATAUKR").Year > 1899);
        Assert.Equal(0, dok["DM/1123/2026"].Get<int>("UKRYTY"));

        // XML pobrany, odczytany do KSEFHEAD, HTML z linkiem weryfikacyjnym QR i PDF
        Assert.All(dok.Values, r => Assert.True(r.Get<int>("XMLSIZE") > 0 && r.Get<int>("HTMLSIZE") > 0 && r.Get<int>("PDFSIZE") > 0));
        // Every document went through the parser, which records version 2 in KSEFHEAD.
        Assert.All(dok.Values, r => Assert.Equal(2, r.Get<int>("WERSJAPARSERA")));
        var fv = dok["FV/2026/11/001"];
        var plik = File.ReadAllBytes(Path.Combine(Program.Root, "stubs/ksef/faktury/sprzedaz-01.xml"));
        // The stored XML must match the served file byte for byte.
        Assert.Equal(plik, fv.Get<byte[]>("XML"));
        // SHA-256 of the exact XML bytes, encoded as Base64url without padding. This is the last
        // path segment the QR verification link in the HTML must carry, so any change to the
        // stored bytes changes the expected link.
        var skrot = Convert.ToBase64String(SHA256.HashData(plik)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var html = Encoding.UTF8.GetString(fv.Get<byte[]>("HTML"));
        Assert.Contains($"http://127.0.0.1:18380/invoice/5213001204/03-11-2026/{skrot}", html);
        Assert.Contains("<svg", html);
        Assert.Contains(fv.Get<string>("NUMERKSEF"), html);
        // Latin1 maps each byte to one character, so the binary PDF can be searched for its header
        // and ASCII text without UTF-8 decoding errors.
        var pdf = Encoding.Latin1.GetString(fv.Get<byte[]>("PDF"));
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.Contains($"Numer KSeF: {fv.Get<string>("NUMERKSEF")}", pdf);
        Assert.Equal(5000m, fv.Get<decimal>("NETTO23"));
        Assert.Equal(new DateTime(2026, 11, 17), fv.Get<DateTime>("TERMINPLATNOSCI"));
        Assert.Equal("61109010140000071219812874", fv.Get<string>("RACHUNEK"));
        Assert.Equal("FV/#/#/#", fv.Get<string>("SERIA"));
        Assert.Equal(2, fv.Get<int>("LICZBAWIERSZY"));
        Assert.Equal(80m, dok["DM/1123/2026"].Get<decimal>("NETTO5"));
        Assert.Equal(15m, dok["DM/1123/2026"].Get<decimal>("SUMAOBCIAZEN"));
        Assert.Equal(15m, d.GetDbEntity<ZalleVia.Entities.Ksef>(dok["DM/1123/2026"].Get<int>("ID")).Sumaobciazen);

        // kontrahenci wg NIP, odbiorca (podmiot trzeci z rolą 2), paragon -> kontrahent detaliczny, waluty
        Assert.Equal(3001, fv.Get<int>("IDKONTRAHENTA"));
        Assert.Equal(3002, dok["DM/1123/2026"].Get<int>("IDKONTRAHENTA"));
        // -1 means no contractor was assigned to the second sales invoice, while its third party
        // with role 2 still became recipient 3003.
        Assert.Equal(-1, dok["FV/2026/11/002"].Get<int>("IDKONTRAHENTA"));
        Assert.Equal(3003, dok["FV/2026/11/002"].Get<int>("IDODBIORCY"));
        Assert.Equal(3004, dok["PAR/2026/11/001"].Get<int>("IDKONTRAHENTA"));
        Assert.Equal(new[] { 1, 2, 3, -1 }, new[] { "FV/2026/11/001", "FV/2026/11/002", "PAL/77/2026", "Z/2026/0451" }.Select(n => dok[n].Get<int>("IDWALUTY")));

        // nowa faktura w KSeF: drugie uruchomienie dodaje tylko ją
        var numer = "FV/TEST/" + Guid.NewGuid().ToString("N")[..6].ToUpper();
        var nowa = Path.Combine(KatalogFaktur, $"test-{Guid.NewGuid():N}.xml");
        // Copies the first sales invoice, swapping its number and its timestamp string for the
        // current UTC time minus one minute.
        File.WriteAllText(nowa, Encoding.UTF8.GetString(plik).Replace("FV/2026/11/001", numer)
            .Replace("2026-11-03T09:15:00Z", DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        try
        {
            (_, wynik) = QuabeRa($"-ksefkonf_id={konf}");
        }
        finally
        {
            // Deleted in finally so the file does not stay in the served directory if the second
            // run throws.
            File.Delete(nowa);
        }
        Assert.Contains("Zapisano 1 dokument do bazy", wynik);
        dok = Dokumenty(d, konf);
        // Six documents from the first run plus the one added gives 7, so nothing from the first
        // run was stored twice.
        Assert.Equal(7, dok.Count);
        Assert.True(dok[numer].Get<int>("PDFSIZE") > 0);
        // The copied invoice keeps the seller NIP of the original, so it maps to the same
        // contractor, 3001.
        Assert.Equal(3001, dok[numer].Get<int>("IDKONTRAHENTA"));
    }

    [Fact]
    public void Rozpoznawanie_ReguryZastepczeIBledyPlikow()
    {
        var d = Baza.MilaFen();
        // DODATKOWE turns on recognition of contractors, recipients and receipts, each with its
        // own fallback mode, and sets an XML2PDF command with $Qrlink$ and $Numerksef$
        // placeholders.
        var konf = NowaKonfiguracja(d, dodatkowe: """
            XML=1
            XML2PDF=python3 ../../../../../stubs/xml2pdf/xml2pdf.py $Qrlink$ $Numerksef$
            KONTRAHENCI_ROZPOZNAJ=1
            KONTRAHENCI_ROZPOZNAJ_BRAK=2
            ODBIORCY_ROZPOZNAJ=1
            ODBIORCY_ROZPOZNAJ_BRAK=3
            PARAGONY_ROZPOZNAJ=1
            PARAGONY_KONTRAHENT=DETAL
            """);
        // The prefix makes every NUMERKSEF and NUMERFV unique to this configuration, so matching
        // KSEF to FAKHEAD by number only hits this test's rows.
        var k = $"T{konf}-";
        // Inserts a KSEF row directly. With typ 1 the given NIP and name go on the seller side and
        // MilaFen on the buyer side; any other typ swaps them. INNYROLA is 2 only when innyNip is
        // non-empty, otherwise -1. A null xml stores NULL, and kontrahent and odbiorca default to
        // -1 for unrecognized.
        int Dokument(int typ, string numer, string nip = "", string nazwa = "", string innyNip = "", string innyNazwa = "", int kontrahent = -1, int odbiorca = -1, string? xml = null)
        {
            var id = d.GEN_ID("KSEF_ID", 1);
            d.ExecuteNonQuery(@"INSERT INTO KSEF (ID, IDKSEFKONF, NUMERKSEF, NUMERFV, IDTYPU, DATAZAPISU, SPRZEDAWCANIP, SPRZEDAWCANAZWA, KUPUJACYIDENTVALUE, KUPUJACYNAZWA,
INNYIDENTVALUE, INNYNAZWA, INNYROLA, IDKONTRAHENTA, IDODBIORCY, WALUTA, XML) VALUES (@ID, @KONF, @NUMER, @NUMER, @TYP, CURRENT_TIMESTAMP, @SNIP, @SNAZWA, @KNIP, @KNAZWA,
@INIP, @INAZWA, @ROLA, @KONTRAHENT, @ODBIORCA, 'PLN', @XML)",
                d.P("ID", id), d.P("KONF", konf), d.P("NUMER", k + numer), d.P("TYP", typ),
                d.P("SNIP", typ == 1 ? nip : "5213001204"), d.P("SNAZWA", typ == 1 ? nazwa : "MilaFen"),
                d.P("KNIP", typ == 1 ? "5213001204" : nip), d.P("KNAZWA", typ == 1 ? "MilaFen" : nazwa),
                d.P("INIP", innyNip), d.P("INAZWA", innyNazwa), d.P("ROLA", innyNip.Length > 0 ? 2 : -1),
                d.P("KONTRAHENT", kontrahent), d.P("ODBIORCA", odbiorca), d.P("XML", xml == null ? null : Encoding.UTF8.GetBytes(xml)));
            return id;
        }
        // Adds a MilaFen invoice carrying the same prefixed KSeF number, so the program can take
        // contractor and recipient from it.
        void Faktura(string numer, int typ, int kontrahent, int odbiorca) => d.ExecuteNonQuery(
            "INSERT INTO FAKHEAD (ID, NUMERKSEF, IDTYPU, IDKONTRAHENTA, IDODBIORCY) VALUES (GEN_ID(FAKHEAD_ID, 1), @N, @T, @K, @O)",
            d.P("N", k + numer), d.P("T", typ), d.P("K", kontrahent), d.P("O", odbiorca));

        // Already recognized document that supplies history for the fallbacks: seller NIP
        // 5550000002 maps to 3001 and recipient name "Gamma Odbiór" maps to 3003. wgNip shares the
        // NIP and odbiorcaWgNazwy shares only the name.
        Dokument(2, "wczesniejszy", nip: "5550000002", innyNip: "5550000099", innyNazwa: "Gamma Odbiór", kontrahent: 3001, odbiorca: 3003, xml: "<a/>");
        var zFakhead = Dokument(1, "zakup", nip: "5550000001");
        Faktura("zakup", 1, 3002, -1);
        var wgNip = Dokument(2, "wg-nip", nip: "5550000002");
        var odbiorcaWgNazwy = Dokument(2, "odb-nazwa", nip: "7010002004", innyNip: "5550000098", innyNazwa: "Gamma Odbiór");
        var odbiorcaZFakhead = Dokument(2, "odb-fakhead", nip: "7010002004", innyNip: "5550000097");
        Faktura("odb-fakhead", 2, 3001, 3002);
        // A receipt with a buyer name and no NIP; with PARAGONY_KONTRAHENT set it is expected to
        // resolve to 3001.
        var paragon = Dokument(2, "paragon", nazwa: "Alfa Handel Sp. z o.o.");
        // Truncated XML that cannot be parsed.
        var zepsuty = Dokument(2, "zepsuty", nip: "7010002004", xml: "<Faktura><Fa>");
        // No XML stored and not present in KSeF, so the download attempt for it fails.
        var bezXml = Dokument(2, "brak-w-ksef", nip: "7010002004");

        // The exit code is ignored; only rows and output are checked.
        var (_, wynik) = QuabeRa($"-ksefkonf_id={konf}");

        // Reads one column of a KSEF row; the -9 fallback passed to GetScalar cannot match any
        // expected value.
        int Wartosc(string kolumna, int id) => d.GetScalar($"SELECT {kolumna} FROM KSEF WHERE ID = @ID", -9, d.P("ID", id));
        Assert.Equal(3002, Wartosc("IDKONTRAHENTA", zFakhead));        // wg numeru KSeF faktury w MilaFen
        Assert.Equal(3001, Wartosc("IDKONTRAHENTA", wgNip));           // BRAK=2: ostatnio rozpoznany wg NIP
        Assert.Equal(3003, Wartosc("IDODBIORCY", odbiorcaWgNazwy));    // BRAK=3: ostatnio rozpoznany wg nazwy
        Assert.Equal(3002, Wartosc("IDODBIORCY", odbiorcaZFakhead));   // wg numeru KSeF faktury sprzedaży w MilaFen
        Assert.Equal(3001, Wartosc("IDKONTRAHENTA", paragon));         // paragon: kontrahent o pełnej nazwie nabywcy

        // dokument nieobecny w KSeF przerywa pobieranie XML; niepoprawny XML: błąd odczytu i konwersji do PDF
        Assert.Contains("] Błąd KSeF: 21164 - Faktura o numerze KSeF", wynik);
        Assert.Contains("Przerwano pobieranie plików xml", wynik);
        Assert.Equal(0, Wartosc("XMLSIZE", bezXml));
        // A parse failure is recorded as WERSJAPARSERA -2; the fallback 0 shows when no KSEFHEAD
        // row exists.
        Assert.Equal(-2, d.GetScalar("SELECT WERSJAPARSERA FROM KSEFHEAD WHERE ID = @ID", 0, d.P("ID", zepsuty)));
        Assert.Contains($"milafen://127/{zepsuty} - błąd w czasie konwersji xml do pdf (pominięto): Niepoprawny plik XML", wynik);
        Assert.Equal(0, Wartosc("PDFSIZE", zepsuty));

        // BRAK=2 także dla odbiorców: NIP nierozpoznany na jednym dokumencie nie wyklucza rozpoznania następnego wg numeru KSeF
        d.ExecuteNonQuery("UPDATE KSEFKONF SET DODATKOWE = REPLACE(DODATKOWE, 'ODBIORCY_ROZPOZNAJ_BRAK=3', 'ODBIORCY_ROZPOZNAJ_BRAK=2') WHERE ID = @ID", d.P("ID", konf));
        Dokument(2, "nip-1", nip: "5550000003", innyNip: "5550000096");
        // nip-2 has a matching MilaFen invoice while nip-1 has none, so nip-2 must still get 3002
        // and 3001 after nip-1 fails to match.
        var nip2 = Dokument(2, "nip-2", nip: "5550000003", innyNip: "5550000096");
        Faktura("nip-2", 2, 3002, 3001);
        QuabeRa($"-ksefkonf_id={konf}");
        Assert.Equal(3002, Wartosc("IDKONTRAHENTA", nip2));
        Assert.Equal(3001, Wartosc("IDODBIORCY", nip2));
    }
}
