/*
 * Connects the MilaFenEksportApp export pipeline to an OptimaConnector. It logs the export
 * configuration, validates contractors, goods, orders and invoices loaded from the database, and
 * passes accepted records to the connector built in OnGetFKConnector. Each Eksportuj method
 * returns an Ekspdetailstatus code and sets an info text, a target id and a target code through
 * out parameters. The impeksp dictionary maps (module, source id) to (target id, target code). It
 * is shared across calls: it short-circuits records it already holds, and order export fills it
 * while pulling in contractors and goods. Order export therefore runs contractor and goods export
 * before DodajZamowienie.
 */
using ZalleVia;
using ZalleVia.Entities;
using OptimaConnectorLib;
using System;
using System.Collections.Generic;
using System.Linq;
using MilaFenEksport;

namespace IxnoDor
{
    public class IxnoDorApp : MilaFenEksportApp
    {
        /// <summary>
        /// Casts the inherited FK on each access. OnGetFKConnector creates an OptimaConnector, so
        /// the cast matches the object that method produced.
        /// </summary>
        public OptimaConnector Optima
        {
            get { return (OptimaConnector)FK; }
        }

        public override string SystemOut { get { return "Optima"; } }
        public override int IdSystemOut { get { return 2; } }

        /// <summary>
        /// Writes connection and path values at Info level, then every export switch at Debug
        /// level. Flags are compared with "1", so any other value prints NIE, including a missing
        /// parameter that falls back to "".
        /// </summary>
        public override void OnLogEkspkonf()
        {
            L?.Info($" - alias ODBC bazy danych {SystemOut}: {Konfimport.Serwer} {Konfimport.Sciezka}");
            L?.Info($" - ścieżka do {SystemOut}: {Ekspkonf.Sciezka}");
            L?.Info($" - nazwa bazy: {Ekspkonf.Serwer}");
            L?.Info($" - login do aplikacji: {Ekspkonf.Login}");
            // Each pair is (parameter name, printed label), and only pairs whose parameter equals
            // "1" are printed. For example, SUB_FINANSE_PRO=1 and SUB_HR_BASIC=1 print
            // "FINANSE_PRO, HR_BASIC".
            var modulPrefixy = new[] { ("SUB_PODSTAWOWY", "PODSTAWOWY"), ("SUB_FINANSE_BASIC", "FINANSE_BASIC"), ("SUB_FINANSE_PRO", "FINANSE_PRO"),
                ("SUB_LOGISTYKA_BASIC", "LOGISTYKA_BASIC"), ("SUB_LOGISTYKA_PRO", "LOGISTYKA_PRO"), ("SUB_RETAIL_BASIC", "RETAIL_BASIC"), ("SUB_RETAIL_PRO", "RETAIL_PRO"),
                ("SUB_HR_BASIC", "HR_BASIC"), ("SUB_HR_PRO", "HR_PRO"), ("SUB_DOD_FA", "DOD_FA"), ("SUB_DOD_CRM", "DOD_CRM"), ("SUB_DOD_KH", "DOD_KH"),
                ("SUB_DOD_OBD", "DOD_OBD"), ("SUB_DOD_OW", "DOD_OW"), ("SUB_DOD_ST", "DOD_ST") };
            // Pairs for classic login; here the parameter name and the label are identical.
            var trybyPrefixy = new[] { ("HA", "HA"), ("HAP", "HAP"), ("KB", "KB"), ("KBP", "KBP") };
            bool subs = Ekspkonf.GetParam("LOGOWANIE_SUBSKRYPCJA", defaultValue: "") == "1";
            L?.Debug($" - Logowanie: {(subs ? "subskrypcja" : "klasyczne")}");
            if (subs)
            {
                var modulyStr = String.Join(", ",
                    modulPrefixy.Where(m => Ekspkonf.GetParam(m.Item1, defaultValue: "") == "1").Select(m => m.Item2));
                L?.Debug($"  - moduły: {(modulyStr.IsNotEmpty() ? modulyStr : "(brak)")}");
            }
            else
            {
                var trybStr = String.Join(", ",
                    trybyPrefixy.Where(m => Ekspkonf.GetParam(m.Item1, defaultValue: "") == "1").Select(m => m.Item2));
                // An empty join means no flag was set, and "(brak)" is printed instead of an empty
                // list.
                L?.Debug($"  - moduły: {(trybStr.IsNotEmpty() ? trybStr : "(brak)")}");
            }

            L?.Debug(" - Kontrahenci:");
            // GetParamAny takes a default followed by alternative parameter names.
            // EksportujZamowienie reads the same name pairs, so this line reports the same switch
            // the export uses.
            L?.Debug($"  - aktualizuj dane: {(Ekspkonf.GetParamAny("", "KONTRAHENT_AKTUALIZUJ_DANE", "AKTUALIZUJ_KONTRAHENTA") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - aktualizuj tylko prowadzącego: {(Ekspkonf.GetParam("AKTUALIZUJ_TYLKO_PROWADZACEGO", defaultValue: "") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - dodaj dostawcę (centrala/filia): {(Ekspkonf.GetParam("DODAJ_DOSTAWCE", defaultValue: "") == "1" ? "TAK" : "NIE")}");

            L?.Debug(" - Towary:");
            L?.Debug($"  - aktualizuj dane: {(Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", defaultValue: "") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - id kategorii sprzedaży: {Ekspkonf.GetParam("TOWAR_KATEGORIAID", defaultValue: "")}");
            L?.Debug($"  - typ towaru (gdy nieokreślony w MilaFen): {Ekspkonf.GetParam("TOWAR_TYP", defaultValue: "")}");
            L?.Debug($"  - numer ceny domyślnej: {Ekspkonf.GetParam("TOWAR_CENADOMYSLNA", defaultValue: "")}");
            L?.Debug($"  - opis pozycji cennika (0=modyfikator, 1=brak): {Ekspkonf.GetParam("TOWAR_OPIS", defaultValue: "")}");

            L?.Debug(" - Zamówienia:");
            // Any value other than exactly "FS", including an empty one, is reported as RO.
            L?.Debug($"  - typ dokumentu: {(Ekspkonf.GetParam("TYP_DOKUMENTU", defaultValue: "") == "FS" ? "FS (faktura)" : "RO (zamówienie)")}");
            L?.Debug($"  - dodaj kontrahenta: {(Ekspkonf.GetParamAny("", "ZAMHEAD_DODAJ_KONTRAHENTA", "DODAJ_KONTRAHENTA") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - dodaj towar: {(Ekspkonf.GetParamAny("", "ZAMHEAD_DODAJ_TOWAR", "DODAJ_TOWARY") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - nie eksportuj odbiorcy: {(Ekspkonf.GetParam("NIE_EKSPORTUJ_ODBIORCY", defaultValue: "") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - główny kontrahent jako odbiorca: {(Ekspkonf.GetParam("GLOWNY_KONTRAHENT_JAKO_ODBIORCA", defaultValue: "") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - nie eksportuj cen: {(Ekspkonf.GetParam("NIE_EKSPORTUJ_CEN", defaultValue: "") == "1" ? "TAK" : "NIE")}");
            // Unlike most parameters here, this one falls back to "Z:" rather than to "".
            L?.Debug($"  - prefiks numeru pełnego (z Numerstr): {Ekspkonf.GetParam("NUMER_PELNY_NUMERSTR_PREFIX", defaultValue: "Z:")}");
            L?.Debug($"  - forma płatności dla przedpłaty: {Ekspkonf.GetParam("PLAT_PRZEDPLATA", defaultValue: "")}");
            L?.Debug($"  - płatność walutowa od wartości PLN: {(Ekspkonf.GetParam("PLAT_WAL_OD_PLN", defaultValue: "") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - VAT dla dokumentów walutowych: {(Ekspkonf.GetParam("VAT_DLA_DOK_WAL", defaultValue: "") == "1" ? "TAK" : "NIE")}");
            L?.Debug($"  - nazwa pozycji z zamówienia (zamiast nazwy towaru): {(Ekspkonf.GetParam("POZYCJA_NAZWA_ZAMOWIENIE", defaultValue: "") == "1" ? "TAK" : "NIE")}");
            // Falls back to "0", so an unset parameter is reported as the modifier variant.
            L?.Debug($"  - opis pozycji (0=modyfikator, 1=nazwa, 2=pusty): {Ekspkonf.GetParam("POZYCJA_OPIS_ZAMOWIENIE", defaultValue: "0")}");

            L?.Debug(" - Eksport dokumentów:");
            L?.Debug($"  - katalog: {Ekspkonf.GetParam("EKSPORT_KATALOG", defaultValue: "")}");
            L?.Debug($"  - id wydruku: {Ekspkonf.GetParam("EKSPORT_IDWYDRUK", defaultValue: "")}");

            // Empty Info line that closes the configuration block in the log.
            L?.Info($"");
        }

