/*
 * Plugs ERP XL into the MilaFen export application as its target system, through an ERPXLConnector
 * created by OnGetFKConnector and reached through XL. Contractors and goods are exported the same
 * way: the record is loaded from DB, checked by its Sprawdz method, looked up in XL by its
 * Istnieje method, and only then added through XL. The result is reported as Odrzucono, Anulowano
 * or Wyeksportowano. Order export also makes sure the buyer, the recipient and the goods of every
 * line exist in XL, creating them when Ekspkonf flags allow, before it adds the order. Invoice
 * download checks the export parameters and the invoice's identity in XL, then calls
 * XL.PobierzFakture.
 */
using System;
using ERPXLConnectorLib;
using ZalleVia;
using ZalleVia.DB;
using ZalleVia.Entities;
using JalmeTia;
using MilaFenEksport;

namespace EWXL
{
    public class EWXLApp : MilaFenEksportApp
    {
        /// <summary>
        /// The cast works only while FK holds an ERPXLConnector, which is the type OnGetFKConnector
        /// creates; any other type makes it throw InvalidCastException.
        /// </summary>
        public ERPXLConnector XL { get { return (ERPXLConnector)FK; } }

        public override string SystemOut { get { return "ERP XL"; } }
        /// <summary>
        /// IstniejeTowar compares this value with Impeksp.Idsystemout when it looks for earlier
        /// export records of a goods item.
        /// </summary>
        public override int IdSystemOut { get { return 9; } }

