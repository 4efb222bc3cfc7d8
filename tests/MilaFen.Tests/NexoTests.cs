/*
 * Runs the NexoConsole importer against MilaFen with import configuration 12 and checks both its
 * summary lines and the rows it writes. Imported records are found through IMPEKSP: Id maps a nexo
 * id in a given table to the MilaFen id, Wiersz loads the whole row, Kolumny turns the chosen
 * columns into strings or decimals so one Assert.Equal covers them, and Slownik and Magazyn
 * resolve dictionary entries. Tests that need special nexo data use NexoSql with a random id,
 * import, change the data in nexo, import again and delete their rows in finally. Tests that
 * change KONFIMPORT put it back in finally, because the other tests use configuration 12.
 */
using ZalleVia;
using ZalleVia.DB;

namespace MilaFen.Tests;

/// <summary>
/// NexoConsole: import z Subiekt nexo (stand-in SQL Server stubs/tds z bazą stubs/nexo) do MilaFen - program uruchamiany
/// z przełącznikami, sprawdzane wyjście i wiersze MilaFen
/// </summary>
public class NexoTests : IDisposable
{
    /// <summary>
    /// Each test instance opens its own connection, and Dispose closes it when the test ends.
    /// </summary>
    readonly MilaFenDb db = Baza.MilaFen();

    public void Dispose() => db.Disconnect();

    /// <summary>
    /// Passes the arguments unchanged, so the help and missing-configuration cases can run without
    /// the default switches that Import adds.
    /// </summary>
    static (int ExitCode, string Output) Nexo(params string[] args) => Program.Uruchom("src/NexoConsole", "NexoConsole", args);

    static (int ExitCode, string Output) Import(params string[] args) => Nexo(["-dbhost=127.0.0.1", "-dbpath=milafen", "-konfimport_id=12", .. args]);

    /// <summary>Zmiany w bazie nexo tak, jak łączy się z nią program (SqlDb przez stand-in SQL Server); {n} = własne id testu</summary>
    static Action<string> NexoSql(int n)
    {
        // Connects as the importer does; the host uses the SQL Server "address,port" form.
        var nexo = new SqlDb { Host = "127.0.0.1,1433", Name = "nexo", User = "nexo", Pass = "nexo" };
        Assert.True(nexo.Connect());
        // Replaces {n} with n and {n1} with n + 1 (n = 5000 makes 'T{n1}' into 'T5001'); "{n}" is
        // not a substring of "{n1}", so the order of the two replacements does not matter. The
        // MDC. shorthand becomes the full schema prefix.
        return sql => nexo.ExecuteNonQuery(sql.Replace("{n}", n.ToString()).Replace("{n1}", (n + 1).ToString()).Replace("MDC.", "ModelDanychContainer."));
    }

    /// <summary>Id MilaFen powiązany w IMPEKSP z identyfikatorem nexo (IDSYSTEMOUT = 12)</summary>
    int Id(int idTabeli, object idNexo) => db.GetScalar(
        "SELECT FIRST 1 IDLICZ FROM IMPEKSP WHERE IDTABELI = @T AND IDSYSTEMOUT = 12 AND WERSJAZRODLA = 1 AND IDOUT = @O ORDER BY IDIMPEKSP", -1,
        db.P("T", idTabeli), db.P("O", idNexo.ToString()));

    IDictionary<string, object> Wiersz(string tabela, object id)
    {
        // Fails with the table name and id in the message when the row is missing, so a bad
        // mapping is easy to spot.
        Assert.True(db.GetFirstRow($"SELECT * FROM {tabela} WHERE ID = @ID", out var row, db.P("ID", id)), $"{tabela} {id}");
        return row;
    }

    /// <summary>
    /// The single parameter is always named P; -1 means the query returned nothing.
    /// </summary>
    int Ile(string sql, object p) => db.GetScalar(sql, -1, db.P("P", p));

    /// <summary>
    /// Returns an empty string for an id that is not in SLOWNIK.
    /// </summary>
    string Slownik(object id) => db.GetScalar("SELECT NAZWA FROM SLOWNIK WHERE ID = @ID", "", db.P("ID", id));

