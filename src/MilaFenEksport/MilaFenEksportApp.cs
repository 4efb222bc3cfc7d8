/*
 * Runs a batch export of queued export orders to an external system, for one export configuration
 * chosen on the command line. OnCheckArgs reads the configuration id. OnStart loads and validates
 * that configuration through GetKonf, checks that there is work, and connects the FKConnector that
 * the subclass supplies. OnExecute then holds a lock on that id while it walks each order head,
 * skips malformed or expired ones, and passes the rest to PrzetworzEksphead. That method checks
 * each detail record and dispatches it by table id to an abstract per-record exporter; head
 * statuses and optional author messages are then written in transactions.
 */
using ZalleVia;
using static ZalleVia.Consts;
using ZalleVia.DB;
using ZalleVia.Entities;
using ZalleVia.Interfaces;
using static ZalleVia.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

namespace MilaFenEksport
{
    /// <summary>
    /// Subclasses bind this pipeline to one external system: they supply the connector, the system
    /// id and name, and the per-table export and fetch operations that PrzetworzEksphead calls.
    /// </summary>
    public abstract class MilaFenEksportApp : JalmeTia.JalmeTiaApp
    {
        public MilaFenEksportDb DB
        {
            get
            {
                // The cast succeeds because OnCreateDb below creates a MilaFenEksportDb, so GDB
                // always holds that type.
                return (MilaFenEksportDb)GDB;
            }
        }

        /// <summary>
        /// Loaded in GetKonf. Its Dodatkowe text is rewritten for each order head in
        /// PrzetworzEksphead, so it reflects only the head currently being processed.
        /// </summary>
        public Ekspkonf? Ekspkonf { get; set; }

        /// <summary>
        /// Assigned in OnStart and disconnected in OnStop. It stays null if OnStart fails before
        /// the connector is created.
        /// </summary>
        public FKConnector? FK;

        /// <summary>
        /// Snapshot of Ekspkonf.Dodatkowe taken in GetKonf, before any head-level overrides.
        /// PrzetworzEksphead restores it at the start of each head so one head's overrides do not
        /// leak into the next.
        /// </summary>
        public string? PoczatkowyStanEkspkonfDodatkowe { get; set; }

        /// <summary>
        /// Its id comes from the IDKONFIMPORT key in Ekspkonf.Dodatkowe; GetKonf fails if the key
        /// is missing or the row is not found.
        /// </summary>
        public Konfimport? Konfimport { get; set; }

        /// <summary>
        /// Used only in the error message shown when the loaded configuration belongs to another
        /// system.
        /// </summary>
        public abstract string SystemOut { get; }

        /// <summary>
        /// Must equal Ekspkonf.Idsystemout, otherwise GetKonf rejects the configuration.
        /// </summary>
        public abstract int IdSystemOut { get; }

        /// <summary>
        /// Returning null makes OnStart log an error and fail.
        /// </summary>
        protected abstract FKConnector? OnGetFKConnector();

        public override MilaFenDb OnCreateDb()
        {
            return new MilaFenEksportDb();
        }

        /// <summary>
        /// The steps run in a fixed order: base start, then configuration, then the work check,
        /// then the connector. Each step depends on the previous one, and any failure returns false
        /// before a connection is attempted.
        /// </summary>
        public override bool OnStart()
        {
            Debug.Assert(L != null);

            if (base.OnStart())
            {
                if (!GetKonf())
                {
                    return false;
                }

                // Ekspkonf is non-null here because GetKonf returns true only after assigning it.
                // In TestMode the run goes on even with no orders, so the connector can still be
                // exercised.
                if (DB.IloscZlecen(Ekspkonf!.Id) <= 0 && !TestMode)
                {
                    L?.Info($"Brak zleceń do eksportu");
                    return false;
                }

                FK = OnGetFKConnector();
                if (FK == null)
                {
                    L?.Error("Brak implementacji interfejsu IFKConnector!");
                    return false;
                }

                if (!FK.Connect())
                {
                    return false;
                }

                // Called only after Connect succeeds, so subclass setup can rely on a live
                // connection.
                FK.OnAfterConnect();

                return true;
            }

            return false;
        }

