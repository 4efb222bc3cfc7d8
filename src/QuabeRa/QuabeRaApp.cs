/*
 * Runs a synchronisation job for the one KSeF configuration whose id is given on the command line.
 * OnCheckArgs reads that id, and OnStart loads and validates the configuration record and builds
 * the KSeF client. OnExecute logs in and then runs a fixed sequence of steps: fetch invoice
 * metadata, download XML, parse it into header records, render HTML and PDF, match contractors,
 * receivers and receipts, and update currencies. The fields IdKsefkonf, Ksefkonf and KSeF are
 * shared state set in that order, so OnCheckArgs and OnStart must succeed before OnTest or
 * OnExecute run. OnStop disposes the client.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;

using ZalleVia;
using static ZalleVia.Consts;
using ZalleVia.DB;
using ZalleVia.Entities;
using static ZalleVia.Utils;

using JalmeTia;

namespace QuabeRa;

/// <summary>
/// Aplikacja KSeF
/// </summary>
public class QuabeRaApp : JalmeTiaApp
{
    /// <summary>
    /// The client is created in OnStart from the validated configuration. It is null before that
    /// and again after OnStop, so OnTest and every async step depend on OnStart having returned
    /// true.
    /// </summary>
    private KSeFClient KSeF;
    /// <summary>
    /// Holds the configuration id parsed from the command line. It stays 0 when the switch is
    /// absent or not numeric, and almost every query in this class filters by it.
    /// </summary>
    private int IdKsefkonf = 0;
    /// <summary>
    /// Set by GetKonf and still null before OnStart runs, which is why later members dereference it
    /// with the null-forgiving operator.
    /// </summary>
    private Ksefkonf? Ksefkonf;
    /// <summary>
    /// Casts the inherited GDB to QuabeRaDb, the type OnCreateDb creates. The cast throws if GDB
    /// holds an object of any other type.
    /// </summary>
    private QuabeRaDb DB => (QuabeRaDb)GDB;


    /// <summary>
    /// Utworzenie obsługi bazy danych
    /// </summary>
    /// <returns>Obiekt bazy</returns>
    public override QuabeRaDb OnCreateDb() =>
        new();

    /// <summary>
    /// Sprawdza obecność i poprawność wymaganych argumentów przekazanych w linii poleceń.
    /// </summary>
    /// <remarks>Jeśli identyfikator konfiguracji KSeF jest nieobecny lub niepoprawny, metoda zgłasza odpowiedni
    /// błąd oraz zwraca <see langword="false"/> . </remarks>
    /// <returns><see langword="true"/> , jeśli wszystkie wymagane argumenty są obecne i poprawne, w przeciwnym razie <see
    /// langword="false"/> . </returns>
    public override bool OnCheckArgs()
    {
        // The base checks run first, but their result only matters once the KSeF id passes. A
        // missing or invalid id returns false whatever the base returned.
        bool rc = base.OnCheckArgs();

        // A missing switch yields the empty default, and ToIntDef turns that, or text such as abc,
        // into 0. Both cases are then rejected below.
        IdKsefkonf = Env.WartoscPrzelacznika(CmdLineArgs.KSEFKONF_ID, "").ToIntDef(0);
        // Only a positive id is accepted, so 0 from a failed parse and any negative number both
        // end here.
        if (IdKsefkonf <= 0)
        {
            L.Error($"Nie określono konfiguracji KSeF ({CmdLineArgs.KSEFKONF_ID})!");
            // The second message builds a sample set of switches from the same constants that the
            // code reads, so the names it shows always match what is parsed.
            L.Error($"Przykładowe parametry: -{CmdLineArgs.DBHOST}=127.0.0.1 -{CmdLineArgs.NOCLOSE} -{CmdLineArgs.LOGLEVEL}=0 -{CmdLineArgs.DBPATH}=alias -{CmdLineArgs.KSEFKONF_ID}=1 -{CmdLineArgs.ZWZADANIA_ID}=-23");
            return false;
        }

        return rc;
    }

    /// <summary>
    /// Podstawowa inicjalizacja aplikacji.
    /// </summary>
    /// <returns><c>true</c>, jeśli inicjalizacja się powiodła</returns>
    public override bool OnStart()
    {
        // The && short-circuits, so a failed base start skips reading the configuration entirely
        // and OnStart returns false without creating a client.
        if (base.OnStart() && GetKonf())
        {
            // Both the log output and the client need Ksefkonf, which GetKonf has just loaded and
            // checked.
            LogKSeFKonf();
            // The client is created only after validation passes, so it never gets a configuration
            // that lacks a URL, a subject identifier or the credentials for its auth type.
            KSeF = new KSeFClient(Ksefkonf!, L!);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Wyświetla informację o bieżącej konfiguracji klienta KSeF.
    /// </summary>
    private void LogKSeFKonf()
    {
        L.Info("Bieżąca konfiguracja klienta KSeF");
        L.Info($" - URL: {Ksefkonf!.Url}");
        L.Debug($" - QR URL: {Ksefkonf.Qrlink}");
        // Authtype 0 is shown as token authorisation and any other value as certificate. GetKonf
        // has already rejected every value except 0 and 1.
        L.Info($" - typ autoryzacji: {(Ksefkonf.Authtype == 0 ? "token KSeF" : "certyfikat KSeF")}");
        L.Debug($" - typ identyfikatora podmiotu: {Ksefkonf.Identtype}");
        L.Info($" - identyfikator podmiotu: {Ksefkonf.Identvalue}");
        // Shows the raw configured start date, or the built-in default when none is set. The text
        // is not parsed here, so a malformed date is printed as it is, while PobierzMetadane falls
        // back to the default.
        L.Info($" - dokumenty od: {Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.DATAOD, "2026-04-01")}");
        // A flag counts as on only when its text is exactly "1". Empty, "0" or "true" all print
        // NIE, which matches the Equals("1") tests in the step methods.
        L.Info($" - dokumenty zakupu: {(Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.ZAKUP, "").Equals("1") ? "TAK" : "NIE")}");
        L.Info($" - dokumenty sprzedaży: {(Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.SPRZEDAZ, "").Equals("1") ? "TAK" : "NIE")}");
        L.Debug($" - dokumenty inne: {(Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.INNE, "").Equals("1") ? "TAK" : "NIE")}");
        L.Debug($" - pobieranie XML: {(Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.XML, "").Equals("1") ? "TAK" : "NIE")}");
        // XML2PDF is a command template rather than a flag, so it is printed verbatim.
        // KonwertujXML2PDF runs it whenever the text is non-empty.
        L.Debug($" - konwersja XML2PDF: {Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.XML2PDF, "")}");
        L.Debug($" - konwersja XML2HTML: {(Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.XML2HTML, "").Equals("1") ? "TAK" : "NIE")}");
        L.Debug($" - rozpoznawanie kontrahentów: {(Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.KONTRAHENCI_ROZPOZNAJ, "").Equals("1") ? "TAK" : "NIE")}");
        // The numeric mode indexes the BRAK collection directly, and a non-numeric setting becomes
        // index 0 through ToIntDef.
        L.Debug($" - nierozpoznani kontrahenci: {FieldValues.KSEFKONF.DODATKOWE.BRAK[Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.KONTRAHENCI_ROZPOZNAJ_BRAK, "0").ToIntDef(0)]}");
        L.Debug($" - rozpoznawanie odbiorców: {(Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.ODBIORCY_ROZPOZNAJ, "").Equals("1") ? "TAK" : "NIE")}");
        L.Debug($" - nierozpoznani odbiorcy: {FieldValues.KSEFKONF.DODATKOWE.BRAK[Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.ODBIORCY_ROZPOZNAJ_BRAK, "0").ToIntDef(0)]}");
        L.Debug($" - rozpoznaj detal: {(Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.PARAGONY_ROZPOZNAJ, "").Equals("1") ? "TAK" : "NIE")}");
        // This is the retail contractor's short name as typed; RozpoznajParagony resolves it to an
        // id through KontrahentWgSkrotu.
        L.Debug($" - kontrahent detaliczny: {Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.PARAGONY_KONTRAHENT, "")}");
        L.Info("");
    }

    /// <summary>
    /// Testuje połączenie z KSeF.
    /// </summary>
    public override void OnTest()
    {
        // Runs the async test on the thread pool and blocks on it, so this synchronous override
        // returns only after the test finishes. GetAwaiter().GetResult() rethrows the task's own
        // exception rather than wrapping it in an AggregateException.
        Task.Run(async () =>
        {
            await OnTestAsync();

        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Testuje połączenie z serwerem KSeF i w razie powodzenia loguje się.
    /// </summary>
    private async Task OnTestAsync()
    {
        // A login is attempted only when the connectivity test reports success, and the login
        // result is not passed back to the caller.
        if (await KSeF.TestAsync())
            await KSeF.LoginAsync();
    }

    /// <summary>
    /// Wykonuje główne działanie aplikacji: pobiera metadane dokumentów z KSeF,
    /// zapisuje ich dane do bazy danych, pobiera i odczytuje pliki XML, konwertuje je oraz rozpoznaje kontrahentów.
    /// </summary>
    /// <exception>Brak przechwytywanych wyjątków – obsługa błędów poprzez logowanie w <c>L</c>.</exception>
    public override void OnExecute()
    {
        // Uses the same blocking bridge as OnTest: the whole pipeline either completes or its
        // first unhandled exception propagates before OnExecute returns.
        Task.Run(async () =>
        {
            await OnExecuteAsync();

        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Asynchronicznie wykonuje główne działanie aplikacji: pobiera metadane dokumentów z KSeF,
    /// zapisuje ich dane do bazy danych, pobiera i odczytuje pliki XML, konwertuje je oraz rozpoznaje kontrahentów.
    /// </summary>
    private async Task OnExecuteAsync()
    {
        L?.Info("Logowanie do systemu KSeF ...");
        int ilosc_krokow = 11;                                          // Liczba wszystkich kroków wykonywania funkcji
        int procentyNaKrok = 100 / ilosc_krokow;                        // Procent postępu zadania na każdy krok
        // When login fails, none of the steps below run and no further progress is reported.
        if (await KSeF.LoginAsync())
        {
            // With 11 steps, integer division gives 100 / 11 = 9, so the steps report 9, then 18
            // and 27, up to 90 for the tenth multiple.
            UstawPostep(procentyNaKrok, null, true);

            // Each step returns how many records it changed. The > 0 test turns that count into a
            // flag, and |= keeps the flag set once any step reports work.
            bool updateModified = false;
            updateModified |= await PobierzMetadane(2 * procentyNaKrok) > 0;
            // The event is raised straight after the metadata step, so new documents are signalled
            // even if a later step throws.
            if (updateModified)
                DB.EVENT("KSEF");

            // The flag is reset so that the second event reflects only the XML, conversion,
            // matching and currency steps.
            updateModified = false;
            // The XML must be downloaded before CzytajXML parses it and before the HTML and PDF
            // conversions, which select rows that already hold XML. The |= does not short-circuit,
            // so every step still runs after one of them reports changes.
            updateModified |= await PobierzXML(3 * procentyNaKrok) > 0;
            // CzytajXML is synchronous and is the only step here that is not awaited.
            updateModified |= CzytajXML(4 * procentyNaKrok) > 0;

            updateModified |= await KonwertujXML2HTML(5 * procentyNaKrok) > 0;
            updateModified |= await KonwertujXML2PDF(6 * procentyNaKrok) > 0;

            updateModified |= await RozpoznajKontrahentow(7 * procentyNaKrok) > 0;
            updateModified |= await RozpoznajOdbiorcow(8 * procentyNaKrok) > 0;
            updateModified |= await RozpoznajParagony(9 * procentyNaKrok) > 0;
            // AktualizujWaluty checks no configuration flag, so it runs on every successful
            // execution.
            updateModified |= await AktualizujWaluty(10 * procentyNaKrok) > 0;

            if (updateModified)
                DB.EVENT("KSEF");
        }
    }

    /// <summary>
    /// Pobiera metadane faktur, duplikuje je w lokalnej bazie danych i aktualizuje ich statusy.
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Zwraca liczbę rekordów zapisanych lub zmodyfikowanych.</returns>
    private async Task<int> PobierzMetadane(int postep)
    {
        L?.Info("Pobieranie metadanych dokumentów z KSeF ...");
        System.Diagnostics.Stopwatch czas = System.Diagnostics.Stopwatch.StartNew();
        // Accumulates the documents saved across all three document types and becomes the return
        // value.
        int totalCnt = 0;

        // The switch maps k = 0 to sales, k = 1 to purchase and k = 2 to other documents, so sales
        // are always fetched first.
        for (int k = 0; k <= 2; k++)
        {
            int idtypu;
            string slowo;
            string kluczParam;

            // Typy dokumentów: 0-innych 1-zakupu 2-sprzedaży
            switch (k)
            {
                case 0:
                    idtypu = (int)Ksef.Typ.Sprzedazy;
                    slowo = "sprzedaży";
                    kluczParam = FieldValues.KSEFKONF.DODATKOWE.SPRZEDAZ;
                    break;
                case 1:
                    idtypu = (int)Ksef.Typ.Zakupu;
                    slowo = "zakupu";
                    kluczParam = FieldValues.KSEFKONF.DODATKOWE.ZAKUP;
                    break;
                default:
                    idtypu = (int)Ksef.Typ.Inne;
                    slowo = "innych";
                    kluczParam = FieldValues.KSEFKONF.DODATKOWE.INNE;
                    break;
            }

            // The configured start date must match yyyy-MM-dd exactly. Any other text falls back
            // to the same fixed default that LogKSeFKonf shows.
            if (!DateTime.TryParseExact(Ksefkonf!.GetParam(FieldValues.KSEFKONF.DODATKOWE.DATAOD, "2026-04-01"), "yyyy-MM-dd",
                                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataOd))
                dataOd = new DateTime(2026, 04, 01);

            // The configured date is only the fallback. The date returned by
            // OstatniaDataZapisuIdtypu for this type and configuration replaces it, and this query
            // runs even when the type is switched off.
            dataOd = DB.GetScalar<DateTime>(DB.OstatniaDataZapisuIdtypu, dataOd,
                                            DB.P("Idtypu", idtypu),
                                            DB.P("Idksefkonf", IdKsefkonf));

            // Pobiera z KSeF nowe dokumenty zakupu lub sprzedaży (jeśli jest włączone w parametrach konfiguracji)
            if (Ksefkonf.GetParam(kluczParam, "").Equals("1"))
            {
                (bool rc, List<Ksef> metadane) = await KSeF.GetInvoicesAsync(dataOd, idtypu);
                // When the client reports failure for a type, nothing is logged here and the loop
                // moves on to the next type.
                if (rc)
                {
                    if (metadane.Count > 0)
                    {
                        // Each document type gets its own transaction, so a failure while saving
                        // sales documents rolls back only the sales batch, and purchase documents
                        // can still be saved.
                        using (IDbTransaction tr = DB.StartTransaction(false))
                        {
                            try
                            {
                                // Zbiór numerów NIP dla autoukrywania w typie=1 (dokumenty zakupu)
                                var autoUkrywanieNips = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                                // The setting is read inside the transaction, and a null result
                                // becomes an empty string. That leaves the NIP set empty and
                                // switches auto-hiding off.
                                string autoUkryjValue = (string)P.GetValue(tr, "C_KNF_KSEF_AUTOUKRYWANIE_NIP", null, null)! ?? "";
                                if (!string.IsNullOrWhiteSpace(autoUkryjValue))
                                {
                                    // Each line contributes its leading ten characters, the length
                                    // of a Polish NIP. For example, the line "1234567890 note"
                                    // adds 1234567890, and the set compares without regard to
                                    // case.
                                    using (var reader = new StringReader(autoUkryjValue))
                                    {
                                        string? line;
                                        while ((line = reader.ReadLine()) is not null)
                                            autoUkrywanieNips.Add(line.Left(10));
                                    }
                                }

                                int zapisanych = 0;

                                // Zbiór numerów KSeF dla zapobiegania duplikatom
                                HashSet<string> istniejaceNumeryKSeF;
                                // For sales and purchase documents, duplicates are checked only
                                // against numbers already stored with the same type. For other
                                // documents the check covers every number in the configuration, so
                                // an other document already saved as sales or purchase is not
                                // stored again.
                                if (k < 2)
                                    DB.GetHashSet<string>(DB.NumeryKsefIdTypu, out istniejaceNumeryKSeF, tr,
                                                          DB.P("Idtypu", idtypu),
                                                          DB.P("Idksefkonf", IdKsefkonf));
                                else
                                    DB.GetHashSet<string>(DB.NumeryKsef, out istniejaceNumeryKSeF, tr,
                                                          DB.P("Idksefkonf", IdKsefkonf));

                                foreach (Ksef doZapisu in metadane)
                                {
                                    // A document whose KSeF number is already in the set is
                                    // skipped without any log entry.
                                    if (!istniejaceNumeryKSeF.Contains(doZapisu.Numerksef))
                                    {
                                        // The type and configuration id are set before saving, so
                                        // the queries that later filter by Idtypu and Idksefkonf
                                        // find this record.
                                        doZapisu.Idtypu = idtypu;
                                        doZapisu.Idksefkonf = IdKsefkonf;

                                        // Autoukrywanie
                                        if (idtypu == (int)Ksef.Typ.Zakupu && autoUkrywanieNips.Contains(doZapisu.Sprzedawcanip))
                                        {
                                            // An auto-hidden purchase document uses its add date
                                            // as its hide date, and the log line below marks it as
                                            // hidden.
                                            doZapisu.Dataukr = doZapisu.Datadod;
                                            doZapisu.Ukryty = 1;
                                        }
                                        // Each save joins the per-type transaction, so nothing
                                        // from this batch persists until the Commit after the
                                        // loop.
                                        doZapisu.Save(DB, tr);
                                        // Collects one log line per saved document. ZwlogSave
                                        // below is called only when at least one document was
                                        // saved in this type's batch.
                                        ZwlogAdd($"{MilaFen.MilaFenURL(127, doZapisu.Id)} {doZapisu.Numerfv} z {doZapisu.Datawystawienia.ToString("dd.MM.yyyy")}{(doZapisu.Ukryty == 1 ? " (ukryty)" : "")}");

                                        ++zapisanych;
                                    }
                                }

                                if (zapisanych > 0)
                                    ZwlogSave($"Dokumenty {slowo}", tr, zapisanych);

                                totalCnt += zapisanych;
                                tr.Commit();
                                L?.Debug($"Zapisano {zapisanych.Odmien("dokument", "dokumenty", "dokumentów")} {slowo} do bazy");
                            }
                            catch (Exception ex)
                            {
                                tr.Rollback();
                                // Any exception, including one thrown by Commit, rolls back this
                                // type's whole batch, and the outer loop carries on with the next
                                // type.
                                L?.Error($"Wyjątek w czasie zapisywania matadanych dokumentów {slowo} do bazy: {ex}");
                            }
                        }
                    }
                    else
                        L?.Info($"Brak nowych dokumentów {slowo} do zapisu");
                }
            }
        }

        L?.Info($"Zapisano {totalCnt.Odmien("dokument", "dokumenty", "dokumentów")} do bazy {Stoper.Format(czas.Elapsed)}");
        L?.Info("");

        // Progress is reported even when every type was switched off or failed.
        UstawPostep(postep, null, false);
        return totalCnt;
    }

    /// <summary>
    /// Pobiera pliki XML dla wskazanych identyfikatorów KSeF i zapisuje POPRAWNE DANE w bazie.
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Liczba poprawnie zapisanych XML</returns>
    private async Task<int> PobierzXML(int postep)
    {
        int rowCount = 0;

        // The whole step, including its progress report, is skipped unless XML download is set to
        // "1". In that case it returns 0.
        if (Ksefkonf!.GetParam(FieldValues.KSEFKONF.DODATKOWE.XML, "").Equals("1"))
        {
            L?.Info("Pobieranie plików xml z KSeF ...");
            System.Diagnostics.Stopwatch czas = System.Diagnostics.Stopwatch.StartNew();

            // DoPobraniaXml supplies pairs of record id and KSeF number for this configuration.
            // The id becomes the entity's Id and the number is sent to the client. A count of zero
            // goes to the all-downloaded message.
            if (DB.GetDictionary<int, string>(DB.DoPobraniaXml, out Dictionary<int, string> doPobrania,
                                              DB.P("Idksefkonf", IdKsefkonf)) > 0)
            {
                long totalCnt = 0;
                // The pause depends on the batch size: 150 ms for up to 8 files, 3800 ms for up to
                // 16, and 4000 ms beyond that. For example, 20 files take at least 20 × 4000 ms =
                // 80 s of pauses.
                int delayMs = doPobrania.Count switch // Liczba ms opóźnienia pomiędzy pobieraniem kolejnych:
                {
                    <= 8 => 150,    // 1 xml na 150ms to limit 6,7 zapytań/s (7 byłoby OK, ale KSeF czasami odpowiada błędem "429 - limit zapytań/s)
                    <= 16 => 3800,
                    _ => 4000
                };

                foreach (var doPobrania_kv in doPobrania)
                {
                    (bool rc, byte[]? xml) = await KSeF.GetInvoiceAsync(doPobrania_kv.Value);
                    // A failed download stops the whole batch. The remaining count in the message
                    // is the batch size minus the files saved so far.
                    if (!rc)
                    {
                        L?.Warning($"Przerwano pobieranie plików xml - do pobrania pozostało {doPobrania.Count - rowCount} dokumentów.");
                        break;
                    }
                    // Each file gets its own transaction, so a bad save does not undo the files
                    // already committed.
                    using (IDbTransaction tr = DB.StartTransaction(false))
                    {
                        try
                        {
                            // Zapisuje TYLKO XML w bazie danych
                            Ksef doZapisu = new()
                            {
                                Id = doPobrania_kv.Key,
                                Xml = xml
                            };

                            // Próba odczytu danych z XML
                            try
                            {
                                // Invalid XML is still stored: the XmlException is caught below,
                                // the two sums are left unset, and the save proceeds.
                                XmlDocument document = xml!.LoadXmlDocument();

                                // The // paths search the whole document, and 0.00 is passed as
                                // the default for a missing element.
                                doZapisu.Sumaobciazen = document.GetDecimal("//SumaObciazen", 0.00M);
                                doZapisu.Sumaodliczen = document.GetDecimal("//SumaOdliczen", 0.00M);
                            }
                            catch (XmlException ex)
                            {
                                L?.Warning($"{MilaFen.MilaFenURL(127, doPobrania_kv.Key)} - niepoprawny plik xml: {ex.Message}");
                            }

                            doZapisu.Save(DB, tr);
                            tr.Commit();

                            // rowCount counts committed files and is the return value, while
                            // totalCnt sums their byte sizes for the summary line.
                            rowCount++;
                            totalCnt += xml!.Length;
                        }
                        catch (Exception ex)
                        {
                            tr.Rollback();
                            L?.Error($"{MilaFen.MilaFenURL(127, doPobrania_kv.Key)} - wyjątek w czasie zapisywania pliku XML do bazy (pominięto): {ex}");
                        }
                    }
                    // The pause follows every downloaded file, including those whose save failed,
                    // so the spacing between requests does not depend on save results.
                    await Task.Delay(delayMs);
                }
                L?.Info($"Pobrano i zapisano {rowCount.Odmien("plik", "pliki", "plików")} xml do bazy o łącznym rozmiarze {IO.FormatFileSize(totalCnt)} {Stoper.Format(czas.Elapsed)}");
            }
            else
                L?.Info("Wszystkie pliki xml są już pobrane " + Stoper.Format(czas.Elapsed));

            L?.Info("");

            UstawPostep(postep, null, true);
        }

        return rowCount;
    }

    /// <summary>
    /// Odczytuje XML dla tych, dla których nie udało się odczytać na etapie pobierania danych z KSeF.
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Liczba rekordów zapisanych</returns>
    private int CzytajXML(int postep)
    {
        int changed = 0;

        // When IstniejeKsefhead reports no table, the method returns 0 before any parsing and
        // skips its progress report.
        if (DB.GetScalar<int>(DB.IstniejeKsefhead, 0) <= 0)
        {
            L?.Info("Pominięto odczyt danych z XML: baza nie ma jeszcze tabeli KSEFHEAD");
            return changed;
        }

        int Wersja = 2;                                 // Wersja obecnie wyłącznie wersja 2
        int bledy = 0, bledyRoznicy = 0, rowCount = 0;
        // limited drives the batch loop. It becomes true when the last batch returned at least
        // rowLimit rows, so another pass is attempted.
        bool limited = false;

        L?.Info("Odczyt danych z plików xml ...");
        // Stoper brackets the timing shown in the log messages, while the Stopwatch enforces the
        // five-minute budget on the loop.
        Stoper.Start();
        System.Diagnostics.Stopwatch czas = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            do
            {
                // Each batch runs in its own transaction, so batches already committed survive if
                // a later one throws.
                using (IDbTransaction tr = DB.StartTransaction(false))
                {
                    try
                    {
                        // 5.000 wierszy naraz powodowało ciężkie błędy paragonów - System.OutOfMemoryException: dokumnety miały rzędu po 250kb rozmiaru xml i wykorzystanie pamięci do 87%
                        int rowLimit = 200;
                        // The query receives the configuration and the parser version. With
                        // rowLimit at 200, a batch of 200 rows sets limited and starts another
                        // pass, while a batch of 150 rows ends the loop.
                        rowCount = DB.GetDataTable(DB.DoOdczytuXml, out DataTable tabela, tr,
                                                   DB.P("Idksefkonf", IdKsefkonf),
                                                   DB.P("Wersjaparsera", Wersja));
                        if (rowCount > 0)
                        {
                            foreach (DataRow dtRow in tabela.Rows)
                            {
                                int id = dtRow.Get<int>("Id");
                                // A null NIP becomes an empty string, so the error record below
                                // can still be written with it.
                                string nipkontr = dtRow.Get<string?>("Nipkontr") ?? string.Empty;

                                Ksefhead doOdczytu = new()
                                {
                                    Id = id
                                };

                                // Odczyt danych z xml
                                try
                                {
                                    // CzytajXml receives the row's raw XML, invoice number and
                                    // contractor NIP. Any exception from it or from the save lands
                                    // in the per-row catch.
                                    doOdczytu.CzytajXml(
                                        dtRow.Get<byte[]?>("Xml")!,
                                        dtRow.Get<string?>("Numerfv")!,
                                        nipkontr);

                                    doOdczytu.SaveUpsert(DB, tr);
                                    // changed counts rows parsed and saved across all batches and
                                    // is the method's return value.
                                    ++changed;

                                    // Weryfikacja zgodności sumy stawek z nagłówkiem KSeF
                                    decimal sumaNetto = dtRow.Get<decimal>("Netto");
                                    decimal sumaVat = dtRow.Get<decimal>("Vat");
                                    // A difference above 0.02 in either net or VAT is only counted
                                    // and logged, because the parsed record has already been
                                    // saved. For example, 100.00 against 100.03 differs by 0.03
                                    // and is counted.
                                    if (Math.Abs(doOdczytu.SumaNetto - sumaNetto) > 0.02m ||
                                        Math.Abs(doOdczytu.SumaVat - sumaVat) > 0.02m)
                                    {
                                        bledyRoznicy++;
                                        L?.Debug($"{MilaFen.MilaFenURL(127, id)} - suma stawek netto {doOdczytu.SumaNetto} i VAT {doOdczytu.SumaVat} różni się od nagłówka KSeF");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    L?.Warning($"{MilaFen.MilaFenURL(127, id)} - nie udało się odczytać danych z xml: {ex.Message}");
                                    // The per-row catch absorbs the error, so the remaining rows
                                    // of the batch are still processed.
                                    ++bledy;

                                    // Ujemna wersja parsera zapamiętuje nieudaną próbę odczytu
                                    var doOdczytuZBledem = new Ksefhead()
                                    {
                                        Id = id,
                                        Wersjaparsera = -Wersja,
                                        Nipkontr = nipkontr
                                    };
                                    doOdczytuZBledem.SaveUpsert(DB, tr);
                                }
                            }
                        }
                        tr.Commit();
                        // limited is set only after a successful commit. An exception skips this
                        // line and leaves through the rethrow below.
                        limited = rowCount >= rowLimit;
                    }
                    catch
                    {
                        // Rolls back only the current batch and rethrows, so the outer catch ends
                        // the whole step while earlier batches stay committed.
                        tr.Rollback();
                        throw;
                    }
                }
                // Pętla limitowana wierszami - limitowana do 5 minut
            } while (limited && czas.Elapsed.TotalMinutes < 5);

            L?.Info($"Odczytano dane z {changed.Odmien("pliku", "plików", "")} xml {Stoper.Stop()}");
            if (bledy > 0)
                L?.Warning($"Nie udało się odczytać {bledy.Odmien("pliku", "plików", "")} xml");
            if (bledyRoznicy > 0)
                L?.Warning($"Suma stawek różni się od nagłówka KSeF na {bledyRoznicy.Odmien("dokumencie", "dokumentach", "")}");

            // If limited is still true after the loop, the five-minute budget stopped it rather
            // than a batch smaller than rowLimit.
            if (limited)
                L?.Info($"Przekroczono {5} minut - pozostałe dokumenty zostaną odczytane przy następnej synchronizacji");
        }
        catch (Exception ex)
        {
            L?.Error($"Wyjątek w czasie odczytu danych z plików xml: {ex} {Stoper.Stop()}");
        }

        L?.Info("");

        // Progress is also reported after an exception, because the outer catch only logs it.
        UstawPostep(postep, null, false);

        return changed;
    }

    /// <summary>
    /// Konwertuje XML do HTML do wskazanego identyfikatora konfiguracji KSeF.
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Liczba poprawnie zapisanych HTML</returns>
    private async Task<int> KonwertujXML2HTML(int postep)
    {
        int changed = 0;

        // Runs only when the XML2HTML flag is exactly "1". Otherwise the method returns 0 without
        // a progress report.
        if (Ksefkonf!.GetParam(FieldValues.KSEFKONF.DODATKOWE.XML2HTML, "").Equals("1"))
        {
            L?.Info("Konwersja XML do HTML ...");
            Stoper.Start();

            using (IDbTransaction tr = DB.StartTransaction(false))
            {
                // Selects this configuration's records that have XML but no HTML yet.
                Ksef[] doKonwersji = DB.GetDbEntities<Ksef>(tr, 0,
                    ("SQL", "HTML IS NULL AND XML IS NOT NULL"),
                    ("IDKSEFKONF", IdKsefkonf));
                // When nothing is selected, the message is logged and the transaction is disposed
                // without a commit.
                if (doKonwersji.Count() > 0)
                {
                    long totalCnt = 0;

                    try
                    {
                        // All conversions share one transaction, so an exception rolls back every
                        // HTML generated in this call.
                        foreach (Ksef doZapisu in doKonwersji)
                        {
                            // GenHtml is given the configured QR link base and fills Html, whose
                            // length is then added to the size total.
                            doZapisu.GenHtml(Ksefkonf.Qrlink);
                            totalCnt += doZapisu.Html!.Length;
                            ++changed;

                            doZapisu.Save(DB, tr);
                        }

                        tr.Commit();
                        L?.Info($"Wygenerowano i zapisano do bazy {changed.Odmien("plik", "pliki", "plików")} html o łącznym rozmiarze {IO.FormatFileSize(totalCnt)} {Stoper.Stop()}");
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L?.Error($"Wyjątek w czasie konwersji xml do pdf: {ex} {Stoper.Stop()}");
                    }
                }
                else
                    L?.Info("Brak danych do konwersji xml do html " + Stoper.Stop());
            }

            L?.Info("");

            UstawPostep(postep, null, false);
        }

        return changed;
    }

    /// <summary>
    /// Konwertuje XML do PDF wskazanego identyfikatora konfiguracji KSeF.
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Liczba poprawnie zapisanych PDF</returns>
    private async Task<int> KonwertujXML2PDF(int postep)
    {
        int changed = 0;

        // XML2PDF holds a command template, and an empty value switches the step off.
        string? konwersja = Ksefkonf!.GetParam(FieldValues.KSEFKONF.DODATKOWE.XML2PDF, "");
        if (!konwersja.IsEmpty())
        {
            L?.Info("Konwersja XML do PDF ...");
            Stoper.Start();

            // $Qrlink$ is replaced once for the whole run, ignoring case; $Numerksef$ is filled in
            // for each row below.
            konwersja = konwersja.Replace("$Qrlink$", Ksefkonf.Qrlink, StringComparison.InvariantCultureIgnoreCase);
            L?.Debug(konwersja ?? "");

            using (IDbTransaction tr = DB.StartTransaction(false))
            {
                if (DB.GetDataTable(DB.DoKonwersjiXml2Pdf, out DataTable doKonwersji, tr,
                                    DB.P("Idksefkonf", IdKsefkonf)) > 0)
                {
                    long totalCnt = 0;

                    try
                    {
                        byte[] pdfOut = null!, output = null!;
                        foreach (DataRow row in doKonwersji.Rows)
                        {
                            string? numerksef = row.Get<string>("Numerksef");
                            int id = row.Get<int>("Id");
                            // Only the letters, digits and hyphens of the KSeF number reach the
                            // command line. For example, "AB/12 3-X" becomes "AB123-X", and a null
                            // number gives an empty string.
                            string bezpiecznyNumer = new string((numerksef ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
                            string prm = konwersja.Replace("$Numerksef$", bezpiecznyNumer, StringComparison.InvariantCultureIgnoreCase);

                            // RunConsoleApp is given the per-row command and the row's XML. On
                            // success pdfOut is stored; otherwise output is decoded as UTF-8 for
                            // the error log.
                            if (Env.RunConsoleApp(prm, row.Get<byte[]>("Xml"), out pdfOut, out output))
                            {
                                // A new entity with only Id and Pdf set is saved for the row.
                                Ksef doZapisu = new();
                                doZapisu.Id = id;
                                doZapisu.Pdf = pdfOut;
                                doZapisu.Save(DB, tr);

                                totalCnt += pdfOut.Length;
                                ++changed;
                            }
                            else
                            {
                                L?.Debug($"Polecenie do konwersji xml do pdf: {prm}");
                                L?.Error($"{MilaFen.MilaFenURL(127, id)} - błąd w czasie konwersji xml do pdf (pominięto): {Encoding.UTF8.GetString(output)}!");
                            }
                        }

                        // A single commit covers all rows. A failed conversion is only skipped,
                        // but an exception rolls back every PDF from this call.
                        tr.Commit();
                        L?.Info($"Wygenerowano i zapisano do bazy {changed.Odmien("plik", "pliki", "plików")} pdf o łącznym rozmiarze {IO.FormatFileSize(totalCnt)} {Stoper.Stop()}");
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L?.Error($"Wyjątek w czasie konwersji xml do pdf: {ex} {Stoper.Stop()}");
                    }
                }
                else
                    L?.Info("Brak danych do konwersji xml do pdf " + Stoper.Stop());
            }

            L?.Info("");

            UstawPostep(postep, null, true);
        }

        return changed;
    }

    /// <summary>
    /// Aktualizuje kontrahenta na dokumentach KSeF (o ile jest sprawdzenie włączone w konfiguracji KSeF)
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Liczba dokumentów zaaktualizowanych</returns>
    private async Task<int> RozpoznajKontrahentow(int postep)
    {
        int changed = 0;

        // Runs only when the flag is "1". brak_chk then chooses the fallback for documents whose
        // NIP is not in the map.
        if (Ksefkonf!.GetParam(FieldValues.KSEFKONF.DODATKOWE.KONTRAHENCI_ROZPOZNAJ, "0").Equals("1"))
        {
            L?.Info("Rozpoznawanie kontrahentów ...");
            Stoper.Start();

            // The fallback modes are 2 for the last match by NIP and 3 for the last match by name.
            // 0, 1 and any other value leave the document unmatched.
            int brak_chk = Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.KONTRAHENCI_ROZPOZNAJ_BRAK, "0").ToIntDef(0);

            using (IDbTransaction tr = DB.StartTransaction(false))
            {
                int brak = 0;
                try
                {
                    List<KsefDoRozpoznania> rekordy = null!;
                    if (DB.GetRecordList<KsefDoRozpoznania>(DB.DoRozpoznaniaKontrahenci, ref rekordy, tr,
                                                   DB.P("Idksefkonf", IdKsefkonf)) > 0)
                    {
                        // The map from NIP to contractor id is loaded once per run. Matches found
                        // in mode 2 are added to it, so later documents with the same NIP skip the
                        // database.
                        DB.GetDictionary<string, int>(DB.KontrahenciNip, out Dictionary<string, int> słownikNip, tr);

                        foreach (KsefDoRozpoznania dMetadana in rekordy)
                        {
                            // Starts at -1, but a failed TryGetValue sets it to 0, and that 0 is
                            // the default passed to the lookup by KSeF number. Any value at or
                            // below 0 counts as unmatched.
                            int idkontrahenta = -1;
                            // 0: sprawdź NIP, czyli KSeF.NIPKONTR
                            if (!słownikNip.TryGetValue(dMetadana.Nip, out idkontrahenta))
                            {
                                // 1: sprawdź IDKONTRAHENTA analogicznego dokumentu już rozpoznanego, bo NIP może być wcześniej błędny lub brak (paragony i faktury bez NIP, kontrahenci z przedrostkiem UE..., PL..., CZ...)
                                idkontrahenta = DB.GetScalar<int>(DB.FakheadIdkontrahentaWgNumerKSeF, tr, idkontrahenta,
                                                                  DB.P("NUMERKSEF", dMetadana.Numerksef),
                                                                  DB.P("Idtypu", dMetadana.IdTypu));
                                // The configured fallback is used only when the lookup by KSeF
                                // number and type found nothing positive.
                                if (idkontrahenta <= 0)
                                {
                                    // Patrz uwagi w komentarzach do deklaracji pól w FieldValues.KSEFKONF.DODATKOWE
                                    // 2 - sprawdź IDKONTRAHENTA ostatniego rozpoznanego wg Nip
                                    // 3 - sprawdź IDKONTRAHENTA ostatniego rozpoznanego wg <NazwaPelna> (tj. dMetadana.Nazwa)
                                    switch (brak_chk)
                                    {
                                        case 2:
                                            // 2 - sprawdź IDKONTRAHENTA ostatniego rozpoznanego wg Nip
                                            idkontrahenta = DB.GetScalar<int>(DB.OstatnieRozpoznanieKontrahentaWgNip, tr, idkontrahenta,
                                                                              DB.P("NIP", dMetadana.Nip),
                                                                              DB.P("Idksefkonf", IdKsefkonf));
                                            if (idkontrahenta > 0) słownikNip[dMetadana.Nip] = idkontrahenta; // Domyślnie najwyższy Id dla NIP (nierozpoznany nie jest zapamiętywany)
                                            break;

                                        // Unlike mode 2, a match by name is not added to the NIP
                                        // map, so each document with that name queries the
                                        // database again.
                                        case 3:
                                            // 3 - sprawdź IDKONTRAHENTA ostatniego rozpoznanego wg <NazwaPelna> (tj. dMetadana.Nazwa)
                                            idkontrahenta = DB.GetScalar<int>(DB.OstatnieRozpoznanieKontrahentaWgNazwy, tr, idkontrahenta,
                                                                              DB.P("NAZWA", dMetadana.Nazwa),
                                                                              DB.P("Idksefkonf", IdKsefkonf));
                                            break;

                                        default:
                                            // brak_chk==0: nie zapisuj kontrahenta
                                            // brak_chk==1: ustaw kontrahent detaliczny - obecnie obsługiwane wyłącznie przez paragony
                                            // W obu przypadkach: idkontrahenta = -1;
                                            break;
                                    }
                                }
                            }

                            // Only a positive id is written, and the update entity carries just Id
                            // and Idkontrahenta.
                            if (idkontrahenta > 0)
                            {
                                Ksef doZapisu = new()
                                {
                                    Id = dMetadana.Id,
                                    Idkontrahenta = idkontrahenta
                                };
                                doZapisu.Save(DB, tr);
                                changed++;
                            }
                            else
                                brak++;
                        }

                        // All matches are committed together, so an exception anywhere rolls back
                        // every match from this run.
                        tr.Commit();
                        L?.Info($"Rozpoznano kontrahenta na {changed.Odmien("dokumencie", "dokumentach", "")} {Stoper.Stop()}");
                        if (brak > 0)
                        {
                            // Unmatched documents raise a warning only when a fallback mode is
                            // configured. With mode 0 they are logged as information.
                            if (brak_chk > 0)
                                L?.Warning($"Nie rozpoznano kontrahenta na {brak.Odmien("dokumencie", "dokumentach", "")}");
                            else
                                L?.Info($"Nie rozpoznano kontrahenta na {brak.Odmien("dokumencie", "dokumentach", "")}");
                        }
                    }
                    else
                        L?.Info($"Brak dokumentów do rozpoznania {Stoper.Stop()}");
                }
                catch (Exception ex)
                {
                    tr.Rollback();
                    L?.Error($"Wyjątek w czasie rozpoznawania kontrahentów: {ex} {Stoper.Stop()}");
                }
            }

            L?.Info("");

            UstawPostep(postep, null, false);
        }

        return changed;
    }

    /// <summary>
    /// Aktualizuje przedmiot umowy (odbiorcę) na dokumentach KSeF (o ile jest sprawdzenie włączone w konfiguracji KSeF)
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Liczba dokumentów zaaktualizowanych</returns>
    private async Task<int> RozpoznajOdbiorcow(int postep)
    {
        int changed = 0;

        // Follows the same flow as RozpoznajKontrahentow for receivers: it reads
        // DoRozpoznaniaOdbiorcy, falls back through the receiver queries and writes Idodbiorcy.
        if (Ksefkonf!.GetParam(FieldValues.KSEFKONF.DODATKOWE.ODBIORCY_ROZPOZNAJ, "0").Equals("1"))
        {
            L?.Info("Rozpoznawanie odbiroców ...");
            Stoper.Start();

            int brak_chk = Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.ODBIORCY_ROZPOZNAJ_BRAK, "0").ToIntDef(0);

            using (IDbTransaction tr = DB.StartTransaction(false))
            {
                int brak = 0;
                try
                {
                    List<KsefDoRozpoznania> rekordy = null!;
                    if (DB.GetRecordList<KsefDoRozpoznania>(DB.DoRozpoznaniaOdbiorcy, ref rekordy, tr,
                                                   DB.P("Idksefkonf", IdKsefkonf)) > 0)
                    {
                        // Uses the same KontrahenciNip query as contractor matching, reloaded
                        // inside this transaction.
                        DB.GetDictionary<string, int>(DB.KontrahenciNip, out Dictionary<string, int> słownikNip, tr);

                        foreach (KsefDoRozpoznania dMetadana in rekordy)
                        {
                            // As in contractor matching, a failed TryGetValue sets 0, which
                            // becomes the default for the lookup by KSeF number.
                            int idkontrahenta = -1;
                            // 0: sprawdź NIP, czyli KSeF.NIPODBIORCY
                            if (!słownikNip.TryGetValue(dMetadana.Nip, out idkontrahenta))
                            {
                                // 1: sprawdź IDODBIORCY analogicznego dokumentu już rozpoznanego, bo NIP może być wcześniej błędny lub brak
                                idkontrahenta = DB.GetScalar<int>(DB.FakheadIdodbiorcyWgNumerKSeF, tr, idkontrahenta,
                                                                  DB.P("NUMERKSEF", dMetadana.Numerksef),
                                                                  DB.P("Idtypu", dMetadana.IdTypu));
                                if (idkontrahenta <= 0)
                                {
                                    // Patrz uwagi w komentarzach do deklaracji pól w FieldValues.KSEFKONF.DODATKOWE
                                    // 2 - sprawdź IDODBIORCY ostatniego rozpoznanego wg Nip
                                    // 3 - sprawdź IDODBIORCY ostatniego rozpoznanego wg <NazwaPelna> (tj. dMetadana.Nazwa)
                                    switch (brak_chk)
                                    {
                                        case 2:
                                            // 2 - sprawdź IDODBIORCY ostatniego rozpoznanego wg Nip
                                            idkontrahenta = DB.GetScalar<int>(DB.OstatnieRozpoznanieOdbiorcyWgNip, tr, idkontrahenta,
                                                                              DB.P("NIP", dMetadana.Nip),
                                                                              DB.P("Idksefkonf", IdKsefkonf));
                                            if (idkontrahenta > 0) słownikNip[dMetadana.Nip] = idkontrahenta;  // Domyślnie najwyższy Id dla NIP (nierozpoznany nie jest zapamiętywany)
                                            break;

                                        case 3:
                                            // 3 - sprawdź IDODBIORCY ostatniego rozpoznanego wg <NazwaPelna> (tj. dMetadana.Nazwa)
                                            idkontrahenta = DB.GetScalar<int>(DB.OstatnieRozpoznanieOdbiorcyWgNazwy, tr, idkontrahenta,
                                                                              DB.P("NAZWA", dMetadana.Nazwa),
                                                                              DB.P("Idksefkonf", IdKsefkonf));
                                            break;

                                        default:
                                            // brak_chk==0: nie zapisuj odbiorcy
                                            // brak_chk==1: ustaw odbiorcę wg nazwy kontrahenta detalistycznego - obecnie obsługiwane wyłącznie przez paragony
                                            // W obu przypadkach: idkontrahenta = -1;
                                            break;
                                    }
                                }
                            }

                            // Only a positive id is written, and the entity sets just Id and
                            // Idodbiorcy.
                            if (idkontrahenta > 0)
                            {
                                Ksef doZapisu = new()
                                {
                                    Id = dMetadana.Id,
                                    Idodbiorcy = idkontrahenta
                                };
                                doZapisu.Save(DB, tr);
                                changed++;
                            }
                            else
                                brak++;
                        }

                        tr.Commit();
                        L?.Info($"Rozpoznano odbiorcę na {changed.Odmien("dokumencie", "dokumentach", "")} {Stoper.Stop()}");
                        if (brak > 0)
                        {
                            // As with contractors, unmatched receivers are a warning only when a
                            // fallback mode is configured.
                            if (brak_chk > 0)
                                L?.Warning($"Nie rozpoznano odbiorcy na {brak.Odmien("dokumencie", "dokumentach", "")}");
                            else
                                L?.Info($"Nie rozpoznano kontrahenta na {brak.Odmien("dokumencie", "dokumentach", "")}");
                        }
                    }
                    else
                        L?.Info($"Brak dokumentów do rozpoznania {Stoper.Stop()}");
                }
                catch (Exception ex)
                {
                    tr.Rollback();
                    L?.Error($"Wyjątek w czasie rozpoznawania odbiorców: {ex} {Stoper.Stop()}");
                }
            }

            L?.Info("");

            UstawPostep(postep, null, false);
        }

        return changed;
    }

    /// <summary>
    /// Rozpoznaj paragony.
    /// Przypisuj kontrahenta domyślnego do wszystkich paragonów lub weryfikuj czy SP.Nazwa występuje w tabeli KONTRAHENT: w przypadku braku rozpoznania
    /// pozostaw kontrahenta domyślnego (wymagane w dalszym przetwarzaniu deta: aby rozłączać ewidencję Symfonia FK na kontrahentów ogólnych)
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Liczba dokumentów zaaktualizowanych</returns>
    private async Task<int> RozpoznajParagony(int postep)
    {
        int changed = 0;

        bool rozpoznaj = Ksefkonf!.GetParam(FieldValues.KSEFKONF.DODATKOWE.PARAGONY_ROZPOZNAJ, "0").Equals("1");
        string? nazwaDomyslnego = Ksefkonf.GetParam(FieldValues.KSEFKONF.DODATKOWE.PARAGONY_KONTRAHENT, "");
        // The default retail contractor is resolved before the flag check because both branches
        // below use it.
        int idDomyslnego = -1;
        if (nazwaDomyslnego.IsNotEmpty())
        {
            // An unknown short name leaves -1 and logs a warning. The matching branch can then
            // assign only contractors it actually finds, and the bulk branch does nothing.
            idDomyslnego = DB.GetScalar<int>(DB.KontrahentWgSkrotu, idDomyslnego,
                                             DB.P("SKROTNAZWY", nazwaDomyslnego));
            if (idDomyslnego <= 0)
                L?.Warning($"Nie znaleziono kontrahenta dla dokumentów sprzedaży detalicznej o podanym skrócie: \"{nazwaDomyslnego}\"");
        }

        // With the flag on, each receipt goes through a chain of lookups. With it off, the default
        // contractor is assigned in bulk if it resolved.
        if (rozpoznaj)
        {
            L?.Info("Rozpoznawanie sprzedaży detalicznej ...");
            Stoper.Start();

            using (IDbTransaction tr = DB.StartTransaction(false))
            {
                int brak = 0;
                try
                {
                    List<ParagonDoRozpoznania> rekordy = null!;
                    if (DB.GetRecordList<ParagonDoRozpoznania>(DB.DoRozpoznaniaParagony, ref rekordy, tr,
                                                   DB.P("Idksefkonf", IdKsefkonf)) > 0)
                    {
                        foreach (ParagonDoRozpoznania dMetadana in rekordy)
                        {
                            int idkontrahenta = -1;
                            // The lookup order is: full name in the contractor table, then the
                            // contractor of a document with the same KSeF number and type, then
                            // the last match by name for this configuration, then the default.
                            // Each later lookup runs only when the previous result is 0 or less.
                            idkontrahenta = DB.GetScalar<int>(DB.KontrahentWgNazwy, tr, idkontrahenta,
                                                              DB.P("PELNANAZWA", dMetadana.Nazwa));
                            if (idkontrahenta <= 0)
                            {
                                idkontrahenta = DB.GetScalar<int>(DB.FakheadIdkontrahentaWgNumerKSeF, tr, idkontrahenta,
                                                                  DB.P("NUMERKSEF", dMetadana.Numerksef),
                                                                  DB.P("Idtypu", dMetadana.IdTypu));
                            }
                            if (idkontrahenta <= 0)
                            {
                                idkontrahenta = DB.GetScalar<int>(DB.OstatnieRozpoznanieParagonuWgNazwy, tr, idkontrahenta,
                                                                  DB.P("NAZWA", dMetadana.Nazwa),
                                                                  DB.P("Idksefkonf", IdKsefkonf));
                            }
                            // For example, a receipt whose buyer name matches nothing is saved
                            // with id 15 when the default short name resolved to 15. With no
                            // default it stays -1 and counts as unmatched.
                            if (idkontrahenta <= 0)
                                idkontrahenta = idDomyslnego;
                            if (idkontrahenta > 0)
                            {
                                Ksef doZapisu = new()
                                {
                                    Id = dMetadana.Id,
                                    Idkontrahenta = idkontrahenta
                                };
                                doZapisu.Save(DB, tr);
                                changed++;
                            }
                            else
                                brak++;
                        }

                        // One commit covers every receipt in the run, and an exception rolls them
                        // all back.
                        tr.Commit();
                        L?.Info($"Rozpoznano kontrahenta na {changed.Odmien("dokumencie", "dokumentach", "")} {Stoper.Stop()}");
                        if (brak > 0)
                            L?.Warning($"Nie rozpoznano kontrahenta na {brak.Odmien("dokumencie", "dokumentach", "")}");
                    }
                    else
                        L?.Info($"Brak dokumentów do rozpoznania {Stoper.Stop()}");
                }
                catch (Exception ex)
                {
                    tr.Rollback();
                    L?.Error($"Wyjątek w czasie rozpoznawania kontrahentów: {ex} {Stoper.Stop()}");
                }
            }

            L?.Info("");
        }
        else
        {
            // When matching is off and no default resolved, the step only reports progress and
            // returns 0.
            if (idDomyslnego > 0)
            {
                L?.Info("Aktualizacja dokumentów sprzedaży detalicznej ...");
                Stoper.Start();

                using (IDbTransaction tr = DB.StartTransaction(false))
                {
                    try
                    {
                        // AktualizujDetal assigns the default contractor in a single statement,
                        // and changed is the affected row count it returns.
                        changed = DB.ExecuteNonQuery(DB.AktualizujDetal, tr,
                                                     DB.P("IDKONTRAHENTA", idDomyslnego),
                                                     DB.P("Idksefkonf", IdKsefkonf));
                        tr.Commit();
                        L?.Info($"Przypisano kontrahenta dla {changed.Odmien("dokumentu", "dokumentów", "")} sprzedaży detalicznej {Stoper.Stop()}");
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        L?.Error($"Wyjątek w czasie rozpoznawania sprzedaży detalicznej: {ex} {Stoper.Stop()}");
                    }
                }

                L?.Info("");
            }
        }

        UstawPostep(postep, null, false);

        return changed;
    }

    /// <summary>
    /// Aktualizuje walutę na podstawie waluty systemowej.
    /// </summary>
    /// <param name="postep">Procent postępu wykonania funkcji - do aktualizacji</param>
    /// <returns>Uaktualnione rekordy</returns>
    private async Task<int> AktualizujWaluty(int postep)
    {
        int changed = 0;

        L?.Info("Aktualizacja walut ...");
        Stoper.Start();

        using (IDbTransaction tr = DB.StartTransaction(false))
        {
            try
            {
                // changed is the number of rows updated by AktualizujIdWaluty for this
                // configuration, and it is the return value.
                changed = DB.ExecuteNonQuery(DB.AktualizujIdWaluty, tr,
                                             DB.P("Idksefkonf", IdKsefkonf));

                L?.Info($"Zaaktualizowano walutę dla {changed.Odmien("dokumentu", "dokumentów", "")} {Stoper.Stop()}");
                // The unmatched currency codes come back as one string, empty when there are none.
                // The query runs before the commit inside the same transaction, so it sees the
                // update above.
                string? nierozpoznane_waluty = DB.GetScalar<string>(DB.NierozpoznaneWaluty, tr,
                                                                    string.Empty,
                                                                    DB.P("Idksefkonf", IdKsefkonf));
                tr.Commit();
                if (!nierozpoznane_waluty.IsEmpty())
                    L?.Warning($"Nierozpoznane waluty: {nierozpoznane_waluty}");
            }
            catch (Exception ex)
            {
                // The rollback also undoes the currency update when the unmatched-currency query
                // throws.
                tr.Rollback();
                L?.Error($"Wyjątek w czasie aktualizacji walut: {ex} {Stoper.Stop()}");
            }
        }

        L?.Info("");

        UstawPostep(postep, null, false);

        return changed;
    }

    /// <summary>
    /// Zwolnienie zasobów wykorzystywanych przez aplikację przy jej kończeniu.
    /// </summary>
    public override void OnStop()
    {
        // Dispose is skipped when OnStart never created the client. Setting the field to null
        // stops a second OnStop call from disposing it again.
        KSeF?.Dispose();
        KSeF = null!;

        // The base cleanup runs only after the client has been released.
        base.OnStop();
    }

    /// <summary>
    /// Loads the configuration for IdKsefkonf and returns true only if every check passes. It
    /// rejects, with an error message, a configuration that is missing, marked deleted, has no URL
    /// or subject identifier, or lacks the credentials its auth type needs.
    /// </summary>
    private bool GetKonf()
    {
        // A null result is treated as a missing configuration and makes OnStart fail.
        Ksefkonf = DB.GetDbEntity<Ksefkonf>(IdKsefkonf);
        if (Ksefkonf is null)
        {
            L!.Error($"Nie udało się pobrać konfiguracji KSeF o ID = {IdKsefkonf}!");
            return false;
        }

        // The name is logged before the remaining checks, so a configuration rejected below can
        // still be identified in the log.
        L!.Info($"Pobrano konfigurację KSeF \"{Ksefkonf.Nazwa}\" (ksefkonf.id={IdKsefkonf})");

        // Any non-zero Usuniety value rejects the configuration.
        if (Ksefkonf.Usuniety != 0)
        {
            L!.Error("Konfiguracja KSeF nie jest aktywna!");
            return false;
        }
        if (string.IsNullOrEmpty(Ksefkonf.Url))
        {
            L!.Error("Nie określono bazowego adresu URL dla KSeF API!");
            return false;
        }
        if (string.IsNullOrEmpty(Ksefkonf.Identtype) ||
            string.IsNullOrEmpty(Ksefkonf.Identvalue))
        {
            L!.Error("Nie określono typu lub wartości identyfikatora podmiotu!");
            return false;
        }
        // Type 0 needs both a token and its certificate, and type 1 needs a certificate, a private
        // key and a password. Every other type is rejected.
        switch (Ksefkonf.Authtype)
        {
            case 0: // AUTH_KSEF
                if (Ksefkonf.Token.IsEmpty() || Ksefkonf.Tokencert.IsEmpty())
                {
                    L!.Error("Nieprawidłowy token KSeF lub brak certyfikatu!");
                    return false;
                }
                break;

            case 1: // XADES_SIGN
                if (Ksefkonf.Cert.IsEmpty() || Ksefkonf.Certkey.IsEmpty() || Ksefkonf.Certpass.IsEmpty())
                {
                    L!.Error("Nie określono certyfikatu KSeF, klucza prywatnego lub hasła!");
                    return false;
                }
                break;

            default:
                L!.Error("Nieobsługiwany typ autoryzacji!");
                return false;
        }
        return true;
    }
}