    /// <summary>
    /// Warehouses are SLOWNIK entries of kind 1, looked up by the code in INFOSTRING; -1 when none
    /// matches.
    /// </summary>
    int Magazyn(string kod) => db.GetScalar("SELECT ID FROM SLOWNIK WHERE IDRODZAJU = 1 AND INFOSTRING = @K", -1, db.P("K", kod));

    /// <summary>
    /// Strings are kept as they are and every other value is read as a decimal, so integer and
    /// numeric columns compare equal to literals such as 1m; expected ids are therefore cast to
    /// decimal.
    /// </summary>
    static object[] Kolumny(IDictionary<string, object> row, params string[] kolumny) =>
        kolumny.Select(k => row[k] is string s ? s : (object)row.Get<decimal>(k)).ToArray();

    [Fact]
    public void Test_GrupyCenoweDlugosciIPowtorzeniaSymboli()
    {
        // In -test mode the program only reports diagnostics, and the last assertion checks that
        // nothing is imported.
        var wynik = Import("-test", "-loglevel=0").Output;
        Assert.Contains("Wersja serwera: 16.00.1000", wynik);
        Assert.Contains(" 2 => Cennik hurtowy => Cena A", wynik);
        Assert.Contains("Znaleziono 2 towary z symbolem dłuższym niż 30 znaków!", wynik);
        // Worked example: the symbol for id 7 is 35 characters long, and it shares its first 30
        // characters with another symbol, which the next line reports as a count of 2.
        Assert.Contains("7;ZESTAW-WIERTEL-DO-BETONU-SDS-PLUS-5;35", wynik);
        Assert.Contains("ZESTAW-WIERTEL-DO-BETONU-SDS-P;2", wynik);
        Assert.Contains("Znaleziono 1 kontrahenta z symbolem dłuższym niż 30 znaków!", wynik);
        Assert.Contains("Znaleziono (1) powtórzenia kontrahentów", wynik);
        // Duplicate detection ignores case, so KOWALSKI and Kowalski count as two uses of one
        // symbol.
        Assert.Contains("KOWALSKI;2", wynik); // KOWALSKI i Kowalski
        Assert.Contains("Zakończono pracę w trybie testowym", wynik);
        Assert.DoesNotContain("Magazyny: przetworzono", wynik);
    }

    [Fact]
    public void Import_MagazynyTowaryZdjeciaIStany()
    {
        var (kod, wynik) = Import();
        Assert.Equal(0, kod);
        Assert.Contains("Magazyny: przetworzono 2,", wynik); // MAG, SKLEP; SERWIS spoza MAGAZYNDEF
        Assert.Contains("Towary: przetworzono 7,", wynik); // bez towaru z kosza
        Assert.Contains("Zdjęcia i opisy towarów: przetworzono 1,", wynik);
        Assert.Contains("Stany magazynowe: przetworzono 6,", wynik);

        // Table 42 holds products in these mappings; nexo id 1 is checked field by field,
        // including both sale prices, the purchase price and the quantity.
        var wkretarka = Wiersz("TOWARY", Id(42, 1));
        Assert.Equal(["WKR-18V", "5901234123457", "Wkrętarka akumulatorowa 18V", "28.24.11.0", "Wkrętarka z dwoma akumulatorami", 399m, 349m, 250m, 15m],
            Kolumny(wkretarka, "SKROTNAZWY", "KOD", "NAZWA", "SWW", "MODYFIKATOR", "CENA0", "CENA1", "CENAZAKUPU", "ILOSC"));
        Assert.Equal(["23 %", "szt.", "Elektronarzędzia"], new[] { "IDVAT", "IDJEDNOSTKI", "IDGRUPYTOWAROWEJ" }.Select(k => Slownik(wkretarka[k])));
        var zdjecie = wkretarka.Get<byte[]>("ZDJECIE");
        // A JPEG file starts with the bytes FF D8, so the blob must be the image taken from nexo,
        // 401 bytes long.
        Assert.Equal((401, 0xFF, 0xD8), (zdjecie.Length, zdjecie[0], zdjecie[1])); // JPEG z nexo
        Assert.Equal("8 %", Slownik(Wiersz("TOWARY", Id(42, 4))["IDVAT"]));
        Assert.Equal(1, Wiersz("TOWARY", Id(42, 5)).Get<int>("IDRODZAJ")); // usługa
        // A product in the nexo trash gets no IMPEKSP link, so Id returns -1.
        Assert.Equal(-1, Id(42, 6)); // w koszu

        // Stock is stored per product and warehouse; the SKLEP warehouse holds 3 of product 1.
        Assert.Equal(3m, db.GetScalar("SELECT ILOSC FROM STANY WHERE IDTOWARU = @T AND IDMAGAZYNU = @M", 0m,
            db.P("T", Id(42, 1)), db.P("M", Magazyn("SKLEP"))));
    }