        public override void OnExecute()
        {
            Debug.Assert(L != null);

            // If the lock for this configuration id is not obtained, nothing is processed. Once it
            // is taken, the finally block releases it on every exit path, including the early
            // return when no heads exist.
            if (!BeginLock(2000, idEkspkonf))
            {
                return;
            }
            try
            {
                // Loads every head for this configuration. Each one is either skipped with a
                // status or processed in full, and progress advances for every head either way.
                Eksphead[] heads = DB.GetDbEntities<Eksphead>(
                    SelectSQLParam.Create("IDEKSPKONF", idEkspkonf));
                if (heads != null && heads.Length > 0)
                {
                    int num_heads = heads.Length;

                    L?.Info($"Ilość zleceń do eksportu: {num_heads}");
                    L?.Info("");

                    int iHeads = 0;
                    foreach (Eksphead eh in heads)
                    {
                        ++iHeads;

                        L?.Info($" [{iHeads}/{num_heads}] zlecenie z {eh.Data.ToString("yyyy.MM.dd HH:mm:ss")} od {eh.Operator} ({ZalleVia.Utils.String.Odmien(eh.Eksphead_cnt, "pozycja", "pozycje", "pozycji", true)}) ...");

                        int ideksphead = eh.Id;

                        // zła ilość pozycji eksportu
                        if (eh.Eksphead_cnt != eh.Ekspdetail_cnt || eh.Ekspdetail_cnt == 0)
                        {
                            string msg = "niezgodna ilość pozycji (lub brak pozycji o statusie 'do eksportu')";
                            L?.Error("  - " + msg);
                            L?.Info($"Wyeksportowano 0/{eh.Eksphead_cnt}");
                            L?.Info("");

                            // Status 4 (the same value used for processing errors) and the
                            // optional author message are written in one transaction. If the
                            // message insert fails, the status update rolls back too, and only the
                            // log shows the failure.
                            using (IDbTransaction tran = DB.StartTransaction())
                            {
                                try
                                {
                                    DB.UaktualnijEkspHeadStatus(tran, ideksphead, 4, msg);
                                    if (Ekspkonf!.Opcje.GetBit(EW.EKSPKONF_OPCJE_POWIAD_AUTORA_OSTRZ))
                                    {
                                        DB.DodajWiadomosc(
                                            tran,
                                            1,
                                            -1,
                                            eh.Idoperatora,
                                            $"Problem przy eksporcie zleconym {eh.Data} (eksport pominięty)",
                                            $"Niezgodna ilość (lub brak) pozycji do eksportu ({eh.Eksphead_cnt}, {eh.Ekspdetail_cnt})",
                                            DateTime.Now,
                                            0);
                                    }
                                    tran.Commit();
                                }
                                catch (Exception ex)
                                {
                                    L?.Error(ex.Message);
                                    tran.Rollback();
                                }
                            }

                            // Example: with 3 heads, progress moves to 33.3, 66.7 and 100, whether
                            // a head was skipped or processed.
                            UstawPostep(100.0 * iHeads / num_heads);
                            continue;
                        }

                        // przeterminowane zlecenie eksportu
                        if (eh.Wazny == 0)
                        {
                            string msg = "zlecenie eksportu przeterminowane";
                            L?.Error("  - " + msg);
                            L?.Info($"Wyeksportowano 0/{eh.Eksphead_cnt}");
                            L?.Info("");

                            using (IDbTransaction tran = DB.StartTransaction())
                            {
                                try
                                {
                                    // Expired heads get status 6 and can notify the author under
                                    // the same warning option bit.
                                    DB.UaktualnijEkspHeadStatus(tran, ideksphead, 6, msg);
                                    if (Ekspkonf!.Opcje.GetBit(EW.EKSPKONF_OPCJE_POWIAD_AUTORA_OSTRZ))
                                    {
                                        DB.DodajWiadomosc(
                                            tran,
                                            1,
                                            -1,
                                            eh.Idoperatora,
                                            $"Problem przy eksporcie zleconym {eh.Data} (eksport anulowany)",
                                            $"Przekroczony czas ważności danych do eksportu. Eksport anulowany.",
                                            DateTime.Now,
                                            0);
                                    }
                                    tran.Commit();
                                }
                                catch (Exception ex)
                                {
                                    L?.Error(ex.Message);
                                    tran.Rollback();
                                }
                            }

                            UstawPostep(100.0 * iHeads / num_heads);
                            continue;
                        }

                        // Marks the head with status 1 before processing, with no transaction. It
                        // is written on its own, ahead of the final status update below.
                        DB.UaktualnijEkspHeadStatus(null, ideksphead, 1);
                        int status;
                        string statusinfo = "";
                        string log = "";
                        try
                        {
                            // statusinfo and log are out parameters, so they alias these locals.
                            // If processing throws, log keeps the lines gathered before the
                            // exception, while statusinfo, which is set only at the end, is still
                            // empty.
                            status = PrzetworzEksphead(ideksphead, out statusinfo, out log, eh);
                        }
                        catch (Exception ex)
                        {
                            // Any exception from processing turns the whole head into status 4, so
                            // the error notification below can fire.
                            status = 4;
                            statusinfo += " BŁĄD PODCZAS PRZETWARZANIA ZLECENIA: " + ex.Message;
                        }

                        L?.Info(" " + statusinfo);
                        L?.Info("");

                        // The final status, summary and log are committed together with any
                        // notification. Status 4 uses the error option bit and status 3 uses the
                        // warning bit; other statuses send no message.
                        using (IDbTransaction tran = DB.StartTransaction())
                        {
                            try
                            {
                                DB.UaktualnijEkspHeadStatus(tran, ideksphead, status, statusinfo, log);
                                if (status == 4 && Ekspkonf!.Opcje.GetBit(EW.EKSPKONF_OPCJE_POWIAD_AUTORA_BLAD))
                                {
                                    DB.DodajWiadomosc(
                                        tran,
                                        1,
                                        -1,
                                        eh.Idoperatora,
                                        $"Problem przy eksporcie zleconym {eh.Data} (eksport zawiera błędy)",
                                        $"Przebieg eksportu zawiera błędy. Popraw je i spróbuj ponownie.\n\nPrzebieg eksportu:\n{log}",
                                        DateTime.Now,
                                        1);
                                }
                                if (status == 3 && Ekspkonf!.Opcje.GetBit(EW.EKSPKONF_OPCJE_POWIAD_AUTORA_OSTRZ))
                                {
                                    DB.DodajWiadomosc(
                                        tran,
                                        1,
                                        -1,
                                        eh.Idoperatora,
                                        $"Problem przy eksporcie zleconym {eh.Data} (eksport zawiera ostrzeżenia)",
                                        $"Przebieg eksportu zawiera ostrzeżenia. Zapoznaj się z nimi.\n\nPrzebieg eksportu:\n{log}",
                                        DateTime.Now,
                                        0);
                                }
                                tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                L?.Error(ex.Message);
                                tran.Rollback();
                            }
                        }

                        UstawPostep(100.0 * iHeads / num_heads);
                    }
                }
                else
                {
                    L?.Info("Brak zleceń do eksportu");
                    return;
                }
            }
            finally
            {
                EndLock();
            }
        }

