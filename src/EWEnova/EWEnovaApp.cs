/*
 * Exports contractors, products with their kit components, and orders from the local database to
 * an external system through an EnovaConnector, and pulls invoices back from it. Each Eksportuj
 * method loads the entity, validates its data with a Sprawdz method and its link with a
 * SprawdzPowiazanie method, and only then asks the connector to add or update it. The methods
 * return a status from StatusyEksportu.Ekspdetailstatus plus a message, and share the impeksp
 * dictionary as a cache of records already exported in the run. Order export depends on contractor
 * and product export, and product export calls itself for kit components.
 */
using EnovaConnectorLib;
using ZalleVia.Entities;
using ZalleVia.DB;
using ZalleVia.Interfaces;
using ZalleVia;
using MilaFenEksport;
using MilaFenEksportDb = MilaFenEksport.MilaFenEksportDb;
using Module = ZalleVia.Entities.Module;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace EWEnova
{
    /// <summary>
    /// Binds the shared export workflow to one external system: it names the system, builds its
    /// connector and answers the base class's validation and export calls.
    /// </summary>
    public class EWEnovaApp : MilaFenEksportApp
    {
        /// <summary>
        /// Casts the base class's FK connector, so the cast only works while FK is the
        /// EnovaConnector built in OnGetFKConnector; any other FKConnector type throws
        /// InvalidCastException on first use.
        /// </summary>
        public EnovaConnector Enova => (EnovaConnector)FK;

        /// <summary>
        /// Shown in log lines and in every rejection message that names the external system.
        /// </summary>
        public override string SystemOut => "enova365";

        /// <summary>
        /// Selects which links a record's Idout returns, and is passed as IDSYSTEMOUT to the
        /// InnyImpEksp query, so links to other systems are ignored.
        /// </summary>
        public override int IdSystemOut => 11;

        /// <summary>
        /// Logs the export configuration and then loads the additional USER fields that the
        /// configuration refers to; Debug lines show the raw parameter values.
        /// </summary>
        public override void OnLogEkspkonf()
        {
            L?.Info($" - alias ODBC bazy danych {SystemOut}: {Konfimport.Serwer} {Konfimport.Sciezka}".Trim());
            L?.Info(" - nazwa firmy: " + Ekspkonf.Serwer);
            L?.Info(" - login do aplikacji: " + Ekspkonf.Login);
            L?.Info(" - katalog aplikacji: " + Ekspkonf.Sciezka);
            L?.Debug($" - wersja EWEnova: '{Assembly.GetEntryAssembly()?.GetName().Version}'");
            // FileVersionInfo.GetVersionInfo throws FileNotFoundException when the DLL is not in
            // the configured application directory, so a wrong Sciezka makes this logging fail.
            L?.Debug(" - wersja enova365: '" + FileVersionInfo.GetVersionInfo(Path.Combine(Ekspkonf.Sciezka, "Soneta.Start.dll")).FileVersion + "'");

            // For every flag printed as TAK or NIE, only the exact string "1" counts as TAK;
            // "TAK", "true" or " 1" all show NIE, matching how the export methods read the same
            // flags.
            L?.Debug(" - eksportuj usunięte rekordy: " + (Ekspkonf.GetParam("EKSPORTUJ_USUNIETE_REKORDY", "").Equals("1") ? "TAK" : "NIE"));

            L?.Debug(" - Kontrahenci:");
            L?.Debug("  - max. długość skrótu: " + Ekspkonf.GetParam("KONTRAHENT_SKROT_MAX_DLUGOSC", ""));
            L?.Debug("  - aktualizuj dane: " + (Ekspkonf.GetParam("KONTRAHENT_AKTUALIZUJ_DANE", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - blokuj archiwalne lub usunięte: " + (Ekspkonf.GetParam("KONTRAHENT_BLOKADA_ARC_LUB_USUNIETY", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - eksportowanie adresu www: " + (Ekspkonf.GetParam("KONTRAHENT_EKSPORTUJ_WWW", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - efaktura: " + Ekspkonf.GetParam("KONTRAHENT_EFAKTURA", ""));
            L?.Debug("  - podatnik vat: " + Ekspkonf.GetParam("KONTRAHENT_PODATNIK_VAT", ""));
            L?.Debug("  - forma prawna: " + Ekspkonf.GetParam("KONTRAHENT_FORMA_PRAWNA", ""));
            L?.Debug("  - vat liczony od: " + Ekspkonf.GetParam("KONTRAHENT_VAT_LICZONY_OD", ""));
            L?.Debug("  - rodzaj vat dla sprzedaży: " + Ekspkonf.GetParam("KONTRAHENT_RODZAJ_VAT_DLA_SPRZEDAZY", ""));
            L?.Debug("  - rodzaj vat dla zakupu: " + Ekspkonf.GetParam("KONTRAHENT_RODZAJ_VAT_DLA_ZAKUPU", ""));

            L?.Debug(" - Towary:");
            L?.Debug("  - aktualizuj dane: " + (Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - wyłącz łączenie skrótem: " + (Ekspkonf.GetParam("TOWARY_WYLACZ_LACZENIE_SKROTEM", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - aktualizuj kompletacje: " + (Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_KOMPLETACJE", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - kompletacja magazyn: " + Ekspkonf.GetParam("TOWARY_KOMPLETACJA_MAGAZYN", ""));
            L?.Debug("  - zawartość opisu: " + Ekspkonf.GetParam("TOWARY_OPIS", ""));
            L?.Debug("  - blokuj archiwalne: " + (Ekspkonf.GetParam("TOWARY_BLOKADA_ARC", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - kod CN: " + Ekspkonf.GetParam("TOWARY_CN", ""));
            L?.Debug("  - dodaj kod CN: " + (Ekspkonf.GetParam("TOWARY_CN_DODAWAJ", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - kraj pochodzenia: " + Ekspkonf.GetParam("TOWARY_KRAJ_POCHODZENIA", ""));

            L?.Debug(" - Zamówienia:");
            L?.Debug("  - id kategorii ZD: " + Ekspkonf.GetParam("ZAMHEAD_ZZ_IDKATEGORII", ""));
            L?.Debug("  - symbol ZD: " + Ekspkonf.GetParam("ZAMHEAD_ZZ_SYMBOL", ""));
            L?.Debug("  - symbol ZO: " + Ekspkonf.GetParam("ZAMHEAD_ZS_SYMBOL", ""));
            L?.Debug("  - dodaj kontrahenta: " + (Ekspkonf.GetParam("ZAMHEAD_DODAJ_KONTRAHENTA", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - dodaj towar: " + (Ekspkonf.GetParam("ZAMHEAD_DODAJ_TOWAR", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - pozostaw w buforze: " + (Ekspkonf.GetParam("ZAMHEAD_BUFOR", "").Equals("1") ? "TAK" : "NIE"));
            L?.Debug("  - pracownik: " + Ekspkonf.GetParam("ZAMHEAD_PRACOWNIK", ""));
            // Unlike the other parameters, this one is logged with the default MODYFIKATOR when it
            // is not set.
            L?.Debug("  - opis pozycji: " + Ekspkonf.GetParam("ZAMHEAD_POZYCJA_OPIS", "MODYFIKATOR"));

            L?.Debug(" - Eksport dokumentów:");
            L?.Debug("  - katalog: " + Ekspkonf.GetParam("EKSPORT_KATALOG", ""));

            // Collects a comma-separated list of quoted field names, e.g. two keys set to "user_a"
            // and "User_B" give 'USER_A', 'USER_B'.
            string polaDoWczytania = "";
            // Each group checks ten numbered keys, suffixes _0 through _9; a key with a higher
            // suffix is never read.
            for (int p = 0; p < 10; p++)
                DodajPoleDoWczytania(ref polaDoWczytania, "KONTRAHENT_CECHY_MILAFEN" + $"_{p}");

            for (int p = 0; p < 10; p++)
                DodajPoleDoWczytania(ref polaDoWczytania, "TOWARY_CECHY_MILAFEN" + $"_{p}");

            for (int p = 0; p < 10; p++)
                DodajPoleDoWczytania(ref polaDoWczytania, "ZAMHEAD_CECHY_MILAFEN" + $"_{p}");

            DodajPoleDoWczytania(ref polaDoWczytania, "KONTRAHENT_EFAKTURA");
            DodajPoleDoWczytania(ref polaDoWczytania, "KONTRAHENT_PODATNIK_VAT");
            DodajPoleDoWczytania(ref polaDoWczytania, "KONTRAHENT_FORMA_PRAWNA");
            DodajPoleDoWczytania(ref polaDoWczytania, "KONTRAHENT_VAT_LICZONY_OD");
            DodajPoleDoWczytania(ref polaDoWczytania, "KONTRAHENT_RODZAJ_VAT_DLA_SPRZEDAZY");
            DodajPoleDoWczytania(ref polaDoWczytania, "KONTRAHENT_RODZAJ_VAT_DLA_ZAKUPU");
            DodajPoleDoWczytania(ref polaDoWczytania, "TOWARY_CN");
            DodajPoleDoWczytania(ref polaDoWczytania, "TOWARY_KRAJ_POCHODZENIA");
            DodajPoleDoWczytania(ref polaDoWczytania, "ZAMHEAD_OPIS_USER");

            L?.Debug(" - Wczytywane pola dodatkowe: " + polaDoWczytania);

            // The extra fields are loaded only when at least one configured value qualified; an
            // empty list makes no call.
            if (polaDoWczytania.IsNotEmpty())
                GDB.WczytajPolaDodatkowe(("POLA", polaDoWczytania));

            L?.Info("");
        }

        /// <summary>
        /// Appends the value of one configuration key to the list passed by ref, so calls made one
        /// after another build a single string.
        /// </summary>
        private void DodajPoleDoWczytania(ref string polaDoWczytania, string poleDoWczytania)
        {
            // The value is upper-cased before both the check and the append, so "user_x" and
            // "USER_X" give the same entry.
            string pole = Ekspkonf.GetParam(poleDoWczytania, "").ToUpper();
            // Values that do not start with USER, such as names of built-in fields, are skipped
            // without a message.
            if (pole.IsNotEmpty() && pole.StartsWith("USER"))
            {
                // A separator goes in only when the list already holds something, so the first
                // entry has no leading comma.
                if (polaDoWczytania.IsNotEmpty())
                    polaDoWczytania += ", ";
                polaDoWczytania += "'" + pole + "'";
            }
        }

        /// <summary>
        /// The connector gets the same configuration, logger and database as this app, so its
        /// lookups use the same settings as the checks here.
        /// </summary>
        protected override FKConnector OnGetFKConnector() => new EnovaConnector()
        {
            Ekspkonf = Ekspkonf,
            Konfimport = Konfimport,
            L = L,
            DB = DB
        };

        /// <summary>
        /// Checks a contractor in a fixed order and stops at the first failure, putting the reason
        /// in err; an empty err with true means it may be exported.
        /// </summary>
        public override bool SprawdzKontrahenta(Kontrahent k, out string err)
        {
            err = "";

            if (k == null)
            {
                err = $"nieokreślony kontrahent!";
                return false;
            }

            // A deleted contractor (Usuniety 1) passes only when EKSPORTUJ_USUNIETE_REKORDY is
            // "1".
            if (k.Usuniety == 1 && Ekspkonf.GetParam("EKSPORTUJ_USUNIETE_REKORDY", "") != "1")
            {
                err = "kontrahent został usunięty w MilaFen!";
                return false;
            }

            // A contractor the connector already finds is rejected unless
            // KONTRAHENT_AKTUALIZUJ_DANE is "1", in which case it is sent again as an update.
            if (IstniejeKontrahent(k, out int ido, out string kodo) && Ekspkonf.GetParam("KONTRAHENT_AKTUALIZUJ_DANE", "") != "1")
            {
                err = $"kontrahent jest już powiązany z rekordem w {SystemOut} ({kodo}, {ido})";
                return false;
            }

            if (Ekspkonf.GetParam("KONTRAHENT_SKROT_MAX_DLUGOSC", "") != "")
            {
                // A limit that is not a number fails TryParse and the length check is skipped.
                // Example: a limit of 10 and a 12-character Skrotnazwy is rejected, while 10
                // characters pass.
                if (int.TryParse(Ekspkonf.GetParam("KONTRAHENT_SKROT_MAX_DLUGOSC", ""), out int dl) && k.Skrotnazwy.Length > dl)
                {
                    err = $"skrót nazwy w MilaFen przekracza dozwoloną długość!";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks that the contractor maps to at most one external record and that no other local
        /// contractor already claims that record. k must not be null; callers run
        /// SprawdzKontrahenta first.
        /// </summary>
        public bool SprawdzPowiazanieKontrahenta(Kontrahent k, out string err)
        {
            err = "";
            int idOut = -1;

            // Links stored on the contractor for this system and source version; with none, idOut
            // stays -1.
            int[] powiązania = k.Idout(IdSystemOut, Konfimport.Wersjazrodla);

            if (powiązania.Length == 1)
                idOut = powiązania[0];

            if (powiązania.Length > 1)
            {
                err = "jest więcej niż jedno aktywne powiązanie z tą wersją źródła i systemem zewnętrznym " + SystemOut + "!";
                return false;
            }

            // With no stored link, the external record is looked up by Skrotnazwy, so a contractor
            // with the same short name there is treated as its match.
            if (idOut <= 0)
                idOut = Enova.GetIdKontrahenta(k.Skrotnazwy);

            if (idOut > 0)
            {
                // Asks the local database for another contractor (IDLICZ differs) already linked
                // to the same external id; -1 comes back when there is none.
                int idLocalDb = DB.GetScalar(MilaFenEksportDb.SQL.InnyImpEksp, -1,
                            DB.P("IDOUT", idOut.ToString()),
                            DB.P("IDLICZ", k.Id),
                            DB.P("IDTABELI", Module.Kontrahent),
                            DB.P("IDSYSTEMOUT", IdSystemOut),
                            DB.P("WERSJAZRODLA", Konfimport.Wersjazrodla));

                if (idLocalDb > 0)
                {
                    err = $"w MilaFen istnieje już inny kontrahent (milafen://25/{idLocalDb}) powiązany z kontrahentem znalezionym w {SystemOut}";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks existence only through the connector; the overload below also consults the run's
        /// cache.
        /// </summary>
        public override bool IstniejeKontrahent(Kontrahent k, out int id, out string kod)
        {
            return Enova.IstniejeKontrahent(k, out id, out kod);
        }

        /// <summary>
        /// Falls back to impeksp when the connector finds nothing, so a contractor exported earlier
        /// in this run counts as existing and gets the id and code recorded then.
        /// </summary>
        public bool IstniejeKontrahent(Kontrahent k, out int id, out string kod, IDictionary<(int, int), (int, string)> impeksp)
        {
            var result = IstniejeKontrahent(k, out id, out kod);

            if (!result && impeksp.ContainsKey((Module.Kontrahent, k.Id)))
            {
                result = true;
                id = impeksp[(Module.Kontrahent, k.Id)].Item1;
                kod = impeksp[(Module.Kontrahent, k.Id)].Item2;
            }

            return result;

        }

        /// <summary>
        /// Returns a status code and sets exxid and exxkod to the external id and code; on
        /// rejection exxid stays -1 unless a lookup filled it.
        /// </summary>
        public override int EksportujKontrahenta(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            ekspdetailstatusinfo = "";

            // A contractor already exported in this run returns Wyeksportowano from the cache
            // without loading it from the database or calling the connector again.
            if (impeksp.ContainsKey((Module.Kontrahent, id)))
            {
                exxid = impeksp[(Module.Kontrahent, id)].Item1;
                exxkod = impeksp[(Module.Kontrahent, id)].Item2;
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            }

            // Only records with status Normalny are loaded; any other status reaches
            // SprawdzKontrahenta as null and is rejected there.
            var k = DB.GetDbEntity<Kontrahent>(id, StatusyEksportu.StatusObiektu.Normalny);

            L?.Info("  - walidacja '" + kod + "' ...");
            if (!SprawdzKontrahenta(k, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;

            if (!SprawdzPowiazanieKontrahenta(k, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;

            // When updating is off and the contractor exists, the existing external id and code
            // are returned with Anulowano instead of adding a duplicate.
            if (Ekspkonf.GetParam("KONTRAHENT_AKTUALIZUJ_DANE", "") != "1" && IstniejeKontrahent(k, out exxid, out exxkod))
                return StatusyEksportu.Ekspdetailstatus.Anulowano;

            L?.Info("  - eksportowanie '" + kod + "' ...");
            // DodajKontrahenta fills the external id, code and a message; a false result gives
            // Odrzucono with that message.
            if (Enova.DodajKontrahenta(k, out exxid, out exxkod, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;

            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
        }

        /// <summary>
        /// Validates a product in order and stops at the first failure: null, deleted, already
        /// linked, missing unit or VAT name, unit or VAT rate unknown to the external system, then
        /// kit rules.
        /// </summary>
        public override bool SprawdzTowar(Towar t, out string err)
        {
            err = "";

            if (t == null)
            {
                err = $"nieokreślony towar!";
                return false;
            }

            // Short name plus local link, reused in several messages so the user can find the
            // product.
            string fulltowar = $"'{t.Skrotnazwy}' milafen://42/{t.Id}";

            if (t.Usuniety == 1 && Ekspkonf.GetParam("EKSPORTUJ_USUNIETE_REKORDY", "") != "1")
            {
                err = "towar został usunięty w MilaFen!";
                return false;
            }

            if (IstniejeTowar(t, out int ido, out string kodo) && Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", "") != "1")
            {
                err = $"towar jest już powiązany z rekordem w {SystemOut} ({kodo}, {ido})";
                return false;
            }

            // Missing names are reported first with their own message, before the connector is
            // asked about them.
            if (string.IsNullOrEmpty(t.Jednostka?.Nazwa))
            {
                err = "brak jednostki miary dla towaru " + fulltowar + ", uzupełnij jednostkę i ponów eksport!";
                return false;
            }

            if (string.IsNullOrEmpty(t.VAT?.Nazwa))
            {
                err = "brak stawki VAT dla towaru " + fulltowar + ", uzupełnij stawkę i ponów eksport!";
                return false;
            }

            if (!Enova.IstniejeJednostkaMiary(t.Jednostka?.Nazwa))
            {
                err = $"nieprawidłowa jednostka miary '{t.Jednostka?.Nazwa}' dla towaru {fulltowar}, załóż jednostkę w {SystemOut} i ponów eksport!";
                return false;
            }

            if (!Enova.IstniejeStawkaVAT(t.VAT?.Nazwa))
            {
                err = $"nieprawidłowa stawka VAT '{t.VAT?.Nazwa}' dla towaru {fulltowar}, załóż stawkę w {SystemOut} i ponów eksport!";
                return false;
            }

            // A product with linked component products passes only with Idrodzaj 2; with any other
            // value it is rejected even if its own data is valid.
            if (t.TowaryPowiazane.Length > 0 && t.Idrodzaj != 2)
            {
                err = "nieprawidłowy rodzaj towaru '" + fulltowar + "' - jeśli zawiera towary powiązane, musi być rodzaju Produkt!";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same rule as for contractors: at most one stored link, otherwise a short-name lookup,
        /// then no other local product may already claim that external id.
        /// </summary>
        public bool SprawdzPowiazanieTowaru(Towar t, out string err)
        {
            err = "";
            string fulltowar = $"'{t.Skrotnazwy}' milafen://42/{t.Id}";
            int idOut = -1;

            int[] powiązania = t.Idout(IdSystemOut, Konfimport.Wersjazrodla);

            if (powiązania.Length == 1)
                idOut = powiązania[0];

            if (powiązania.Length > 1)
            {
                err = "dla towaru " + fulltowar + " znaleziono błąd: jest więcej niż jedno powiązanie z tą wersją źródła i systemem zewnętrznym " + SystemOut;
                return false;
            }

            if (idOut <= 0)
            {
                idOut = Enova.GetIdTowaru(t.Skrotnazwy);

                // With TOWARY_WYLACZ_LACZENIE_SKROTEM set to "1", a short-name match is an error
                // instead of a link; a product with a stored link is not affected.
                if (idOut > 0 && Ekspkonf.GetParam("TOWARY_WYLACZ_LACZENIE_SKROTEM", "") == "1")
                {
                    err = $"dla towaru {fulltowar} znaleziono błąd: w {SystemOut} istnieje już towar z takim skrótem (IDENOVA = {idOut}), a wyłączono możliwość łączenie po skrócie";
                    return false;
                }
            }

            if (idOut > 0)
            {
                int idLocalDb = DB.GetScalar(MilaFenEksportDb.SQL.InnyImpEksp, -1,
                            DB.P("IDOUT", idOut.ToString()),
                            DB.P("IDLICZ", t.Id),
                            DB.P("IDTABELI", Module.Towar),
                            DB.P("IDSYSTEMOUT", IdSystemOut),
                            DB.P("WERSJAZRODLA", Konfimport.Wersjazrodla));

                if (idLocalDb > 0)
                {
                    err = $"dla towaru {fulltowar} znaleziono błąd: w MilaFen istnieje już inny towar (milafen://42/{idLocalDb}) powiązany z towarem znalezionym w {SystemOut}";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Existence check through the connector only.
        /// </summary>
        public override bool IstniejeTowar(Towar t, out int id, out string kod)
        {
            return Enova.IstniejeTowar(t, out id, out kod);
        }

        /// <summary>
        /// Adds the run's cache to the check, so a component or order line exported earlier in this
        /// run counts as existing.
        /// </summary>
        public bool IstniejeTowar(Towar t, out int id, out string kod, IDictionary<(int, int), (int, string)> impeksp)
        {
            var result = IstniejeTowar(t, out id, out kod);

            if (!result && impeksp.ContainsKey((Module.Towar, t.Id)))
            {
                result = true;
                id = impeksp[(Module.Towar, t.Id)].Item1;
                kod = impeksp[(Module.Towar, t.Id)].Item2;
            }

            return result;
        }

        /// <summary>
        /// Exports one product and, for a kit product, first exports its components by calling
        /// itself, so nested kits are handled depth first and share impeksp.
        /// </summary>
        public override int EksportujTowar(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxid = -1;
            exxkod = "";
            ekspdetailstatusinfo = "";

            // A product already exported in this run returns its cached external id and code
            // without another connector call.
            if (impeksp.ContainsKey((Module.Towar, id)))
            {
                exxid = impeksp[(Module.Towar, id)].Item1;
                exxkod = impeksp[(Module.Towar, id)].Item2;
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;
            }

            // Archival products are loaded too, so an archived component can still be exported as
            // part of a kit.
            var t = DB.GetDbEntity<Towar>(id, StatusyEksportu.StatusObiektu.Normalny | StatusyEksportu.StatusObiektu.Archiwalny);

            L?.Info("  - walidacja '" + kod + "' ...");
            if (!SprawdzTowar(t, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;

            if (!SprawdzPowiazanieTowaru(t, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;

            // Unlike the contractor path, this check also counts products cached in impeksp as
            // existing.
            if (Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", "") != "1" && IstniejeTowar(t, out exxid, out exxkod, impeksp))
                return StatusyEksportu.Ekspdetailstatus.Anulowano;

            if (t.Idrodzaj == 2)
            {
                // Reduces to: the kit product is new, or TOWARY_AKTUALIZUJ_KOMPLETACJE is "1";
                // otherwise an existing kit is sent without touching its components.
                if (!IstniejeTowar(t, out int ido, out string kodo, impeksp) || (IstniejeTowar(t, out ido, out kodo, impeksp) && Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_KOMPLETACJE", "") == "1"))
                {
                    // First pass validates every component before any is exported, so a bad
                    // component rejects the kit without writing the earlier components.
                    foreach (var tp in t.TowaryPowiazane)
                    {
                        // Component data is validated only when the component would be sent: it is
                        // new, or TOWARY_AKTUALIZUJ_DANE is "1".
                        if (!IstniejeTowar(tp.Towar, out _, out _, impeksp) || (IstniejeTowar(tp.Towar, out _, out _, impeksp) && Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", "") == "1"))
                        {
                            if (!SprawdzTowar(tp.Towar, out ekspdetailstatusinfo))
                            {
                                ekspdetailstatusinfo = "towar o kodzie " + tp.Towar.Skrotnazwy + "' ma nieprawidłowe dane: " + ekspdetailstatusinfo;
                                return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                            }
                        }
                        // The link is checked for every component, including ones that already
                        // exist.
                        if (!SprawdzPowiazanieTowaru(tp.Towar, out ekspdetailstatusinfo))
                        {
                            ekspdetailstatusinfo = $"towar o kodzie {tp.Towar.Skrotnazwy}' ma nieprawidłowe powiązanie z {SystemOut}: {ekspdetailstatusinfo}";
                            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                        }
                    }

                    // Second pass: existing components are only recorded in impeksp when updating
                    // is off, and the rest are exported.
                    foreach (var tp in t.TowaryPowiazane)
                    {
                        int tidexp = -1;
                        string tkodexp = "";
                        if (IstniejeTowar(tp.Towar, out tidexp, out tkodexp, impeksp) && Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", "") != "1")
                        {
                            impeksp[(Module.Towar, tp.Towar.Id)] = (tidexp, tkodexp);
                        }
                        else
                        {
                            string expstatus;
                            // The recursive call reuses impeksp, so a component shared by several
                            // kits is sent once per run.
                            int eksstatus = EksportujTowar(tp.Towar.Id, tp.Towar.Skrotnazwy, out expstatus, out tidexp, out tkodexp, impeksp);
                            if (eksstatus == StatusyEksportu.Ekspdetailstatus.Wyeksportowano)
                            {
                                impeksp[(Module.Towar, tp.Towar.Id)] = (tidexp, tkodexp);
                                if (expstatus.IsNotEmpty())
                                    L?.Info("  - " + expstatus);
                            }
                            else
                            {
                                // The component's failure message and status replace the kit's
                                // own, so the caller sees why the component failed.
                                ekspdetailstatusinfo = expstatus;
                                return eksstatus;
                            }
                        }
                    }
                }
            }

            L?.Info("  - eksportowanie  '" + kod + "' ...");
            // The kit product itself is sent last, after all its components exist in the external
            // system.
            if (Enova.DodajTowar(t, out exxid, out exxkod, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;

            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
        }

        /// <summary>
        /// Validates an order before export: a warehouse code that exists externally, at least one
        /// line, and for each line a unit and VAT rate that exist externally. z must not be null.
        /// </summary>
        public override bool SprawdzZamowienie(Zamhead z, out string err)
        {
            err = "";

            // The warehouse's Infostring serves as its code; a missing warehouse and a blank code
            // give the same message.
            if (string.IsNullOrWhiteSpace(z.Magazyn?.Infostring))
            {
                err = "nieokreśolny magazyn lub kod magazynu!";
                return false;
            }

            if (!Enova.IstniejeMagazyn(z.Magazyn?.Infostring))
            {
                err = $"magazyn {z.Magazyn?.Infostring} nie istnieje w {SystemOut}!";
                return false;
            }

            if (z.Pozycje == null || z.Pozycje.Length == 0)
            {
                err = "zamówienie nie ma pozycji!";
                return false;
            }

            // The first line with an unknown unit or VAT rate stops the check, and its Lp goes
            // into the message.
            foreach (Zamdetail p in z.Pozycje)
            {
                if (!Enova.IstniejeJednostkaMiary(p.Jednostka?.Nazwa))
                {
                    err = $"nieprawidłowa jednostka miary '{p.Jednostka?.Nazwa}' dla pozycji o Lp={p.Lp}, załóż jednostkę w {SystemOut} i ponów eksport!";
                    return false;
                }

                if (!Enova.IstniejeStawkaVAT(p.VAT?.Nazwa))
                {
                    err = $"nieprawidłowa stawka VAT '{p.VAT?.Nazwa}' dla pozycji o Lp={p.Lp}, załóż stawkę w {SystemOut} i ponów eksport!";
                    return false;
                }
            }

            return true;
        }

        public override bool IstniejeZamowienie(Zamhead z, out int id, out string kod)
        {
            id = -1;
            kod = "";

            // celowo nie sprawdza powiazania dokumentu, wiec kolejne eksporty doda tez wielokrotnie ten sam dokument do bufora
            // bo w systemie zewnetrznym nie ma mozliwosci powiazania robionego eksportu z milafen, buffory jest powiazanie
            // na poziomie bufora dokumentu, a nie poszczegolnej transakcji

            return false;
        }

        /// <summary>
        /// Exports an order after making sure its contractor, receiver and every product exist
        /// externally, adding or updating them as the configuration allows; the order is always
        /// sent as a new document.
        /// </summary>
        public override int EksportujZamowienie(int id, string kod, out string ekspdetailstatusinfo, out int exxid, out string exxkod, IDictionary<(int, int), (int, string)> impeksp)
        {
            exxkod = "";
            exxid = -1;
            ekspdetailstatusinfo = "";

            // Completed orders are loaded along with normal ones, so they can be exported too.
            var z = DB.GetDbEntity<Zamhead>(id, StatusyEksportu.StatusObiektu.Normalny | StatusyEksportu.StatusObiektu.Zrealizowany);

            L?.Info("  - walidacja '" + z.Numerstr + "' ...");

            if (!SprawdzZamowienie(z, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;

            // Always false (see IstniejeZamowienie), so this never cancels the export.
            if (IstniejeZamowienie(z, out exxid, out exxkod))
                return StatusyEksportu.Ekspdetailstatus.Anulowano;

            // Buyer and receiver go through the same steps; a null entry is skipped.
            foreach (var k in new Kontrahent[] { z.Kontrahent, z.Odbiorca })
            {
                if (k != null)
                {
                    // A missing contractor is rejected unless ZAMHEAD_DODAJ_KONTRAHENTA is "1".
                    if (!IstniejeKontrahent(k, out int ido, out string kodo) && Ekspkonf.GetParam("ZAMHEAD_DODAJ_KONTRAHENTA", "") != "1")
                    {
                        ekspdetailstatusinfo = $"kontrahent o akronimie '{k.Skrotnazwy}' nie istnieje (dodaj kontrahenta, aby wyeksportować ofertę / zamówienie)";
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }

                    // An existing contractor with updating off is only link-checked and cached;
                    // otherwise it is validated and exported.
                    if (IstniejeKontrahent(k, out int idk, out string kodk) && Ekspkonf.GetParam("KONTRAHENT_AKTUALIZUJ_DANE", "") != "1")
                    {
                        if (!SprawdzPowiazanieKontrahenta(k, out ekspdetailstatusinfo))
                        {
                            ekspdetailstatusinfo = $"kontrahent o akronimie '{k.Skrotnazwy}' ma nieprawidłowe powiązanie z {SystemOut}: {ekspdetailstatusinfo}";
                            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                        }

                        // Caching the external id lets a later EksportujKontrahenta call in the
                        // run return at once.
                        impeksp[(Module.Kontrahent, k.Id)] = (idk, kodk);
                    }
                    else
                    {
                        if (!SprawdzKontrahenta(k, out ekspdetailstatusinfo))
                        {
                            ekspdetailstatusinfo = "kontrahent o akronimie '" + k.Skrotnazwy + "' ma nieprawidłowe dane: " + ekspdetailstatusinfo;
                            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                        }

                        if (!SprawdzPowiazanieKontrahenta(k, out ekspdetailstatusinfo))
                        {
                            ekspdetailstatusinfo = $"kontrahent o akronimie '{k.Skrotnazwy}' ma nieprawidłowe powiązanie z {SystemOut}: {ekspdetailstatusinfo}";
                            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                        }

                        // On failure the contractor's own status code is returned, not a fixed
                        // Odrzucono.
                        int eksstatus = EksportujKontrahenta(k.Id, k.Skrotnazwy, out string expstatus, out int idkc, out string kodkc, impeksp);
                        if (eksstatus == StatusyEksportu.Ekspdetailstatus.Wyeksportowano)
                        {
                            impeksp[(Module.Kontrahent, k.Id)] = (idkc, kodkc);
                            if (expstatus.IsNotEmpty())
                                L?.Info("  - " + expstatus);
                        }
                        else
                        {
                            ekspdetailstatusinfo = "nie udało się dodać lub zaktualizować kontrahenta o akronimie '" + k.Skrotnazwy + "': " + expstatus;
                            return eksstatus;
                        }

                        // When buyer and receiver are the same record, the receiver pass is
                        // skipped so it is not exported twice. The break is reached only on this
                        // export branch.
                        if (z.Kontrahent?.Id == z.Odbiorca?.Id)
                            break;
                    }
                }
            }

            // Each order line's product is handled like the contractors, with ZAMHEAD_DODAJ_TOWAR
            // allowing missing products to be added.
            foreach (var d in z.Pozycje)
            {
                // Checked against the cache too, so a product exported for an earlier line counts
                // as existing.
                if (!IstniejeTowar(d.Towar, out int idt, out string kodt, impeksp) && Ekspkonf.GetParam("ZAMHEAD_DODAJ_TOWAR", "") != "1")
                {
                    ekspdetailstatusinfo = "towar o kodzie '" + d.Towar.Skrotnazwy + "' nie istnieje (dodaj towar, aby wyeksportować ofertę / zamówienie)";
                    return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                }

                if (IstniejeTowar(d.Towar, out int idte, out string kodte) && Ekspkonf.GetParam("TOWARY_AKTUALIZUJ_DANE", "") != "1")
                {
                    if (!SprawdzPowiazanieTowaru(d.Towar, out ekspdetailstatusinfo))
                    {
                        ekspdetailstatusinfo = $"towar o kodzie '{d.Towar.Skrotnazwy}' ma nieprawidłowe powiązanie z {SystemOut}: {ekspdetailstatusinfo}";
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }

                    impeksp[(Module.Towar, d.Towar.Id)] = (idte, kodte);
                    // Overwrites the in-memory short name with the external code, so the order
                    // passed to DodajZamowienie refers to the product by its external code.
                    d.Towar.Skrotnazwy = kodte;
                }
                else
                {
                    if (!SprawdzTowar(d.Towar, out ekspdetailstatusinfo))
                    {
                        ekspdetailstatusinfo = "towar o kodzie " + d.Towar.Skrotnazwy + "' ma nieprawidłowe dane: " + ekspdetailstatusinfo;
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }

                    if (!SprawdzPowiazanieTowaru(d.Towar, out ekspdetailstatusinfo))
                    {
                        ekspdetailstatusinfo = $"towar o kodzie {d.Towar.Skrotnazwy}' ma nieprawidłowe powiązanie z {SystemOut}: {ekspdetailstatusinfo}";
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }

                    // A kit product here also exports its components through the recursive call.
                    int eksstatus = EksportujTowar(d.Towar.Id, d.Towar.Skrotnazwy, out string expstatus, out int idtc, out string kodtc, impeksp);
                    if (eksstatus == StatusyEksportu.Ekspdetailstatus.Wyeksportowano)
                    {
                        impeksp[(Module.Towar, d.Towar.Id)] = (idtc, kodtc);
                        d.Towar.Skrotnazwy = kodtc;
                        if (expstatus.IsNotEmpty())
                            L?.Info("  - " + expstatus);
                    }
                    else
                    {
                        // Any failure of the product export becomes Odrzucono here, whatever
                        // status EksportujTowar returned.
                        ekspdetailstatusinfo = "nie udało się dodać lub zaktualizować towaru o kodzie '" + d.Towar.Skrotnazwy + "': " + expstatus;
                        return StatusyEksportu.Ekspdetailstatus.Odrzucono;
                    }
                }
            }

            L?.Debug("  - eksportowanie '" + kod + "' ...");
            // Sent only after every contractor and product step succeeded; on failure the
            // connector's message is returned.
            if (Enova.DodajZamowienie(z, out exxid, out exxkod, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;

            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
        }

        /// <summary>
        /// Accepts an invoice for download only when Idtypu is 2, it corrects nothing, Idrodzaj is
        /// 0 or less, and the external system has a document with the same number whose id matches
        /// the stored link.
        /// </summary>
        public override bool SprawdzFakture(Fakhead f, out string err)
        {
            err = "";

            if (f == null)
            {
                err = $"nieokreślona faktura!";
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

            int id;

            if (IstniejeFaktura(f, out id))
            {
                // The stored link is read by Konfimport.Typprogramu rather than IdSystemOut, and
                // it must equal the id found by number.
                if (f.IdOut(Konfimport.Typprogramu, Konfimport.Wersjazrodla) != id)
                {
                    err = $"id faktury w MilaFen różni się od id faktury w systemie zewnętrznym!";
                    return false;
                }
            }
            else
            {
                // An invoice the external system does not have is rejected, since there is nothing
                // to download.
                err = "nie znaleziono dokumentu " + f.Numer_str + " w systemie FK!";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks the invoice up by its number string; any id of 0 or less counts as not found.
        /// </summary>
        public override bool IstniejeFaktura(Fakhead f, out int id)
        {
            id = Enova.GetIdFaktury(f.Numer_str);
            return id > 0;
        }

        public override int PobierzFakture(int id, string kod, out string ekspdetailstatusinfo)
        {
            if (!SprawdzParametryEksportu(out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;

            L?.Debug("  - walidacja '" + kod + "' ...");
            // Only invoices with status Normalny are loaded; any other status becomes null and
            // SprawdzFakture rejects it.
            var f = DB.GetDbEntity<Fakhead>(id, StatusyEksportu.StatusObiektu.Normalny);

            if (!SprawdzFakture(f, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Odrzucono;

            L?.Debug("  - pobieranie  '" + kod + "' ...");
            // The connector does the download and its message is returned in either case.
            if (Enova.PobierzFakture(f, out ekspdetailstatusinfo))
                return StatusyEksportu.Ekspdetailstatus.Wyeksportowano;

            return StatusyEksportu.Ekspdetailstatus.Odrzucono;
        }
        public bool SprawdzParametryEksportu(out string err)
        {
            err = "";
            return true;
        }
    }
}