    [Fact]
    public void Import_KontrahenciIArchiwizacjaNieaktywnych()
    {
        Assert.Contains("Kontrahenci: przetworzono 5,", Import().Output); // bez podmiotu bez sygnatury

        var abc = Wiersz("KONTRAHENT", Id(25, 1));
        Assert.Equal(["ABC", "ABC Spółka z ograniczoną odpowiedzialnością", "1234563218", "123456785", "Długa", "12", "3", "31-147",
                "biuro@abc.example.pl", "www.abc.example.pl", 1m, 1m, 10000m, 3m, 14m, 1m],
            Kolumny(abc, "SKROTNAZWY", "PELNANAZWA", "PROSTYNIP", "REGON", "ADRES", "ADRESDOM", "ADRESMIESZKANIE", "KODPOCZTOWY",
                "EMAIL", "WWW", "FIRMA", "GRUPACENOWA", "LIMITWARTOSC", "IDFORMYPLATNOSCI", "TERMINPLATNOSCI", "IDMANAGERA"));
        Assert.Equal(["Kraków", "małopolskie", "Polska"], new[] { "IDMIASTO", "IDWOJEWODZTWO", "IDKRAJ" }.Select(k => Slownik(abc[k])));

        var kowalski = Wiersz("KONTRAHENT", Id(25, 2)); // osoba bez NIP
        Assert.Equal(["Jan Kowalski", 0m, 1m], Kolumny(kowalski, "PELNANAZWA", "FIRMA", "IDFORMYPLATNOSCI"));
        // The two contractors differ only in letter case, yet they must map to different MilaFen
        // rows.
        Assert.NotEqual(Id(25, 2), Id(25, 6)); // Kowalski to inny kontrahent
        // A name longer than 30 characters is cut to exactly 30 characters, here ending with the
        // hyphen.
        Assert.Equal("NARZEDZIA-HURT-SPOLKA-AKCYJNA-", Wiersz("KONTRAHENT", Id(25, 3)).Get<string>("SKROTNAZWY"));
        // A contractor marked inactive in nexo is imported but archived (ARC = 1).
        Assert.Equal(1, Wiersz("KONTRAHENT", Id(25, 4)).Get<int>("ARC")); // nieaktywny w nexo
        Assert.Equal(-1, Id(25, 5));
    }