        /// <summary>
        /// Writes the active configuration through L, connection details at Info level and the
        /// per-area parameters at Debug level. A flag prints TAK only when its parameter is exactly
        /// "1". Any other value prints NIE, and so does a missing parameter, because GetParam's
        /// default here is "".
        /// </summary>
        public override void OnLogEkspkonf()
        {
            L?.Info($" - alias ODBC bazy danych {SystemOut}: {Konfimport.Serwer} {Konfimport.Sciezka}");
            L?.Info($" - ścieżka do {SystemOut}: {Ekspkonf.Sciezka}");
            L?.Info($" - nazwa bazy: {Ekspkonf.Serwer}");
            L?.Info($" - login do aplikacji: {Ekspkonf.Login}");
            L?.Debug($" - Kontrahenci:");
            L?.Debug($"  - grupa kontrahenta: {Ekspkonf.GetParam("KONTRAHENT_GRUPASCIEZKA", "")}");
            L?.Debug($" - Towary:");
            L?.Debug($"  - grupa towaru: {Ekspkonf.GetParam("TOWARY_GRUPASCIEZKA", "")}");
            L?.Debug($" - Zamówienia:");
            L?.Debug($"  - seria zamówień: {Ekspkonf.GetParam("ZAMHEAD_SERIA", "")}");
            L?.Debug($"  - ignoruj stan zamówienia: {(Ekspkonf.GetParam("ZAMHEAD_IGNORUJ_STAN_MILAFEN", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - dodaj kontrahenta: {(Ekspkonf.GetParam("ZAMHEAD_DODAJ_KONTRAHENTA", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - dodaj towar: {(Ekspkonf.GetParam("ZAMHEAD_DODAJ_TOWAR", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - pole Dokument obcy (ZS) - zawartość: {Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZS", "")}");
            L?.Debug($"  - pole Dokument obcy (ZS) - prefiks: {Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZS_PREFIX", "")}");
            L?.Debug($"  - pole Dokument obcy (ZS) - sufiks: {Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZS_SUFIX", "")}");
            L?.Debug($"  - pole Dokument obcy (ZZ) - zawartość: {Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZZ", "")}");
            L?.Debug($"  - pole Dokument obcy (ZZ) - prefiks: {Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZZ_PREFIX", "")}");
            L?.Debug($"  - pole Dokument obcy (ZZ) - sufiks: {Ekspkonf.GetParam("ZAMHEAD_DOKUMENTOBCY_ZZ_SUFIX", "")}");
            L?.Debug($"  - pole Opis - wstawiaj numer obcy: {(Ekspkonf.GetParam("ZAMHEAD_OPIS_NUMEROBCY", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - pole Opis - prefiks numeru obcego: {Ekspkonf.GetParam("ZAMHEAD_OPIS_NUMEROBCY_PREFIX", "")}");
            L?.Debug($"  - pole Opis - wstawiaj uwagi: {(Ekspkonf.GetParam("ZAMHEAD_OPIS_UWAGI", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - pole Opis - prefiks uwag: {Ekspkonf.GetParam("ZAMHEAD_OPIS_UWAGI_PREFIX", "")}");
            L?.Debug($"  - pole Opis - wstawiaj opis: {(Ekspkonf.GetParam("ZAMHEAD_OPIS_OPIS", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - pole Opis - prefiks opisu: {Ekspkonf.GetParam("ZAMHEAD_OPIS_OPIS_PREFIX", "")}");
            L?.Debug($"  - pole Cecha - ustaw jako kategoria: {(Ekspkonf.GetParam("ZAMHEAD_CECHA_KATEGORIA", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - pole Forma transportu - eksportuj: {(Ekspkonf.GetParam("ZAMHEAD_SPOSOBDOSTAWY", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - lista ID kategorii dla ZZ: {Ekspkonf.GetParam("ZAMHEAD_ZZ_IDKATEGORII", "")}");
            L?.Debug($"  - pozostaw ZS/ZZ w buforze: {(Ekspkonf.GetParam("ZAMHEAD_BUFOR", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($" - Dokument FS do ZS:");
            L?.Debug($"  - utwórz fakturę do zamówienia: {(Ekspkonf.GetParam("FAKHEAD_DO_ZS", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - data sprzedaży z terminu realizacji: {(Ekspkonf.GetParam("FAKHEAD_DO_ZS_DATASPRZEDAZY_TERMINREALIZACJI", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - kopiuj opis zamówienia na fakturę: {(Ekspkonf.GetParam("FAKHEAD_DO_ZS_KOPIUJ_OPIS", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($"  - pozostaw FS w buforze: {(Ekspkonf.GetParam("FAKHEAD_DO_ZS_BUFOR", "").Equals("1") ? "TAK" : "NIE")}");
            L?.Debug($" - Eksport dokumentów:");
            L?.Debug($"  - katalog: {Ekspkonf.GetParam("EKSPORT_KATALOG", "")}");
            L?.Debug($"  - źródło: {Ekspkonf.GetParam("EKSPORT_IDZRODLO", "")}");
            L?.Debug($"  - format: {Ekspkonf.GetParam("EKSPORT_IDFORMAT", "")}");
            L?.Debug($"  - wydruk: {Ekspkonf.GetParam("EKSPORT_IDWYDRUK", "")}");
            L?.Info("");
        }

        /// <summary>
        /// The connector gets the same Ekspkonf, Konfimport and L as the application, so its
        /// lookups and inserts follow the configuration logged above. It is returned as
        /// FKConnector, and XL casts it back.
        /// </summary>
        protected override FKConnector OnGetFKConnector()
        {
            var fk = new ERPXLConnector();
            fk.Ekspkonf = Ekspkonf;
            fk.Konfimport = Konfimport;
            fk.L = L;
            return fk;
        }

        /// <summary>
        /// The only rule is that the contractor is not null. On success err stays "", so callers
        /// that pass this message on report an empty status text.
        /// </summary>
        public override bool SprawdzKontrahenta(Kontrahent? k, out string err)
        {
            err = "";
            if (k == null)
            {
                err = "nieokreślony kontrahent!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The contractor is looked up first by Skrotnazwy. If that finds nothing (id &lt;= 0), the
        /// NIP is tried, but only when Prostynip is non-empty and XL.WlaczonaBlokadaNIP() is true.
        /// A NIP whose first character is not a digit goes through Delete(0, 2) and Trim before
        /// that lookup; one that starts with a digit is used as is. On a match kod is the akronim
        /// from XL. Otherwise kod is "", the method returns false, and id keeps the failed lookup's
        /// value.
        /// </summary>
        public override bool IstniejeKontrahent(Kontrahent k, out int id, out string kod)
        {
            id = XL.GetIdKontrahenta(k.Skrotnazwy);
            if (id <= 0)
            {
                var prostynip = k.Prostynip;
                if (prostynip.Length > 0 && XL.WlaczonaBlokadaNIP())
                {
                    if (!char.IsDigit(prostynip[0]))
                        prostynip = prostynip.Delete(0, 2).Trim();
                    id = XL.GetIdKontrahentaWgNIP(prostynip);
                }
            }
            if (id > 0)
            {
                kod = XL.GetAkronimKontrahenta(id);
                return true;
            }            
            kod = "";
            return false;            
        }

        public override int EksportujKontrahenta(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            L?.Debug($"  - walidacja '{kod}' ...");
            // Validation runs before the existence check because IstniejeKontrahent dereferences k
            // without a null check.
            var k = DB.GetDbEntity<Kontrahent>(id, 1);
            if (!SprawdzKontrahenta(k, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            // A contractor that already exists is not an error: the result is Anulowano, exxid and
            // exxkod carry the existing XL record, and the status text stays "" from the
            // successful validation.
            if (IstniejeKontrahent(k, out exxid, out exxkod))
                return StatusyEksportu.Ekspdetailstatus.Anulowano;
            L?.Debug($"  - eksportowanie '{kod}' ...");
            // The text DodajKontrahenta places in ekspdetailstatusinfo is returned to the caller
            // unchanged, whichever way the call ends.
            if (XL.DodajKontrahenta(k, out exxid, out exxkod, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
        }

        /// <summary>
        /// The checks run in order: the goods item must not be null, its unit name must not be
        /// empty, and that unit must exist in XL. The empty-name test comes first so XL is never
        /// asked about a blank unit. The first failure sets err and returns false.
        /// </summary>
        public override bool SprawdzTowar(Towar? t, out string err)
        {
            err = "";
            if (t == null)
            {
                err = "nieokreślony towar!";
                return false;
            }
            if (string.IsNullOrEmpty(t.Jednostka?.Nazwa))
            {
                err = $"brak jednostki miary dla towaru '{t.Skrotnazwy}', uzupełnij jednostkę i ponów eksport!";
                return false;
            }
            else
            {
                if (!XL.IstniejeJednostkaMiary(t.Jednostka?.Nazwa))
                {
                    err = $"nieprawidłowa jednostka miary '{t.Jednostka?.Nazwa}' dla towaru '{t.Skrotnazwy}', załóż jednostkę w {SystemOut} i ponów eksport!";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The goods item is looked up first by Skrotnazwy. If that fails and Impeksp has entries,
        /// the first entry whose Idsystemout equals IdSystemOut and whose Wersjazrodla equals
        /// Ekspkonf's is used. Its Idout is converted with ToIntDef(-1), and -1 is used when no
        /// entry matches. For example, if Skrotnazwy is unknown and a matching entry has Idout
        /// "123", id becomes 123 and kod comes from XL.GetKodTowaru(123).
        /// </summary>
        public override bool IstniejeTowar(Towar t, out int id, out string kod)
        {
            id = XL.GetIdTowaru(t.Skrotnazwy);
            if (id <= 0 && t.Impeksp != null && t.Impeksp.Length > 0)
            {
                var imp = Array.Find(t.Impeksp, i => i.Idsystemout == IdSystemOut && i.Wersjazrodla == Ekspkonf.Wersjazrodla);
                id = imp?.Idout.ToIntDef(-1) ?? -1;
            }
            if (id > 0)
            {
                kod = XL.GetKodTowaru(id);
                return true;
            }
            kod = "";
            return false;
        }

        /// <summary>
        /// Follows the same steps and returns the same statuses as EksportujKontrahenta, using the
        /// goods variants of the check, lookup and insert.
        /// </summary>
        public override int EksportujTowar(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            L?.Debug($"  - walidacja '{kod}' ...");
            var t = DB.GetDbEntity<Towar>(id, 1);
            if (!SprawdzTowar(t, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            if (IstniejeTowar(t, out exxid, out exxkod))
                return StatusyEksportu.Ekspdetailstatus.Anulowano;
            L?.Debug($"  - eksportowanie  '{kod}' ...");
            if (XL.DodajTowar(t, out exxid, out exxkod, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
        }

        /// <summary>
        /// Validation stops at the first failure, in this order: order not null, buyer, recipient,
        /// at least one line, then for each line its goods item and its unit. The unit of each line
        /// is checked in XL on top of the goods item's own unit, so a line in a different unit is
        /// rejected if that unit is missing.
        /// </summary>
        public override bool SprawdzZamowienie(Zamhead? z, out string err)
        {
            err = "";
            if (z == null)
            {
                err = "nieokreślone zamówienie!";
                return false;
            }
            // kontrahent
            if (!SprawdzKontrahenta(z.Kontrahent, out err))
                return false;
            // odbiorca
            if (z.Kontrahent.Id != z.Odbiorca.Id)
            {
                // The recipient is validated separately only when its Id differs from the buyer's;
                // when it is the same contractor it was already checked.
                if (!SprawdzKontrahenta(z.Odbiorca, out err))
                    return false;
            }
            // pozycje
            if (z.Pozycje == null || z.Pozycje.Length == 0)
            {
                err = "zamówienie nie ma pozycji!";
                return false;
            }
            foreach (var pozycja in z.Pozycje)
            {
                // towar
                if (!SprawdzTowar(pozycja.Towar, out err))
                    return false;
                // jednostka
                if (!XL.IstniejeJednostkaMiary(pozycja.Jednostka?.Nazwa))
                {
                    err = $"nieprawidłowa jednostka miary '{pozycja.Jednostka?.Nazwa}' dla pozycji o Lp={pozycja.Lp}, załóż jednostkę w {SystemOut} i ponów eksport!";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// This override always reports that the order does not exist, so EksportujZamowienie never
        /// returns Anulowano for an order and goes on to add it.
        /// </summary>
        public override bool IstniejeZamowienie(Zamhead z, out int id, out string kod)
        {
            id = -1;
            kod = "";
            return false;
        }

        /// <summary>
        /// After validation, the buyer, the recipient and each line's goods item must exist in XL.
        /// Each missing one is created only when its ZAMHEAD_DODAJ_KONTRAHENTA or
        /// ZAMHEAD_DODAJ_TOWAR parameter is "1"; otherwise the order is rejected. Only after all of
        /// them pass is DodajZamowienie called, so a rejection never leaves a partly added order,
        /// although contractors or goods created before the failure stay in XL.
        /// </summary>
        public override int EksportujZamowienie(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxkod = "";
            exxid = -1;
            ekspdetailstatusinfo = "";
            var z = DB.GetDbEntity<Zamhead>(id, 3);
            if (!SprawdzZamowienie(z, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            if (IstniejeZamowienie(z, out exxid, out exxkod))
                return StatusyEksportu.Ekspdetailstatus.Anulowano;
            // kontrahent
            if (!IstniejeKontrahent(z.Kontrahent, out var dodanyId, out var dodanyKod))
            {
                if (Ekspkonf.GetParam("ZAMHEAD_DODAJ_KONTRAHENTA", "") == "1")
                {
                    if (!XL.DodajKontrahenta(z.Kontrahent, out dodanyId, out dodanyKod, out ekspdetailstatusinfo))
                    {
                        // The += appends this explanation to whatever DodajKontrahenta wrote, so
                        // the caller gets both the connector's reason and the context.
                        ekspdetailstatusinfo += $"Kontrahent o akronimie '{z.Kontrahent.Skrotnazwy}' nie istnieje i nie udało się go dodać (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!";
                        L?.Debug(ekspdetailstatusinfo);
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }
                }
                else
                {
                    ekspdetailstatusinfo += $"Kontrahent o akronimie '{z.Kontrahent.Skrotnazwy}' nie istnieje (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!";
                    L?.Debug(ekspdetailstatusinfo);
                    return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                }
            }
            // odbiorca
            if (!IstniejeKontrahent(z.Odbiorca, out dodanyId, out dodanyKod))
            {
                if (Ekspkonf.GetParam("ZAMHEAD_DODAJ_KONTRAHENTA", "") == "1")
                {
                    if (!XL.DodajKontrahenta(z.Odbiorca, out dodanyId, out dodanyKod, out ekspdetailstatusinfo))
                    {
                        ekspdetailstatusinfo += $"Kontrahent o akronimie '{z.Odbiorca.Skrotnazwy}' nie istnieje i nie udało się go dodać (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!";
                        L?.Debug(ekspdetailstatusinfo);
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }
                }
                else
                {
                    ekspdetailstatusinfo += $"Kontrahent o akronimie '{z.Odbiorca.Skrotnazwy}' nie istnieje (dodaj kontrahenta aby wyeksportować ofertę / zamówienie)!";
                    L?.Debug(ekspdetailstatusinfo);
                    return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                }
            }
            // towary
            foreach (var pozycja in z.Pozycje)
            {
                string? kodTowaru;
                if (!IstniejeTowar(pozycja.Towar, out var towarId, out kodTowaru))
                {
                    if (Ekspkonf.GetParam("ZAMHEAD_DODAJ_TOWAR", "") == "1")
                    {
                        if (!XL.DodajTowar(pozycja.Towar, out towarId, out dodanyKod, out ekspdetailstatusinfo))
                        {
                            ekspdetailstatusinfo += $"Towar o kodzie '{pozycja.Towar.Skrotnazwy}' nie istnieje i nie udało się go dodać (dodaj towar aby wyeksportować ofertę / zamówienie)!";
                            L?.Debug(ekspdetailstatusinfo);
                            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                        }
                    }
                    else
                    {
                        ekspdetailstatusinfo += $"Towar o kodzie '{pozycja.Towar.Skrotnazwy}' nie istnieje (dodaj towar aby wyeksportować ofertę / zamówienie)!";
                        L?.Debug(ekspdetailstatusinfo);
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }
                }
                else
                    pozycja.Towar.Skrotnazwy = kodTowaru;
            }
            L?.Debug($"  - eksportowanie  '{kod}' ...");
            if (XL.DodajZamowienie(z, out exxid, out exxkod, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
        }

        /// <summary>
        /// Only a plain sales invoice passes: Idtypu must be 2, and Idkorygowanej and Idrodzaj must
        /// both be 0 or less. The invoice must also be found in XL by its number, and its stored
        /// IdOut for Konfimport's Typprogramu and Wersjazrodla must equal the XL id. For example,
        /// if XL returns 500 for the number, a stored IdOut of 500 passes and 501 is rejected.
        /// </summary>
        public override bool SprawdzFakture(ZalleVia.Entities.Fakhead? f, out string err)
        {
            err = "";
            if (f == null)
            {
                err = "nieokreślona faktura!";
                return false;
            }
            if (f.Idtypu != 2)  // tylko sprzedaż
            {
                err = "pobieranie możliwe jest tylko dla faktur sprzedażowych!";
                return false;
            }
            if (f.Idkorygowanej > 0)    // nie korekta
            {
                err = "pobieranie możliwe jest tylko dla faktur (nie dla korekt)!";
                return false;
            }
            if (f.Idrodzaj > 0)    // nie zaliczkowe, proformy itp.
            {
                err = "pobieranie możliwe jest tylko dla zwykłych faktur (nie dla zaliczkowych i proform)!";
                return false;
            }
            // sprawdzam czy istnieje w FK
            if (IstniejeFaktura(f, out var fakid))
            {
                if (f.IdOut(Konfimport.Typprogramu, Konfimport.Wersjazrodla) != fakid)
                {
                    err = "id faktury w MilaFen różni się od id faktury w systemie zewnętrznym!";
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
        /// The invoice is looked up in XL only by Numer_str; any id above 0 counts as found.
        /// </summary>
        public override bool IstniejeFaktura(Fakhead f, out int id)
        {
            id = XL.GetIdFaktury(f.Numer_str);
            return id > 0;
        }

        public override int PobierzFakture(int id, string kod, out string ekspdetailstatusinfo)
        {
            // The export parameters are checked before the invoice is loaded, so wrong settings
            // reject every invoice without touching DB or XL.
            if (!SprawdzParametryEksportu(out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            L?.Debug($"  - walidacja '{kod}' ...");
            var f = DB.GetDbEntity<ZalleVia.Entities.Fakhead>(id, 1);
            if (!SprawdzFakture(f, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
            L?.Debug($"  - pobieranie  '{kod}' ...");
            // A successful download reports Wyeksportowano, the same status that export uses.
            if (XL.PobierzFakture(f, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
        }

        /// <summary>
        /// Checks the four EKSPORT_ parameters in a fixed order and returns at the first problem. A
        /// value made only of whitespace counts as missing. For EKSPORT_KATALOG, Path.Exists is
        /// true for an existing file as well as an existing directory.
        /// </summary>
        public bool SprawdzParametryEksportu(out string err)
        {
            err = "";
            // sprawdzenie ekspkonf, parametrów eksportu
            // katalog
            var katalog = Ekspkonf.GetParam("EKSPORT_KATALOG", "");
            if (string.IsNullOrWhiteSpace(katalog))
            {
                err = $"nieokreślony parametr: EKSPORT_KATALOG";
                return false;
            }
            if (!System.IO.Path.Exists(katalog))
            {
                err = $"katalog \"{katalog}\" nie istnieje";
                return false;
            }
            // źródło
            if (string.IsNullOrWhiteSpace(Ekspkonf.GetParam("EKSPORT_IDZRODLO", "")))
            {
                err = $"nieokreślony parametr: EKSPORT_IDZRODLO";
                return false;
            }
            // format
            if (string.IsNullOrWhiteSpace(Ekspkonf.GetParam("EKSPORT_IDFORMAT", "")))
            {
                err = $"nieokreślony parametr: EKSPORT_IDFORMAT";
                return false;
            }
            // wydruk
            if (string.IsNullOrWhiteSpace(Ekspkonf.GetParam("EKSPORT_IDWYDRUK", "")))
            {
                err = $"nieokreślony parametr: EKSPORT_IDWYDRUK";
                return false;
            }
            return true;
        }
    }
}