        /// <summary>
        /// Merges head-level key=value overrides into the configuration text. Example: config
        /// "A=1\r\nB=2\r\nA=3" with head "B=5\r\nC" gives A=3 (the last duplicate wins) and B=5.
        /// The line C has no '=' and is ignored, and config lines without '=' are dropped from the
        /// result.
        /// </summary>
        private static string UpdateDodatkowe(string ekspkonf, string eksphead)
        {
            // Podziel tekst na linie i utwórz słownik
            var lines = ekspkonf.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty entries are removed, so "\r\n" pairs and blank lines do not create empty keys.
            var otherLines = eksphead.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Splitting with a count of 2 keeps any further '=' inside the value, so "X=a=b"
            // yields key X and value "a=b".
            var dictionary = lines.Where(line => line.Contains('=')).GroupBy(
                line => line.Split('=', 2)[0], // Klucz to część przed "=" (powtórzony klucz - ostatnia wartość)
                line => line.Split('=', 2)[1]  // Wartość to część po "="
            ).ToDictionary(g => g.Key, g => g.Last());

            foreach (var line in otherLines)
            {
                var keyValue = line.Split('=', 2);
                if (keyValue.Length == 2)
                {
                    // Head entries overwrite keys that already exist and add new ones.
                    dictionary[keyValue[0]] = keyValue[1];
                }
            }

            // Zwróć słownik w oryginalnym formacie - "key=value" w osobnych liniach
            return string.Join("\r\n",
                dictionary.Select(kvp => $"{kvp.Key}={kvp.Value}") // Formatuj każdy wpis jako "key=value"
            );
        }