    [Fact]
    public void Import_FakturyPozycjeIWplaty()
    {
        var wynik = Import().Output;
        Assert.Contains("Faktury: przetworzono 6,", wynik); // FS 1-3, FZ, FP, KFS; bez zamówienia ZK
        Assert.Contains("Pozycje faktur: przetworzono 11,", wynik);
        Assert.Contains("Wpłaty: przetworzono 2,", wynik);

        var fs = Wiersz("FAKHEAD", Id(4, 1));
        // Table 4 holds invoices; the row carries the source order number, the joined street
        // address, the KSeF number and the totals.
        Assert.Equal(["FS 1/2026", "ZK 1/2026", "Długa 12/3", "1234563218-20261103-0A1B2C3D4E5F-7A", 923m, -34.9m, 204.26m, 500m, 2m, 3m, 12m],
            Kolumny(fs, "NUMER_STR", "DOKUMENT", "ADRES", "NUMERKSEF", "NETTO", "RABATNETTO", "VAT", "WPLATA", "IDTYPU", "IDPLATNOSCI", "IDKONFIMPORT"));
        Assert.Equal([Id(25, 1), Magazyn("MAG")], new[] { fs.Get<int>("IDKONTRAHENTA"), fs.Get<int>("IDMAGAZYNU") });
        Assert.Equal(new DateTime(2026, 11, 17), fs.Get<DateTime>("TERMINZAPLATY"));

        db.GetFirstRow("SELECT * FROM FAKDETAIL WHERE IDFAKHEAD = @F AND LP = 1", out var poz, db.P("F", fs["ID"]));
        // The line discount of 17.45 is 5% of the unit price of 349.
        Assert.Equal([2m, 349m, 17.45m, 250m, 23m, (decimal)Id(42, 1)], Kolumny(poz, "ILOSC", "CENANETTO", "RABATNETTO", "ZAKUPNETTO", "VATPROC", "IDTOWARU"));
        db.GetFirstRow("SELECT * FROM FAKWPLATY WHERE IDFAKHEAD = @F", out var wplata, db.P("F", fs["ID"]));
        Assert.Equal(["WB 1/11/2026", 500m, 3m, 2m], Kolumny(wplata, "NUMERDOK", "KWOTA", "IDFORMYPLATNOSCI", "IDTYPU"));

        // pozycja bez asortymentu na towarze usług jednorazowych, płatność kartą
        var fs2 = Id(4, 2);
        // A line without an assortment is attached to the MilaFen product named 'USŁUGA
        // JEDNORAZOWA', found here by its short name.
        Assert.Equal(db.GetScalar("SELECT ID FROM TOWARY WHERE SKROTNAZWY = 'USŁUGA JEDNORAZOWA'", 0),
            Ile("SELECT IDTOWARU FROM FAKDETAIL WHERE IDFAKHEAD = @P AND NAZWA = 'Usługa transportowa'", fs2));
        Assert.Equal(6, Ile("SELECT IDFORMYPLATNOSCI FROM FAKWPLATY WHERE IDFAKHEAD = @P", fs2));

        Assert.Equal(1, Wiersz("FAKHEAD", Id(4, 3)).Get<int>("IDTYPU")); // zakup
        // The correction's IDKORYGOWANEJ must point at the invoice imported as FS 1, and its line
        // quantity is negative.
        var korekta = Wiersz("FAKHEAD", Id(4, 10));
        Assert.Equal(fs["ID"], korekta["IDKORYGOWANEJ"]);
        Assert.Equal(-2m, db.GetScalar("SELECT ILOSC FROM FAKDETAIL WHERE IDFAKHEAD = @F", 0m, db.P("F", korekta["ID"])));
        // The order document shares table 4 in nexo but is skipped, so it has no link.
        Assert.Equal(-1, Id(4, 5)); // zamówienie
        // This invoice must be assigned to the MilaFen contractor named KLIENT DETALICZNY.
        Assert.Equal(db.GetScalar("SELECT ID FROM KONTRAHENT WHERE SKROTNAZWY = 'KLIENT DETALICZNY'", 0), Wiersz("FAKHEAD", Id(4, 11)).Get<int>("IDKONTRAHENTA"));
    }

