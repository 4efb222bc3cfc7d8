/*
 * Imports data from a Firebird-backed source system into the MilaFen import framework by
 * overriding the hooks of MilaFenImportApp. OnTestConnectionFK opens two connections, FKDB for
 * business data and FKKDB for configuration, and OnExecute loads VAT rates through FKKDB before
 * handing control to the base run. The SQL properties supply the row sets, and each On... handler
 * turns one DataRow into a DB.Importuj... call. Handlers resolve source ids to target ids through
 * shared indexes (MagazynyIdx, TowaryIdx, KontrahenciIdx, FakHeadIdx, MagHeadIdx) and
 * ImportujTowary/ImportujKontrahentow, so headers and warehouses must be imported before
 * positions, stock and payments. Rows whose header or product cannot be resolved are recorded in
 * the stat object instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using ZalleVia;
using static ZalleVia.Consts;
using ZalleVia.DB;
using ZalleVia.Interfaces;
using ZalleVia.Entities;
using static ZalleVia.Utils;

using MilaFenImport;

namespace IWRaks
{
    /// <summary>
    /// Source-system adapter: SQL text for every entity kind plus the per-row mapping from source
    /// columns to DB.Importuj... arguments.
    /// </summary>
    public class IWRaksApp : MilaFenImportApp
    {
        /// <summary>
        /// Connection to the configuration database (konfimport.Sciezka), opened in
        /// OnTestConnectionFK; PobierzStawkiVAT reads through it, so it must be connected before
        /// OnExecute runs.
        /// </summary>
        public ZalleVia.DB.Db FKKDB;
        /// <summary>
        /// Name used in every log and error message about the source system.
        /// </summary>
        public override string SystemOut { get { return "RaksSQL"; } }
        public override int IdSystemOut { get { return (int)CodeFK.RaksSQL; } }

        #region FKSql

        /// <summary>
        /// DOC_KIND_ID values of R3_ACCOUNT_DOCUMENTS; they are both interpolated into the SQL
        /// filters and compared in the switch statements, so a change here moves rows between SQL
        /// branches and lSM groups at the same time.
        /// </summary>
        public class TypyDokumentow
        {
            public const int FZ = 3;
            public const int FS = 4;
            public const int FZK = 5;
            public const int FSK = 6;
            public const int PA = 7;
            public const int WZ = 8;
            public const int PZ = 10;
        }

        /// <summary>
        /// Logs the effective configuration before a run: booleans print TAK/NIE, and the Szukac*
        /// options print TAK only when equal to 1, so any other stored value shows as NIE.
        /// </summary>
        public override void OnLogKonfimport()
        {
            L.Info(" - baza danych " + SystemOut + ": " + konfimport.Serwer);
            L.Info(" - baza konfiguracyjna " + SystemOut + ": " + konfimport.Sciezka);
            L.Info(" - import danych od: " + konfimport.ImportOd().ToString("yyyy.MM.dd"));
            L.Info(" - import kontrahentów: " + (opcjegimp.ImpKontrahenci ? "TAK" : "NIE"));
            L.Info(" - import towarów: " + (opcjegimp.ImpTowary ? "TAK" : "NIE"));
            L.Info(" - import stanów magazynowych: " + (opcjegimp.ImportStanyM ? "TAK" : "NIE"));
            L.Info(" - import dokumentów handlowych: " + (opcjegimp.ImpFakturyS ? "TAK" : "NIE"));
            L.Info(" - import dokumentów magazynowych: " + (opcjegimp.ImportDokMag ? "TAK" : "NIE"));
            L.Info(" - kody magazynów do importu: \"" + konfimport.Magazyndef + "\"");
            L.Info(" - archiwizacja kontrahentów: " + (opcjegimp.ArcKontrahentow ? "TAK" : "NIE"));
            L.Info($" - wersja danych: {konfimport.Wersjazrodla}");
            L.Info(" - aktualizacja wszystkich danych kontrahenta: " + (opcjegimp.KontrahenciWszystkieDane ? "TAK" : "NIE"));
            L.Info(" - aktualizacja danych teleadresowych kontrahenta: " + (opcjegimp.KontrahenciDaneTeleAdresowe ? "TAK" : "NIE"));
            L.Info(" - aktualizacja limitu kredytu kontrahenta: " + (opcjegimp.KontrahenciLimitKredytu ? "TAK" : "NIE"));
            L.Info(" - aktualizacja prowadzącego kontrahenta: " + (opcjegimp.KontrahenciManager ? "TAK" : "NIE"));
            L.Info(" - aktualizacja NIP i REGON kontrahenta: " + (opcjegimp.KontrahenciNIPREGON ? "TAK" : "NIE"));
            L.Info(" - łączenie kontrahentów wg skrótu i NIP: " + (opcjegimp.SzukacNipSkrot == 1 ? "TAK" : "NIE"));
            L.Info(" - łączenie kontrahentów wg NIP: " + (opcjegimp.SzukacNip == 1 ? "TAK" : "NIE"));
            L.Info(" - łączenie kontrahentów wg skrótu: " + (opcjegimp.SzukacSkrot == 1 ? "TAK" : "NIE"));
            L.Info(" - łączenie kontrahentów wg nazwy: " + (opcjegimp.SzukacNazwa == 1 ? "TAK" : "NIE"));
            L.Info(" - skrót kontrahenta dla paragonów: " + konfimport.Nazwaskrotkon);
            L.Info(" - konfiguracja cen: " + opcjegimp.KonfiguracjaCen);
            L.Info("");
        }
        /// <summary>
        /// Test połączenia z bazą danych
        /// </summary>
        public override bool OnTestConnectionFK()
        {
            L.Info("Łączenie z bazą danych " + SystemOut + " ...");
            // The data connection comes first; on failure the method returns at once and FKKDB is
            // never created.
            FKDB = new ZalleVia.DB.FbDb() { User = konfimport.Login, Pass = konfimport.Haslo, L = this.L };
            SetupDB(FKDB, konfimport.Serwer);
            if (!FKDB.Connect())
            {
                L.Error("Nie udało się połączyć z bazą danych " + SystemOut + "!");
                return false;
            }
            L.Info("Łączenie z bazą konfiguracyjną " + SystemOut + " ...");
            // Same credentials as the data connection, but the database path comes from
            // konfimport.Sciezka.
            FKKDB = new ZalleVia.DB.FbDb() { User = konfimport.Login, Pass = konfimport.Haslo, L = this.L };
            SetupDB(FKKDB, konfimport.Sciezka);
            if (!FKKDB.Connect())
            {
                L.Error("Nie udało się połączyć z bazą konfiguracyjną " + SystemOut + "!");
                return false;
            }            
            // The version is read from FKDB, the business-data connection.
            L.Info("Wersja serwera Firebird: " + FKDB.GetServerVersion());
            L.Info("");
            return true;
        }

        /// <summary>
        /// Splits a connection string of the form server[/more]:database. The text before the first
        /// ':' is the server part; if it has a '/', only what precedes it becomes Host and the rest
        /// is dropped. Whatever remains in aConnStr after that first cut becomes Name, so for
        /// "srv/3050:C:\Dane\baza.fdb" Host is "srv" and Name is "C:\Dane\baza.fdb", because only
        /// the first ':' is used as the separator.
        /// </summary>
        private void SetupDB(ZalleVia.DB.Db aDb, string aConnStr)
        {
            string lHost = "";
            string lServer = ZalleVia.Utils.String.FetchStr(ref aConnStr, ":").Trim();
            if (lServer.Contains("/"))
                lHost = ZalleVia.Utils.String.FetchStr(ref lServer, "/").Trim();
            else
                lHost = lServer;
            string lBaza = aConnStr.Trim();
            aDb.Host = lHost;
            aDb.Name = lBaza;
        }

        /// <summary>
        /// Test komend SQL
        /// </summary>
        public override void OnTest()
        {
            // Diagnostic run with no writes: lists price groups with their target names, then
            // checks contact codes against a 30-character limit.
            L?.Info("Testy integracji ....");
            L?.Info("");

            #region Test cennika

            L?.Info("Pobieranie grup cenowych ...");            
            // GetDictionary returns the number of rows read; on zero the price-group section
            // prints only the header line.
            if(FKDB.GetDictionary<int, string>(CenySQL, out var CenyKatIdx) > 0)
            {
                L.Info(" Id => Cena FK => Cena MilaFen");
                foreach (int lId in CenyKatIdx.Keys)
                {
                    // Shows, per source price-group id, the name in the source system and the name
                    // that opcjegimp.NazwaCeny gives for the same id.
                    L.Info($" {lId} => {CenyKatIdx[lId]} => {opcjegimp.NazwaCeny(lId)}");
                }
            }

            L?.Info("");

            #endregion


            #region Długość kodów kontrahentów

            L?.Info($"Długość kodu kontrahenta > {30} znaków ...");
            // Uses the same CONTACT_TYPE = 0 filter as KontrahenciSQL, so it checks exactly the
            // contacts that get imported.
            int lRows = FKDB.GetDataTable($"SELECT ID, SHORT_NAME KOD, STRLEN(SHORT_NAME) DL FROM R3_CONTACTS WHERE CONTACT_TYPE = 0 AND STRLEN(SHORT_NAME) > {30}", out DataTable lDtDl);
            if (lRows > 0)
            {
                // Longer codes are only a warning; the duplicate check below is reported as an
                // error.
                L.Warning($"Znaleziono {lRows.Odmien("kontrahenta", "kontrahentów")} z kodem dłuższym niż {30} znaków!");
                L.Debug("Id;Kod;Długość");
                foreach (DataRow lRow in lDtDl.Rows)
                    L.Debug($"{lRow["Id"]};{lRow["Kod"]};{lRow["Dl"]}");
            }

            L?.Info("");
            // Clears the first result before the second query reuses lRows.
            lDtDl?.Clear();

            L?.Info($"Unikatowość pierwszych {30} znaków kodów kontrahentów ...");
            // Groups by the first 30 characters of codes at least 30 long. Two codes that share
            // their first 30 characters and differ only after that, for example in the 31st
            // character, form one group with CNT 2 and are reported.
            lRows = FKDB.GetDataTable($"SELECT LEFT(SHORT_NAME, {30}) KOD, COUNT(*) CNT FROM R3_CONTACTS WHERE CONTACT_TYPE = 0 AND STRLEN(SHORT_NAME) >= {30} GROUP BY 1 HAVING COUNT(*) > 1", out DataTable lDtUniq);
            if (lRows > 0)
            {
                L.Error($"Znaleziono powtórzenia kontrahentów (biorąc pod uwagę {30} znaków)!");
                L.Debug("Kod;Ilość");
                foreach (DataRow lRow in lDtUniq.Rows)
                    L.Debug($"{lRow["Kod"]};{lRow["Cnt"]}");
            }
            L?.Info("");


            #endregion
        }

        /// <summary>
        /// VAT rates must be loaded before base.OnExecute, because the product and invoice-position
        /// handlers read StawkiVATIdx while rows are processed.
        /// </summary>
        public override void OnExecute()
        {
            PobierzStawkiVAT();
            base.OnExecute();
        }

        /// <summary>
        /// Columns ID, KOD and NAZWA are the aliases produced by MagazynySQL; the result is stored
        /// through MagazynyIdx for later warehouse lookups.
        /// </summary>
        public override void OnImportujMagazyn(IDbTransaction t, DataRow r, ImportStat s = null)
        {
            DB.ImportujMagazyn(t, MagazynyIdx, s, r.Get<int>("ID"), r.Get<string>("KOD"), r.Get<string>("NAZWA"));
        }

        /// <summary>
        /// Maps source VAT-rate id to its name; stays null when PobierzStawkiVAT returns early,
        /// which happens only when no import that needs it is enabled.
        /// </summary>
        public Dictionary<int, string> StawkiVATIdx;
        public void PobierzStawkiVAT()
        {
            // Rates are needed only by products, invoices and warehouse documents, so the query is
            // skipped when all four are disabled.
            if (!opcjegimp.ImpTowary && !opcjegimp.ImpFakturyS && !opcjegimp.ImpFakturyZ && !opcjegimp.ImportDokMag) return;
            L.Info("Pobieranie stawek VAT ...");
            // Read from FKKDB, the configuration database, not from the business data.
            FKKDB.GetDictionary<int, string>(StawkiVAT, out StawkiVATIdx);
            L.Info($"Pobrano definicję ({StawkiVATIdx.Count}) stawek VAT");
            L.Info("");
        }

        public override int OnImportujTowar(IDbTransaction t, DataRow r, ImportStat2 s = null)
        {
            // Product code is SKROT and CECHY joined with a space, trimmed and upper-cased; with
            // SKROT "abc" and CECHY null the result is "ABC", since a null concatenates as an
            // empty string.
            var lKod = (r.Field<string>("SKROT") + " " + r.Field<string>("CECHY")).Trim().ToUpper();

            // Arguments are positional, so their order must match DB.ImportujTowar. CENA0 to CENA4
            // are the prices of the groups chosen in opcjegimp. ILOSC, STANMIN and RABAT1 are read
            // with Field<decimal>, which throws on DBNull, and TowarySQL wraps them in COALESCE to
            // 0. StawkiVATIdx is indexed directly, so a STAWKAVAT id missing from the rate table
            // raises KeyNotFoundException. The TEKST description is passed only when descriptions
            // go to the modifier; otherwise it is handled by ImportujZdjeciaIOpisyTowarow.
            return DB.ImportujTowar(
                t,
                TowaryIdx,
                s,
                r.Field<int>("ID"),
                lKod.Left(50),
                r.Field<string>("SKROT"),
                r.Field<string>("SKROT2"),
                "",
                r.Field<string>("NAZWA"),
                r.Get<decimal>("CENA0"),
                r.Get<decimal>("CENA1"),
                r.Get<decimal>("CENA2"),
                r.Get<decimal>("CENA3"),
                r.Get<decimal>("CENA4"),
                r.Get<decimal>("CENAZAKUPU"),
                r.Field<string>("PKWIU"),
                r.Field<decimal>("ILOSC"),
                r.Field<decimal>("WAGAB"),
                r.Field<string>("GRUPATOWAROWA"),
                string.Empty,
                StawkiVATIdx[r.Field<int>("STAWKAVAT")],
                r.Get<string>("JM"),
                r.Field<decimal>("STANMIN"),
                (opcjegimp.OpisTowaruDo != OpcjeGimp.OpisTowaruDoEnum.cModyfikatora) ? "" : (r.Field<byte[]>("TEKST")?.GetString() ?? ""),
                r.Field<decimal>("RABAT1"),
                r.Field<int>("IDRODZAJ")
                );
        }

        /// <summary>
        /// Runs the base photo and description import only when there is something to import:
        /// photos, or descriptions that are not routed to the modifier field.
        /// </summary>
        public override void ImportujZdjeciaIOpisyTowarow()
        {
            if (!opcjegimp.ImpZdjecTowarow && (!opcjegimp.ImpOpisowTowarow || opcjegimp.OpisTowaruDo == OpcjeGimp.OpisTowaruDoEnum.cModyfikatora)) return;
            // When the update-all-data bit is set, the photo and RTF-description update bits are
            // added as well. This modifies konfimport.Opcjeaktualizacji itself, so the added bits
            // remain for the rest of the run.
            if (konfimport.Opcjeaktualizacji.GetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTowaryWszystkieDane))
            {
                if (opcjegimp.ImpZdjecTowarow)
                    konfimport.Opcjeaktualizacji = konfimport.Opcjeaktualizacji.SetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTowarZdjecie);
                if (opcjegimp.ImpOpisowTowarow)
                    konfimport.Opcjeaktualizacji = konfimport.Opcjeaktualizacji.SetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTowarOpisRTF);
            }
            base.ImportujZdjeciaIOpisyTowarow();
        }

        public override void OnImportujZdjecieIOpisTowaru(IDbTransaction t, DataRow r, ImportStat s = null)
        {
            // Resolves or imports the product first; a non-positive target id means it could not
            // be resolved, and the row is skipped without a stat entry.
            var lTowId = ImportujTowary(r.Field<int>("IDTOWARU"), t);
            if (lTowId <= 0) return;
            byte[] lOpisRtf = null;
            // The description blob is decoded as code page 1250, converted with ToRtf, and encoded
            // back to 1250, so the RTF text is stored in the same code page. JESTOPIS comes from
            // ZdjeciaIOpisyTowaruSQL and is 1 only when the text is not null.
            if (opcjegimp.ImpOpisowTowarow && r.Field<int>("JESTOPIS") == 1)
                lOpisRtf = System.Text.Encoding.GetEncoding(1250).GetBytes(System.Text.Encoding.GetEncoding(1250).GetString(r.Get<byte[]>("OPIS")).ToRtf());
            byte[] lZdjecie = null;
            if (opcjegimp.ImpZdjecTowarow && r.Field<int>("JESTZDJECIE") == 1)
                lZdjecie = r.Field<byte[]>("ZDJECIE");
            DB.ImportuZdjecieIOpis(t, s, r.Field<int>("IDTOWARU"), r.Get<string>("SKROTNAZWY"), lZdjecie, lOpisRtf, lTowId);
        }

        /// <summary>
        /// Writes one stock row only when both the product and the warehouse resolve to positive
        /// target ids. Otherwise it records the row in s under code 9 with the product data and
        /// returns -1.
        /// </summary>
        public override int OnImportujStanMagazynowy(System.Data.IDbTransaction t, System.Data.DataRow r, MagStat s = null)
        {
            var lTowId = ImportujTowary(r.Get<int>("IDTOWARU"), t);
            // MagazynyIdx holds only the warehouses selected by MagazynySQL; other warehouses fall
            // back to -1.
            var lMagId = MagazynyIdx.Get<int, int>(r.Get<int>("IDMAGAZYNU"), -1);
            if (lTowId > 0 && lMagId > 0)
                return DB.ImportujStanMagazynowy(
                    t,
                    s,
                    r.Get<int>("IDTOWARU"),
                    r.Get<string>("SKROTNAZWY"),
                    r.Get<string>("MAGAZYN"),
                    r.Field<decimal>("ILOSC"),
                    r.Get<decimal>("STANMIN"),
                    "",
                    lTowId,
                    lMagId
                    );
            else
            {
                s.Add(9, r.Get<int>("IDTOWARU"), r.Get<string>("SKROTNAZWY").ToUpper(), r.Get<string>("MAGAZYN").ToUpper(), r.Get<decimal>("ILOSC"), lTowId);
                return -1;
            }
        }

        public override int OnImportujKontrahenta(System.Data.IDbTransaction t, System.Data.DataRow r, ImportStatKontrahentow s = null)
        {
            // Contact kind from the two flags: both equal to 1 gives "ODBIORCA/DOSTAWCA", only
            // PURCHASER gives "ODBIORCA", only DELIVERER gives "DOSTAWCA", and neither gives an
            // empty string.
            var lRodzaj = (r.Get<short>("PURCHASER") == 1 && r.Get<short>("DELIVERER") == 1 ? "ODBIORCA/DOSTAWCA" : (r.Get<short>("PURCHASER") == 1 ? "ODBIORCA" : (r.Get<short>("DELIVERER") == 1 ? "DOSTAWCA" : "")) ?? "");
            // Positional arguments for DB.ImportujKontrahenta. The city is POCZTA when it is not
            // blank, otherwise PLACE. The price group is translated by opcjegimp.GrupaCenowa. The
            // payment-form name is mapped to an id with default 0. PRIVATE = 1 becomes the
            // "PRYWATNY" marker.
            return DB.ImportujKontrahenta(
                    t,
                    KontrahenciIdx,
                    s,
                    r.Get<int>("ID"),
                    r.Get<string>("SHORT_NAME"),
                    r.Get<string>("FULL_NAME"),
                    r.Get<string>("TAXID"),
                    r.Get<string>("REGON"),
                    r.Get<string>("CONTENT"),
                    1,
                    -1,
                    r.Get<string>("STREET"),
                    string.IsNullOrWhiteSpace(r.Get<string>("POCZTA")) ? r.Get<string>("PLACE") : r.Get<string>("POCZTA"),
                    r.Get<string>("ZIPCODE"),
                    r.Get<string>("BUILDING_NUMBER"),
                    r.Get<string>("APARTMENT_NUMBER"),
                    r.Get<string>("PROVINCE"),
                    r.Get<string>("COUNTRY"),
                    lRodzaj,
                    r.Get<string>("TELEFON1"),
                    r.Get<string>("TELEFON2"),
                    r.Get<string>("FAKS"),
                    r.Get<string>("EMAIL"),
                    r.Get<string>("WWW"),
                    opcjegimp.GrupaCenowa(r.Get<int>("RCENY")),
                    r.Get<decimal>("MAXDLUG"),
                    FieldValues.IDFORMYPLATNOSCI.GET(r.Get<string>("FORMAPLATNOSCI"), 0),
                    r.Get<short>("TERMINPLATNOSCI"),
                    r.Get<string>("MANAGER"),
                    r.Get<short>("PRIVATE") == 1 ? "PRYWATNY" : string.Empty,
                    string.Empty,
                    r.Get<string>("GRUPA"),
                    0m
                    );
        }

        /// <summary>
        /// Maps one header row from FakturySQL, which unions four document kinds into the same
        /// column layout.
        /// </summary>
        public override void OnImportujFakture(IDbTransaction t, DataRow r, ImportStat2 s = null)
        {
            // Receipts (PA) are assigned to ParagonyId instead of the row's own payer; every other
            // kind resolves or imports the payer contact.
            var lPlatnikId = (r.Get<int>("DOC_KIND_ID") == TypyDokumentow.PA) ?
                ParagonyId : ImportujKontrahentow(r.Get<int>("ID_PLATNIKA"), t);

            // A missing receiver (id <= 0) reuses the payer. For FZ and FZK rows both columns hold
            // ID_DOSTAWCY, so payer and receiver are the same supplier.
            var lOdbiorcaId = (r.Get<int>("ID_ODBIORCY") <= 0) ? lPlatnikId :
                ((r.Get<int>("DOC_KIND_ID") == TypyDokumentow.PA) ? ParagonyId : ImportujKontrahentow(r.Get<int>("ID_ODBIORCY"), t));

            // An unknown warehouse gives -1; documents outside the selected warehouses can still
            // arrive when they are not warehouse documents (MAGAZYNOWY <> 1).
            var lMagId = MagazynyIdx.Get<int, int>(r.Get<int>("MAGNUM"), -1);

            // lSM is 1 for FZ and FZK, 2 for FS, FSK and PA, and stays 0 for any other
            // DOC_KIND_ID.
            var lSM = 0;

            switch (r.Get<int>("DOC_KIND_ID"))
            {
                case TypyDokumentow.FZ:
                case TypyDokumentow.FZK:
                    lSM = 1;
                    break;
                case TypyDokumentow.FS:
                case TypyDokumentow.FSK:
                case TypyDokumentow.PA:
                    lSM = 2;
                    break;
            }
            // Without a resolved payer the header is not imported; the row is recorded under code
            // 6 for Module.Fakhead.
            if (lPlatnikId > 0)
            {
                // Settled amount for this document, taken from the per-document sums built from
                // SumaWplatSQL.
                var lWplaty = WplatyIdx?.Get<int, decimal>(r.Get<int>("ID"));
                var lNetto = r.Get<decimal>("PLN_WARTOSC_NETTO");
                var lRabat = 0m;
                // Only FS and PA rows can take this branch, because FSK, FZ and FZK rows carry
                // RODZAJ_RABATU = -1. WARTOSCNETTOPODS is the sum of catalogue price times rate
                // times quantity over the positions. With net 900 and base 1000, lRabat = 900 -
                // 1000 = -100 and lNetto = 1000.
                if ((lSM == 2) && (r.Get<int>("RODZAJ_RABATU") > 0)) //musi być dzielenie na normalną i na rabatową
                {
                    lRabat = lNetto - r.Get<decimal>("WARTOSCNETTOPODS");
                    lNetto = r.Get<decimal>("WARTOSCNETTOPODS");
                }
                // Positional arguments for DB.ImportujFakture; both source and target ids of payer
                // and receiver are passed. The argument PLN_WARTOSC_NETTO - lNetto - lRabat gives
                // 900 - 1000 - (-100) = 0 in the split case and 900 - 900 - 0 = 0 otherwise.
                DB.ImportujFakture(
                   t,
                   FakHeadIdx,
                   s,
                   r.Get<int>("ID"),
                   r.Get<int>("ID_PLATNIKA"),
                   lPlatnikId,
                   r.Get<string>("NUMER"),
                   r.Get<int>("IDKOR"),
                   0,
                   r.Get<string>("SPRZEDAWCA"),
                   r.Get<int>("ID_ODBIORCY"),
                   lOdbiorcaId,
                   string.Empty,
                   lSM,
                   r.Get<int>("NR"),
                   FieldValues.IDFORMYPLATNOSCI.GET(r.Get<string>("NAZWA_SPOSOBU_PLATNOSCI").Trim(), 0),
                   r.Get<string>("KOD"),
                   r.Get<string>("NAZWA_PELNA_PLATNIKA"),
                   r.Get<string>("NIP_PLATNIKA"),
                   r.Get<string>("KOD_PLATNIKA"),
                   r.Get<string>("ULICA_PLATNIKA"),
                   r.Get<string>("NRDOMU_PLATNIKA"),
                   r.Get<string>("NRLOKALU_PLATNIKA"),
                   r.Get<string>("MIEJSCOWOSC_PLATNIKA"),
                   r.Get<string>("PANSTWO_PLATNIKA"),
                   r.Get<string>("NAZWA_SPOSOBU_PLATNOSCI"),
                   r.Get<string>("SYGNATURA"),
                   lNetto,
                   r.Get<decimal>("PLN_KWOTA_VAT"),
                   lWplaty,
                   r.Get<decimal>("PLN_WARTOSC_NETTO") - lNetto - lRabat,
                   r.Get<DateTime>("DATA_WYSTAWIENIA"),
                   r.Get<DateTime>("DATA_SPRZEDAZY"),
                   r.Get<DateTime>("DATA_PLATNOSCI"),
                   r.Get<DateTime>("DATAREJESTRACJI"),
                   lRabat,
                   "",
                   (r.Get<byte[]>("UWAGI")).GetString(),
                   r.Get<string>("NAZWA_PELNA_ODBIORCY"),
                   r.Get<string>("ADRES_ODBIORCY"),
                   r.Get<string>("KOD_ODBIORCY"),
                   r.Get<string>("MIEJSCOWOSC_ODBIORCY"),
                   lMagId,
                   0,
                   0,
                   -1,
                   "",
                   r.Get<string>("NUMERKSEF")
                   );
            }
            else
                s.Add(6, -1, r.Field<int>("ID"), r.Get<string>("NUMER"), Module.Fakhead);
        }

        /// <summary>
        /// Maps one invoice position. The ID column of FakturyPozycjeSQL is the account-document id
        /// of the header, so it is looked up in FakHeadIdx, and the header must be imported before
        /// its positions.
        /// </summary>
        public override void OnImportujFakturyPozycja(IDbTransaction t, DataRow r, ImportStat2 s = null)
        {
            var lHeadId = FakHeadIdx.Get<int, int>(r.Get<int>("ID"), -1);
            // Resolves or imports the product for the position.
            var lTowId = ImportujTowary(r.Get<int>("ID_TOWARU"), t);
            var lMagId = MagazynyIdx.Get<int, int>(r.Get<int>("MAGNUM"), -1);
            // Label used in stats and in the import, e.g. NUMER "FS 15" and LP 3 give "FS 15/3".
            var lPozycjaOpis = $"{r.Get<string>("NUMER")}/{r.Get<int>("LP")}";

            // A missing header is recorded under code 6 with the document id. A header that
            // resolves while the product does not is recorded under code 7 with the product id.
            if (lHeadId > 0 && lTowId > 0)
                DB.ImportujPozycjeFaktury(
                    t,
                    s,
                    r.Get<int>("ID"),
                    lPozycjaOpis,
                    r.Get<int>("ID_TOWARU"),
                    lHeadId,
                    r.Get<int>("LP"),
                    r.Get<string>("NAZWA_ORYGINALNA"),
                    decimal.ToInt32(r.Get<decimal>("STAWKA")),
                    StawkiVATIdx.Get<int, string>(r.Get<int>("ID_STAWKI"), ""),
                    r.Get<string>("PKWIU"),
                    r.Get<decimal>("CENANETTO"),
                    r.Get<decimal>("RABATNETTO"),
                    r.Get<decimal>("ZAKUPNETTO"),
                    r.Field<decimal>("ILOSC"),
                    r.Get<string>("JM"),
                    lTowId,
                    r.Get<byte[]>("UWAGI")?.GetString() ?? "",
                    opcjegimp.FakturyPozCeZakupu ? 1 : 0,
                    lMagId
                    );
            else if (lHeadId <= 0)
                s.Add(6, -1, r.Get<int>("ID"), lPozycjaOpis, 3);
            else
                s.Add(7, -1, r.Get<int>("ID_TOWARU"), lPozycjaOpis, 3);
        }

        /// <summary>
        /// Maps one payment row from FakturyWplatySQL onto DB.ImportujWplateFaktury. The header
        /// target id comes from FakHeadIdx and is -1 when the invoice was not imported.
        /// </summary>
        public override void OnImportujFakturyWplata(IDbTransaction t, DataRow r, ImportStat2 s = null)
        {
            var lHeadId = FakHeadIdx.Get<int, int>(r.Get<int>("IDFAKTURY"), -1);
            var lSM = 0;
            // Same lSM mapping as in OnImportujFakture: 1 for FZ and FZK, 2 for FS, PA and FSK,
            // otherwise 0.
            switch (r.Get<int>("DOC_KIND_ID"))
            {
                case TypyDokumentow.FZ:
                case TypyDokumentow.FZK:
                    lSM = 1;
                    break;
                case TypyDokumentow.FS:
                case TypyDokumentow.PA:
                case TypyDokumentow.FSK:
                    lSM = 2;
                    break;
            }

            // The total settled amount is sent only when the header is unknown. For an imported
            // header it stays 0.
            decimal? lSumaWplat = 0;

            if (lHeadId <= 0)
                lSumaWplat = WplatyIdx?.Get<int, decimal>(r.Get<int>("IDFAKTURY"));

            DB.ImportujWplateFaktury(
                t,
                s,
                r.Get<int>("IDFAKTURY"),
                r.Get<string>("IDWPLATY"),
                r.Get<string>("DOC_NUMBER"),
                lHeadId,
                r.Get<DateTime>("DOCUMENT_DATE"),
                r.Get<decimal>("WPLATA"),
                FieldValues.IDFORMYPLATNOSCI.GET(r.Get<string>("NAZWA_SPOSOBU_ZAPLATY"), 0),
                r.Get<string>("DESCRIPTION"),
                lSM,
                r.Get<DateTime>("OPERATION_DATE"),
                lSumaWplat
                );
        }

        /// <summary>
        /// Maps one PZ or WZ header. IDTYPU is 3 for PZ and 0 for WZ, and IDZEW carries the
        /// prefixed id used as the MagHeadIdx key.
        /// </summary>
        public override void OnImportujDokumentMagazynowy(IDbTransaction t, DataRow r, ImportStatDokumentowMagazynowych s = null)
        {
            var lIdKontrahentaSprzedawcy = "";
            var lKontrId = -1;
            // The contact is resolved only for a positive id; otherwise an empty source id and
            // target id -1 are passed.
            if (r.Get<int>("IDKONTRAHENTA") > 0)
            {
                lIdKontrahentaSprzedawcy = r.Get<string>("IDKONTRAHENTA");
                lKontrId = ImportujKontrahentow(r.Get<int>("IDKONTRAHENTA"), t);
            }
            // MAGDOC is -1 in both SQL branches. IDFAKTURY is COALESCE(AD.ID, -1), so a document
            // without a linked invoice maps to -1 through FakHeadIdx.
            DB.ImportujDokumentMagazynowy(t,
                MagHeadIdx,
                s,
                r.Field<int>("ID"),
                r.Field<string>("IDZEW"),
                lIdKontrahentaSprzedawcy,
                lKontrId,
                r.Field<string>("NUMER"),
                MagazynyIdx.Get<int, int>(r.Get<int>("MAGNUM"), -1),
                MagazynyIdx.Get<int, int>(r.Get<int>("MAGDOC"), -1),
                r.Field<int>("IDTYPU"),
                r.Get<string>("IDFAKTURY"),
                FakHeadIdx.Get<int, int>(r.Field<int>("IDFAKTURY"), -1),
                r.Field<int>("NR"),
                r.Field<DateTime>("DATA_WYSTAWIENIA"),
                r.Field<decimal>("NETTO"),
                r.Field<decimal>("VAT"),
                r.Get<byte[]>("UWAGI").GetString(),
                r.Get<string>("KOD"),
                r.Get<string>("NRHANDL")
                );
        }

        /// <summary>
        /// Maps one warehouse-document position. Headers are keyed by the string IDZEWNAG, so the
        /// header must already be in MagHeadIdx.
        /// </summary>
        public override void OnImportujDokumentyMagazynowePozycja(IDbTransaction t, DataRow r, ImportStat2 s = null)
        {
            // The prefix keeps PZ 5 and WZ 5 apart as "PZ5" and "WZ5", since both tables number
            // their rows independently.
            var lHeadId = MagHeadIdx.Get<string, int>(r.Get<string>("IDZEWNAG"), -1);
            var lTowId = ImportujTowary(r.Get<int>("ID_TOWARU"), t);
            var lPozycjaOpis = $"{r.Get<string>("NUMER")}/{r.Get<int>("LP")}";

            // A missing header is recorded under code 6 with the position id. A resolved header
            // with an unresolved product is recorded under code 7 with the product id.
            if (lHeadId > 0 && lTowId > 0)
                DB.ImportuPozycjeDokumentuMagazynowego(
                    t,
                    s,
                    r.Get<string>("IDZEWNAG"),
                    lHeadId,
                    lPozycjaOpis,
                    r.Get<string>("IDZEW"),
                    r.Get<int>("ID"),
                    r.Get<int>("ID_TOWARU"),
                    r.Get<int>("LP"),
                    lTowId,
                    r.Get<string>("JM"),
                    r.Get<decimal>("ILOSC"),
                    r.Get<decimal>("ILOSC_ZAREZ"),
                    r.Get<decimal>("CENA"),
                    r.Get<decimal>("RABAT"),
                    r.Get<decimal>("STAWKA"),
                    r.Get<byte[]>("UWAGI").GetString()
                    );
            else if (lHeadId <= 0)
                s.Add(6, -1, r.Get<int>("ID"), lPozycjaOpis, 80);
            else
                s.Add(7, -1, r.Get<int>("ID_TOWARU"), lPozycjaOpis, 80);
        }

        #endregion

        /// Sekcja dla komend SQL specyficznych dla danego systemu finansowo-księgowo-kadrowego
        #region DefinicjeSQLiFK

        public string CenySQL
        {
            // Price-group ids and names, used only by OnTest.
            get
            {
                return "SELECT C.ID, C.NAZWA FROM GM_CENY C ORDER BY 1";
            }
        }
        /// <summary>
        /// SQL pobierający identyfikatory i nazwy stawek VAT        
        /// </summary>
        public string StawkiVAT
        {
            // Rate id and name, read by PobierzStawkiVAT through FKKDB.
            get
            {
                return @"
SELECT 
ID,
NAZWA
FROM STAWKI
";
            }
        }

        /// <summary>
        /// SQL pobierający identyfikatory i nazwy magazynów           
        /// </summary>
        public override string MagazynySQL
        {
            // Non-archived warehouses, optionally limited to the codes listed in
            // konfimport.Magazyndef. With a blank Magazyndef every non-archived warehouse is
            // returned.
            get
            {
                return @"
SELECT 
M.ID, 
M.NUMER KOD,
M.NAZWA
FROM GM_MAGAZYNY M
WHERE M.ARCHIWALNY = 0
" + (string.IsNullOrWhiteSpace(konfimport.Magazyndef) ? "" : ("AND M.NUMER IN (" + StringList.InList(konfimport.Magazyndef) + ")")) + @"
ORDER BY M.NUMER
";
            }
        }

        /// <summary>
        /// SQL pobierający identyfikatory towarów, które mają być importowane       
        /// </summary>
        public override string TowaryIdSQL
        {
            // Ids of every GM_TOWARY row with no filter.
            get
            {
                return @"SELECT ID FROM GM_TOWARY";
            }
        }

        /// <summary>
        /// SQL pobierający identyfikatory kontrahentów, które mają być importowane  
        /// </summary>
        public override string KontrahenciIdSQL
        {
            // Ids of every R3_CONTACTS row; KontrahenciSQL later keeps only CONTACT_TYPE = 0.
            get
            {
                return @"SELECT ID FROM R3_CONTACTS";
            }
        }

        /// <summary>
        /// SQL pobierający dane towarów     
        /// </summary>
        /// <param name="aId">W przypadku aId = 0 to zwraca definicję dobraną pod skalowalność, w innym przypadku zwraca definicję dla danego Id</param>
        public override string TowarySQL(int aId = -1)
        {
            // For aId > 0 it returns one product with WHERE T.ID = aId; any other value, including
            // the default -1 and 0, gives all products ordered by T.ID. Each CENAn takes the first
            // GM_CENNIK row (lowest C.ID) for the configured price group with WALUTA = 0. ILOSC
            // sums stock over every GM_TOWARY row sharing the same ID_TOWARU in the selected
            // warehouses. CENAZAKUPU is the newest purchase, and on equal dates the higher price.
            // IDRODZAJ: 'Towar' 0, 'Usługa' 1, 'Koszt' 3, 'Opk. zwrotne' 4, anything else -1.
            return $@"
SELECT
T.ID,
T.SKROT, 
T.SKROT2,
T.CECHY,
T.NAZWA,
T.PKWIU,
T.WAGAB,
GT.NAZWA AS GRUPATOWAROWA,
T.STAWKAVAT, 
M.SKROT JM, 
COALESCE(T.STANMIN, 0) STANMIN, 
COALESCE(R.RABAT1, 0) RABAT1,  
O.TEKST,
CASE WHEN T.TYP = 'Towar' THEN 0 ELSE
CASE WHEN T.TYP = 'Usługa' THEN 1 ELSE
CASE WHEN T.TYP = 'Koszt' THEN 3 ELSE
CASE WHEN T.TYP = 'Opk. zwrotne' THEN 4 ELSE -1 END END END END IDRODZAJ,
(
 SELECT FIRST 1
 C.CENA
 FROM GM_CENNIK C
 WHERE C.ID_TOWARU = T.ID_TOWARU
 AND C.IDCENY = {opcjegimp.CenaDetal}
 AND C.WALUTA = 0
 ORDER BY C.ID
) CENA0,
(
 SELECT FIRST 1
 C.CENA
 FROM GM_CENNIK C
 WHERE C.ID_TOWARU = T.ID_TOWARU
 AND C.IDCENY = {opcjegimp.CenaA}
 AND C.WALUTA = 0
 ORDER BY C.ID
) CENA1,
(
 SELECT FIRST 1
 C.CENA
 FROM GM_CENNIK C
 WHERE C.ID_TOWARU = T.ID_TOWARU
 AND C.IDCENY = {opcjegimp.CenaB}
 AND C.WALUTA = 0
 ORDER BY C.ID
) CENA2,
(
 SELECT FIRST 1
 C.CENA
 FROM GM_CENNIK C
 WHERE C.ID_TOWARU = T.ID_TOWARU
 AND C.IDCENY = {opcjegimp.CenaC}
 AND C.WALUTA = 0
 ORDER BY C.ID
) CENA3,
(
 SELECT FIRST 1
 C.CENA
 FROM GM_CENNIK C
 WHERE C.ID_TOWARU = T.ID_TOWARU
 AND C.IDCENY = {opcjegimp.CenaD}
 AND C.WALUTA = 0
 ORDER BY C.ID
) CENA4,
(
 SELECT COALESCE(SUM(M.ILOSC), 0)
 FROM GM_MAGAZYN M 
 JOIN GM_TOWARY TW ON TW.ID = M.ID_TOWAR
 WHERE TW.ID_TOWARU = T.ID_TOWARU
 AND (M.MAGNUM IN ({IdMagazynowFK}))
) ILOSC,
(
 SELECT FIRST 1 M.CENA_ZAKUPU
 FROM GM_MAGAZYN M 
 JOIN GM_TOWARY TW ON TW.ID = M.ID_TOWAR
 WHERE TW.ID_TOWARU = T.ID_TOWARU
 AND M.MAGNUM IN ({IdMagazynowFK})
 ORDER BY M.DATA_ZAKUPU DESC, M.CENA_ZAKUPU DESC
) CENAZAKUPU
FROM GM_TOWARY T
LEFT JOIN GM_GRUPYT GT ON GT.ID = T.GRUPA
LEFT JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
LEFT JOIN GM_RABATY R ON R.ID = T.RABAT AND R.TYP = 1
LEFT JOIN GM_BLOB O ON O.ID = T.UWAGI
{(aId > 0 ? ("WHERE T.ID = " + aId) : "ORDER BY T.ID")}
";
        }

        /// <summary>
        /// SQL pobierający zdjęcia oraz opisy towarów       
        /// </summary>
        public override string ZdjeciaIOpisyTowaruSQL
        {
            get
            {
                // Photo and description blobs with 0/1 flags read by OnImportujZdjecieIOpisTowaru,
                // limited to rows where T.ID equals T.ID_TOWARU.
                return @"
SELECT
T.ID IDTOWARU,
T.SKROT SKROTNAZWY,
R.OBRAZ ZDJECIE,
O.TEKST OPIS,
CASE WHEN R.OBRAZ IS NULL THEN 0 ELSE 1 END JESTZDJECIE,
CASE WHEN O.TEKST IS NULL THEN 0 ELSE 1 END JESTOPIS
FROM GM_TOWARY T
LEFT JOIN GM_RYSUNKI R ON R.ID = T.RYSUNEK
LEFT JOIN GM_BLOB O ON O.ID = T.UWAGI
WHERE T.ID = T.ID_TOWARU
ORDER BY 1
";
            }
        }

        /// <summary>
        /// SQL pobierający stany magazynowe     
        /// </summary>
        public override string StanyMagazynoweSQL
        {
            get
            {
                // Stock summed per product and warehouse in the selected warehouses. The warehouse
                // filter sits in the inner-join condition, which for an inner join has the same
                // effect as WHERE. IDTOWARU is T.ID_TOWARU, and the grouping also covers SKROT,
                // NAZWA and STANMIN.
                return @"
SELECT
T.ID_TOWARU IDTOWARU, 
T.SKROT SKROTNAZWY, 
T.NAZWA, 
T.STANMIN,
M.MAGNUM IDMAGAZYNU,
MG.NUMER MAGAZYN,
SUM(M.ILOSC) ILOSC
FROM GM_MAGAZYN M
JOIN GM_TOWARY T ON T.ID = M.ID_TOWAR
JOIN GM_MAGAZYNY MG ON MG.ID = M.MAGNUM
AND M.MAGNUM IN (" + IdMagazynowFK + @")
GROUP BY 1, 2, 3, 4, 5, 6
";
            }
        }

        /// <summary>
        /// SQL pobierający dane kontrahentów     
        /// </summary>
        /// <param name="aId">W przypadku aId = 0 to zwraca definicję dobraną pod skalowalność, w innym przypadku zwraca definicję dla danego Id</param>
        public override string KontrahenciSQL(int aId = -1)
        {
            // Contacts with CONTACT_TYPE = 0; aId > 0 adds AND K.ID = aId. TELEFON1 and TELEFON2
            // are the first and second type-1 phones by id. FAKS is the first type-2 phone. EMAIL
            // and WWW are address types 4 and 5, with the default address preferred. MANAGER
            // follows CRM responsibility to person to worker, giving first name and surname.
            return @"
SELECT
K.ID,
K.SHORT_NAME,
K.FULL_NAME,
K.TAXID,
F.REGON,
K.C_DATE,
COALESCE(D.CONTENT, '') CONTENT,
K.STREET,
K.PLACE,
K.ZIPCODE,
K.BUILDING_NUMBER,
K.APARTMENT_NUMBER,
K.ARCHIWALNY,
K.PROVINCE,
K.COUNTRY,
K.PURCHASER,
K.DELIVERER,
K.CANVASSER,
K.POCZTA,
(Select FIRST 1 NUMBER FROM R3_CONTACT_PHONES P WHERE P.CONTACT_ID = K.ID AND P.TYPE_ID = 1 ORDER BY P.ID) TELEFON1,
(Select FIRST 1 SKIP 1 NUMBER FROM R3_CONTACT_PHONES P WHERE P.CONTACT_ID = K.ID AND P.TYPE_ID = 1 ORDER BY P.ID) TELEFON2,
(Select FIRST 1 NUMBER FROM R3_CONTACT_PHONES P WHERE P.CONTACT_ID = K.ID AND P.TYPE_ID = 2 ORDER BY P.ID) FAKS,
(Select FIRST 1 A.ADDRESS FROM R3_CONTACT_WEB_ADDRESSES A WHERE A.CONTACT_ID = K.ID AND A.TYPE_ID = 4 ORDER BY A.DEFAULT_ADDRESS DESC) EMAIL,
(Select FIRST 1 A.ADDRESS FROM R3_CONTACT_WEB_ADDRESSES A WHERE A.CONTACT_ID = K.ID AND A.TYPE_ID = 5 ORDER BY A.DEFAULT_ADDRESS DESC) WWW,
KH.RCENY,
KH.MAXDLUG,
FP.NAZWA FORMAPLATNOSCI,
FP.TERMIN TERMINPLATNOSCI,
CW.IMIE_PIERWSZE || ' ' || CW.NAZWISKO MANAGER,
CRM.PRIVATE,
ET.NAME ZRODLO,
CG.NAME GRUPA,
RA.RABAT1,
K.POWIAT,
K.GMINA
FROM R3_CONTACTS K
LEFT JOIN R3_CONTACTS_FIRMS F ON K.ID = F.CONTACT_ID
LEFT JOIN R3_DESCRIPTIONS D ON D.ID = K.DESCRIPTION_ID
LEFT JOIN GM_KONTRAHENCI KH ON KH.IDK = K.ID
LEFT JOIN GM_SPOSOBY_ZAP FP ON FP.ID = KH.SPOSOB_ZAP
LEFT JOIN R3_CONTACTS_CRM CRM ON CRM.CONTACT_ID = K.ID
LEFT JOIN CRM_RESPONSIBILITIES R ON R.ID = CRM.RESPONSIBILITY_ID
LEFT JOIN CRM_OS_PERSONS PR ON PR.ID = R.OS_PERSON_ID
LEFT JOIN R3_CONTACTS_WORKERS CW ON CW.CONTACT_ID = PR.CONTACT_ID
LEFT JOIN R3_EXT_TYPES ET ON ET.ID = CRM.LEAD_SOURCE_ID
LEFT JOIN R3_CONTACT_GROUPS CG ON CG.ID = K.GROUP_ID
LEFT JOIN GM_RABATY RA ON RA.ID = KH.RRABAT AND RA.TYP = 1
WHERE K.CONTACT_TYPE = 0
" + (aId > 0 ? "AND K.ID = " + aId : "ORDER BY K.ID") + @"
";
        }

        /// <summary>
        /// SQL pobierający sumy płatności    
        /// </summary>
        public override string SumaWplatSQL
        {
            get
            {
                // Per account document, the sum of settled PLN amounts from
                // SP_ROZRACHUNEK_ROZLICZENIE_INFO over its settlements, excluding
                // currency-difference settlements. Kind 7 is included only when ParagonyId > 0.
                return @"
SELECT
AD.ID, 
SUM((SELECT KWOTA_PLN FROM SP_ROZRACHUNEK_ROZLICZENIE_INFO(S.ID))) WPLATA
FROM R3_ACCOUNT_DOCUMENTS AD
JOIN R3_SETTLEMENT S ON AD.ID = S.ACCOUNT_DOC_ID_MAIN
WHERE S.IS_CURR_DIFF = 0 
AND AD.DOC_KIND_ID IN (3, 4, 5, 6" + (ParagonyId > 0 ? ", 7" : "") + @")
GROUP BY AD.ID
"
                ;
            }
        }

        private string FS
        {
            get
            {
return
$@"
SELECT
AD.ID,  
AD.DOC_KIND_ID, 
FS.ID_PLATNIKA, 
FS.ID_ODBIORCY, 
FS.MAGNUM, 
FS.NUMER, 
(
 SELECT FIRST 1 
 KR.ID 
 FROM R3_ACCOUNT_DOCUMENTS KR 
 JOIN GM_KS KS ON KS.ID = KR.DOC_ID AND KR.DOC_KIND_ID = {TypyDokumentow.FSK} 
 WHERE KS.ID_FAKTURY = FS.ID 
 ORDER BY KS.DATA_KOREKTY DESC
) IDKOR,
K.IMIE_PIERWSZE || ' ' || K.NAZWISKO SPRZEDAWCA, 
FS.NR, 
FS.KOD, 
FS.NAZWA_PELNA_PLATNIKA, 
FS.NIP_PLATNIKA, 
FS.NAZWA_SKROCONA_PLATNIKA, 
FS.ULICA_PLATNIKA, 
FS.NRDOMU_PLATNIKA, 
FS.NRLOKALU_PLATNIKA, 
FS.KOD_PLATNIKA, 
FS.MIEJSCOWOSC_PLATNIKA, 
FS.PANSTWO_PLATNIKA, 
FS.SYGNATURA, 
FS.NAZWA_SPOSOBU_PLATNOSCI, 
FS.PLN_WARTOSC_NETTO, 
FS.PLN_KWOTA_VAT, 
FS.RODZAJ_RABATU, 
FS.UWAGI, 
(SELECT SUM(FSP.CENA_KATALOGOWA * FSP.KURS_WAL_CENY_KAT * FSP.ILOSC) FROM GM_FSPOZ FSP WHERE FSP.ID_GLOWKI = FS.ID) WARTOSCNETTOPODS, 
FS.DATA_PLATNOSCI, 
FS.DATA_SPRZEDAZY, 
FS.DATA_WYSTAWIENIA, 
FS.DATAREJESTRACJI, 
FS.NAZWA_PELNA_ODBIORCY, 
FS.ULICA_ODBIORCY || FS.NRDOMU_ODBIORCY || FS.NRLOKALU_ODBIORCY ADRES_ODBIORCY, 
FS.MIEJSCOWOSC_ODBIORCY, 
FS.KOD_ODBIORCY,
AD.KSEF_NR_FAKTURY NUMERKSEF
FROM R3_ACCOUNT_DOCUMENTS AD 
JOIN GM_FS FS ON FS.ID = AD.DOC_ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FS}{(ParagonyId > 0 ? ", " + TypyDokumentow.PA : "")})
LEFT JOIN R3_CONTACTS_WORKERS K ON K.ID = FS.ID_AKWIZYTORA
WHERE FS.DATA_WYSTAWIENIA >= @IMPORTOD
AND ((FS.MAGAZYNOWY <> 1) OR (FS.MAGNUM IN ({IdMagazynowFK})))
";
            }
        }

        /// <summary>
        /// Correction branch: amounts are after minus before, so net 1000 corrected to 800 gives
        /// -200. DATA_KOREKTY occupies the DATA_SPRZEDAZY column, because UNION ALL takes column
        /// names from the FS branch.
        /// </summary>
        private string FSK
        {
            get
            {
                return @$"
SELECT
AD.ID, 
AD.DOC_KIND_ID, 
KS.ID_PLATNIKA, 
KS.ID_ODBIORCY, 
KS.MAGNUM, 
KS.NUMER, 
-1 IDKOR, 
K.IMIE_PIERWSZE || ' ' || K.NAZWISKO SPRZEDAWCA,
KS.NR,
KS.KOD,
KS.NAZWA_PELNA_PLATNIKA, 
KS.NIP_PLATNIKA, 
KS.NAZWA_SKROCONA_PLATNIKA, 
KS.ULICA_PLATNIKA, 
KS.NRDOMU_PLATNIKA, 
KS.NRLOKALU_PLATNIKA, 
KS.KOD_PLATNIKA, 
KS.MIEJSCOWOSC_PLATNIKA, 
KS.PANSTWO_PLATNIKA,
KS.SYGNATURA,
KS.NAZWA_SPOSOBU_PLATNOSCI, 
KS.PLN_WARTOSC_NETTO_PO - KS.PLN_WARTOSC_NETTO_PRZED PLN_WARTOSC_NETTO, 
KS.PLN_KWOTA_VAT_PO - KS.PLN_KWOTA_VAT_PRZED PLN_KWOTA_VAT,
-1 RODZAJ_RABATU, 
KS.UWAGI, 
0 WARTOSCNETTOPODS, 
KS.DATA_PLATNOSCI, 
KS.DATA_KOREKTY, 
KS.DATA_WYSTAWIENIA, 
KS.DATAREJESTRACJI, 
KS.NAZWA_PELNA_ODBIORCY, 
KS.ULICA_ODBIORCY || KS.NRDOMU_ODBIORCY || KS.NRLOKALU_ODBIORCY ADRES_ODBIORCY, 
KS.MIEJSCOWOSC_ODBIORCY, 
KS.KOD_ODBIORCY,
AD.KSEF_NR_FAKTURY NUMERKSEF
FROM R3_ACCOUNT_DOCUMENTS AD 
JOIN GM_KS KS ON KS.ID = AD.DOC_ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FSK})
LEFT JOIN R3_CONTACTS_WORKERS K ON K.ID = KS.ID_AKWIZYTORA 
WHERE KS.DATA_WYSTAWIENIA >= @IMPORTOD
AND ((KS.MAGAZYNOWY <> 1) OR (KS.MAGNUM in ({IdMagazynowFK})))
";
            }
        }

        /// <summary>
        /// Purchase-invoice branch: ID_DOSTAWCY fills both payer and receiver,
        /// DATA_OTRZYMANIA_FAKTURY takes the sale-date slot, and empty strings fill the seller and
        /// receiver-address columns.
        /// </summary>
        private string FZ
        {
            get
            {
                return @$"
SELECT
AD.ID, 
AD.DOC_KIND_ID, 
FZ.ID_DOSTAWCY, 
FZ.ID_DOSTAWCY, 
FZ.MAGNUM, 
FZ.NUMER, 
(
 SELECT FIRST 1 
 KR.ID 
 FROM R3_ACCOUNT_DOCUMENTS KR 
 JOIN GM_KZ KZ ON KZ.ID = KR.DOC_ID AND KR.DOC_KIND_ID = {TypyDokumentow.FZK}
 WHERE KZ.ID_FAKTURY = FZ.ID 
 ORDER BY KZ.DATA_KOREKTY DESC
) IDKOR, 
'', 
FZ.NR, 
FZ.KOD, 
FZ.NAZWA_PELNA_DOSTAWCY, 
FZ.NIP_DOSTAWCY, 
FZ.NAZWA_SKROCONA_DOSTAWCY, 
FZ.ULICA_DOSTAWCY, 
FZ.NRDOMU_DOSTAWCY, 
FZ.NRLOKALU_DOSTAWCY, 
FZ.KOD_DOSTAWCY, 
FZ.MIEJSCOWOSC_DOSTAWCY, 
FZ.PANSTWO_DOSTAWCY, 
FZ.SYGNATURA, 
FZ.NAZWA_SPOSOBU_PLATNOSCI, 
FZ.PLN_WARTOSC_NETTO_PO, 
FZ.PLN_KWOTA_VAT_PO, 
-1 RODZAJ_RABATU, 
FZ.UWAGI, 
0 WARTOSCNETTOPODS,
FZ.DATA_PLATNOSCI, 
FZ.DATA_OTRZYMANIA_FAKTURY,
FZ.DATA_WYSTAWIENIA, 
FZ.DATAREJESTRACJI, 
'', 
'', 
'', 
'',
AD.KSEF_NR_FAKTURY NUMERKSEF
FROM R3_ACCOUNT_DOCUMENTS AD 
JOIN GM_FZ FZ ON FZ.ID = AD.DOC_ID AND AD.DOC_KIND_ID = {TypyDokumentow.FZ}
WHERE FZ.DATA_WYSTAWIENIA >= @IMPORTOD
AND ((FZ.MAGAZYNOWY <> 1) OR (FZ.MAGNUM in ({IdMagazynowFK})))

";
            }
        }

        /// <summary>
        /// Purchase-correction branch with after-minus-before amounts, laid out column for column
        /// like FZ.
        /// </summary>
        private string FZK
        {
            get
            {
                return @$"
SELECT
AD.ID, 
AD.DOC_KIND_ID, 
KZ.ID_DOSTAWCY, 
KZ.ID_DOSTAWCY, 
KZ.MAGNUM, 
KZ.NUMER, 
-1 IDKOR, 
'' SPRZEDAWCA, 
KZ.NR, 
KZ.KOD, 
KZ.NAZWA_PELNA_DOSTAWCY, 
KZ.NIP_DOSTAWCY, 
KZ.NAZWA_SKROCONA_DOSTAWCY, 
KZ.ULICA_DOSTAWCY, 
KZ.NRDOMU_DOSTAWCY, 
KZ.NRLOKALU_DOSTAWCY, 
KZ.KOD_DOSTAWCY, 
KZ.MIEJSCOWOSC_DOSTAWCY, 
KZ.PANSTWO_DOSTAWCY, 
KZ.SYGNATURA, 
KZ.NAZWA_SPOSOBU_PLATNOSCI, 
KZ.PLN_WARTOSC_NETTO_PO - KZ.PLN_WARTOSC_NETTO_PRZED, 
KZ.PLN_KWOTA_VAT_PO - KZ.PLN_KWOTA_VAT_PRZED, 
-1 RODZAJ_RABATU, 
KZ.UWAGI, 
0 WARTOSCNETTOPODS, 
KZ.DATA_PLATNOSCI, 
KZ.DATA_OTRZYMANIA_FAKTURY, 
KZ.DATA_WYSTAWIENIA, 
KZ.DATAREJESTRACJI, 
'', 
'', 
'', 
'',
AD.KSEF_NR_FAKTURY NUMERKSEF
FROM R3_ACCOUNT_DOCUMENTS AD 
JOIN GM_KZ KZ ON KZ.ID = AD.DOC_ID AND AD.DOC_KIND_ID = {TypyDokumentow.FZK}
WHERE KZ.DATA_WYSTAWIENIA >= @IMPORTOD
AND ((KZ.MAGAZYNOWY <> 1) OR (KZ.MAGNUM in ({IdMagazynowFK})))
";
            }
        }

        /// <summary>
        /// The four branches are combined with UNION ALL, which matches columns by position and
        /// takes names from FS. Any column added to one branch must be added at the same place in
        /// all four.
        /// </summary>
        public override string FakturySQL
        {
            get
            {
                return FS + " UNION ALL " + FSK + " UNION ALL " + FZ + " UNION ALL " + FZK;
            }
        }

        /// <summary>
        /// Sales positions. ZAKUPNETTO is the quantity-weighted purchase price of the linked WZ
        /// positions: 2 at 10 and 3 at 20 give (20 + 60) / 5 = 16. A zero total quantity gives 0,
        /// avoiding division by zero. RABATNETTO is the catalogue price in PLN minus the net
        /// selling price.
        /// </summary>
        private string FSP
        {
            get
            {
                return @$"
SELECT 
AD.ID, 
FS.NUMER, 
FSP.LP, 
FSP.ID_TOWARU, 
FSP.NAZWA_ORYGINALNA,
FS.DATA_WYSTAWIENIA, 
FSP.STAWKA, 
M.SKROT JM,
T.PKWIU, 
FSP.ILOSC,
FSP.ID_POZYCJI_KOREKTY,
FSP.UWAGI,
FS.MAGNUM,
CASE WHEN (SELECT SUM(WZP.ILOSC_PO) FROM GM_WZPOZ WZP WHERE WZP.ID_FSPOZ = FSP.ID) <> 0 THEN
  COALESCE((SELECT SUM(WZP.ILOSC_PO * WZP.CENA_ZAKUPU_PO) / SUM(WZP.ILOSC_PO) FROM GM_WZPOZ WZP WHERE WZP.ID_FSPOZ = FSP.ID), 0)
ELSE
  0 
END ZAKUPNETTO,
FSP.ID_STAWKI,
(FSP.CENA_KATALOGOWA * FSP.KURS_WAL_CENY_KAT) - FSP.CENA_SP_PLN_NETTO RABATNETTO,
(FSP.CENA_KATALOGOWA * FSP.KURS_WAL_CENY_KAT) CENANETTO
FROM GM_FSPOZ FSP
JOIN GM_FS FS ON FS.ID = FSP.ID_GLOWKI
JOIN R3_ACCOUNT_DOCUMENTS AD ON FS.ID = AD.DOC_ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FS}{(ParagonyId > 0 ? ", " + TypyDokumentow.PA : "")})
JOIN GM_TOWARY T ON T.ID = FSP.ID_TOWARU
JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
WHERE FS.DATA_WYSTAWIENIA >= @IMPORTOD
AND ((FS.MAGAZYNOWY <> 1) OR (FS.MAGNUM IN ({IdMagazynowFK})))
";
            }
        }

        /// <summary>
        /// Sales-correction positions: quantity, catalogue price and selling price are after minus
        /// before, and -1 fills the correction-link column.
        /// </summary>
        private string KSP
        {
            get
            {
                return @$"
SELECT
AD.ID, 
KS.NUMER, 
KSP.LP, 
KSP.ID_TOWARU, 
KSP.NAZWA_ORYGINALNA, 
KS.DATA_WYSTAWIENIA,
KSP.STAWKA_PO, 
M.SKROT JM,
T.PKWIU, 
KSP.ILOSC_PO - KSP.ILOSC_PRZED, 
-1, 
KSP.UWAGI,
KS.MAGNUM,
CASE WHEN (SELECT SUM(WZP.ILOSC_PO) FROM GM_WZPOZ WZP WHERE WZP.ID_KSPOZ = KSP.ID) <> 0 THEN
  COALESCE((SELECT SUM(WZP.ILOSC_PO * WZP.CENA_ZAKUPU_PO) / SUM(WZP.ILOSC_PO) FROM GM_WZPOZ WZP WHERE WZP.ID_KSPOZ = KSP.ID), 0)
ELSE
  0 
END ZAKUPNETTO,
KSP.ID_STAWKI_PO,
((KSP.CENA_KATALOGOWA_PO * KSP.KURS_WAL_CENY_KAT_PO) - (KSP.CENA_KATALOGOWA_PRZED * KSP.KURS_WAL_CENY_KAT_PRZED)) - (KSP.CENA_SP_PLN_NETTO_PO - KSP.CENA_SP_PLN_NETTO_PRZED) RABATNETTO,
(KSP.CENA_KATALOGOWA_PO * KSP.KURS_WAL_CENY_KAT_PO) - (KSP.CENA_KATALOGOWA_PRZED * KSP.KURS_WAL_CENY_KAT_PRZED) CENANETTO
FROM GM_KSPOZ KSP
JOIN GM_KS KS ON KS.ID = KSP.ID_GLOWKI
JOIN R3_ACCOUNT_DOCUMENTS AD ON KS.ID = AD.DOC_ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FSK})
JOIN GM_TOWARY T ON T.ID = KSP.ID_TOWARU
JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
WHERE KS.DATA_WYSTAWIENIA >= @IMPORTOD
AND ((KS.MAGAZYNOWY <> 1) OR (KS.MAGNUM IN ({IdMagazynowFK})))
";
            }
        }

        /// <summary>
        /// Purchase positions with zero purchase cost and discount; the price is the net purchase
        /// price after changes.
        /// </summary>
        private string FZP
        {
            get
            {
                return @$"
SELECT
AD.ID, 
FZ.NUMER, 
FZP.LP, 
FZP.ID_TOWARU, 
FZP.NAZWA_ORYGINALNA, 
FZ.DATA_WYSTAWIENIA,
FZP.STAWKA_ZAKUPU_PO, 
M.SKROT JM,
T.PKWIU, 
FZP.ILOSC_PO, 
FZP.ID_POZYCJI_KORYGUJACEJ, 
FZP.UWAGI,
FZ.MAGNUM,
0 ZAKUPNETTO,
FZP.ID_STAWKI_ZAKUPU_PO,
0 RABATNETTO,
FZP.CENA_ZAKUPU_NETTO_PO CENANETTO
FROM GM_FZPOZ FZP
JOIN GM_FZ FZ ON FZ.ID = FZP.ID_GLOWKI
JOIN R3_ACCOUNT_DOCUMENTS AD ON FZ.ID = AD.DOC_ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FZ})
JOIN GM_TOWARY T ON T.ID = FZP.ID_TOWARU
JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
WHERE FZ.DATA_WYSTAWIENIA >= @IMPORTOD
AND ((FZ.MAGAZYNOWY <> 1) OR (FZ.MAGNUM IN ({IdMagazynowFK})))
";
            }
        }

        /// <summary>
        /// Purchase-correction positions: quantity and net purchase price are after minus before.
        /// </summary>
        private string KZP
        {
            get
            {
                return @$"
SELECT
AD.ID, 
KZ.NUMER, 
KZP.LP, 
KZP.ID_TOWARU, 
KZP.NAZWA_ORYGINALNA, 
KZ.DATA_WYSTAWIENIA,
KZP.STAWKA_ZAKUPU_PO, 
M.SKROT JM,
T.PKWIU, 
KZP.ILOSC_PO - KZP.ILOSC_PRZED, 
KZP.ID_POZYCJI_KORYGUJACEJ, 
KZP.UWAGI,
KZ.MAGNUM,
0 ZAKUPNETTO,
KZP.ID_STAWKI_ZAKUPU_PO,
0 RABATNETTO,
KZP.CENA_ZAK_NETTO_PO - KZP.CENA_ZAK_NETTO_PRZED CENANETTO
FROM GM_KZPOZ KZP
JOIN GM_KZ KZ ON KZ.ID = KZP.ID_GLOWKI
JOIN R3_ACCOUNT_DOCUMENTS AD ON KZ.ID = AD.DOC_ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FZK})
JOIN GM_TOWARY T ON T.ID = KZP.ID_TOWARU
JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
WHERE KZ.DATA_WYSTAWIENIA >= @IMPORTOD
AND ((KZ.MAGAZYNOWY <> 1) OR (KZ.MAGNUM IN ({IdMagazynowFK})))
";
            }
        }

        /// <summary>
        /// The same positional UNION ALL rule as FakturySQL: names come from FSP, and every branch
        /// must keep the same column order.
        /// </summary>
        public override string FakturyPozycjeSQL
        {
            get
            {
                return FSP + " UNION ALL " + KSP + " UNION ALL " + FZP + " UNION ALL " + KZP;
            }
        }
        
        public override string FakturyWplatySQL 
        { 
            get
            {
                // One row per payment of a settlement, produced by joining the SEL_SETTLE_PAYMENT
                // procedure per settlement with ON 1 = 1. For compensations, the description is
                // the compensation document number and the method is 'Kompensata'. Only
                // settlements with a positive settled amount are included, and the date filter is
                // on the settlement OPERATION_DATE rather than the invoice date.
                return @$"
SELECT
AD.ID IDFAKTURY,
AD.DOC_KIND_ID,
AD.DOCUMENT_NUMBER,
AD.DOCUMENT_DATE,
AD.ID || '_' || NW.ID IDWPLATY,
COALESCE(NW.DOC_NUMBER, NW.DESCRIPTION) DOC_NUMBER,
CASE WHEN SP.ID_KOMPENSATY IS NULL THEN
  NW.DESCRIPTION
ELSE
  KOM.DOC_NUM_FULL
END DESCRIPTION,
CASE WHEN SP.ID_KOMPENSATY IS NOT NULL THEN
  'Kompensata'
ELSE
  P.NAZWA_SPOSOBU_ZAPLATY
END NAZWA_SPOSOBU_ZAPLATY,
NW.AMOUNT_PLN WPLATA,
NW.OPERATION_DATE
FROM R3_ACCOUNT_DOCUMENTS AD
JOIN R3_SETTLEMENT S ON AD.ID = S.ACCOUNT_DOC_ID_MAIN
JOIN R3_SP_PLATNOSCI P ON P.ID_ROZRACHUNKU = S.ID
LEFT JOIN SEL_SETTLE_PAYMENT(S.ID, 'S', 0) NW ON 1 = 1
LEFT JOIN R3_SETTLE_PAYMENT SP ON SP.ID = NW.ID
LEFT JOIN R3_KOMPENSATY KOM ON KOM.ID = SP.ID_KOMPENSATY
WHERE S.IS_CURR_DIFF = 0
AND AD.DOC_KIND_ID IN (3, 4, 5, 6" + (ParagonyId > 0 ? ", 7" : "") + @")
AND (SELECT KWOTA_PLN FROM SP_ROZRACHUNEK_ROZLICZENIE_INFO(S.ID)) > 0 
AND S.OPERATION_DATE >= @IMPORTOD
ORDER BY AD.ID
";
            }
        }

        private string FSID
        {
            get
            {
                return @$"
SELECT
AD.ID
FROM R3_ACCOUNT_DOCUMENTS AD 
JOIN GM_FS FS ON FS.ID = AD.DOC_ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FS}{(ParagonyId > 0 ? ", " + TypyDokumentow.PA : "")})
WHERE (FS.MAGAZYNOWY <> 1) OR (FS.MAGNUM IN ({IdMagazynowFK}))
";
            }
        }

        private string FSKID
        {
            get
            {
                return @$"
SELECT
AD.ID
FROM R3_ACCOUNT_DOCUMENTS AD 
JOIN GM_KS KS ON KS.ID = AD.DOC_ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FSK})
WHERE (KS.MAGAZYNOWY <> 1) OR (KS.MAGNUM in ({IdMagazynowFK}))
";
            }
        }

        private string FZID
        {
            get
            {
                return @$"
SELECT
AD.ID
FROM R3_ACCOUNT_DOCUMENTS AD 
JOIN GM_FZ FZ ON FZ.ID = AD.DOC_ID AND AD.DOC_KIND_ID = {TypyDokumentow.FZ}
WHERE (FZ.MAGAZYNOWY <> 1) OR (FZ.MAGNUM in ({IdMagazynowFK}))
";
            }
        }

        private string FZKID
        {
            get
            {
                return @$"
SELECT
AD.ID
FROM R3_ACCOUNT_DOCUMENTS AD 
JOIN GM_KZ KZ ON KZ.ID = AD.DOC_ID AND AD.DOC_KIND_ID = {TypyDokumentow.FZK}
WHERE (KZ.MAGAZYNOWY <> 1) OR (KZ.MAGNUM in ({IdMagazynowFK}))
";
            }
        }

        /// <summary>
        /// Ids of all four invoice kinds combined, each under the same warehouse rule as the data
        /// queries.
        /// </summary>
        public override string FakturyIdSQL
        {
            get
            {
                return FSID + " UNION ALL " + FSKID + " UNION ALL " + FZID + " UNION ALL " + FZKID;
            }
        }

        /// <summary>
        /// PZ headers: IDZEW "PZ" plus id, IDTYPU 3. The linked purchase invoice is reached through
        /// ID_FZ; without one, IDFAKTURY is -1 and NRHANDL is empty.
        /// </summary>
        public string PZ
        {
            get
            {
                return @$"
SELECT 
'PZ' || PZ.ID IDZEW, 
PZ.ID, 
PZ.ID_DOSTAWCY IDKONTRAHENTA, 
PZ.NUMER, 
PZ.MAGNUM, 
-1 MAGDOC, 
3 IDTYPU, 
PZ.NR, 
COALESCE(AD.ID, -1) IDFAKTURY, 
PZ.DATA_WYSTAWIENIA, 
PZ.WARTOSC_NETTO_ZAKUPU_PO NETTO, 
PZ.KWOTA_VAT_ZAKUPU_PO VAT,
COALESCE(PZ.UWAGI, '') UWAGI, 
PZ.KOD, 
COALESCE(FZ.NUMER, '') NRHANDL 
FROM GM_PZ PZ 
LEFT JOIN GM_FZ FZ ON FZ.ID = PZ.ID_FZ
LEFT JOIN R3_ACCOUNT_DOCUMENTS AD ON AD.DOC_ID = FZ.ID AND AD.DOC_KIND_ID = {TypyDokumentow.FZ}
WHERE PZ.DATA_WYSTAWIENIA >= @IMPORTOD
AND PZ.MAGNUM IN ({IdMagazynowFK})
";
            }
        }

        /// <summary>
        /// WZ headers limited to TYP_DOK_MAGAZYNOWEGO = 'WZ', with IDTYPU 0; the invoice link may
        /// point at an FS or, when ParagonyId &gt; 0, a PA document.
        /// </summary>
        public string WZ
        {
            get
            {
                return @$"
SELECT 
'WZ' || WZ.ID IDZEW, 
WZ.ID, 
WZ.ID_PLATNIKA IDKONTRAHENTA, 
WZ.NUMER, 
WZ.MAGNUM, 
-1 MAGDOC, 
0 IDTYPU,
WZ.NR, 
COALESCE(AD.ID, -1) IDFAKTURY, 
WZ.DATA_WYSTAWIENIA, 
WZ.PLN_WARTOSC_NETTO NETTO, 
WZ.PLN_KWOTA_VAT VAT, 
COALESCE(WZ.UWAGI, '') UWAGI, 
WZ.KOD, 
COALESCE(FS.NUMER, '') NRHANDL
FROM GM_WZ WZ
LEFT JOIN GM_FS FS ON FS.ID = WZ.ID_FS
LEFT JOIN R3_ACCOUNT_DOCUMENTS AD ON AD.DOC_ID = FS.ID AND AD.DOC_KIND_ID IN ({TypyDokumentow.FS}{(ParagonyId > 0 ? ", " + TypyDokumentow.PA : "")})
WHERE WZ.TYP_DOK_MAGAZYNOWEGO = 'WZ'
AND WZ.DATA_WYSTAWIENIA >= @IMPORTOD
AND WZ.MAGNUM IN ({IdMagazynowFK})
";
            }
        }

        public override string DokumentyMagazynoweSQL
        {
            get
            {
                // Both branches share the column order of PZ, because UNION ALL matches columns by
                // position.
                return PZ + " UNION ALL " + WZ;
            }
        }

        public string PZP
        {
            get
            {
                // PZ positions keyed to their header by "PZ" plus header id; discount and reserved
                // quantity are fixed at 0.
                return @"
 SELECT
'PZ' || PZ.ID IDZEWNAG, 
PZP.ID, 
PZ.NUMER, 
'PZP' || PZP.ID IDZEW,
PZP.ID_TOWARU, 
PZP.LP,
M.SKROT JM,
PZP.ILOSC_PO ILOSC, 
PZP.CENA_ZAKUPU_PO CENA, 
PZP.STAWKA_ZAKUPU_PO STAWKA, 
0 RABAT, 
0 ILOSC_ZAREZ, 
PZP.UWAGI,
PZ.MAGNUM,
PZ.DATA_WYSTAWIENIA
FROM GM_PZPOZ PZP
JOIN GM_PZ PZ ON PZ.ID = PZP.ID_GLOWKI
JOIN GM_TOWARY T On T.ID  = PZP.ID_TOWARU
JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
WHERE PZ.DATA_WYSTAWIENIA >= @IMPORTOD
AND PZ.MAGNUM IN (" + IdMagazynowFK + @")
 ";
            }
        }

        public string WZP
        {
            get
            {
                // WZ positions: CENA is catalogue price times rate rounded to 2 places. A
                // catalogue price of 10.00 at rate 4.3210 gives 43.21, and with CENA_SP_PLN_ALT_PO
                // 40.00, RABAT is 3.21.
                return @"
SELECT
'WZ' || WZ.ID IDZEWNAG, 
WZP.ID, 
WZ.NUMER, 
'WZP' || WZP.ID IDZEW,
WZP.ID_TOWARU,
WZP.LP,
M.SKROT JM,
WZP.ILOSC_PO ILOSC,
ROUND(WZP.KURS_WALUTY_CENY_KATALOGOWEJ_PO * WZP.CENA_KATALOGOWA, 2) CENA, 
WZP.STAWKA_SPRZEDAZY_PO STAWKA, 
ROUND((WZP.KURS_WALUTY_CENY_KATALOGOWEJ_PO * WZP.CENA_KATALOGOWA) - WZP.CENA_SP_PLN_ALT_PO, 2) RABAT,
WZP.ILOSC_ZAREZ,
WZP.UWAGI,
WZ.MAGNUM, 
WZ.DATA_WYSTAWIENIA
FROM GM_WZPOZ WZP
JOIN GM_WZ WZ ON WZ.ID = WZP.ID_GLOWKI
JOIN GM_TOWARY T On T.ID  = WZP.ID_TOWARU
JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
WHERE WZ.TYP_DOK_MAGAZYNOWEGO = 'WZ'
AND WZ.DATA_WYSTAWIENIA >= @IMPORTOD
AND WZ.MAGNUM IN (" + IdMagazynowFK + @")
";
            }
        }


        public override string DokumentyMagazynowePozycjeSQL
        {
            get
            {
                return PZP + " UNION ALL " + WZP;
            }
        }
        
        /// <summary>
        /// SQL pobierający id dokumentów magazynowych
        /// </summary>
        public string PZID
        {
            get
            {
                // Prefixed PZ ids in the selected warehouses, without a date filter.
                return @"
SELECT 
'PZ' || PZ.ID IDZEW
FROM GM_PZ PZ 
WHERE PZ.MAGNUM IN (" + IdMagazynowFK + @")
";
            }
        }

        /// <summary>
        /// SQL pobierający id dokumentów magazynowych
        /// </summary>
        public string WZID
        {
            get
            {
                // Prefixed WZ ids of type 'WZ' in the selected warehouses, without a date filter.
                return @"
SELECT 
'WZ' || WZ.ID IDZEW
FROM GM_WZ WZ
WHERE WZ.TYP_DOK_MAGAZYNOWEGO = 'WZ'
AND WZ.MAGNUM IN (" + IdMagazynowFK + @")
";
            }
        }

        public override string DokumentyMagazynoweIdSQL
        {
            get
            {
                // Combined id list in the same "PZ"/"WZ" prefix form used as keys in MagHeadIdx.
                return PZID + " UNION ALL " + WZID;
            }
        }
        #endregion

    }

}