        /// <summary>
        /// Returns the head status. It starts at 2, rises to 3 on any warning-class detail, and to
        /// 4 on any rejection or unexpected exporter result, and it never drops back down. Each
        /// detail's own status is saved as it goes.
        /// </summary>
        private int PrzetworzEksphead(int ideksphead, out string statusinfo, out string log, Eksphead? eksphead = null)
        {
            Debug.Assert(Ekspkonf != null);
            Debug.Assert(L != null);

            int status = 2;
            statusinfo = "";
            log = "";

            // Only details that match this head, the configured system id and the configured
            // source version are processed.
            Ekspdetail[] details = DB.GetDbEntities<Ekspdetail>(
                SelectSQLParam.Create("IDEKSPHEAD", ideksphead),
                SelectSQLParam.Create("IDSYSTEMOUT", Ekspkonf.Idsystemout),
                SelectSQLParam.Create("WERSJAZRODLA", Ekspkonf.Wersjazrodla));
            int idet = 0;
            int det_count = 0;

            // Restores the snapshot from GetKonf first, so the merge below always starts from the
            // original configuration.
            Ekspkonf.AktualizujDodatkowe(PoczatkowyStanEkspkonfDodatkowe!);

            // The caller always passes the head, so the null-forgiving access holds for calls from
            // OnExecute.
            if (!string.IsNullOrWhiteSpace(eksphead!.Eksphead_dodatkowe))
            {
                Ekspkonf.AktualizujDodatkowe(UpdateDodatkowe(Ekspkonf.Dodatkowe, eksphead.Eksphead_dodatkowe));
                L?.Info("  - zmiana konfiguracji eksportu: " + eksphead.Eksphead_dodatkowe.Replace("\r\n", ", ").Replace("\n", ", ").Replace("\r", ", "));
            }

            // Each check below overwrites s and line, so when several checks fail, the last one
            // decides the outcome. Example: a deleted record whose status is above 1 ends with 5
            // and the status message, not 8.
            foreach (var det in details)
            {
                ++idet;

                int s = 0;
                string line = "";
                int idblokady = -1;

                if (string.IsNullOrWhiteSpace(det.Rekord_kod))
                {
                    s = StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    line = $"brak danych lub nieprawidłowa tabela ({det.Idtabeli}, {det.Idrekordu})";
                }

                // Deleted records are exported only when the EKSPORTUJ_USUNIETE_REKORDY parameter
                // is "1".
                if (det.Rekord_usuniety == 1 && Ekspkonf.GetParam("EKSPORTUJ_USUNIETE_REKORDY") != "1")
                {
                    s = 8;
                    line = $"rekord '{det.Rekord_kod}' został usunięty, eksport anulowany";
                }

                if (det.Rekord_iloscpozycji2 == 0)
                {
                    s = 5;
                    line = $"rekord '{det.Rekord_kod}' milafen://{det.Idtabeli}/{det.Idrekordu} nie ma pozycji do eksportu, eksport anulowany";
                }

                if (det.Rekord_status > 1)
                {
                    s = 5;
                    line = $"rekord '{det.Rekord_kod}' milafen://{det.Idtabeli}/{det.Idrekordu} ma nieprawidłowy status (Anulowany lub Wstrzymany), eksport anulowany";
                }

                // The state check is skipped when ZAMHEAD_IGNORUJ_STAN_MILAFEN is "1" in the
                // current, possibly overridden, Dodatkowe.
                if (!Ekspkonf.Dodatkowe.ValueNL("ZAMHEAD_IGNORUJ_STAN_MILAFEN").Equals("1") && det.Rekord_stan > 0)
                {
                    s = 5;
                    line = $"rekord '{det.Rekord_kod}' milafen://{det.Idtabeli}/{det.Idrekordu} ma stan inny niż 'Przyjęte', eksport anulowany";
                }

                // && binds tighter than ||, so a set external id other than "-1" always counts as
                // already linked. EKSPORTUJ_NIEPUSTE_NUMEREXX only relaxes the external-code half
                // of the test.
                if (!string.IsNullOrEmpty(det.Rekord_exxid) && det.Rekord_exxid != "-1" ||
                    !string.IsNullOrEmpty(det.Rekord_exxkod) && Ekspkonf.GetParam("EKSPORTUJ_NIEPUSTE_NUMEREXX") != "1")
                {
                    // Already-linked records from table 25 or 42 still go through when their
                    // update parameter is "1"; all other linked records are rejected.
                    if (!(det.Idtabeli == 25
                          && Ekspkonf.GetParam("KONTRAHENT_AKTUALIZUJ_DANE") == "1"))
                    {
                        if (!(det.Idtabeli == 42
                          && Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE") == "1"))
                        {
                            s = StatusyEksportu.Ekspdetailstatus.Odrzucono;
                            line = $"rekord '{det.Rekord_kod}' milafen://{det.Idtabeli}/{det.Idrekordu} jest już powiązany z rekordem w tym systemie zewnętrznym ({det.Rekord_exxkod}, {det.Rekord_exxid})";
                        }
                    }
                }

                // A record lock is taken only after every check has passed. idblokady stays -1
                // when no lock is taken or when locking fails.
                if (s == 0 && det.Rekord_blokada == 1)
                {
                    if (!DB.ZalozBlokade(det.Idtabeli, det.Idrekordu, -1, out string login, out idblokady))
                    {
                        s = 6;
                        line = $"rekord '{det.Rekord_kod}' milafen://{det.Idtabeli}/{det.Idrekordu} jest w trakcie edycji ({login}), eksport anulowany";
                    }
                }

                if (s == 0)
                {
                    // Status 1 is saved with no transaction before the exporter runs. The finally
                    // block below replaces it with the result.
                    DB.UaktualnijEkspDetailStatus(null, det.Id, 1);

                    int exidrekordu = -1;
                    string exkod = "";
                    try
                    {
                        L?.Info($"  - eksport {det.Rekord_kod} milafen://{det.Idtabeli}/{det.Idrekordu} ...");
                        // The exporter adds extra links here, keyed by table and record id, each
                        // mapped to an external id and code. They are saved after the switch
                        // whatever the result.
                        Dictionary<(int, int), (int, string)> impeksp = [];
                        // The table id selects the operation: 25 goes to the contractor exporter,
                        // 42 to goods, 52 to orders and 4 to invoice fetching. Any other id is
                        // rejected without calling the connector.
                        switch (det.Idtabeli)
                        {
                            case 25:
                                s = EksportujKontrahenta(det.Idrekordu, det.Rekord_kod, out line, out exidrekordu, out exkod, impeksp);
                                break;

                            case 42:
                                s = EksportujTowar(det.Idrekordu, det.Rekord_kod, out line, out exidrekordu, out exkod, impeksp);
                                break;

                            case 52:
                                s = EksportujZamowienie(det.Idrekordu, det.Rekord_kod, out line, out exidrekordu, out exkod, impeksp);
                                break;

                            case 4:
                                s = PobierzFakture(det.Idrekordu, det.Rekord_kod, out line);
                                break;

                            default:
                                line = $"Lokalizacja ({det.Idtabeli}) nie jest obsługiwana!";
                                s = StatusyEksportu.Ekspdetailstatus.Odrzucono;
                                break;
                        }
                        switch (s)
                        {
                            case StatusyEksportu.Ekspdetailstatus.Wyeksportowano:
                                // A link for the exported record itself is added only on the main
                                // database, only for records flagged for it, and only when the
                                // exporter returned a positive id and a non-empty code.
                                if (det.Rekord_impeksp == 1 && det.Rekord_usuniety == 0 && exidrekordu > 0 && !string.IsNullOrEmpty(exkod))
                                {
                                    if (DB.BazaGlowna) DB.DodajPowiazanieIMPEKSP(null, det.Idtabeli, det.Idrekordu, Ekspkonf.Idsystemout, exidrekordu.ToString(), exkod, Ekspkonf.Wersjazrodla);
                                }
                                // Order records also write the external id and code back to the
                                // order, using the operator of the export head.
                                if (det.Idtabeli == 52 && exidrekordu > 0 && !string.IsNullOrEmpty(exkod))
                                {
                                    DB.AktualizujZamowienie(null, det.Idrekordu, exidrekordu, exkod, det.Eksphead_idoperatora);
                                }
                                ++det_count;
                                break;

                            case StatusyEksportu.Ekspdetailstatus.Odrzucono:
                            case StatusyEksportu.Ekspdetailstatus.Anulowano:
                                break;

                            // Any value outside the three known results marks the head as failed,
                            // but the detail keeps that value as its status.
                            default:
                                status = 4;
                                L?.Error($"Nieprawidłowy ({s}) rezultat metody OnEksport!");
                                break;
                        }

                        // Extra links are committed in one transaction. A failure rolls back all
                        // of them and is logged, but it does not change s or the head status.
                        using (IDbTransaction tran = DB.StartTransaction())
                        {
                            try
                            {
                                foreach (var i in impeksp)
                                {
                                    DB.DodajPowiazanieIMPEKSP(tran, i.Key.Item1, i.Key.Item2, Ekspkonf.Idsystemout, i.Value.Item1.ToString(), i.Value.Item2, Ekspkonf.Wersjazrodla);
                                    L?.Debug($"+IMPEKSP: ({i.Key.Item1}, {i.Key.Item2}) => ({i.Value.Item1}, {i.Value.Item2})");
                                }
                                tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                tran.Rollback();
                                L?.Error("Błąd podczas zapisywania powiązań IMPEKSP: " + ex.Message);
                            }
                        }
                    }
                    finally
                    {
                        // The finally block releases the lock and saves the detail's final status
                        // and code even when the exporter throws. The exception then still reaches
                        // OnExecute.
                        DB.UsunBlokade(idblokady);
                        DB.UaktualnijEkspDetailStatus(null, det.Id, s, line, exkod);
                    }
                }
                else
                {
                    // Records that failed a check are saved with their rejection status and
                    // reason, and no external code.
                    DB.UaktualnijEkspDetailStatus(null, det.Id, s, line);
                }

                // The detail result is folded into the head status: rejections and 4 set it to 4,
                // while 5 to 9 and cancellations raise it to 3 only if it is still below 3.
                // Example: an error followed by a warning stays at 4.
                switch (s)
                {
                    case StatusyEksportu.Ekspdetailstatus.Wyeksportowano:
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            L?.Info("  - " + line);
                        }
                        break;

                    case StatusyEksportu.Ekspdetailstatus.Odrzucono:
                    case 4:
                        status = 4;
                        L?.Error("  - " + line);
                        break;

                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case StatusyEksportu.Ekspdetailstatus.Anulowano:
                        L?.Warning("  - " + line);
                        if (status < 3)
                        {
                            status = 3;
                        }
                        break;
                }
                // Every detail adds one line to the log, even an empty one, so the log has exactly
                // one line per detail.
                log += line + "\r\n";
            }

            // Example: 2 exported out of 5 details gives "Wyeksportowano 2/5". Rejected and
            // cancelled details count only in the total.
            statusinfo = $"Wyeksportowano {det_count}/{details.Length}";

            return status;
        }

        public abstract bool SprawdzKontrahenta(Kontrahent k, out string err);

        public abstract bool IstniejeKontrahent(Kontrahent k, out int id, out string kod);

        /// <summary>
        /// Called for table 25. The returned detail status drives both switches in
        /// PrzetworzEksphead. The out id and code are linked when the id is positive and the code
        /// non-empty, and anything added to impeksp is saved as extra links.
        /// </summary>
        public abstract int EksportujKontrahenta(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod,
          IDictionary<(int, int), (int, string)> impeksp);

        public abstract bool SprawdzTowar(Towar t, out string err);

        public abstract bool IstniejeTowar(Towar t, out int id, out string kod);

        /// <summary>
        /// Called for table 42, with the same result and link contract as EksportujKontrahenta.
        /// </summary>
        public abstract int EksportujTowar(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod,
          IDictionary<(int, int), (int, string)> impeksp);

        public abstract bool SprawdzZamowienie(Zamhead z, out string err);

        public abstract bool IstniejeZamowienie(Zamhead z, out int id, out string kod);

        /// <summary>
        /// Called for table 52. On success a positive id and non-empty code are also written back
        /// to the order.
        /// </summary>
        public abstract int EksportujZamowienie(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod,
          IDictionary<(int, int), (int, string)> impeksp);

        public abstract bool SprawdzFakture(Fakhead f, out string err);

        public abstract bool IstniejeFaktura(Fakhead f, out int id);

        /// <summary>
        /// Called for table 4. It has no external id or link outputs, so no links are made for its
        /// own record.
        /// </summary>
        public abstract int PobierzFakture(int id, string kod, out string ekspdetailstatusinfo);

        public override void OnStop()
        {
            L?.Info("");

            // FK is null when OnStart failed before the connector was created.
            FK?.Disconnect();

            base.OnStop();
        }

        public override void OnHelp()
        {
            base.OnHelp();

            ListHelpParam(CmdLineArgs.EKSPKONF_ID, false, "ID konfiguracji eksportu (EKSKONF.ID)", "1");
            ListHelpParam(CmdLineArgs.ZWZADANIA_ID, false, "ID zadania wsadowego", "-6");
        }

        /// <summary>
        /// Set by OnCheckArgs and then used as the lock key, the head filter and the configuration
        /// id.
        /// </summary>
        public int idEkspkonf = -1;

        public override bool OnCheckArgs()
        {
            bool res = base.OnCheckArgs();

            // Missing or non-positive values are rejected below with a usage example.
            idEkspkonf = Env.WartoscPrzelacznika(CmdLineArgs.EKSPKONF_ID).ToIntDef(0);
            if (idEkspkonf <= 0)
            {
                L.Error($"Nie określono konfiguracji eksportu ({CmdLineArgs.EKSPKONF_ID})!");
                L.Error($"Przykładowe parametry: -{CmdLineArgs.DBHOST}=127.0.0.1 -{CmdLineArgs.NOCLOSE} -{CmdLineArgs.LOGLEVEL}=0 -{CmdLineArgs.DBPATH}=alias -{CmdLineArgs.EKSPKONF_ID}=51 -{CmdLineArgs.ZWZADANIA_ID}=-23");
                return false;
            }
            // A valid id still returns the base result, so a base argument failure also stops the
            // run.
            return res;
        }

        /// <summary>
        /// Loads and checks the configuration, the linked import configuration, the account and,
        /// for system 11, the installation. It sets shared state on the way, and any failed check
        /// returns false before OnStart connects.
        /// </summary>
        private bool GetKonf()
        {
            Debug.Assert(L != null);

            Ekspkonf = DB.GetDbEntity<Ekspkonf>(idEkspkonf);
            if (Ekspkonf == null)
            {
                L.Error($"Nie udało się pobrać konfiguracji eksportu o ID = {idEkspkonf}!");
                return false;
            }

            L.Info($"Pobrano konfigurację eksportu \"{Ekspkonf.Nazwa}\" (ekspkonf.id={idEkspkonf})");

            // Rejects a configuration that belongs to another system, so one subclass cannot run
            // another system's export.
            if (Ekspkonf.Idsystemout != IdSystemOut)
            {
                L.Error($"Konfiguracja eksportu o podanym ID = {Ekspkonf.Id} nie dotyczy programu {SystemOut}");
                return false;
            }

            // Stores the configuration in the static MilaFenEksportDb.SQL.ekspkonf field. This
            // shared state is set before OnExecute runs any export query.
            MilaFenEksportDb.SQL.ekspkonf = Ekspkonf;

            // An empty Sciezka passes this check; only a non-empty path that does not exist fails.
            if (!string.IsNullOrWhiteSpace(Ekspkonf.Sciezka) && !System.IO.Directory.Exists(Ekspkonf.Sciezka))
            {
                L.Error("Nieprawidłowa ścieżka do katalogu instalacyjnego (" + Ekspkonf.Sciezka + ")!");
                return false;
            }

            // Taken before any head overrides, so PrzetworzEksphead can restore it.
            PoczatkowyStanEkspkonfDodatkowe = Ekspkonf.Dodatkowe;

            int idkonfimport = Ekspkonf.Dodatkowe.ValueNL("IDKONFIMPORT").ToIntDef(0);
            if (idkonfimport <= 0)
            {
                L.Error($"Konfiguracja eksportu o podanym ID = {Ekspkonf.Id} nie zawiera prawidłowej konfiguracji importu!");
                return false;
            }

            Konfimport = DB.GetDbEntity<Konfimport>(idkonfimport);
            if (Konfimport == null)
            {
                L.Error($"Nie znaleziono konfiguracji importu o podanym ID = {idkonfimport}!");
                return false;
            }

            var currentUser = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName;
            // Only the part after the last backslash is compared, case-sensitively. Example: "NT
            // AUTHORITY\SYSTEM" gives "SYSTEM" and is refused.
            if (currentUser.Split('\\').Last() == "SYSTEM")
            {
                L.Error("Usługa MilaFen nie może działać na koncie systemowym!");
                return false;
            }

            // For system 11 the expected DLL must exist in Sciezka, and the first 8 characters of
            // its file version must match this program's entry assembly version.
            if (Ekspkonf.Idsystemout == 11)
            {
                if (!System.IO.File.Exists(System.IO.Path.Combine(Ekspkonf.Sciezka, "Soneta.Start.dll")))
                {
                    L.Error($"Sprawdź czy podany katalog '{Ekspkonf.Sciezka}' jest prawidłowy, ewentualnie zmień ustawienia. (1)");
                    return false;
                }
                if ((Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "").Length < 8)
                {
                    L.Error($"Sprawdź czy podany katalog '{Ekspkonf.Sciezka}' jest prawidłowy, ewentualnie zmień ustawienia. (2)");
                    return false;
                }
                if ((FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(Ekspkonf.Sciezka, "Soneta.Start.dll")).FileVersion ?? "").Length < 8)
                {
                    L.Error($"Sprawdź czy podany katalog '{Ekspkonf.Sciezka}' jest prawidłowy, ewentualnie zmień ustawienia. (3)");
                    return false;
                }
                if (Assembly.GetEntryAssembly()?.GetName().Version?.ToString()[..8] != FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(Ekspkonf.Sciezka, "Soneta.Start.dll")).FileVersion?[..8])
                {
                    L.Error($"Sprawdź czy podany katalog '{Ekspkonf.Sciezka}' jest prawidłowy, ewentualnie zmień ustawienia. (4)");
                    return false;
                }
            }

            // Runs only after every check has passed, so the subclass can log the fully loaded
            // configuration.
            OnLogEkspkonf();

            return true;
        }

        public abstract void OnLogEkspkonf();

        public override void OnTest()
        {
            FK?.OnTest();
        }
    }
}