    [Fact]
    public void Import_DokumentyMagazynowe()
    {
        var wynik = Import().Output;
        Assert.Contains("Dokumenty magazynowe: przetworzono 4,", wynik);
        Assert.Contains("Pozycje dokumentów magazynowych: przetworzono 8,", wynik);

        // Table 79 holds stock documents; this one is tied to both the contractor and the invoice
        // imported from nexo id 1, and to the MAG warehouse.
        var wz = Wiersz("MAGHEAD", Id(79, 6));
        Assert.Equal([0, Id(25, 1), Id(4, 1), Magazyn("MAG")], new[] { "IDTYPU", "IDKONTRAHENTA", "IDFAKHEAD", "IDMAGAZYNU" }.Select(k => wz.Get<int>(k)));
        Assert.Equal(["WZ 1/2026", "FS 1/2026", 768.1m, 176.66m], Kolumny(wz, "NUMER_STR", "NUMERFAKTURY", "NETTO", "VAT"));
        db.GetFirstRow("SELECT * FROM MAGDETAIL WHERE IDMAGHEAD = @M AND IDOUT = '61'", out var poz, db.P("M", wz["ID"]));
        Assert.Equal([2m, 349m, 17.45m, 23m, (decimal)Id(42, 1)], Kolumny(poz, "ILOSC", "CENANETTO", "RABATNETTO", "VATPROC", "IDTOWARU"));

        var pz = Wiersz("MAGHEAD", Id(79, 7));
        Assert.Equal([3, Id(25, 3), Id(4, 3)], new[] { "IDTYPU", "IDKONTRAHENTA", "IDFAKHEAD" }.Select(k => pz.Get<int>(k)));
        var mmw = Wiersz("MAGHEAD", Id(79, 8));
        // The transfer document has no contractor (-1) and records both its source and target
        // warehouses.
        Assert.Equal([2, -1, Magazyn("MAG"), Magazyn("SKLEP")], new[] { "IDTYPU", "IDKONTRAHENTA", "IDMAGAZYNU", "IDMAGAZYNUDOCELOWEGO" }.Select(k => mmw.Get<int>(k)));
        Assert.Equal([5, Magazyn("SKLEP")], new[] { "IDTYPU", "IDMAGAZYNU" }.Select(k => Wiersz("MAGHEAD", Id(79, 9)).Get<int>(k)));
    }

    [Fact]
    public void ProFormy_ImportowaneTylkoZOpcja()
    {
        Import();
        // With the default options the pro forma is imported as IDRODZAJ 3 with one line.
        var fp = Id(4, 4);
        Assert.Equal(3, Wiersz("FAKHEAD", fp).Get<int>("IDRODZAJ"));
        Assert.Equal(1, Ile("SELECT COUNT(*) FROM FAKDETAIL WHERE IDFAKHEAD = @P", fp));

        var opcje = db.GetScalar("SELECT OPCJEIMPORTU FROM KONFIMPORT WHERE IDKONFIMPORT = 12", 0);
        // Clears bit 20 of the options (1 << 20 = 1048576) and keeps the other bits, so only the
        // pro forma option is turned off.
        db.ExecuteNonQuery("UPDATE KONFIMPORT SET OPCJEIMPORTU = @O WHERE IDKONFIMPORT = 12", db.P("O", opcje & ~(1 << 20))); // bez cImpFakturyProForma
        try
        {
            var wynik = Import().Output;
            // Without the option, the counts drop by one (6 to 5 invoices and 11 to 10 lines), and
            // the pro forma imported earlier is deleted along with its link.
            Assert.Contains("Faktury: przetworzono 5,", wynik);
            Assert.Contains("Pozycje faktur: przetworzono 10,", wynik);
            Assert.Matches(@"Usuwanie faktur: przetworzono \d+, usunięto 1,", wynik);
            Assert.Equal(-1, Id(4, 4));
            Assert.Equal(0, Ile("SELECT COUNT(*) FROM FAKHEAD WHERE ID = @P", fp));
        }
        finally
        {
            // Restores the original options even if an assertion failed, since every other test
            // imports with configuration 12.
            db.ExecuteNonQuery("UPDATE KONFIMPORT SET OPCJEIMPORTU = @O WHERE IDKONFIMPORT = 12", db.P("O", opcje));
        }
    }

