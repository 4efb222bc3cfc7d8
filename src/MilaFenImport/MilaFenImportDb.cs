/*
 * Writes rows from the FK system into the MilaFen database within a transaction supplied by the
 * caller. For each row the code decides whether to insert it, update only the columns that
 * changed, or leave it alone. Goods, contractors, invoices and warehouse documents are found
 * through their IMPEKSP links. Stock, invoice lines, payments and dictionary entries are found by
 * natural keys. Each import method builds a column dictionary gated by option bits and hands it to
 * Zapisz, then fills the caller's FK-id index so later rows can resolve their parents. The static
 * SQL.konfimport and SQL.opcjegimp must be assigned before any import, archive or delete call, and
 * the archive and delete methods compare the stored links against sets of FK ids that still exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ZalleVia;
using ZalleVia.Entities;

namespace MilaFenImport
{
    /// <summary>
    /// Zapis danych importowanych z systemu FK do bazy MilaFen: dodanie lub aktualizacja wierszy wg opcji KONFIMPORT,
    /// powiązania FK-id => MilaFen-id w IMPEKSP (IDSYSTEMOUT, WERSJAZRODLA), archiwizacja i usuwanie wierszy usuniętych w FK
    /// </summary>
    public class MilaFenImportDb : MilaFenDb
    {
        /// <summary>
        /// Holds the query texts and the static import settings shared by every instance; the table
        /// name in the IdMilaFen and Powiazane texts is interpolated into the SQL rather than
        /// passed as a parameter.
        /// </summary>
        public static class SQL
        {
            /// <summary>
            /// Supplies IDSYSTEMOUT (Typprogramu) and WERSJAZRODLA for every IMPEKSP lookup, the
            /// update and import option bits, and the Id written to IDKONFIMPORT; a null value
            /// makes those calls throw a NullReferenceException.
            /// </summary>
            public static Konfimport konfimport { get; set; }
            /// <summary>
            /// Supplies the contractor search switches, the "all data" flags, the contractor update
            /// flags and the extra price import bits.
            /// </summary>
            public static OpcjeGimp opcjegimp { get; set; }

            /// <summary>
            /// The join to the target table ignores links whose target row no longer exists; with
            /// duplicate links, ordering by IDIMPEKSP returns the oldest one.
            /// </summary>
            public static string IdMilaFen(string tabela) => $@"
SELECT FIRST 1 IE.IDLICZ FROM IMPEKSP IE
JOIN {tabela} X ON X.ID = IE.IDLICZ
WHERE IE.IDTABELI = @IDTABELI AND IE.IDSYSTEMOUT = @IDSYSTEMOUT AND IE.WERSJAZRODLA = @WERSJAZRODLA AND IE.IDOUT = @IDOUT
ORDER BY IE.IDIMPEKSP";

            /// <summary>
            /// Unlike IdMilaFen this returns every link of the table for the current system and
            /// source version, including duplicates, as long as the target row exists.
            /// </summary>
            public static string Powiazane(string tabela) => $@"
SELECT IE.IDLICZ, IE.IDOUT FROM IMPEKSP IE
JOIN {tabela} X ON X.ID = IE.IDLICZ
WHERE IE.IDTABELI = @IDTABELI AND IE.IDSYSTEMOUT = @IDSYSTEMOUT AND IE.WERSJAZRODLA = @WERSJAZRODLA";

            /// <summary>
            /// IDIMPEKSP comes from the IMPEKSP_ID generator; IDODDZIALU is fixed at 1, and
            /// IDTABELIOUT and ARC at 0.
            /// </summary>
            public const string ImpEkspI = @"
INSERT INTO IMPEKSP (IDIMPEKSP, IDTABELI, IDLICZ, IDODDZIALU, IDSYSTEMOUT, IDOUT, IDTABELIOUT, NUMERDOK, WERSJAZRODLA, ARC)
VALUES (GEN_ID(IMPEKSP_ID, 1), @IDTABELI, @IDLICZ, 1, @IDSYSTEMOUT, @IDOUT, 0, @NUMERDOK, @WERSJAZRODLA, 0)";

            /// <summary>
            /// The name must match exactly within the dictionary kind; with duplicates the lowest
            /// ID wins.
            /// </summary>
            public const string Slownik = "SELECT FIRST 1 ID FROM SLOWNIK WHERE IDRODZAJU = @IDRODZAJU AND NAZWA = @NAZWA ORDER BY ID";
            /// <summary>
            /// Warehouses are matched by the code kept in INFOSTRING rather than by name, so
            /// renaming a warehouse in FK updates the same row.
            /// </summary>
            public const string Magazyn = "SELECT FIRST 1 ID FROM SLOWNIK WHERE IDRODZAJU = @IDRODZAJU AND INFOSTRING = @KOD ORDER BY ID";
            /// <summary>
            /// Matches the "first last" concatenation, so the caller passes a trimmed full name.
            /// </summary>
            public const string Operator = "SELECT FIRST 1 ID FROM OPERATOR WHERE IMIE || ' ' || NAZWISKO = @NAZWA ORDER BY ID";
            /// <summary>
            /// Only contractors that are neither archived nor deleted are considered.
            /// </summary>
            public const string KontrahentParagonow = "SELECT FIRST 1 ID FROM KONTRAHENT WHERE SKROTNAZWY = @SKROT AND ARC = 0 AND USUNIETY = 0 ORDER BY ID";
            public const string TowarUslugJednorazowych = "SELECT FIRST 1 ID FROM TOWARY WHERE SKROTNAZWY = 'USŁUGA JEDNORAZOWA' AND USUNIETY = 0 ORDER BY ID";
            /// <summary>
            /// A stock row is identified by the goods and warehouse pair, which gives at most one
            /// row per pair.
            /// </summary>
            public const string Stan = "SELECT FIRST 1 ID FROM STANY WHERE IDTOWARU = @IDTOWARU AND IDMAGAZYNU = @IDMAGAZYNU";
            /// <summary>
            /// Invoice lines are identified by the line number within the header, not by an FK id.
            /// </summary>
            public const string PozycjaFaktury = "SELECT FIRST 1 ID FROM FAKDETAIL WHERE IDFAKHEAD = @IDFAKHEAD AND LP = @LP";
            /// <summary>
            /// Payments and warehouse-document lines are identified by the FK id kept in IDOUT
            /// within their header.
            /// </summary>
            public const string WplataFaktury = "SELECT FIRST 1 ID FROM FAKWPLATY WHERE IDFAKHEAD = @IDFAKHEAD AND IDOUT = @IDOUT";
            public const string PozycjaDokumentu = "SELECT FIRST 1 ID FROM MAGDETAIL WHERE IDMAGHEAD = @IDMAGHEAD AND IDOUT = @IDOUT";

            /// <summary>
            /// NOT EXISTS selects invoices whose contractor is marked deleted, and also those whose
            /// IDKONTRAHENTA has no matching contractor row at all.
            /// </summary>
            public const string FakturyUsunietychKontrahentow = @"
SELECT F.ID FROM FAKHEAD F
WHERE F.IDKONFIMPORT = @IDKONFIMPORT
AND NOT EXISTS (SELECT 1 FROM KONTRAHENT K WHERE K.ID = F.IDKONTRAHENTA AND K.USUNIETY = 0)";
        }

        /// <summary>
        /// Rodzaje słowników MilaFen (SLOWNIK.IDRODZAJU) zapisywanych przez import; magazyn: NAZWA i kod w INFOSTRING
        /// </summary>
        public static class RodzajSlownika
        {
            /// <summary>
            /// Both Slownik and Magazyn filter SLOWNIK.IDRODZAJU by these values, so changing one
            /// points the import at a different dictionary kind.
            /// </summary>
            public const int MAGAZYN = 1;
            public const int GRUPATOWAROWA = 2;
            public const int PODGRUPATOWAROWA = 3;
            public const int JEDNOSTKA = 4;
            public const int VAT = 5;
            public const int MIASTO = 6;
            public const int WOJEWODZTWO = 7;
            public const int KRAJ = 8;
            public const int TYPKONTRAHENTA = 9;
            public const int PODGRUPAKONTRAHENTA = 10;
        }

        /// <summary>
        /// Zapisz results; Kod turns them into the code each statistics class expects, so they
        /// never reach the statistics directly.
        /// </summary>
        private const int DODANO = 0, ZAKTUALIZOWANO = 1, BRAKZMIAN = 2;

        public MilaFenImportDb() : base()
        {
        }

        /// <summary>
        /// Only loads the entity; it does not assign SQL.konfimport, which the caller must still
        /// set.
        /// </summary>
        public bool GetKonfImport(out Konfimport konfimport, int idKonfimport)
        {
            konfimport = GetDbEntity<Konfimport>(idKonfimport);
            return konfimport != null;
        }

        /// <summary>
        /// Returns -1 when no active contractor has this short name, -1 being the fallback passed
        /// to GetScalar.
        /// </summary>
        public int PobierzKontrahentaDlaParagonow(string nazwaskrotkon) =>
            GetScalar(SQL.KontrahentParagonow, -1, P("SKROT", nazwaskrotkon));

        /// <summary>
        /// Towar MilaFen dla pozycji bez towaru w FK (usługi jednorazowe) - pod identyfikatorem FK 0
        /// </summary>
        public void PobierzTowarDlaUslugJednorazowych(Dictionary<int, int> towaryIdx)
        {
            // When no such goods exists, key 0 is left out of the index rather than set to -1.
            var id = GetScalar(SQL.TowarUslugJednorazowych, -1);
            if (id > 0)
                towaryIdx[0] = id;
        }

        #region Import wierszy

        /// <summary>
        /// The warehouse gets no IMPEKSP link; a later run finds it again by code, and a name
        /// changed in FK becomes an update of NAZWA.
        /// </summary>
        public void ImportujMagazyn(IDbTransaction t, Dictionary<int, int> magazynyIdx, ImportStat s, int idMagazynuFK, string kod, string nazwa)
        {
            var id = GetScalar(SQL.Magazyn, t, -1, P("IDRODZAJU", RodzajSlownika.MAGAZYN), P("KOD", kod));
            var akcja = Zapisz(t, "SLOWNIK", ref id, new() { ["IDRODZAJU"] = RodzajSlownika.MAGAZYN, ["INFOSTRING"] = kod, ["NAZWA"] = nazwa });
            magazynyIdx[idMagazynuFK] = id;
            // With ImportStat the action code is reported unchanged (0 added, 1 updated, 2
            // unchanged).
            s.Add(Kod(akcja, s), id, idMagazynuFK, kod);
        }

        public int ImportujTowar(IDbTransaction t, Dictionary<int, int> towaryIdx, ImportStat2 s, int idTowaruFK, string skrotNazwy, string kodTowaru,
            string kod, string nazwaOryginalna, string nazwa, decimal? cena0, decimal? cena1, decimal? cena2, decimal? cena3, decimal? cena4,
            decimal? cenaZakupu, string pkwiu, decimal? ilosc, decimal masa, string grupa, string podgrupa, string vat, string jm, decimal stanMin,
            string modyfikator, decimal rabat, int idRodzaj)
        {
            // Goods are found only through IMPEKSP, so goods that exist in MilaFen without a link
            // are added again as a new row.
            var id = IdMilaFen(t, Module.Towar, "TOWARY", idTowaruFK);
            var nowy = id <= 0;
            var opcje = SQL.konfimport.Opcjeaktualizacji;
            // New goods always receive every column group; existing goods receive a group only
            // with TowaryWszystkieDane or that group's update bit.
            bool Akt(int bit) => nowy || SQL.opcjegimp.TowaryWszystkieDane || opcje.GetBit(bit);
            // Price columns also need a value and the matching extra import bit, even for new
            // goods; for example, with cena1 = 10 and C_BIT_IMPORT_A clear, CENA1 is never
            // written.
            bool Cena(int bitCeny, decimal? cena) => cena.HasValue && SQL.opcjegimp.OpcjeDodatkoweImportu.GetBit(bitCeny);

            // Columns left out of this dictionary are neither compared nor updated, and they are
            // left out of the INSERT column list.
            var k = new Dictionary<string, object>();
            if (Akt(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYDANEPOSTAWOWE))
            {
                k["SKROTNAZWY"] = skrotNazwy;
                k["NAZWA"] = nazwa;
                k["NAZWAORYGINALNA"] = nazwaOryginalna;
                k["KOD"] = kod;
                k["KODTOWARU"] = kodTowaru;
                k["SWW"] = pkwiu;
                k["IDRODZAJ"] = idRodzaj;
                // Slownik adds a missing unit or VAT entry on the fly and gives 0 for a blank
                // name.
                k["IDJEDNOSTKI"] = Slownik(t, RodzajSlownika.JEDNOSTKA, jm);
                k["IDVAT"] = Slownik(t, RodzajSlownika.VAT, vat);
                k["STANMIN"] = stanMin;
                k["RABATPROC"] = rabat;
                // The modifier travels with the basic data but also needs its own extra import
                // bit.
                if (SQL.opcjegimp.OpcjeDodatkoweImportu.GetBit(OpcjeGimp.OpcjeDodatkoweImportuBity.C_BIT_IMPORT_MODYFIKATORA))
                    k["MODYFIKATOR"] = modyfikator;
            }
            if (Akt(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYGRUPA))
                k["IDGRUPYTOWAROWEJ"] = Slownik(t, RodzajSlownika.GRUPATOWAROWA, grupa);
            if (Akt(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYPODGRUPA))
                k["IDPODGRUPYTOWAROWEJ"] = Slownik(t, RodzajSlownika.PODGRUPATOWAROWA, podgrupa);
            // A null quantity leaves ILOSC out even for new goods.
            if (Akt(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARSTANMAGAZYN) && ilosc.HasValue)
                k["ILOSC"] = ilosc;
            if (Akt(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARWYMIARY))
                k["MASA"] = masa;
            // Each tuple pairs a price column with its update bit and its import bit; both gates
            // must pass for the price to be written.
            foreach (var (bitAkt, bitCeny, kolumna, cena) in new[] {
                (OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYCENAZAKUPU, OpcjeGimp.OpcjeDodatkoweImportuBity.C_BIT_IMPORT_ZAKUP, "CENAZAKUPU", cenaZakupu),
                (OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYCENADETAL, OpcjeGimp.OpcjeDodatkoweImportuBity.C_BIT_IMPORT_DETAL, "CENA0", cena0),
                (OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYCENAA, OpcjeGimp.OpcjeDodatkoweImportuBity.C_BIT_IMPORT_A, "CENA1", cena1),
                (OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYCENAB, OpcjeGimp.OpcjeDodatkoweImportuBity.C_BIT_IMPORT_B, "CENA2", cena2),
                (OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYCENAC, OpcjeGimp.OpcjeDodatkoweImportuBity.C_BIT_IMPORT_C, "CENA3", cena3),
                (OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTOWARYCENAD, OpcjeGimp.OpcjeDodatkoweImportuBity.C_BIT_IMPORT_D, "CENA4", cena4) })
                if (Akt(bitAkt) && Cena(bitCeny, cena))
                    k[kolumna] = cena;
            // The kind flags are set only when the goods are inserted, so later runs never change
            // them.
            if (nowy)
            {
                // rodzaje nowego towaru wg opcji importu
                k["HANDLOWY"] = SQL.konfimport.Opcjeimportu.GetBit(OpcjeGimp.OpcjeimportuBity.cImpTHandlowy) ? 1 : 0;
                k["PROMOCYJNY"] = SQL.konfimport.Opcjeimportu.GetBit(OpcjeGimp.OpcjeimportuBity.cImpTPromocyjny) ? 1 : 0;
                k["SERWISOWY"] = SQL.konfimport.Opcjeimportu.GetBit(OpcjeGimp.OpcjeimportuBity.cImpTSerwisowy) ? 1 : 0;
                k["PRODUKCYJNY"] = SQL.konfimport.Opcjeimportu.GetBit(OpcjeGimp.OpcjeimportuBity.cImpTProdukcyjny) ? 1 : 0;
            }

            var akcja = Zapisz(t, "TOWARY", ref id, k);
            // Only inserted goods need a link, since an existing id could only have come from
            // IMPEKSP.
            if (akcja == DODANO)
                Powiaz(t, Module.Towar, id, idTowaruFK, skrotNazwy);
            // The index is filled for every outcome, so stock rows and invoice lines in the same
            // run can map the FK goods id.
            towaryIdx[idTowaruFK] = id;
            s.Add(Kod(akcja, s), id, idTowaruFK, skrotNazwy, Module.Towar);
            return id;
        }

        /// <summary>
        /// Zdjęcie i opis RTF towaru; null = bez zmian; istniejące nadpisywane tylko z opcją aktualizacji zdjęcia (bit 7) / opisu RTF (bit 8)
        /// </summary>
        public void ImportuZdjecieIOpis(IDbTransaction t, ImportStat s, int idTowaruFK, string skrotNazwy, byte[] zdjecie, byte[] opisRtf, int idTowaru)
        {
            // Reads the stored picture and description so empty values can be filled even when the
            // overwrite bits are clear.
            GetFirstRow("SELECT ZDJECIE, OPIS FROM TOWARY WHERE ID = @ID", out var row, t, P("ID", idTowaru));
            var k = new Dictionary<string, object>();
            // A null argument leaves the column alone; if neither column qualifies, Zapisz gets an
            // empty dictionary and reports no change.
            if (zdjecie != null && (SQL.konfimport.Opcjeaktualizacji.GetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTowarZdjecie) || row.Get<byte[]>("ZDJECIE").IsEmpty()))
                k["ZDJECIE"] = zdjecie;
            if (opisRtf != null && (SQL.konfimport.Opcjeaktualizacji.GetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktTowarOpisRTF) || row.Get<byte[]>("OPIS").IsEmpty()))
                k["OPIS"] = opisRtf;
            var akcja = Zapisz(t, "TOWARY", ref idTowaru, k);
            s.Add(Kod(akcja, s), idTowaru, idTowaruFK, skrotNazwy, Module.Towar);
        }

        public int ImportujStanMagazynowy(IDbTransaction t, MagStat s, int idTowaruFK, string skrotNazwy, string magazyn, decimal ilosc, decimal stanMin,
            string lokalizacja, int idTowaru, int idMagazynu)
        {
            // The returned STANY id is what UsunStanyMagazynowe expects in its idStanow set; any
            // stock row left out of that set is deleted there.
            var id = GetScalar(SQL.Stan, t, -1, P("IDTOWARU", idTowaru), P("IDMAGAZYNU", idMagazynu));
            var akcja = Zapisz(t, "STANY", ref id, new() { ["IDTOWARU"] = idTowaru, ["IDMAGAZYNU"] = idMagazynu, ["ILOSC"] = ilosc, ["STANMIN"] = stanMin });
            s.Add(Kod(akcja, s), idTowaruFK, skrotNazwy, magazyn, ilosc, idTowaru);
            return id;
        }

        /// <summary>
        /// Kontrahent: wg powiązania IMPEKSP, a bez niego szukany wg opcji (NIP i skrót, NIP, skrót, nazwa) albo dodawany
        /// (kod 2 - brak NIP bez opcji importu kontrahentów bez NIP, kod 3 - opcja "nie dodawaj nowych")
        /// </summary>
        public int ImportujKontrahenta(IDbTransaction t, Dictionary<int, int> kontrahenciIdx, ImportStatKontrahentow s, int idKontrahentaFK, string skrotNazwy,
            string pelnaNazwa, string nip, string regon, string uwagi, int firma, int idCentrali, string adres, string miasto, string kodPocztowy,
            string adresDom, string adresMieszkanie, string wojewodztwo, string kraj, string typ, string telefon1, string telefon2, string fax,
            string email, string www, int grupaCenowa, decimal limitWartosc, int idFormyPlatnosci, int terminPlatnosci, string manager,
            string informacja, string kierunek, string podgrupa, decimal rabatProc)
        {
            // A found contractor is reused; otherwise one is added unless the options forbid it,
            // in which case the method returns -1.
            var o = SQL.opcjegimp;
            // The short name is cut with Left(30) and used both for searching and for storing.
            var skrot = skrotNazwy.Left(30);
            // Keeps only letters and digits, so "PL 123-456-78-90" becomes "PL1234567890"; a null
            // NIP gives "".
            var prostyNip = new string((nip ?? "").Where(char.IsLetterOrDigit).ToArray());
            var id = IdMilaFen(t, Module.Kontrahent, "KONTRAHENT", idKontrahentaFK);
            // Captured before the search, so a contractor matched by NIP or name also gets its
            // IMPEKSP link, not only a newly added one.
            var powiaz = id <= 0;
            // The searches run in priority order and stop at the first hit because each one checks
            // id <= 0; searches using @NIP are skipped when the simplified NIP is empty, so rows
            // with an empty PROSTYNIP are never matched by it.
            foreach (var (opcja, warunek) in new[] { (o.SzukacNipSkrot, "PROSTYNIP = @NIP AND SKROTNAZWY = @SKROT"), (o.SzukacNip, "PROSTYNIP = @NIP"),
                (o.SzukacSkrot, "SKROTNAZWY = @SKROT"), (o.SzukacNazwa, "PELNANAZWA = @NAZWA") })
                if (id <= 0 && opcja == 1 && (prostyNip != "" || !warunek.Contains("@NIP")))
                    id = GetScalar($"SELECT FIRST 1 ID FROM KONTRAHENT WHERE USUNIETY = 0 AND {warunek} ORDER BY ID", t, -1,
                        P("NIP", prostyNip), P("SKROT", skrot), P("NAZWA", pelnaNazwa));
            var nowy = id <= 0;
            // The "do not add new" option takes priority over the missing-NIP rule when choosing
            // the reported code.
            if (nowy && (o.NieDodajNowego == 1 || (prostyNip == "" && !o.ImpKontrahenciBezNip)))
            {
                s.Add(o.NieDodajNowego == 1 ? 3 : 2, -1, idKontrahentaFK, skrot, Module.Kontrahent);
                // No index entry is made, so later rows that look up this FK contractor will not
                // find it in kontrahenciIdx.
                return -1;
            }

            var opcje = SQL.konfimport.Opcjeaktualizacji;
            // Unlike ImportujTowar, some groups here are gated by konfimport bits and others by
            // flags on opcjegimp; all groups are written for new contractors.
            bool Akt(bool opcja) => nowy || o.KontrahenciWszystkieDane || opcja;
            var k = new Dictionary<string, object>();
            if (Akt(opcje.GetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktKontrahenciDanePodstawowe)))
            {
                k["SKROTNAZWY"] = skrot;
                k["PELNANAZWA"] = pelnaNazwa;
                k["FIRMA"] = firma;
            }
            if (Akt(o.KontrahenciNIPREGON))
            {
                k["NIP"] = nip;
                k["PROSTYNIP"] = prostyNip;
                k["REGON"] = regon;
            }
            if (Akt(o.KontrahenciDaneTeleAdresowe))
            {
                k["ADRES"] = adres;
                k["ADRESDOM"] = adresDom;
                k["ADRESMIESZKANIE"] = adresMieszkanie;
                k["KODPOCZTOWY"] = kodPocztowy;
                k["IDMIASTO"] = Slownik(t, RodzajSlownika.MIASTO, miasto);
                k["IDWOJEWODZTWO"] = Slownik(t, RodzajSlownika.WOJEWODZTWO, wojewodztwo);
                k["IDKRAJ"] = Slownik(t, RodzajSlownika.KRAJ, kraj);
                k["TELEFON1"] = telefon1;
                k["TELEFON2"] = telefon2;
                k["FAX"] = fax;
                k["EMAIL"] = email;
                k["WWW"] = www;
            }
            if (Akt(o.KontrahenciLimitKredytu))
                k["LIMITWARTOSC"] = limitWartosc;
            if (Akt(o.KontrahenciManager))
                k["IDMANAGERA"] = GetScalar(SQL.Operator, t, 0, P("NAZWA", manager.Trim()));
            if (Akt(opcje.GetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktKontrahenciTypPodgrupa)))
            {
                k["IDTYPKONTRAHENTA"] = Slownik(t, RodzajSlownika.TYPKONTRAHENTA, typ);
                k["IDPODGRUPY"] = Slownik(t, RodzajSlownika.PODGRUPAKONTRAHENTA, podgrupa);
            }
            if (Akt(opcje.GetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktKontrahenciPlatnodsci)))
            {
                k["IDFORMYPLATNOSCI"] = idFormyPlatnosci;
                k["TERMINPLATNOSCI"] = terminPlatnosci;
            }
            if (Akt(opcje.GetBit(OpcjeGimp.OpcjeaktualizacjiBity.cImpAktKontrahenciPozostale)))
            {
                k["UWAGI"] = uwagi;
                k["GRUPACENOWA"] = grupaCenowa;
                k["RABATPROC"] = rabatProc;
                k["INFORMACJA"] = informacja;
                k["KIERUNEK"] = kierunek;
                k["IDCENTRALI"] = idCentrali;
            }

            var akcja = Zapisz(t, "KONTRAHENT", ref id, k);
            // Creates the link for both a newly added contractor and one matched by search; a
            // contractor found through IMPEKSP is already linked.
            if (powiaz)
                Powiaz(t, Module.Kontrahent, id, idKontrahentaFK, skrot);
            // The MilaFen id is kept for invoices and documents that refer to the FK contractor.
            kontrahenciIdx[idKontrahentaFK] = id;
            s.Add(Kod(akcja, s), id, idKontrahentaFK, skrot, Module.Kontrahent);
            return id;
        }

        public void ImportujFakture(IDbTransaction t, Dictionary<int, int> fakHeadIdx, ImportStat2 s, int idFakturyFK, int idKontrahentaFK, int idKontrahenta,
            string numerStr, int idKorygowanejFK, int idRodzaj, string sprzedawca, int idOdbiorcyFK, int idOdbiorcy, string odbierajacy, int idTypu,
            int numer, int idPlatnosci, string sufix, string kontrahentNazwa, string kontrahentNip, string kontrahentKodPocztowy, string kontrahentAdres,
            string kontrahentAdresDom, string kontrahentAdresMieszkanie, string kontrahentMiasto, string kontrahentKraj, string platnosc, string dokument,
            decimal netto, decimal vat, decimal? wplata, decimal zaokraglenie, DateTime dataWystawienia, DateTime dataSprzedazy, DateTime terminPlatnosci,
            DateTime dataWpisu, decimal rabatNetto, string rabatOpis, string fakturaOpis, string odbiorcaNazwa, string odbiorcaAdres,
            string odbiorcaKodPocztowy, string odbiorcaMiasto, int idMagazynu, decimal wartoscOpakWyd, decimal wartoscOpakZwr, int idKorygowanej,
            string numerKorygowanej, string numerKsef)
        {
            // Invoices are found only through IMPEKSP, and every listed column is compared on
            // every run.
            var id = IdMilaFen(t, Module.Fakhead, "FAKHEAD", idFakturyFK);
            // A null payment amount is stored as 0; IDKONFIMPORT ties the invoice to this
            // configuration for UsunFakturyUsunietychKontrahentow.
            var akcja = Zapisz(t, "FAKHEAD", ref id, new()
            {
                ["NUMER"] = numer,
                ["NUMER_STR"] = numerStr,
                ["SUFIX"] = sufix,
                ["IDTYPU"] = idTypu,
                ["IDRODZAJ"] = idRodzaj,
                ["DOKUMENT"] = dokument,
                ["DATAWPISU"] = dataWpisu,
                ["DATADOKUMENTU"] = dataWystawienia,
                ["DATASPRZEDAZY"] = dataSprzedazy,
                ["TERMINZAPLATY"] = terminPlatnosci,
                ["IDPLATNOSCI"] = idPlatnosci,
                ["PLATNOSC"] = platnosc,
                ["NETTO"] = netto,
                ["VAT"] = vat,
                ["WPLATA"] = wplata ?? 0m,
                ["ZAOKRAGL"] = zaokraglenie,
                ["RABATNETTO"] = rabatNetto,
                ["WARTOPAKWYD"] = wartoscOpakWyd,
                ["WARTOPAKZWR"] = wartoscOpakZwr,
                ["IDKONTRAHENTA"] = idKontrahenta,
                ["NAZWA"] = kontrahentNazwa,
                ["NIP"] = kontrahentNip,
                ["KOD"] = kontrahentKodPocztowy,
                ["ADRES"] = Utils.String.FormatAdres(kontrahentAdres, kontrahentAdresDom, kontrahentAdresMieszkanie),
                ["MIASTO"] = kontrahentMiasto,
                ["PANSTWO"] = kontrahentKraj,
                ["IDODBIORCY"] = idOdbiorcy,
                ["ODBIORCANAZWA"] = odbiorcaNazwa,
                ["ODBIORCAADRES"] = odbiorcaAdres,
                ["ODBIORCAKOD"] = odbiorcaKodPocztowy,
                ["ODBIORCAIDMIASTO"] = Slownik(t, RodzajSlownika.MIASTO, odbiorcaMiasto),
                ["OPERATOR"] = sprzedawca.Trim(),
                ["ODBIORCA"] = odbierajacy,
                ["RABATOPIS"] = rabatOpis,
                ["FAKTURAOPIS"] = fakturaOpis,
                ["IDMAGAZYNU"] = idMagazynu,
                ["IDKONFIMPORT"] = SQL.konfimport.Id,
                ["IDKORYGOWANEJ"] = idKorygowanej,
                ["NUMERKSEF"] = numerKsef,
            });
            // Only a newly inserted header is linked; an existing id came from its link.
            if (akcja == DODANO)
                Powiaz(t, Module.Fakhead, id, idFakturyFK, numerStr);
            // Lines and payments imported later in this run take the header id from this index.
            fakHeadIdx[idFakturyFK] = id;
            s.Add(Kod(akcja, s), id, idFakturyFK, numerStr, Module.Fakhead);
        }

        /// <summary>
        /// Pozycja faktury (wg faktury i LP); cena zakupu istniejącej pozycji aktualizowana tylko z opcją (cenaZakupu = 1)
        /// </summary>
        public void ImportujPozycjeFaktury(IDbTransaction t, ImportStat2 s, int idFakturyFK, string numer, int idTowaruFK, int idFaktury, int lp,
            string nazwa, int vatProc, string vatNazwa, string pkwiu, decimal cenaNetto, decimal rabatNetto, decimal zakupNetto, decimal ilosc,
            string jm, int idTowaru, string opis, int cenaZakupu, int idMagazynu)
        {
            // Because lines are matched by LP, a line renumbered in FK overwrites whichever line
            // held that number.
            var id = GetScalar(SQL.PozycjaFaktury, t, -1, P("IDFAKHEAD", idFaktury), P("LP", lp));
            var k = new Dictionary<string, object>
            {
                ["IDFAKHEAD"] = idFaktury,
                ["LP"] = lp,
                ["IDTOWARU"] = idTowaru,
                ["NAZWA"] = nazwa,
                ["ILOSC"] = ilosc,
                ["JM"] = jm,
                ["CENANETTO"] = cenaNetto,
                ["RABATNETTO"] = rabatNetto,
                ["VATPROC"] = vatProc,
                ["VAT"] = vatNazwa,
                ["SWW"] = pkwiu,
                ["OPIS"] = opis,
                ["IDMAGAZYNU"] = idMagazynu,
            };
            // The purchase price is always written on insert; on update it is written only when
            // cenaZakupu is exactly 1.
            if (id <= 0 || cenaZakupu == 1)
                k["ZAKUPNETTO"] = zakupNetto;
            var akcja = Zapisz(t, "FAKDETAIL", ref id, k);
            s.Add(Kod(akcja, s), id, idFakturyFK, numer, 3);
        }

        /// <summary>
        /// Wpłata do faktury; dla faktury spoza tego importu (idFaktury &lt;= 0) faktura wg IMPEKSP i jej wpłata = suma wpłat z FK
        /// </summary>
        public void ImportujWplateFaktury(IDbTransaction t, ImportStat2 s, int idFakturyFK, string idWplatyFK, string numerDokumentu, int idFaktury,
            DateTime dataFaktury, decimal kwota, int idFormyPlatnosci, string opis, int idTypu, DateTime dataWplaty, decimal? sumaWplat)
        {
            // Invoices imported in earlier runs are not in this run's index, so their header is
            // found through IMPEKSP.
            var idHead = idFaktury > 0 ? idFaktury : IdMilaFen(t, Module.Fakhead, "FAKHEAD", idFakturyFK);
            if (idHead <= 0)
            {
                // Code 6 is reported and the payment is skipped when the invoice is unknown in
                // MilaFen.
                s.Add(6, -1, idFakturyFK, numerDokumentu, Module.Fakhead);
                return;
            }
            // Only headers from earlier runs get WPLATA overwritten with the FK total; headers
            // imported in this run already received their amount from ImportujFakture, and a null
            // total leaves WPLATA unchanged.
            if (idFaktury <= 0 && sumaWplat.HasValue)
                ExecuteNonQuery("UPDATE FAKHEAD SET WPLATA = @WPLATA WHERE ID = @ID", t, P("WPLATA", sumaWplat), P("ID", idHead));

            // The FK payment id is a string and is compared exactly within the header.
            var id = GetScalar(SQL.WplataFaktury, t, -1, P("IDFAKHEAD", idHead), P("IDOUT", idWplatyFK));
            var akcja = Zapisz(t, "FAKWPLATY", ref id, new()
            {
                ["IDFAKHEAD"] = idHead,
                ["IDOUT"] = idWplatyFK,
                ["NUMERDOK"] = numerDokumentu,
                ["DATA"] = dataWplaty,
                ["KWOTA"] = kwota,
                ["IDFORMYPLATNOSCI"] = idFormyPlatnosci,
                ["OPIS"] = opis,
                ["IDTYPU"] = idTypu,
            });
            s.Add(Kod(akcja, s), id, idFakturyFK, numerDokumentu);
        }

        public void ImportujDokumentMagazynowy(IDbTransaction t, Dictionary<string, int> magHeadIdx, ImportStatDokumentowMagazynowych s, int idDokumentuFK,
            string idDokumentuFKStr, string idKontrahentaFK, int idKontrahenta, string numerStr, int idMagazynu, int idMagazynuDocelowego, int idTypu,
            string idFakturyFK, int idFaktury, int numer, DateTime data, decimal netto, decimal vat, string uwagi, string sufix, string numerFaktury)
        {
            // The invoice is resolved through IMPEKSP only when the caller has no id and an FK
            // invoice id is given; otherwise the value passed in is stored.
            if (idFaktury <= 0 && !string.IsNullOrEmpty(idFakturyFK))
                idFaktury = IdMilaFen(t, Module.Fakhead, "FAKHEAD", idFakturyFK);
            // Documents are linked by the string FK id under table id 79, and the same string keys
            // magHeadIdx.
            var id = IdMilaFen(t, 79, "MAGHEAD", idDokumentuFKStr);
            var akcja = Zapisz(t, "MAGHEAD", ref id, new()
            {
                ["IDTYPU"] = idTypu,
                ["NUMER"] = numer,
                ["NUMER_STR"] = numerStr,
                ["SUFIX"] = sufix,
                ["DATA"] = data,
                ["IDKONTRAHENTA"] = idKontrahenta,
                ["IDMAGAZYNU"] = idMagazynu,
                ["IDMAGAZYNUDOCELOWEGO"] = idMagazynuDocelowego,
                ["IDFAKHEAD"] = idFaktury,
                ["NUMERFAKTURY"] = numerFaktury,
                ["NETTO"] = netto,
                ["VAT"] = vat,
                ["UWAGI"] = uwagi,
                ["IDKONFIMPORT"] = SQL.konfimport.Id,
            });
            // As with invoices, only a newly inserted document is linked.
            if (akcja == DODANO)
                Powiaz(t, 79, id, idDokumentuFKStr, numerStr);
            magHeadIdx[idDokumentuFKStr] = id;
            s.Add(Kod(akcja, s), id, idDokumentuFK, numerStr, 79);
        }

        public void ImportuPozycjeDokumentuMagazynowego(IDbTransaction t, ImportStat2 s, string idDokumentuFK, int idDokumentu, string numer,
            string idPozycjiFKStr, int idPozycjiFK, int idTowaruFK, int lp, int idTowaru, string jm, decimal ilosc, decimal ilosc2, decimal cenaNetto,
            decimal rabatNetto, decimal vat, string opis)
        {
            // Lines are matched by the FK line id, so LP and the other columns follow FK on every
            // run.
            var id = GetScalar(SQL.PozycjaDokumentu, t, -1, P("IDMAGHEAD", idDokumentu), P("IDOUT", idPozycjiFKStr));
            var akcja = Zapisz(t, "MAGDETAIL", ref id, new()
            {
                ["IDMAGHEAD"] = idDokumentu,
                ["IDOUT"] = idPozycjiFKStr,
                ["LP"] = lp,
                ["IDTOWARU"] = idTowaru,
                ["JM"] = jm,
                ["ILOSC"] = ilosc,
                ["ILOSC2"] = ilosc2,
                ["CENANETTO"] = cenaNetto,
                ["RABATNETTO"] = rabatNetto,
                ["VATPROC"] = vat,
                ["OPIS"] = opis,
            });
            s.Add(Kod(akcja, s), id, idPozycjiFK, numer, 80);
        }

        #endregion

        #region Archiwizacja i usuwanie wierszy usuniętych w FK

        /// <summary>
        /// Goods and contractors are only archived here, never deleted.
        /// </summary>
        public void ArchiwizujUsunieteTowary(IDbTransaction t, HashSet<int> idTowarowFK, ArcStat s) => Archiwizuj(t, Module.Towar, "TOWARY", idTowarowFK, s);

        public void ArchiwizujUsunietychKontrahentow(IDbTransaction t, HashSet<int> idKontrahentowFK, ArcStat s) =>
            Archiwizuj(t, Module.Kontrahent, "KONTRAHENT", idKontrahentowFK, s);

        /// <summary>
        /// Usuwa stany towarów w importowanych magazynach, których nie ma już w FK (poza podanymi identyfikatorami stanów)
        /// </summary>
        public void UsunStanyMagazynowe(IDbTransaction t, HashSet<int> idStanow, MagStat s, string idMagazynowMilaFen)
        {
            // A blank warehouse list means no stock row is removed.
            if (string.IsNullOrWhiteSpace(idMagazynowMilaFen))
                return;
            // The ids are spliced into the IN list as text, so the string must be a
            // comma-separated id list such as "3,7".
            GetDataTable($@"
SELECT S.ID, S.IDTOWARU, S.ILOSC, T.SKROTNAZWY, M.INFOSTRING MAGAZYN FROM STANY S
JOIN TOWARY T ON T.ID = S.IDTOWARU
JOIN SLOWNIK M ON M.ID = S.IDMAGAZYNU
WHERE S.IDMAGAZYNU IN ({idMagazynowMilaFen})", out var dt, t);
            // Every stock row in those warehouses whose id is not in idStanow is deleted; an empty
            // set therefore removes all of their stock.
            foreach (DataRow r in dt.Rows)
                if (!idStanow.Contains(r.Get<int>("ID")))
                {
                    ExecuteNonQuery("DELETE FROM STANY WHERE ID = @ID", t, P("ID", r.Get<int>("ID")));
                    // Deleted stock is reported with code 3 and id -1.
                    s.Add(3, -1, r.Get<string>("SKROTNAZWY"), r.Get<string>("MAGAZYN"), r.Get<decimal>("ILOSC"), r.Get<int>("IDTOWARU"));
                }
        }

        /// <summary>
        /// Usuwa faktury tej konfiguracji importu, których kontrahenta usunięto w MilaFen; zwraca liczbę usuniętych
        /// </summary>
        public int UsunFakturyUsunietychKontrahentow()
        {
            // Uses its own transaction and commits only after every listed invoice has been
            // removed.
            using var t = StartTransaction(false);
            GetHashSet<int>(SQL.FakturyUsunietychKontrahentow, out var faktury, t, P("IDKONFIMPORT", SQL.konfimport.Id));
            foreach (var id in faktury)
                UsunDokument(t, Module.Fakhead, "FAKHEAD", id);
            t.Commit();
            // The count is the number of invoice ids found, all of which were removed before the
            // commit.
            return faktury.Count;
        }

        public void UsunUsunieteFaktury(IDbTransaction t, HashSet<int> idFakturFK, DelStat s)
        {
            // Every linked invoice is reported, with a flag saying whether it was removed.
            foreach (var (id, idOut) in Powiazane(t, Module.Fakhead, "FAKHEAD"))
            {
                // An IDOUT that is not an integer becomes int.MinValue, which the FK set does not
                // hold, so that invoice is removed.
                var usun = !idFakturFK.Contains(idOut.ToIntDef(int.MinValue));
                if (usun)
                    UsunDokument(t, Module.Fakhead, "FAKHEAD", id);
                s.Add(usun, idOut, id);
            }
        }

        public void UsunUsunieteDokumentyMagazynowe(IDbTransaction t, HashSet<string> idDokumentowFK, DelStat s)
        {
            // FK document ids are strings and are compared exactly.
            foreach (var (id, idOut) in Powiazane(t, 79, "MAGHEAD"))
            {
                var usun = !idDokumentowFK.Contains(idOut);
                if (usun)
                    UsunDokument(t, 79, "MAGHEAD", id);
                s.Add(usun, idOut, id);
            }
        }

        private void Archiwizuj(IDbTransaction t, int idTabeli, string tabela, HashSet<int> idFK, ArcStat s)
        {
            foreach (var (id, idOut) in Powiazane(t, idTabeli, tabela))
            {
                // The short-circuit runs the UPDATE only for rows missing from FK, and arc is true
                // only when a row actually went from ARC 0 to 1; rows already archived report
                // false.
                var arc = !idFK.Contains(idOut.ToIntDef(int.MinValue))
                    && ExecuteNonQuery($"UPDATE {tabela} SET ARC = 1 WHERE ID = @ID AND ARC = 0", t, P("ID", id)) > 0;
                // An IDOUT that is not an integer is reported as -1.
                s.Add(arc, idOut.ToIntDef(-1), id, idTabeli);
            }
        }

        /// <summary>
        /// Usuwa nagłówek dokumentu (pozycje i wpłaty usuwa baza - klucze obce ON DELETE CASCADE) z jego powiązaniami IMPEKSP
        /// </summary>
        private void UsunDokument(IDbTransaction t, int idTabeli, string tabela, int id)
        {
            // The link is deleted before the header in the same transaction, so no link is left
            // pointing at a removed row.
            ExecuteNonQuery("DELETE FROM IMPEKSP WHERE IDTABELI = @IDTABELI AND IDLICZ = @ID", t, P("IDTABELI", idTabeli), P("ID", id));
            ExecuteNonQuery($"DELETE FROM {tabela} WHERE ID = @ID", t, P("ID", id));
        }

        #endregion

        #region Powiązania IMPEKSP, słowniki, zapis wierszy

        /// <summary>
        /// These three parameters limit every link lookup to the current system and source version;
        /// links written under another Typprogramu or Wersjazrodla are not seen.
        /// </summary>
        private IDbDataParameter[] ParIMPEKSP(int idTabeli) =>
            [P("IDTABELI", idTabeli), P("IDSYSTEMOUT", SQL.konfimport.Typprogramu), P("WERSJAZRODLA", SQL.konfimport.Wersjazrodla)];

        /// <summary>
        /// Id MilaFen powiązanego z identyfikatorem FK (IMPEKSP tego systemu i wersji źródła), -1 gdy brak
        /// </summary>
        private int IdMilaFen(IDbTransaction t, int idTabeli, string tabela, object idFK) =>
            GetScalar(SQL.IdMilaFen(tabela), t, -1, [.. ParIMPEKSP(idTabeli), P("IDOUT", Convert.ToString(idFK, CultureInfo.InvariantCulture))]);

        /// <summary>
        /// The document number is cut to 50 characters before it is stored in NUMERDOK.
        /// </summary>
        private void Powiaz(IDbTransaction t, int idTabeli, int id, object idFK, string numerDok) =>
            ExecuteNonQuery(SQL.ImpEkspI, t, [.. ParIMPEKSP(idTabeli), P("IDLICZ", id), P("IDOUT", Convert.ToString(idFK, CultureInfo.InvariantCulture)),
                P("NUMERDOK", numerDok.Left(50))]);

        private List<(int Id, string IdOut)> Powiazane(IDbTransaction t, int idTabeli, string tabela)
        {
            // The result lists MilaFen id and FK id pairs taken from the shared IMPEKSP
            // parameters.
            GetDataTable(SQL.Powiazane(tabela), out var dt, t, ParIMPEKSP(idTabeli));
            return dt.Rows.Cast<DataRow>().Select(r => (r.Get<int>("IDLICZ"), r.Get<string>("IDOUT"))).ToList();
        }

        /// <summary>
        /// Id pozycji słownika o podanej nazwie (dodawanej, gdy jej brak); 0 dla pustej nazwy
        /// </summary>
        private int Slownik(IDbTransaction t, int rodzaj, string nazwa)
        {
            if (string.IsNullOrWhiteSpace(nazwa))
                return 0;
            // The trimmed name is used both for the lookup and for the insert, so " Kg " and "Kg"
            // resolve to the same entry.
            var id = GetScalar(SQL.Slownik, t, -1, P("IDRODZAJU", rodzaj), P("NAZWA", nazwa.Trim()));
            // For a name that is found, Zapisz compares identical values and reports no change;
            // for a missing one it inserts the entry and sets id.
            Zapisz(t, "SLOWNIK", ref id, new() { ["IDRODZAJU"] = rodzaj, ["NAZWA"] = nazwa.Trim() });
            return id;
        }

        /// <summary>
        /// Dodaje wiersz (brak wiersza o tym id) z nowym id z generatora TABELA_ID albo zmienia w nim kolumny o innej wartości;
        /// wynik: DODANO, ZAKTUALIZOWANO, BRAKZMIAN
        /// </summary>
        private int Zapisz(IDbTransaction t, string tabela, ref int id, Dictionary<string, object> kolumny)
        {
            // Only the columns being written are selected; an id of 0 or less, or an id with no
            // row, falls through to the insert, and an empty dictionary selects just ID and
            // returns BRAKZMIAN.
            if (id > 0 && GetFirstRow($"SELECT ID{string.Concat(kolumny.Keys.Select(c => ", " + c))} FROM {tabela} WHERE ID = @ID", out var row, t, P("ID", id)))
            {
                // Values are compared through Wartosc, so 12.5 stored as 12.50000 equals 12.5,
                // 1.23456 equals 1.2346 after rounding to 4 places, dates differing only in
                // milliseconds are equal, and NULL equals "".
                var zmiany = kolumny.Where(k => Wartosc(row[k.Key]) != Wartosc(k.Value)).ToList();
                if (zmiany.Count == 0)
                    return BRAKZMIAN;
                // Only the changed columns go into SET, so the other columns keep whatever MilaFen
                // holds.
                ExecuteNonQuery($"UPDATE {tabela} SET {string.Join(", ", zmiany.Select(k => $"{k.Key} = @{k.Key}"))} WHERE ID = @ID", t,
                    [.. zmiany.Select(k => P(k.Key, k.Value)), P("ID", id)]);
                return ZAKTUALIZOWANO;
            }
            // The new id comes from the generator named after the table, for example TOWARY_ID;
            // any id passed in is replaced.
            id = GEN_ID(tabela + "_ID", 1, t);
            // ID is added to the caller's dictionary, which therefore changes after an insert.
            kolumny["ID"] = id;
            ExecuteNonQuery($"INSERT INTO {tabela} ({string.Join(", ", kolumny.Keys)}) VALUES ({string.Join(", ", kolumny.Keys.Select(c => "@" + c))})", t,
                [.. kolumny.Select(k => P(k.Key, k.Value))]);
            return DODANO;
        }

        /// <summary>
        /// Wartość do porównania: NULL = "", liczby z dokładnością do 4 miejsc (NUMERIC dialektu 1 to DOUBLE)
        /// </summary>
        private static string Wartosc(object v) => v switch
        {
            null or DBNull => "",
            byte[] b => Convert.ToBase64String(b),
            DateTime d => d.ToString("s"),
            string str => str,
            _ => Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), 4).ToString("0.####", CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Kod akcji dla statystyki kroku: 0 dodano, dalej aktualizacja i brak zmian wg klasy statystyki
        /// </summary>
        private static int Kod(int akcja, object s) => akcja == DODANO ? 0 : s switch
        {
            ImportStatKontrahentow => akcja == ZAKTUALIZOWANO ? 1 : 4,
            ImportStat2 or ImportStatDokumentowMagazynowych or MagStat => akcja == ZAKTUALIZOWANO ? 2 : 1,
            _ => akcja,
        };

        #endregion
    }
}