        /// <summary>
        /// Hands the connector the same configuration objects and logger the app uses, so both read
        /// identical parameters.
        /// </summary>
        protected override FKConnector OnGetFKConnector()
        {
            return new OptimaConnector {
                Ekspkonf = Ekspkonf,
                Konfimport = Konfimport,
                L = L,
            };
        }

        /// <summary>
        /// Rejects a null contractor. Also rejects one with Usuniety == 1 unless
        /// EKSPORTUJ_USUNIETE_REKORDY is "1". On success err stays "".
        /// </summary>
        public override bool SprawdzKontrahenta(Kontrahent k, out string err)
        {
            err = "";
            if (k == null)
            {
                err = "nieokreślony kontrahent!";
                return false;
            }

            if (k.Usuniety == 1 && Ekspkonf.GetParam("EKSPORTUJ_USUNIETE_REKORDY", defaultValue: "") != "1")
            {
                err = $"kontrahent został usunięty w MilaFen!";
                return false;
            }

            return true;
        }
        /// <summary>
        /// Asks the connector only; impeksp is not consulted here.
        /// </summary>
        public override bool IstniejeKontrahent(Kontrahent k, out int id, out string kod)
        {
            return Optima.IstniejeKontrahent(k, out id, out kod);
        }
        /// <summary>
        /// Falls back to impeksp when the connector finds nothing, so a contractor recorded earlier
        /// in the run counts as existing.
        /// </summary>
        public bool IstniejeKontrahent(Kontrahent k, out int id, out string kod, IDictionary<(int, int), (int, string)> impeksp)
        {
            var istnieje = IstniejeKontrahent(k, out id, out kod);
            if (!istnieje && impeksp.ContainsKey((Module.Kontrahent, k.Id)))
            {
                id = impeksp[(Module.Kontrahent, k.Id)].Item1;
                kod = impeksp[(Module.Kontrahent, k.Id)].Item2;
                istnieje = true;
            }
            return istnieje;
        }
        /// <summary>
        /// Takes a source id; kod is used only in log lines. An impeksp hit returns Wyeksportowano
        /// before any database read or validation. Otherwise the contractor is loaded, validated
        /// and added. exxid stays -1 and exxkod "" until something fills them.
        /// </summary>
        public override int EksportujKontrahenta(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            ekspdetailstatusinfo = "";

            // Example: if impeksp holds (Module.Kontrahent, 15) -> (301, "ABC"), exporting source
            // id 15 returns exxid 301 and exxkod "ABC" without contacting the target.
            if (impeksp.ContainsKey((Module.Kontrahent, id)))
            {
                exxid = impeksp[(Module.Kontrahent, id)].Item1;
                exxkod = impeksp[(Module.Kontrahent, id)].Item2;
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            }

            var kh = DB.GetDbEntity<Kontrahent>(id);

            L?.Info($"  - walidacja '{kod}' ...");

            // Validation writes its message straight into ekspdetailstatusinfo, so the rejection
            // reason reaches the caller.
            if (!SprawdzKontrahenta(kh, out ekspdetailstatusinfo))
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }

            L?.Info($"  - eksportowanie '{kod}' ...");

            if (Optima.DodajKontrahenta(kh, out exxid, out exxkod, out ekspdetailstatusinfo, impeksp))
            {
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            }
            else
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }
        }
        /// <summary>
        /// Checks run in this order: null, deleted flag, existing link, unit, VAT. The first
        /// failure sets err and stops.
        /// </summary>
        public override bool SprawdzTowar(Towar t, out string err)
        {
            err = "";
            if (t == null)
            {
                err = "nieokreślony towar!";
                return false;
            }
            // Used only by the unit and VAT messages.
            var fulltowar = $"'{t.Skrotnazwy}' milafen://42/{t.Id}";

            if (t.Usuniety == 1 && Ekspkonf.GetParam("EKSPORTUJ_USUNIETE_REKORDY", defaultValue: "") != "1")
            {
                err = $"towar został usunięty w MilaFen!";
                return false;
            }
            // The connector lookup runs on every call because it is the left operand. The existing
            // link rejects the goods only while TOWARY_AKTUALIZUJ_DANE is not "1".
            if (IstniejeTowar(t, out var exxid, out var exxkod)
                && Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", defaultValue: "") != "1")
            {
                err = $"towar jest już powiązany z rekordem w {SystemOut} ({exxkod}, {exxid})";
                return false;
            }
            // The null-conditional makes a missing Jednostka fail the same way as an empty unit
            // name.
            if (string.IsNullOrEmpty(t.Jednostka?.Nazwa))
            {
                err = $"brak jednostki miary dla towaru {fulltowar}, uzupełnij jednostkę i ponów eksport!";
                return false;
            }
            if (string.IsNullOrEmpty(t.VAT?.Nazwa))
            {
                err = $"brak stawki VAT dla towaru {fulltowar}, uzupełnij stawkę i ponów eksport!";
                return false;
            }
            return true;
        }
        public override bool IstniejeTowar(Towar t, out int id, out string kod)
        {
            return Optima.IstniejeTowar(t, out id, out kod);
        }
        /// <summary>
        /// Same impeksp fallback as the contractor overload, keyed by Module.Towar.
        /// </summary>
        public bool IstniejeTowar(Towar t, out int id, out string kod, IDictionary<(int, int), (int, string)> impeksp)
        {
            var istnieje = IstniejeTowar(t, out id, out kod);
            if (!istnieje && impeksp.ContainsKey((Module.Towar, t.Id)))
            {
                id = impeksp[(Module.Towar, t.Id)].Item1;
                kod = impeksp[(Module.Towar, t.Id)].Item2;
                istnieje = true;
            }
            return istnieje;
        }
        /// <summary>
        /// Same flow as EksportujKontrahenta: an impeksp shortcut, then load, validate and add. In
        /// one mode the goods fields are first replaced with values packed into kod.
        /// </summary>
        public override int EksportujTowar(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            ekspdetailstatusinfo = "";
            if (impeksp.ContainsKey((Module.Towar, id)))
            {
                exxid = impeksp[(Module.Towar, id)].Item1;
                exxkod = impeksp[(Module.Towar, id)].Item2;
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            }

            var t = DB.GetDbEntity<Towar>(id);
            // In this mode kod must hold three parts joined by the separator: code, name and
            // modifier, as built in EksportujZamowienie. For example,
            // "A1$$$TALVIVO-SEP$$$Blat$$$TALVIVO-SEP$$$dąb" sets Skrotnazwy "A1", Nazwa "Blat" and
            // Modyfikator "dąb". A kod with fewer than three parts makes the indexing throw. The
            // entity is overwritten before validation, so the checks and the export both see the
            // order-line values.
            if (Ekspkonf.GetParam("TALVIVO", "") == "1")
            {
                var czesciKodu = kod.Split(new[] { "$$$TALVIVO-SEP$$$" }, StringSplitOptions.None);
                t.Skrotnazwy = czesciKodu[0];
                kod = czesciKodu[0];
                t.Nazwa = czesciKodu[1];
                t.Modyfikator = czesciKodu[2];
            }

            L?.Info($"  - walidacja '{kod}' ...");

            if (!SprawdzTowar(t, out ekspdetailstatusinfo))
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }
            if (Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", defaultValue: "") != "1"
                && IstniejeTowar(t, out exxid, out exxkod))
            {
                return StatusyEksportu.Ekspdetailstatus.Anulowano;
            }

            L?.Info($"  - eksportowanie '{kod}' ...");

            // impeksp is not passed here; EksportujZamowienie records the returned id and code
            // itself.
            if (Optima.DodajTowar(t, out exxid, out exxkod, out ekspdetailstatusinfo))
            {
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            }
            else
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }
        }
        /// <summary>
        /// An order needs a non-null header and at least one line; a null Pozycje counts the same
        /// as an empty one.
        /// </summary>
        public override bool SprawdzZamowienie(Zamhead z, out string err)
        {
            err = "";
            if (z == null)
            {
                err = "nieokreślone zamówienie!";
                return false;
            }
            if (z.Pozycje == null || z.Pozycje.Length == 0)
            {
                err = "zamówienie nie ma pozycji!";
                return false;
            }
            return true;
        }
        public override bool IstniejeZamowienie(Zamhead z, out int id, out string kod)
        {
            return Optima.IstniejeZamowienie(z, out id, out kod);
        }

        /// <summary>
        /// Loads the order, validates it, and returns Anulowano if it already exists in the target.
        /// It then makes sure the contractor, the recipient and each line's goods exist before
        /// adding the order. Any failure returns Odrzucono with a reason. impeksp entries written
        /// before that failure stay in the shared dictionary.
        /// </summary>
        public override int EksportujZamowienie(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            ekspdetailstatusinfo = "";

            var z = DB.GetDbEntity<Zamhead>(id, varnt: 3);

            // Null-conditional because the order is logged before validation has ruled out null.
            L?.Info($"  - walidacja '{z?.Numerstr}' ...");

            if (!SprawdzZamowienie(z, out ekspdetailstatusinfo))
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }
            if (IstniejeZamowienie(z, out exxid, out exxkod))
            {
                return StatusyEksportu.Ekspdetailstatus.Anulowano;
            }

            // Visits the main contractor, then the recipient; a null recipient is skipped.
            foreach (var kh in new[] { z.Kontrahent, z.Odbiorca })
            {
                if (kh != null)
                {
                    // Looks only in the target. If the contractor was already mapped in impeksp,
                    // EksportujKontrahenta returns that mapping without adding it again.
                    if (!IstniejeKontrahent(kh, out var exx_kh_id, out var exx_kh_kod))
                    {
                        if (Ekspkonf.GetParamAny("", "ZAMHEAD_DODAJ_KONTRAHENTA", "DODAJ_KONTRAHENTA") != "1")
                        {
                            ekspdetailstatusinfo = $"kontrahent o akronimie '{kh.Skrotnazwy}' " +
                                $"nie istnieje (dodaj kontrahenta, aby wyeksportować zamówienie)!";
                            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                        }
                        if (EksportujKontrahenta(kh.Id, kh.Skrotnazwy, out var statusinfo, out exx_kh_id, out exx_kh_kod, impeksp) != StatusyEksportu.Ekspdetailstatus.Wyeksportowano)
                        {
                            ekspdetailstatusinfo = $"nie udało się dodać kontrahenta o akronimie '{kh.Skrotnazwy}': {statusinfo}";
                            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                        }
                        else
                        {
                            if (statusinfo.IsNotEmpty()) L?.Info("  - " + statusinfo);
                        }
                    }
                    // Records both found and newly exported contractors, so later records in the
                    // same run take the impeksp shortcut.
                    impeksp[(Module.Kontrahent, kh.Id)] = (exx_kh_id, exx_kh_kod);
                    // When the recipient is the main contractor, the second pass is skipped. With
                    // no recipient, the comparison with null is false, and the null entry is then
                    // skipped.
                    if (z.Kontrahent.Id == z.Odbiorca?.Id) break;
                }
            }

            foreach (var zd in z.Pozycje)
            {
                if (!IstniejeTowar(zd.Towar, out var exx_twr_id, out var exx_twr_kod))
                {
                    if (Ekspkonf.GetParam("TALVIVO", "") == "1")
                    {
                        zd.Towar.Skrotnazwy = $"{z.Numerstr}/{zd.Lp}";
                        if (IstniejeTowar(zd.Towar, out var _exx_twr_id, out var _exx_twr_kod))
                        {
                            impeksp[(Module.Towar, zd.Towar.Id)] = (_exx_twr_id, _exx_twr_kod);
                            zd.Towar.Skrotnazwy = _exx_twr_kod;
                            continue;
                        }
                    }
                    if (Ekspkonf.GetParamAny("", "ZAMHEAD_DODAJ_TOWAR", "DODAJ_TOWARY") != "1")
                    {
                        ekspdetailstatusinfo = $"towar o kodzie '{zd.Towar.Skrotnazwy}' " +
                            $"nie istnieje (dodaj towar, aby wyeksportować zamówienie)!";
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }

                    // In this mode the code, the line name and the line modifier are packed into
                    // one string, which EksportujTowar splits back apart.
                    var kodTowaru = zd.Towar.Skrotnazwy;
                    if (Ekspkonf.GetParam("TALVIVO", "") == "1")
                    {
                        kodTowaru += $"$$$TALVIVO-SEP$$$" + zd.Nazwa + $"$$$TALVIVO-SEP$$$" + zd.Modyfikator;
                    }

                    if (EksportujTowar(zd.Towar.Id, kodTowaru, out var statusinfo, out exx_twr_id, out exx_twr_kod, impeksp) != StatusyEksportu.Ekspdetailstatus.Wyeksportowano)
                    {
                        ekspdetailstatusinfo = $"nie udało się dodać towaru o kodzie '{zd.Towar.Skrotnazwy}': {statusinfo}";
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }
                    else
                    {
                        if (statusinfo.IsNotEmpty()) L?.Info("  - " + statusinfo);
                    }
                }
                // Rewrites the line's goods code to the target code. DodajZamowienie then sees
                // target codes rather than source codes.
                impeksp[(Module.Towar, zd.Towar.Id)] = (exx_twr_id, exx_twr_kod);
                zd.Towar.Skrotnazwy = exx_twr_kod;
            }

            L?.Info($"  - eksportowanie '{kod}' ...");

            if (Optima.DodajZamowienie(z, out exxid, out exxkod, out ekspdetailstatusinfo, impeksp))
            {
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            }
            else
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }
        }
        /// <summary>
        /// Accepts only a non-null invoice with Idtypu 2, no corrected-invoice link, and Idrodzaj
        /// not above 0. It must also already exist in the target under Numer_str, with the id from
        /// IdOut equal to the target id.
        /// </summary>
        public override bool SprawdzFakture(Fakhead f, out string err)
        {
            err = "";
            if (f == null)
            {
                err = "nieokreślona faktura!";
                return false;
            }
            if (f.Idtypu != 2)
            {
                err = $"pobieranie możliwe jest tylko dla faktur sprzedażowych!";
                return false;
            }
            if (f.Idkorygowanej > 0)
            {
                err = $"pobieranie możliwe jest tylko dla faktur (nie dla korekt)!";
                return false;
            }
            if (f.Idrodzaj > 0)
            {
                err = $"pobieranie możliwe jest tylko dla zwykłych faktur (nie dla zaliczkowych i proform)!";
                return false;
            }

            if (IstniejeFaktura(f, out var exxid))
            {
                // IdOut is evaluated for the configured program type and source version, and its
                // result must match the id the connector found by number.
                if (f.IdOut(Konfimport.Typprogramu, Konfimport.Wersjazrodla) != exxid)
                {
                    err = $"id faktury w MilaFen różni się od id faktury w systemie zewnętrznym!";
                    return false;
                }
            }
            else
            {
                err = $"nie znaleziono dokumentu {f.Numer_str} w systemie FK!";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Looks the invoice up by its number string only; any id of 0 or below counts as not
        /// found.
        /// </summary>
        public override bool IstniejeFaktura(Fakhead f, out int id)
        {
            id = Optima.GetIdFaktury(f.Numer_str);
            return id > 0;
        }
        /// <summary>
        /// Checks the export parameters before loading anything, so incomplete configuration
        /// rejects every invoice without a database read. A successful download is reported with
        /// the Wyeksportowano status.
        /// </summary>
        public override int PobierzFakture(int id, string kod, out string ekspdetailstatusinfo)
        {
            if (!SprawdzParametryEksportu(out ekspdetailstatusinfo))
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }

            L?.Debug($"  - walidacja '{kod}' ...");

            var f = DB.GetDbEntity<Fakhead>(id);

            if (!SprawdzFakture(f, out ekspdetailstatusinfo))
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }

            L?.Debug($"  - pobieranie  '{kod}' ...");

            if (Optima.PobierzFakture(f, out ekspdetailstatusinfo))
            {
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            }
            else
            {
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            }
        }
        /// <summary>
        /// A whitespace-only value counts as unset. The directory must exist when this runs;
        /// nothing creates it.
        /// </summary>
        public bool SprawdzParametryEksportu(out string err)
        {
            err = "";
            var sciezka = Ekspkonf.GetParam("EKSPORT_KATALOG", defaultValue: "");
            if (string.IsNullOrWhiteSpace(sciezka))
            {
                err = "nieokreślony parametr: EKSPORT_KATALOG";
                return false;
            }
            if (!System.IO.Directory.Exists(sciezka))
            {
                err = $"katalog \"{sciezka}\" nie istnieje";
                return false;
            }
            if (string.IsNullOrWhiteSpace(Ekspkonf.GetParam("EKSPORT_IDWYDRUK", defaultValue: "")))
            {
                err = "nieokreślony parametr: EKSPORT_IDWYDRUK";
                return false;
            }
            return true;
        }
    }
}