    [Fact]
    public void DrugieUruchomienie_PoZmianachWNexo_AktualizujeArchiwizujeIUsuwa()
    {
        // Random.Next excludes its upper bound, so n lies between 1000 and 999999; each run gets
        // its own ids unless two runs draw the same number.
        var n = Random.Shared.Next(1000, 1000000); // własne wiersze testu w nexo ({n}, {n1}), usuwane na końcu
        var sql = NexoSql(n);
        try
        {
            // Seeds two products, one price row and one stock row, a contractor, an invoice and a
            // WZ whose source document is that invoice, plus an invoice line with a negative id,
            // quantity 0 and a value discount.
            sql(@"INSERT INTO MDC.Asortymenty (Id, Symbol, Nazwa, Rodzaj_Id, StawkaVatSprzedaz_Id) VALUES ({n}, 'T{n}', 'Towar {n}', 2, 1), ({n1}, 'T{n1}', 'Towar {n1}', 2, 1);
                INSERT INTO MDC.PozycjeCennika VALUES ({n}, 1, 100, 60);
                INSERT INTO MDC.StanyMagazynowe VALUES ({n}, 1, 5);
                INSERT INTO MDC.Podmioty (Id, Sygnatura_PelnaSygnatura, Typ, Telefon) VALUES ({n}, 'K{n}', 2, '111');
                INSERT INTO MDC.Dokumenty (Id, NumerWewnetrzny_Numer, NumerWewnetrzny_PelnaSygnatura, DataWprowadzenia, DataSprzedazy, MagazynId, PodmiotId, KonfiguracjaId, DokumentMagazynowy_DokumentZrodlowyId)
                  VALUES ({n}, {n}, 'FS {n}', CURRENT_DATE, CURRENT_DATE, 1, {n}, 1, NULL), ({n1}, {n}, 'WZ {n}', CURRENT_DATE, NULL, 1, {n}, 5, {n});
                INSERT INTO MDC.PozycjeDokumentu (Id, Dokument_Id, LP, Ilosc, AsortymentAktualnyId, Cena_NettoPrzedRabatem, Cena_RodzajRabatu)
                  VALUES ({n}, {n}, 1, 1, {n}, 100, 1), ({n1}, {n1}, 1, 1, {n}, 100, 1);
                INSERT INTO MDC.PozycjeDokumentu (Id, Dokument_Id, LP, Ilosc, AsortymentAktualnyId, Cena_NettoPrzedRabatem, Cena_RodzajRabatu, Cena_RabatWartosc)
                  VALUES (-{n}, {n}, 2, 0, {n}, 0, 3, 5)");
            Import();
            // The WZ was inserted with id n1, so its mapping is looked up as n + 1.
            var (towar, kontrahent, faktura, wz) = (Id(42, n), Id(25, n), Id(4, n), Id(79, n + 1));
            Assert.True(towar > 0 && kontrahent > 0 && faktura > 0 && wz > 0);
            Assert.Equal(wz, Ile("SELECT ID FROM MAGHEAD WHERE IDFAKHEAD = @P", faktura));
            Assert.Equal(2, Ile("SELECT COUNT(*) FROM FAKDETAIL WHERE IDFAKHEAD = @P", faktura)); // z pozycją o ilości 0 i rabacie wartościowym
            Assert.Equal(1, Ile("SELECT COUNT(*) FROM STANY WHERE IDTOWARU = @P", towar));
            // Sets price A only in MilaFen; after the second import it must still be 77, because
            // nexo has no value for that price.
            db.ExecuteNonQuery("UPDATE TOWARY SET CENA1 = 77 WHERE ID = @ID", db.P("ID", towar)); // cena A bez ceny w nexo

            // Changes one price, deletes the second product and the stock row, changes the
            // contractor and makes it inactive, and deletes both documents.
            sql(@"UPDATE MDC.PozycjeCennika SET CenaNetto = 120 WHERE Asortyment_Id = {n};
                DELETE FROM MDC.Asortymenty WHERE Id = {n1};
                DELETE FROM MDC.StanyMagazynowe WHERE Asortyment_Id = {n};
                UPDATE MDC.Podmioty SET Telefon = '222', Aktywny = false WHERE Id = {n};
                DELETE FROM MDC.PozycjeDokumentu WHERE Dokument_Id IN ({n}, {n1});
                DELETE FROM MDC.Dokumenty WHERE Id IN ({n}, {n1})");
            var wynik = Import().Output;
            // zmienione tylko towar (cena) i kontrahent (telefon), nic nie dodane
            var podsumowania = wynik.Split('\n').Where(l => l.Contains(": przetworzono") && l.Contains("dodano")).ToList();
            // There must be exactly ten summary lines with a "dodano" counter; only products and
            // contractors report one update, and every line reports zero added.
            Assert.Equal(10, podsumowania.Count);
            Assert.All(podsumowania, l => Assert.Contains($"dodano 0, zaaktualizowano {(l.StartsWith("Towary") || l.StartsWith("Kontrahenci") ? 1 : 0)},", l));
            Assert.Matches(@"Archiwizacja towarów: przetworzono \d+, zaarchiwizowano 1,", wynik);
            Assert.Matches(@"Stany magazynowe: przetworzono \d+, .* usunięto 1,", wynik);
            Assert.Matches(@"Archiwizacja kontrahentów: przetworzono \d+, zaarchiwizowano 1,", wynik);
            Assert.Matches(@"Usuwanie faktur: przetworzono \d+, usunięto 1,", wynik);
            Assert.Matches(@"Usuwanie dokumentów magazynowych: przetworzono \d+, usunięto 1,", wynik);

            Assert.Equal([120m, 77m], Kolumny(Wiersz("TOWARY", towar), "CENA0", "CENA1"));
            // A product deleted in nexo is archived in MilaFen, not deleted.
            Assert.Equal(1, Wiersz("TOWARY", Id(42, n + 1)).Get<int>("ARC"));
            Assert.Equal(0, Ile("SELECT COUNT(*) FROM STANY WHERE IDTOWARU = @P", towar));
            Assert.Equal(["222", 1m], Kolumny(Wiersz("KONTRAHENT", kontrahent), "TELEFON1", "ARC"));
            // Deleted nexo documents are removed in MilaFen together with their lines.
            foreach (var (tabela, id) in new[] { ("FAKHEAD WHERE ID", faktura), ("FAKDETAIL WHERE IDFAKHEAD", faktura), ("MAGHEAD WHERE ID", wz), ("MAGDETAIL WHERE IDMAGHEAD", wz) })
                Assert.Equal(0, Ile($"SELECT COUNT(*) FROM {tabela} = @P", id));
            Assert.Equal(-1, Id(4, n));
        }
        finally
        {
            // Deletes child rows before their parents and runs even after a failure, so nexo keeps
            // only its seeded data.
            sql(@"DELETE FROM MDC.PozycjeDokumentu WHERE Dokument_Id IN ({n}, {n1}); DELETE FROM MDC.Dokumenty WHERE Id IN ({n}, {n1});
                DELETE FROM MDC.Podmioty WHERE Id = {n}; DELETE FROM MDC.StanyMagazynowe WHERE Asortyment_Id = {n};
                DELETE FROM MDC.PozycjeCennika WHERE Asortyment_Id = {n}; DELETE FROM MDC.Asortymenty WHERE Id IN ({n}, {n1})");
        }
    }

    [Fact]
    public void Wplata_DoFakturySpozaOkresuImportu_UstawiaWplateFakturyWgSumyWplat()
    {
        var n = Random.Shared.Next(1000, 1000000);
        var sql = NexoSql(n);
        try
        {
            // An invoice worth 100 gross with an open balance of 100, so after the first import
            // WPLATA is 0.
            sql(@"INSERT INTO MDC.Dokumenty (Id, NumerWewnetrzny_Numer, NumerWewnetrzny_PelnaSygnatura, DataWprowadzenia, DataSprzedazy, MagazynId, PodmiotId, KonfiguracjaId, Wartosc_BruttoPoRabacie)
                  VALUES ({n}, {n}, 'FS {n}', CURRENT_DATE, CURRENT_DATE, 1, 1, 1, 100);
                INSERT INTO MDC.Rozrachunki (Id, Dokument_Id, Kwota, KwotaPozostala, DataPowstania) VALUES ({n}, {n}, 100, 100, CURRENT_DATE)");
            Import();
            var faktura = Id(4, n);
            Assert.Equal(0m, Wiersz("FAKHEAD", faktura).Get<decimal>("WPLATA"));

            // faktura sprzed okresu importu (KONFIMPORT.OKRESANALIZY) zapłacona teraz: nie importowana, ale jej wpłata tak
            sql(@"UPDATE MDC.Dokumenty SET DataWprowadzenia = '2001-01-01' WHERE Id = {n};
                UPDATE MDC.Rozrachunki SET KwotaPozostala = 40 WHERE Id = {n};
                INSERT INTO MDC.Rozrachunki (Id, Dokument_Id, Kwota, KwotaPozostala, DataPowstania, DokumentZrodlowy) VALUES ({n1}, NULL, 60, 0, CURRENT_DATE, 'KP {n}');
                INSERT INTO MDC.PozycjeHarmonogramowRozrachunkow VALUES ({n}, {n}), ({n1}, {n1});
                INSERT INTO MDC.Rozliczenia VALUES ({n});
                INSERT INTO MDC.PozycjeRozliczen VALUES ({n}, 60, {n}, {n}), ({n1}, 60, {n}, {n1})");
            var wynik = Import().Output;
            // The count of 6 leaves out the moved invoice, while its new payment is still
            // imported; worked value: 100 − 40 = 60 ends up in WPLATA.
            Assert.Contains("Faktury: przetworzono 6,", wynik);
            Assert.Contains("Wpłaty: przetworzono 3,", wynik);
            Assert.Equal(60m, Wiersz("FAKHEAD", faktura).Get<decimal>("WPLATA"));
            db.GetFirstRow("SELECT * FROM FAKWPLATY WHERE IDFAKHEAD = @F", out var wplata, db.P("F", faktura));
            Assert.Equal(["KP " + n, 60m], Kolumny(wplata, "NUMERDOK", "KWOTA"));
        }
        finally
        {
            sql(@"DELETE FROM MDC.PozycjeRozliczen WHERE Rozliczenie_Id = {n}; DELETE FROM MDC.Rozliczenia WHERE Id = {n};
                DELETE FROM MDC.PozycjeHarmonogramowRozrachunkow WHERE Id IN ({n}, {n1}); DELETE FROM MDC.Rozrachunki WHERE Id IN ({n}, {n1});
                DELETE FROM MDC.Dokumenty WHERE Id = {n}");
        }
    }

    [Fact]
    public void Start_PomocBrakKonfiguracjiIBladLogowaniaDoNexo()
    {
        // The help text must document the -konfimport_id switch.
        Assert.Contains("-konfimport_id            ID konfiguracji importu (KONFIMPORT.IDKONFIMPORT), np: -konfimport_id=1", Nexo("-pomoc").Output);
        // Without -konfimport_id the program must exit with code 1 and an error message.
        var brak = Nexo("-dbhost=127.0.0.1", "-dbpath=milafen");
        Assert.Equal((1, true), (brak.ExitCode, brak.Output.Contains("BŁĄD: Nie określono konfiguracji importu (konfimport_id)!")));

        const string kolumny = "TYPPROGRAMU, SERWER, SCIEZKA, LOGIN, OPCJEIMPORTU, OPCJEAKTUALIZACJI, OKRESANALIZY, WERSJAZRODLA, MAGAZYNDEF, INFOBLOB";
        // Copies configuration 12 as 9012 but with the password 'zle', so only the login to nexo
        // differs.
        db.ExecuteNonQuery($"INSERT INTO KONFIMPORT (IDKONFIMPORT, HASLO, {kolumny}) SELECT 9012, 'zle', {kolumny} FROM KONFIMPORT WHERE IDKONFIMPORT = 12");
        try
        {
            var (kod, wynik) = Nexo("-dbhost=127.0.0.1", "-dbpath=milafen", "-konfimport_id=9012");
            Assert.Equal(1, kod);
            Assert.Contains("Login failed for user 'nexo'", wynik);
            Assert.Contains("Nie udało się połączyć z bazą danych Subiekt Nexo!", wynik);
            // After a failed login no import step may run.
            Assert.DoesNotContain("Magazyny: przetworzono", wynik);
        }
        finally
        {
            // Removes the copied configuration even if an assertion failed.
            db.ExecuteNonQuery("DELETE FROM KONFIMPORT WHERE IDKONFIMPORT = 9012");
        }
    }
}
