/*
 * Reads a source database through T-SQL queries and feeds each returned row to the shared import
 * pipeline. The SQL properties select warehouses, products, photos, stock, contractors, sales
 * documents with their lines and payments, and warehouse documents with their lines. Each On*
 * handler turns one row into a DB.Import* call. Handlers map source ids to local ids through
 * MagazynyIdx, FakHeadIdx, MagHeadIdx and WplatyIdx, or through ImportujTowary and
 * ImportujKontrahentow. A row that cannot be resolved is recorded in the stats object and skipped,
 * so a header must already be in its index before its lines, payments or linked warehouse
 * documents can attach to it.
 */
using System;
using System.Data;

using ZalleVia;
using ZalleVia.DB;
using ZalleVia.Entities;
using static ZalleVia.Utils;

using MilaFenImport;

using static IWSubiektNexo.IWSubiektNexoApp.TypDokumentu;

using String = ZalleVia.Utils.String;

namespace IWSubiektNexo
{
  /// <summary>
  /// Subclass that only overrides hooks and SQL strings; connection state (FKDB), options
  /// (opcjegimp, konfimport) and the id indexes come from the base class.
  /// </summary>
  public class IWSubiektNexoApp: MilaFenImportApp
  {
    /// <summary>
    /// Display name interpolated into the log and error messages written by this class.
    /// </summary>
    override public string SystemOut => "Subiekt Nexo";
    override public int IdSystemOut => 12;

    #region INIT
    /// <summary>
    /// Writes the active import configuration to the log before importing. Integer matching flags
    /// count as enabled only when they equal exactly 1; any other value prints NIE.
    /// </summary>
    override public void OnLogKonfimport()
    {
      L.Info($" - baza danych {this.SystemOut}: {this.konfimport.Serwer} {this.konfimport.Sciezka}");

      // The start date is printed as yyyy.MM.dd; the same cutoff reaches the document queries
      // through the @IMPORTOD parameter.
      L.Info(" - import danych od: " + this.konfimport.ImportOd().ToString("yyyy.MM.dd"));
      L.Debug(" - import towarów: " + (this.opcjegimp.ImpTowary ? "TAK" : "NIE"));
      L.Debug(" - archiwizacja towarów: " + (this.opcjegimp.ArchiwizujUsunieteTowary ? "TAK" : "NIE"));
      L.Debug(" - import zdjęć towarów: " + (this.opcjegimp.ImpZdjecTowarow ? "TAK" : "NIE"));
      L.Debug(" - import stanów magazynowych: " + (this.opcjegimp.ImportStanyM ? "TAK" : "NIE"));
      L.Debug(" - import kontrahentów: " + (this.opcjegimp.ImpKontrahenci ? "TAK" : "NIE"));
      L.Debug(" - łączenie nowych kontrahentów wg skrótu: " + (this.opcjegimp.SzukacSkrot == 1 ? "TAK" : "NIE"));
      L.Debug(" - łączenie nowych kontrahentów wg nr NIP: " + (this.opcjegimp.SzukacNip == 1 ? "TAK" : "NIE"));
      L.Debug(" - łączenie nowych kontrahentów wg nazwy: " + (this.opcjegimp.SzukacNazwa == 1 ? "TAK" : "NIE"));
      L.Debug(" - archiwizacja kontrahentów: " + (this.opcjegimp.ArcKontrahentow ? "TAK" : "NIE"));
      L.Debug(" - import dokumentów handlowych: " + (this.opcjegimp.ImpFakturyS ? "TAK" : "NIE"));
      L.Debug(" - import dokumentów pro-forma: " + (this.opcjegimp.ImpFakturyProForma ? "TAK" : "NIE"));
      L.Debug(" - import dokumentów magazynowych: " + (this.opcjegimp.ImportDokMag ? "TAK" : "NIE"));

      // Quoted so that an empty warehouse filter shows up as "" in the log; MagazynySQL treats a
      // blank value as no filter.
      L.Debug(" - kody magazynów do importu: \"" + this.konfimport.Magazyndef + "\"");

      L.Debug($" - wersja danych: {this.konfimport.Wersjazrodla}");

      L.Debug(" - skrót kontrahenta dla paragonów: " + this.konfimport.Nazwaskrotkon);

      L.Debug(" - konfiguracja cen: " + this.opcjegimp.KonfiguracjaCen);

      L.Info("");
    }

    /// <summary>
    /// Creates FKDB from the server, database, login and password in konfimport and opens it.
    /// OnTest reads through FKDB without checking it, so it needs this call to have returned true
    /// first.
    /// </summary>
    override public bool OnTestConnectionFK()
    {
      L.Info("Łączenie z bazą danych " + this.SystemOut + " ...");

      this.FKDB = new SqlDb()
      {
        Host = this.konfimport.Serwer,
        Name = this.konfimport.Sciezka,
        User = this.konfimport.Login,
        Pass = this.konfimport.Haslo,

        L = this.L
      };

      // On failure FKDB still holds the unconnected instance; the caller has to act on the false
      // result.
      if (!this.FKDB.Connect())
      {
        L.Error("Nie udało się połączyć z bazą danych " + this.SystemOut + "!");
        return false;
      }

      // Reached only after a successful Connect, so the version query runs on a live connection.
      L.Info("Wersja serwera: " + this.FKDB.GetServerVersion());
      L.Info("");

      return true;
    }

    /// <summary>
    /// Read-only diagnostics against the source database that log problems and import nothing.
    /// Product and contractor symbols are checked against DLUGOSC_SYMBOLU for length and for
    /// uniqueness of their leading characters. For contractors the uniqueness check is
    /// case-insensitive.
    /// </summary>
    override public void OnTest()
    {
      // Limit for every check below; changing it changes both the WHERE conditions and the LEFT()
      // prefix that is grouped on.
      const int DLUGOSC_SYMBOLU = 30;

      L?.Info("Testy integracji ....");
      L?.Info("");

      #region lista grup cen z programu i ich nazwy (zwracanych przez Go.NET)
      L?.Info("Pobieranie grup cenowych ...");
      // GetDictionary returns the number of rows loaded; with no price lists the table header is
      // skipped entirely.
      if (this.FKDB.GetDictionary<int, string>(CenySQL, out var ceny) > 0)
      {
        L.Info(" Id => Cena FK => Cena MilaFen");
        // Lists each price list as source id, source title, then the name opcjegimp.NazwaCeny
        // gives for that id, so the price mapping in the options can be checked by eye.
        foreach (var k in ceny.Keys)
          L.Info($" {k} => {ceny[k]} => {this.opcjegimp.NazwaCeny(k)}");
      }
      L?.Info("");
      #endregion

      #region sprawdzenie długości symbolu towaru
      L?.Info($"Długość symbolu towaru > {DLUGOSC_SYMBOLU} znaków ...");
      // Lists products whose symbol is longer than 30 characters; LEN ignores trailing spaces, so
      // "ABC " counts as 3.
      int count = this.FKDB.GetDataTable(
        $"SELECT Id, Symbol, LEN(Symbol) Dl FROM MODELDANYCHCONTAINER.ASORTYMENTY A WHERE LEN(Symbol) > {DLUGOSC_SYMBOLU}",
        out var d);

      if (count > 0)
      {
        // Odmien is given the singular and two plural forms so the count is declined by number,
        // e.g. 1 towar, 3 towary, 7 towarów.
        L.Warning($"Znaleziono {String.Odmien(count, "towar", "towary", "towarów")} z symbolem dłuższym niż {DLUGOSC_SYMBOLU} znaków!");
        L.Debug("Id;Symbol;Długość");
        foreach (DataRow r in d.Rows)
          L.Debug($"{r["Id"]};{r["Symbol"]};{r["Dl"]}");
      }
      L?.Info("");
      #endregion

      #region Sprawdzenie unikatowości pierwszych 30 znaków towarów
      // The table is cleared before reuse; the null-conditional covers a query that left d unset.
      d?.Clear();
      L?.Info($"Unikatowość pierwszych {DLUGOSC_SYMBOLU} znaków symbolu towaru ...");
      // Groups products on the first 30 characters of their symbol; e.g. two 35-character symbols
      // that differ only in the last five characters fall into one group with Cnt 2.
      count = this.FKDB.GetDataTable(
        $"SELECT LEFT(Symbol, {DLUGOSC_SYMBOLU}) Symbol, Count(*) Cnt FROM MODELDANYCHCONTAINER.ASORTYMENTY A GROUP BY LEFT(Symbol, {DLUGOSC_SYMBOLU}) HAVING Count(*) > 1",
        out d);

      if (count > 0)
      {
        // Reported as an error and not a warning, because such symbols become duplicates once cut
        // to 30 characters.
        L.Error($"Znaleziono powtórzenia towarów (biorąc pod uwagę {DLUGOSC_SYMBOLU} znaków)!");
        L.Debug("Symbol;Ilość");
        foreach (DataRow r in d.Rows)
          L.Debug($"{r["Symbol"]};{r["Cnt"]}");
      }
      L?.Info("");
      #endregion

      #region sprawdzanie długości symbolu kontrahenta
      d?.Clear();
      L?.Info($"Długość symbolu kontrahenta > {DLUGOSC_SYMBOLU} znaków ...");
      // Same length check for contractors, measured on the full signature column, sorted by that
      // signature.
      count = this.FKDB.GetDataTable(
        $"SELECT ID, Sygnatura_PelnaSygnatura SKROT, LEN(Sygnatura_PelnaSygnatura) DL FROM ModelDanychContainer.Podmioty WHERE LEN(Sygnatura_PelnaSygnatura) > {DLUGOSC_SYMBOLU} ORDER BY Sygnatura_PelnaSygnatura", 
        out d);

      if (count > 0)
      {
        L.Warning($"Znaleziono {String.Odmien(count, "kontrahenta", "kontrahentów", "")} z symbolem dłuższym niż {DLUGOSC_SYMBOLU} znaków!");
        L.Debug("Id;Symbol;Długość");
        foreach (DataRow r in d.Rows)
          L.Debug($"{r["ID"]};{r["SKROT"]};{r["DL"]}");
      }
      L?.Info("");
      #endregion

      #region Sprawdzenie unikatowości nazw kontrahentów
      d?.Clear();
      L?.Info($"Unikatowość nazwy kontrahenta (biorąd pod uwagę pierwszych {DLUGOSC_SYMBOLU} znaków) ...");
      // UPPER makes "abc" and "ABC" collide, and the > '' condition leaves out empty and NULL
      // signatures, so blank contractors are not counted as duplicates of each other.
      count = this.FKDB.GetDataTable(
        $"SELECT LEFT(UPPER(Sygnatura_PelnaSygnatura), {DLUGOSC_SYMBOLU}) SKROT, COUNT(*) CNT FROM ModelDanychContainer.Podmioty WHERE Sygnatura_PelnaSygnatura > '' GROUP BY LEFT(UPPER(Sygnatura_PelnaSygnatura), {DLUGOSC_SYMBOLU}) HAVING COUNT(*) > 1",
        out d);
      if (count > 0)
      {
        // count here is the number of duplicate groups, not the number of contractors involved.
        L.Error($"Znaleziono ({count}) powtórzenia kontrahentów (biorąc pod uwagę {DLUGOSC_SYMBOLU} znaków, bez rozróżniania wielkości znaków)!");
        L.Debug("Nazwa;Ilość");
        foreach (DataRow r in d.Rows)
          L.Debug($"{r["Skrot"]};{r["Cnt"]}");
      }
      L?.Info("");
      #endregion
    }
    #endregion

    #region IMPORT
    /// <summary>
    /// Passes the warehouse id, code and name straight through; DB.ImportujMagazyn receives
    /// MagazynyIdx, which the other handlers later read to map source warehouse ids.
    /// </summary>
    override public void OnImportujMagazyn(IDbTransaction t, DataRow r, ImportStat s)
    {
      this.DB.ImportujMagazyn(t, this.MagazynyIdx, s, r.Get<int>("ID"), r.Get<string>("KOD"), r.Get<string>("NAZWA"));
    }

    /// <summary>
    /// Imports one product row from TowarySQL and returns DB.ImportujTowar's result.
    /// </summary>
    override public int OnImportujTowar(IDbTransaction t, DataRow r, ImportStat2 s)
    {
      // The short code is trimmed, upper-cased and shortened with Left(50); a NULL symbol becomes
      // "" first so none of these calls run on null.
      string skrot = (r.Field<string>("SKROTNAZWY") ?? "").Trim().ToUpper().Left(50);
      // A purely numeric VAT symbol gets " %" appended, e.g. "23" becomes "23 %", while a symbol
      // such as "zw" is passed on unchanged.
      string vat = r.Field<string>("VATSYMBOL").IsDigitsOnly() ? r.Field<string>("VATSYMBOL") + " %" : r.Field<string>("VATSYMBOL");

      // Prices CENA0–CENA4 and CENAZAKUPU stay nullable, because the price-list subqueries in
      // TowarySQL return NULL when a product has no entry in that list.
      return this.DB.ImportujTowar(t, this.TowaryIdx, s,
        r.Field<int>("ID"),
        skrot,
        r.Field<string>("SKROTNAZWY"),
        r.Field<string>("KOD"),
        "",
        r.Field<string>("NAZWA"),
        r.Field<decimal?>("CENA0"),
        r.Field<decimal?>("CENA1"),
        r.Field<decimal?>("CENA2"),
        r.Field<decimal?>("CENA3"),
        r.Field<decimal?>("CENA4"),
        r.Field<decimal?>("CENAZAKUPU"),
        r.Field<string>("PKWIU"),
        r.Field<decimal?>("STAN"),
        0m,
        r.Field<string>("GRUPA"),
        "",
        vat,
        r.Field<string>("JM"),
        0m,
        r.Field<string>("OPIS"),
        0m,
        r.Field<int>("IDRODZAJ"));
    }

    /// <summary>
    /// Imports the main photo of a product. ImportujTowary resolves the source product id to a
    /// local one, and a result of zero or less skips the row without recording anything in the
    /// stats.
    /// </summary>
    override public void OnImportujZdjecieIOpisTowaru(IDbTransaction t, DataRow r, ImportStat s)
    {
      int idTowaru = ImportujTowary(r.Get<int>("IDTOWARU"), t);
      if (idTowaru > 0)
      {
        byte[] zdjecie = r.Field<byte[]>("ZDJECIE");
        this.DB.ImportuZdjecieIOpis(t, s, r.Field<int>("IDTOWARU"), r.Get<string>("SKROTNAZWY"), zdjecie, null, idTowaru);
      }
    }

    /// <summary>
    /// Returns -1 unless the stock was passed to DB.ImportujStanMagazynowy. The warehouse lookup
    /// defaults to 0, so a warehouse outside MagazynyIdx also counts as unresolved.
    /// </summary>
    override public int OnImportujStanMagazynowy(IDbTransaction t, DataRow r, MagStat s)
    {
      int wynik = -1;
      int idTowaru = ImportujTowary(r.Get<int>("IDTOWARU"), t);
      int idMagazynu = this.MagazynyIdx.Get(r.Get<int>("IDMAGAZYNU"), 0);

      // Both ids must be positive; otherwise the row is recorded in the stats with upper-cased
      // symbol and warehouse code and the local product id found, which may be 0 or negative.
      if (idTowaru > 0 && idMagazynu > 0)
        wynik = this.DB.ImportujStanMagazynowy(t, s, r.Get<int>("IDTOWARU"), r.Get<string>("SKROTNAZWY"), r.Get<string>("MAGAZYN"), r.Field<decimal>("ILOSC"), 0m, "", idTowaru, idMagazynu);
      else
        s.Add(9, r.Get<int>("IDTOWARU"), r.Get<string>("SKROTNAZWY").ToUpper(), r.Get<string>("MAGAZYN").ToUpper(), r.Get<decimal>("ILOSC"), idTowaru);

      return wynik;
    }

    /// <summary>
    /// Maps one KontrahenciSQL row onto DB.ImportujKontrahenta and returns its result. The price
    /// list id is converted by opcjegimp.GrupaCenowa, and the payment form name is looked up in
    /// IDFORMYPLATNOSCI with 0 when the name is not there.
    /// </summary>
    override public int OnImportujKontrahenta(IDbTransaction t, DataRow r, ImportStatKontrahentow s)
    {
      return this.DB.ImportujKontrahenta(t, this.KontrahenciIdx, s,
        r.Get<int>("ID"),
        r.Get<string>("SKROTNAZWY"),
        r.Get<string>("PELNANAZWA"),
        r.Get<string>("NIP"),
        r.Get<string>("REGON"),
        r.Get<string>("UWAGI"),
        r.Get<int>("FIRMA"),
        0,
        r.Get<string>("ADRES"),
        r.Get<string>("MIASTO"),
        r.Get<string>("KODPOCZTOWY"),
        r.Get<string>("ADRESDOM"),
        r.Get<string>("ADRESMIESZKANIE"),
        r.Get<string>("WOJEWODZTWO"),
        r.Get<string>("KRAJ"),
        "",
        r.Get<string>("TELEFON1"),
        "",
        "",
        r.Get<string>("EMAIL"),
        r.Get<string>("WWW"),
        this.opcjegimp.GrupaCenowa(r.Get<int>("IDGRUPYCENOWEJ")),
        r.Get<decimal>("LIMITWARTOSC"),
        Consts.FieldValues.IDFORMYPLATNOSCI.GET(r.Get<string>("FORMAPLATNOSCI"), 0),
        r.Get<int>("TERMINPLATNOSCI"),
        r.Get<string>("MANAGER"),
        "",
        "",
        "",
        0m);
    }

    /// <summary>
    /// Imports one invoice header from FakturySQL. Without a source contractor (IDKONTRAHENTA ≤ 0),
    /// both buyer and receiver fall back to ParagonyId. With one, both are resolved through
    /// ImportujKontrahentow, where IDODBIORCY already falls back to the buyer in SQL.
    /// </summary>
    override public void OnImportujFakture(IDbTransaction t, DataRow r, ImportStat2 s)
    {
      int idKontrahenta = this.ParagonyId;
      int idOdbiorcy = this.ParagonyId;
      if (r.Get<int>("IDKONTRAHENTA") > 0)
      {
        idKontrahenta = ImportujKontrahentow(r.Get<int>("IDKONTRAHENTA"), t);
        idOdbiorcy = ImportujKontrahentow(r.Get<int>("IDODBIORCY"), t);
      }

      // -1 when the document's warehouse is not in MagazynyIdx; the header is still imported with
      // that value.
      int idMagazynu = this.MagazynyIdx.Get(r.Get<int>("IDMAGAZYNU"), -1);

      string uwagi;
      // Builds the notes text: e.g. RABATPROC 5 and WALUTA "EUR" give "Rabat 5.00% Waluta: EUR",
      // with the decimal separator of the current culture; without a discount only the currency is
      // written.
      if (r.Get<decimal>("RABATPROC") > 0)
        uwagi = $"Rabat {r.Get<decimal>("RABATPROC"):0.00}% Waluta: {r.Get<string>("WALUTA")}";
      else
        uwagi = "Waluta: " + r.Get<string>("WALUTA");

      // A corrected document is linked only when the source gives its number, and only if that
      // document is already in FakHeadIdx; otherwise -1 is passed along with the number text.
      int idKorygowanej = -1;
      string numerKorygowanej = r.Get<string>("NUMERSTRKORYGOWANEJ");
      if (!string.IsNullOrWhiteSpace(numerKorygowanej))
        idKorygowanej = this.FakHeadIdx.Get(r.Get<int>("IDKORYGOWANEJ"), -1);

      // Stops only an unresolved buyer; ParagonyId itself must be positive for documents without a
      // contractor to be imported.
      if (idKontrahenta > 0)
      {
        this.DB.ImportujFakture(t, this.FakHeadIdx, s,
          r.Get<int>("ID"),
          r.Get<int>("IDKONTRAHENTA"),
          idKontrahenta,
          r.Get<string>("NUMERSTR"),
          r.Get<int>("IDKORYGOWANEJ"),
          r.Get<int>("IDRODZAJ"),
          r.Get<string>("SPRZEDAWCA"),
          r.Get<int>("IDODBIORCY"),
          idOdbiorcy,
          r.Get<string>("ODBIERAJACY"),
          r.Get<int>("IDTYPU"),
          r.Get<int>("NUMER"),
          Consts.FieldValues.IDFORMYPLATNOSCI.GET(r.Get<string>("FORMAPLATNOSCI").Trim(), 0),
          r.Get<string>("SUFIX"),
          r.Get<string>("KONTRAHENT_NAZWA"),
          r.Get<string>("KONTRAHENT_NIP"),
          r.Get<string>("KONTRAHENT_KODPOCZTOWY"),
          r.Get<string>("KONTRAHENT_ADRES"),
          r.Get<string>("KONTRAHENT_ADRESDOM"),
          r.Get<string>("KONTRAHENT_ADRESMIESZKANIE"),
          r.Get<string>("KONTRAHENT_MIASTO"),
          r.Get<string>("KONTRAHENT_KRAJ"),
          r.Get<string>("FORMAPLATNOSCI"),
          r.Get<string>("DOKUMENT"),
          r.Get<decimal>("NETTO"),
          r.Get<decimal>("VAT"),
          r.Get<decimal>("WPLATA"),
          0m,
          r.Get<DateTime>("DATAWYSTAWIENIA"),
          r.Get<DateTime>("DATASPRZEDAZY"),
          r.Get<DateTime>("TERMINPLATNOSCI"),
          r.Get<DateTime>("DATAWYSTAWIENIA"),
          r.Get<decimal>("RABATNETTO"),
          uwagi,
          r.Get<string>("FAKTURAOPIS"),
          r.Get<string>("ODBIORCA_NAZWA"),
          r.Get<string>("ODBIORCA_ADRES"),
          r.Get<string>("ODBIORCA_KODPOCZTOWY"),
          r.Get<string>("ODBIORCA_MIASTO"),
          idMagazynu,
          r.Get<decimal>("WARTOSCOPAKWYD"),
          r.Get<decimal>("WARTOSCOPAKZWR"),
          idKorygowanej,
          numerKorygowanej,
          r.Get<string>("NUMERKSEF"));
        return;
      }

      // Reached when no local contractor was found; the document is counted as rejected with its
      // source id and number, and nothing is written.
      s.Add(6, -1, r.Field<int>("ID"), r.Get<string>("NUMERSTR"), Module.Fakhead);
    }

    /// <summary>
    /// Imports one invoice line. The header is looked up in FakHeadIdx and the product through
    /// ImportujTowary, and both must be positive. numer joins document number and line number, e.g.
    /// "A/12" with LP 3 gives "A/12/3".
    /// </summary>
    override public void OnImportujFakturyPozycja(IDbTransaction t, DataRow r, ImportStat2 s)
    {
      int idFaktury = this.FakHeadIdx.Get(r.Get<int>("IDHEAD"), -1);
      int idTowaru = ImportujTowary(r.Get<int>("IDTOWARU"), t);
      int idMagazynu = this.MagazynyIdx.Get(r.Get<int>("IDMAGAZYNU"), -1);
      string numer = $"{r.Get<string>("NUMERSTR")}/{r.Get<int>("LP")}";

      if (idFaktury > 0 && idTowaru > 0)
      {
        this.DB.ImportujPozycjeFaktury(t, s,
          r.Get<int>("IDHEAD"),
          numer,
          r.Get<int>("IDTOWARU"),
          idFaktury,
          r.Get<int>("LP"),
          r.Get<string>("NAZWA"),
          (int)r.Get<decimal>("VAT"),
          r.Get<string>("VATNAZWA"),
          r.Get<string>("PKWIU"),
          r.Get<decimal>("CENANETTO"),
          r.Get<decimal>("RABATNETTO"),
          r.Get<decimal>("ZAKUPNETTO"),
          r.Field<decimal>("ILOSC"),
          r.Get<string>("JM"),
          idTowaru,
          r.Get<string>("OPIS"),
          this.opcjegimp.FakturyPozCeZakupu ? 1 : 0,
          idMagazynu);
        return;
      }

      // A missing header is reported first, so a line lacking both header and product is counted
      // only once, under the header code.
      if (idFaktury <= 0)
      {
        s.Add(6, -1, r.Get<int>("IDHEAD"), numer, 3);
        return;
      }

      s.Add(7, -1, r.Get<int>("IDTOWARU"), numer, 3);
    }

    /// <summary>
    /// Imports one payment matched to an invoice. When the invoice is not in FakHeadIdx, sumaWplat
    /// is read from WplatyIdx under the source invoice id, defaulting to 0, or becomes null if
    /// WplatyIdx itself is null. When the invoice is found, 0 is passed.
    /// </summary>
    override public void OnImportujFakturyWplata(IDbTransaction t, DataRow r, ImportStat2 s)
    {
      int idFaktury = this.FakHeadIdx.Get(r.Get<int>("FAKTURA_ID"), -1);

      decimal? sumaWplat = 0m;
      if (idFaktury <= 0)
        sumaWplat = this.WplatyIdx?.Get(r.Get<int>("FAKTURA_ID"), 0m);

      this.DB.ImportujWplateFaktury(t, s,
        r.Get<int>("FAKTURA_ID"),
        r.Get<int>("ID").ToString(),
        r.Get<string>("NUMERSTR"),
        idFaktury,
        r.Get<DateTime>("FAKTURA_DATA"),
        r.Get<decimal>("KWOTA"),
        Consts.FieldValues.IDFORMYPLATNOSCI.GET(r.Get<string>("FAKTURA_FORMAPLATNOSCI"), 0),
        "",
        r.Get<int>("FAKTURA_IDTYPU"),
        r.Get<DateTime>("DATA"),
        sumaWplat);
    }

    /// <summary>
    /// Imports one warehouse document header. A document with a source contractor that cannot be
    /// resolved is rejected and counted; a document without one goes on with id -1 and an empty
    /// source id.
    /// </summary>
    override public void OnImportujDokumentMagazynowy(IDbTransaction t, DataRow r, ImportStatDokumentowMagazynowych s)
    {
      string idKontrahentaFK = "";
      int idKontrahenta = -1;
      if (r.Get<int>("IDKONTRAHENTA") > 0)
      {
        idKontrahentaFK = r.Get<string>("IDKONTRAHENTA");
        idKontrahenta = ImportujKontrahentow(r.Get<int>("IDKONTRAHENTA"), t);
        if (idKontrahenta <= 0)
        {
          s.Add(4, -1, r.Field<int>("ID"), r.Get<string>("NUMERSTR"), 79);
          return;
        }
      }

      // Source and target warehouses map through MagazynyIdx with -1 when unknown. The linked
      // invoice is found only if it is already in FakHeadIdx, so invoices must be imported first
      // for the link to exist.
      this.DB.ImportujDokumentMagazynowy(t, this.MagHeadIdx, s,
        r.Get<int>("ID"),
        r.Get<string>("ID"),
        idKontrahentaFK,
        idKontrahenta,
        r.Field<string>("NUMERSTR"),
        this.MagazynyIdx.Get(r.Get<int>("IDMAGAZYNUSRC"), -1),
        this.MagazynyIdx.Get(r.Get<int>("IDMAGAZYNUDST"), -1),
        r.Field<int>("IDTYPU"),
        r.Get<string>("FAKTURA_ID"),
        this.FakHeadIdx.Get(r.Get<int>("FAKTURA_ID"), -1),
        r.Field<int>("NUMER"),
        r.Field<DateTime>("DATA"),
        r.Field<decimal>("NETTO"),
        r.Field<decimal>("VAT"),
        r.Get<string>("UWAGI"),
        r.Get<string>("SUFIX"),
        r.Get<string>("FAKTURA_NUMERSTR"));
    }

    /// <summary>
    /// Imports one warehouse document line. The header is looked up in MagHeadIdx by IDHEAD as a
    /// string, matching the text id passed when the header was imported, and the product is looked
    /// up through ImportujTowary.
    /// </summary>
    override public void OnImportujDokumentyMagazynowePozycja(IDbTransaction t, DataRow r, ImportStat2 s)
    {
      int idDokumentu = this.MagHeadIdx.Get(r.Get<string>("IDHEAD"), -1);
      int idTowaru = ImportujTowary(r.Get<int>("IDTOWARU"), t);
      string numer = $"{r.Get<string>("NUMERSTR")}/{r.Get<int>("LP")}";

      if (idDokumentu > 0 && idTowaru > 0)
      {
        this.DB.ImportuPozycjeDokumentuMagazynowego(t, s,
          r.Get<string>("IDHEAD"),
          idDokumentu,
          numer,
          r.Get<string>("ID"),
          r.Get<int>("ID"),
          r.Get<int>("IDTOWARU"),
          r.Get<int>("LP"),
          idTowaru,
          r.Get<string>("JM"),
          r.Get<decimal>("ILOSC"),
          r.Get<decimal>("ILOSC"),
          r.Get<decimal>("CENANETTO"),
          r.Get<decimal>("RABATNETTO"),
          r.Get<decimal>("VAT"),
          r.Get<string>("OPIS"));
        return;
      }

      // As with invoice lines, a missing header takes precedence over a missing product when
      // recording the rejection.
      if (idDokumentu <= 0)
      {
        s.Add(6, -1, r.Get<int>("IDHEAD"), numer, 80);
        return;
      }

      s.Add(7, -1, r.Get<int>("IDTOWARU"), numer, 80);
    }
    #endregion

    #region SQL
    /// <summary>
    /// Empty unless pro-forma import is on; otherwise it widens the type filter with an OR for ZK
    /// documents whose configuration symbol is 'FP'. It sits inside the parentheses of the WHERE
    /// clause so the OR does not escape the other conditions.
    /// </summary>
    private string ProformaSQL => !this.opcjegimp.ImpFakturyProForma ? "" : $"OR (K.TYPDOKUMENTU = {ZK} AND K.SYMBOL = 'FP')";

    /// <summary>
    /// Id and title of every price list, used by OnTest to show the price mapping.
    /// </summary>
    public string CenySQL =>
@"SELECT C.ID, C.TYTUL FROM MODELDANYCHCONTAINER.CENNIKI C ORDER BY 1";

    /// <summary>
    /// With Magazyndef blank there is no WHERE and every warehouse is read; otherwise only symbols
    /// in the list produced by StringList.InList are read.
    /// </summary>
    override public string MagazynySQL => $@"SELECT 
M.ID, 
M.SYMBOL KOD,
M.NAZWA
FROM MODELDANYCHCONTAINER.MAGAZYNY M
{(string.IsNullOrWhiteSpace(this.konfimport.Magazyndef) ? "" :
"WHERE M.SYMBOL IN (" + StringList.InList(this.konfimport.Magazyndef) + ")")}
";

    /// <summary>
    /// Product query. With id ≥ 0 it returns that one product even if it is in the recycle bin; the
    /// default -1 returns all products not in the recycle bin, ordered by id. RODZAJ_ID is recoded:
    /// 2→0, 1→1, 8→3, 4→2, 3→4, anything else -1. STAN is the available quantity summed over all
    /// warehouses, NULL when there is no stock row.
    /// </summary>
    override public string TowarySQL(int id = -1) =>
$@"
SELECT
A.ID,
A.SYMBOL SKROTNAZWY,
KK.KOD,
A.NAZWA,
A.OPIS,
A.PKWIU,
A.KODCN,
A.CENAEWIDENCYJNA,
A.STRONAWWW,
A.UWAGI,
A.PELNACHARAKTERYSTYKA,
CASE WHEN A.RODZAJ_ID = 2 THEN 0 ELSE
CASE WHEN A.RODZAJ_ID = 1 THEN 1 ELSE
CASE WHEN A.RODZAJ_ID = 8 THEN 3 ELSE
CASE WHEN A.RODZAJ_ID = 4 THEN 2 ELSE
CASE WHEN A.RODZAJ_ID = 3 THEN 4 ELSE -1 END END END END END IDRODZAJ,
A.ZNACZNIKI,
G.NAZWA GRUPA,
JM.SYMBOL JM,
V.SYMBOL VATSYMBOL,
V.STAWKA VATSTAWKA,
(SELECT SUM(SM.ILOSCDOSTEPNA) FROM MODELDANYCHCONTAINER.STANYMAGAZYNOWE SM WHERE SM.ASORTYMENT_ID = A.ID) STAN,
(SELECT PC.CENANETTO FROM MODELDANYCHCONTAINER.POZYCJECENNIKA PC WHERE PC.ASORTYMENT_ID = A.ID AND PC.CENNIK_ID = {this.opcjegimp.CenaDetal}) CENA0,
(SELECT PC.CENANETTO FROM MODELDANYCHCONTAINER.POZYCJECENNIKA PC WHERE PC.ASORTYMENT_ID = A.ID AND PC.CENNIK_ID = {this.opcjegimp.CenaA}) CENA1,
(SELECT PC.CENANETTO FROM MODELDANYCHCONTAINER.POZYCJECENNIKA PC WHERE PC.ASORTYMENT_ID = A.ID AND PC.CENNIK_ID = {this.opcjegimp.CenaB}) CENA2,
(SELECT PC.CENANETTO FROM MODELDANYCHCONTAINER.POZYCJECENNIKA PC WHERE PC.ASORTYMENT_ID = A.ID AND PC.CENNIK_ID = {this.opcjegimp.CenaC}) CENA3,
(SELECT PC.CENANETTO FROM MODELDANYCHCONTAINER.POZYCJECENNIKA PC WHERE PC.ASORTYMENT_ID = A.ID AND PC.CENNIK_ID = {this.opcjegimp.CenaD}) CENA4,
(SELECT PC.SZACOWANYKOSZT FROM MODELDANYCHCONTAINER.POZYCJECENNIKA PC WHERE PC.ASORTYMENT_ID = A.ID AND PC.CENNIK_ID = {this.opcjegimp.CenaZakup}) CENAZAKUPU,
A.ISINRECYCLEBIN USUNIETY
FROM MODELDANYCHCONTAINER.ASORTYMENTY A
LEFT JOIN MODELDANYCHCONTAINER.GRUPYASORTYMENTU G ON G.ID = A.GRUPA_ID
LEFT JOIN MODELDANYCHCONTAINER.JEDNOSTKIMIARASORTYMENTOW J ON J.ASORTYMENTPODSTAWOWEJ_ID = A.ID
LEFT JOIN MODELDANYCHCONTAINER.JEDNOSTKIMIAR JM ON JM.ID = J.JEDNOSTKAMIARY_ID
LEFT JOIN MODELDANYCHCONTAINER.STAWKIVAT V ON V.ID = A.STAWKAVATSPRZEDAZ_ID 
LEFT JOIN MODELDANYCHCONTAINER.KODYKRESKOWE KK ON KK.JEDNOSTKAMIARYASORTYMENTUZKODEMPODSTAWOWYM_ID = J.ID
WHERE 1=1
{(id >= 0 ? $"AND A.ID = {id}" : "AND A.ISINRECYCLEBIN = 0 ORDER BY A.ID")}
";

    /// <summary>
    /// Contractor query, limited to entries with a non-empty full signature; id &gt; 0 adds a
    /// single-id filter, any other value orders all rows by id. PELNANAZWA uses the company name,
    /// else first name plus surname. FIRMA is 1 only for Typ 2. The price list is the lowest id at
    /// the contractor's price level, and the payment form is the one with the highest Procent, ties
    /// going to the higher id.
    /// </summary>
    override public string KontrahenciSQL(int id) =>
@"
SELECT 
P.ID,
P.NIP, -- 16
P.NIPSformatowany, --31
P.NIPUE, -- 20
P.Sygnatura_PelnaSygnatura SKROTNAZWY, --64
P.NazwaSkrocona NAZWASKROCONA, -- 128
COALESCE(F.NAZWA, O.Imie + ' ' + O.Nazwisko) PELNANAZWA, --512
F.KRS, --10
F.REGON, --20
CASE WHEN P.Typ = 2 THEN 1 ELSE 0 END FIRMA,
P.Uwagi UWAGI, --256
P.Telefon TELEFON1, --256
P.Aktywny AKTYWNY,
(SELECT TOP 1 C.Id FROM ModelDanychContainer.Cenniki C WHERE C.PoziomCen_Id = P.Podmiot_PoziomCen_Id ORDER BY C.Id) IDGRUPYCENOWEJ,
P.LimitKredytuKupieckiego LIMITWARTOSC,
P.TerminPlatnosciSprzedaz TERMINPLATNOSCI,
(SELECT TOP 1 FP.NAZWA FROM ModelDanychContainer.FormyPlatnosciPodmiotu FPP JOIN ModelDanychContainer.FormyPlatnosci FP ON FP.Id = FPP.FormaPlatnosci_Id WHERE FPP.Podmiot_Id = P.ID ORDER BY FPP.Procent DESC, FPP.ID DESC) FORMAPLATNOSCI, -- 50
G.Nazwa GRUPA, --64
ASZ.Ulica ADRES, --64
ASZ.NrDomu ADRESDOM, --10
ASZ.NrLokalu ADRESMIESZKANIE, --10
ASZ.KodPocztowy KODPOCZTOWY, --10
ASZ.Miejscowosc MIASTO, --64
ASZ.Poczta POCZTA, --64
W.Nazwa WOJEWODZTWO, --64
PT.Nazwa KRAJ, --64
U.Sygnatura MANAGER_KOD, --6
U.Login MANAGER_LOGIN, --128
U.Nazwa MANAGER, -- 32,
ZP.Nazwa ZRODLO, -- 64
O.Imie + ' ' + O.Nazwisko OSOBA,
O.PESEL OSOBA_PESEL,
CASE P.PODTYP
  WHEN 0 THEN 'Wspólnik'
  WHEN 1 THEN 'Pracownik'
  WHEN 3 THEN 'Osoba'
  WHEN 4 THEN 'ZUS'
  WHEN 5 THEN 'OrganPodatkowy'
  WHEN 6 THEN 'FunduszPromocji'
  WHEN 7 THEN 'Firma'
  WHEN 8 THEN 'InstytucjaFinansowa'
  WHEN 9 THEN 'CentrumAutoryzacji'
  WHEN 10 THEN 'InstytucjaInna'
  WHEN 11 THEN 'MojaFirma'
  WHEN 12 THEN 'Komornik'
  WHEN 13 THEN 'KlientBiura'
  WHEN 14 THEN 'WspolnikBiurowy'
  ELSE 'Inny'
END PODTYP,
(SELECT TOP 1 KO.WARTOSC FROM ModelDanychContainer.Kontakty KO WHERE KO.Rodzaj_Id = 4 AND KO.Podstawowy = 1 AND KO.Podmiot_Id = P.ID) WWW, --256
(SELECT TOP 1 KO.WARTOSC FROM ModelDanychContainer.Kontakty KO WHERE KO.Rodzaj_Id = 3 AND KO.Podstawowy = 1 AND KO.Podmiot_Id = P.ID) EMAIL --256
FROM ModelDanychContainer.Podmioty P
LEFT JOIN ModelDanychContainer.PodmiotGrupa PG ON PG.Podmioty_Id = P.Id
LEFT JOIN ModelDanychContainer.Grupy G ON G.Id = PG.Grupy_Id
LEFT JOIN ModelDanychContainer.Adresy_AdresPodmiotu AP ON AP.PodmiotAdresuPodstawowego_Id = P.Id
LEFT JOIN ModelDanychContainer.Adresy A ON A.Id = AP.Id
LEFT JOIN ModelDanychContainer.AdresySzczegoly ASZ ON ASZ.Adres_Id = A.Id
LEFT JOIN ModelDanychContainer.Wojewodztwa W ON W.Id = ASZ.Wojewodztwo_Id
LEFT JOIN ModelDanychContainer.Panstwa PT ON PT.ID = COALESCE(W.Panstwo_Id, A.Panstwo_Id)
LEFT JOIN ModelDanychContainer.OpiekunowiePodmiotu OP ON OP.PodmiotOpiekunaPodstawowego_Id = P.ID
LEFT JOIN ModelDanychContainer.Uzytkownicy U ON U.ID = OP.UzytkownikId
LEFT JOIN ModelDanychContainer.Firmy F ON F.Firma_Podmiot_Id = P.Id
LEFT JOIN ModelDanychContainer.Osoby O ON O.Podmiot_Id = P.ID
LEFT JOIN ModelDanychContainer.ZrodlaPozyskania ZP ON ZP.ID = P.Podmiot_ZrodloPozyskania_Id
WHERE COALESCE(P.Sygnatura_PelnaSygnatura, '') > ''
" + (id > 0 ? $"AND P.ID = {id}" : "ORDER BY P.ID") + @"
";

    /// <summary>
    /// Ids of all products, including those in the recycle bin.
    /// </summary>
    override public string TowaryIdSQL =>
@"SELECT A.ID FROM MODELDANYCHCONTAINER.ASORTYMENTY A";

    /// <summary>
    /// Main photos only: the media element must be flagged as the main image, the file must be a
    /// non-empty 'jpg' and the product must not be in the recycle bin.
    /// </summary>
    override public string ZdjeciaIOpisyTowaruSQL =>
@"
SELECT
  MMA.OBIEKT_ID IDTOWARU,
  ZD.DANE ZDJECIE,
  A.PELNACHARAKTERYSTYKA OPISHTML,
  DD.NAZWA NAZWA,
  DD.TYP TYP,
  DD.ROZMIAR ROZMIAR,
  A.SYMBOL SKROTNAZWY
FROM MODELDANYCHCONTAINER.MEDIADOKUMENTELEMENTY_MEDIADOKUMENTELEMENT_ASORTYMENT MMA
JOIN MODELDANYCHCONTAINER.ZAWARTOSCIDOKUMENTOW ZD ON ZD.ID = MMA.ID
JOIN MODELDANYCHCONTAINER.MEDIADOKUMENTELEMENTY MDE ON MDE.ID = MMA.ID
JOIN MODELDANYCHCONTAINER.DOKUMENTYDANE DD ON DD.ID = ZD.DOKUMENTDANE_ID
JOIN MODELDANYCHCONTAINER.ASORTYMENTY A ON A.ID = MMA.OBIEKT_ID
WHERE MDE.ZDJECIEGLOWNE = 1
  AND A.ISINRECYCLEBIN = 0
  AND DD.ROZMIAR > 0
  AND DD.TYP = 'jpg'
ORDER BY A.SYMBOL";

    /// <summary>
    /// Available stock summed per product and warehouse, so several stock rows for one pair become
    /// one row; e.g. 4 and 6 give ILOSC 10.
    /// </summary>
    override public string StanyMagazynoweSQL =>
@"
SELECT
  A.ID IDTOWARU,
  A.SYMBOL SKROTNAZWY,
  SM.MAGAZYN_ID IDMAGAZYNU,
  M.SYMBOL MAGAZYN,
  SUM(SM.ILOSCDOSTEPNA) ILOSC
FROM MODELDANYCHCONTAINER.STANYMAGAZYNOWE SM
JOIN MODELDANYCHCONTAINER.ASORTYMENTY A ON A.ID = SM.ASORTYMENT_ID
JOIN MODELDANYCHCONTAINER.MAGAZYNY M ON M.ID = SM.MAGAZYN_ID
WHERE A.ISINRECYCLEBIN = 0
GROUP BY A.ID, A.SYMBOL, SM.MAGAZYN_ID, M.SYMBOL
ORDER BY A.SYMBOL
";

    /// <summary>
    /// Ids of active contractors only.
    /// </summary>
    override public string KontrahenciIdSQL =>
@"SELECT P.ID FROM ModelDanychContainer.Podmioty P WHERE P.AKTYWNY = 1";


    /// <summary>
    /// Paid part of each settlement tied to a document, in the settlement's own amounts; e.g. Kwota
    /// 1000 and KwotaPozostala 250 give 750.
    /// </summary>
    override public string SumaWplatSQL =>
@"
SELECT 
R.Dokument_Id ID,
R.Kwota - R.KwotaPozostala WPLATA
FROM ModelDanychContainer.Rozrachunki R
WHERE R.Dokument_Id IS NOT NULL
";

    override public string FakturySQL => $@"
SELECT  
D.ID,  
D.Symbol SUFIX, -- 32 
D.NumerWewnetrzny_Numer NUMER,  
D.NumerWewnetrzny_PelnaSygnatura NUMERSTR,  -- 128
--D.NumerZewnetrzny DOKUMENT, --128
D.NumeryZewnetrzneDokumentowRealizowanych DOKUMENT, --128
D.DataWprowadzenia DATAWYSTAWIENIA,  
D.DataSprzedazy DATASPRZEDAZY,  
ROUND(D.Wartosc_NettoPrzedRabatem * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) NETTO,  
ROUND(-1.0 * D.SumaRabatuNetto * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) RABATNETTO,  
CASE WHEN D.Wartosc_NettoPrzedRabatem <> 0 THEN
  ROUND(100.0 * D.SumaRabatuNetto / D.Wartosc_NettoPrzedRabatem, 2) 
ELSE 0.0 END RABATPROC,
ROUND(D.Wartosc_VatPoRabacie * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) VAT,  
COALESCE((SELECT MAX(PD.TERMIN) FROM ModelDanychContainer.PlatnosciDokumentow PD WHERE PD.DokumentId = D.ID), D.DataSprzedazy) TERMINPLATNOSCI,
(SELECT TOP 1 FP.NAZWA 
 FROM ModelDanychContainer.PlatnosciDokumentow PD
 JOIN ModelDanychContainer.FormyPlatnosci FP ON FP.ID = PD.FormaPlatnosci_Id
 WHERE PD.DokumentId = D.ID
 ORDER BY PD.ID DESC) FORMAPLATNOSCI,  -- 100
ROUND(D.WartoscOpakowanPrzyjetych * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) WARTOSCOPAKZWR,  
ROUND(D.WartoscOpakowanWydanych * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) WARTOSCOPAKWYD,  
D.Wystawil SPRZEDAWCA,  -- 256
D.Odebral ODBIERAJACY,  -- 256
D.Uwagi FAKTURAOPIS,  -- 8000
D.MagazynId IDMAGAZYNU,  
D.PodmiotId IDKONTRAHENTA,  
COALESCE(D.OdbiorcaId, D.PodmiotId) IDODBIORCY,  
W.Symbol WALUTA, -- 6
M.Symbol MAGAZYN, -- 64
ROUND((R.Kwota - R.KwotaPozostala) * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) * IIF(D.Wartosc_BruttoPoRabacie < 0, -1.0, 1.0) WPLATA,
CASE K.TYPDOKUMENTU
  WHEN {DS} THEN 2
  WHEN {ZK} THEN 2
  WHEN {DZ} THEN 1
END IDTYPU,
CASE WHEN K.TYPDOKUMENTU = {ZK} AND K.SYMBOL = 'FP' THEN 3 ELSE
CASE WHEN D.DokumentHandlowy_SprzedazZaliczkowa = 2 THEN 1 ELSE 0 END END IDRODZAJ, -- Jako zaliczkową traktujemy tylko zaliczkowe częściowe
ASK.KodPocztowy KONTRAHENT_KODPOCZTOWY, -- 20
ASK.Miejscowosc KONTRAHENT_MIASTO, -- 128
ASK.Ulica KONTRAHENT_ADRES, -- 128 
ASK.NrDomu KONTRAHENT_ADRESDOM, -- 20
ASK.NrLokalu KONTRAHENT_ADRESMIESZKANIE, -- 20
PK.Nazwa KONTRAHENT_KRAJ, -- 128
ASO.KodPocztowy ODBIORCA_KODPOCZTOWY, -- 20
ASO.Miejscowosc ODBIORCA_MIASTO, -- 128
ASO.Ulica ODBIORCA_ADRES, -- 128
ASO.NrDomu ODBIORCA_ADRESDOM, -- 20
ASO.NrLokalu ODBIORCA_ADRESMIESZKANIE, -- 20
PO.Nazwa ODBIORCA_KRAJ, -- 128
CASE WHEN COALESCE(PH.Nazwa, '') = '' THEN PH.NazwaSkrocona ELSE PH.NAZWA END KONTRAHENT_NAZWA, -- 1024
CASE WHEN COALESCE(OH.Nazwa, '') = '' THEN OH.NazwaSkrocona ELSE OH.NAZWA END ODBIORCA_NAZWA, -- 1024
PH.NIP KONTRAHENT_NIP, -- 32
OH.NIP ODBIORCA_NIP, -- 32
D.DokumentKorygowanyId IDKORYGOWANEJ,
DK.NumerWewnetrzny_PelnaSygnatura NUMERSTRKORYGOWANEJ,  -- 128
DE.NumerKSeF NUMERKSEF -- 64
FROM ModelDanychContainer.Dokumenty D  
LEFT JOIN ModelDanychContainer.KategorieDokumentow KD ON KD.ID = D.KategoriaDokumentuId  
LEFT JOIN ModelDanychContainer.Waluty W ON W.ID = D.Dokument_Waluta_Id
LEFT JOIN ModelDanychContainer.Magazyny M ON M.ID = D.MagazynId
LEFT JOIN ModelDanychContainer.Konfiguracje K ON K.ID = D.KonfiguracjaId
LEFT JOIN ModelDanychContainer.Rozrachunki R ON R.Dokument_Id = D.ID
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu KWD ON KWD.ID = D.Dokument_KursWalutyDokumentu_Id
LEFT JOIN ModelDanychContainer.AdresHistorie AHK ON AHK.Id = D.AdresKontrahentaId
LEFT JOIN ModelDanychContainer.AdresySzczegoly ASK ON ASK.Adres_Id = AHK.Adres_Id
LEFT JOIN ModelDanychContainer.Wojewodztwa WK ON WK.ID = ASK.Wojewodztwo_Id
LEFT JOIN ModelDanychContainer.Panstwa PK ON PK.ID = WK.Panstwo_Id
LEFT JOIN ModelDanychContainer.AdresHistorie AHO ON AHO.Id = COALESCE(D.AdresOdbiorcyId, D.AdresKontrahentaId)
LEFT JOIN ModelDanychContainer.AdresySzczegoly ASO ON ASO.Adres_Id = AHO.Adres_Id
LEFT JOIN ModelDanychContainer.Wojewodztwa WO ON WO.ID = ASO.Wojewodztwo_Id
LEFT JOIN ModelDanychContainer.Panstwa PO ON PO.ID = WO.Panstwo_Id
LEFT JOIN ModelDanychContainer.PodmiotHistorie PH ON PH.Id = D.PodmiotWybranyId
LEFT JOIN ModelDanychContainer.PodmiotHistorie OH ON OH.Id = COALESCE(D.OdbiorcaWybranyId, D.PodmiotWybranyId)
LEFT JOIN ModelDanychContainer.Dokumenty DK ON DK.Id = D.DokumentKorygowanyId
LEFT JOIN ModelDanychContainer.DokumentyElektroniczne DE ON DE.DokumentPowiazanyId  = D.Id
WHERE (K.TypDokumentu IN ({FAK}) {ProformaSQL}) -- SPRZEDAŻ I ZAKUP (+ EW PROFORMA)
AND D.DataWprowadzenia >= @IMPORTOD
{(ParagonyId <= 0 ? "AND D.PodmiotId > 0" : "")}
AND D.MagazynId IN ({IdMagazynowFK})
ORDER BY D.ID
";

    /// <summary>
    /// Invoice lines under the same filters as the headers, ordered by document and LP. ILOSC
    /// subtracts the quantity of the line pointing back through PozycjaKorygujaca_Id, e.g. 10 − 3 =
    /// 7. When that leaves 0, CENANETTO becomes the price difference, e.g. 100 − 90 = 10.
    /// RABATNETTO is per unit: discount kinds 1 and 2 as stored, 3 divided by quantity, 4 as
    /// (before − after) / quantity, e.g. (100 − 80) / 4 = 5.00; NULLIF turns a zero quantity into
    /// NULL, not a division error.
    /// </summary>
    override public string FakturyPozycjeSQL => $@"
SELECT 
PD.ID ID,
D.ID IDHEAD,
D.NumerWewnetrzny_PelnaSygnatura NUMERSTR, -- 128
PD.LP LP,
PD.Ilosc - COALESCE(PDK.ILOSC, 0) ILOSC,
JM.Symbol JM, -- 64
SV.Symbol VATNAZWA, -- 16
100 * SV.Stawka VAT,
AH.Nazwa NAZWA, -- 510
AH.PKWIU PKWIU, -- 50
PD.Opis OPIS, -- 8000
PD.AsortymentAktualnyId IDTOWARU,
PD.MagazynId IDMAGAZYNU,
M.Symbol MAGAZYN, -- 64
PD.JednostkowyKosztMagazynowy ZAKUPNETTO,
ROUND(CASE WHEN PD.Ilosc - COALESCE(PDK.ILOSC, 0) = 0 THEN
  PD.Cena_NettoPrzedRabatem - COALESCE(PDK.Cena_NettoPrzedRabatem, 0) 
ELSE 
  PD.Cena_NettoPrzedRabatem
END * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) CENANETTO,
ROUND(CASE PD.Cena_RodzajRabatu
  WHEN 1 THEN PD.Cena_RabatWartosc
  WHEN 2 THEN PD.Cena_RabatWartosc
  WHEN 3 THEN PD.Cena_RabatWartosc / NULLIF(PD.Ilosc, 0)
  WHEN 4 THEN (PD.Wartosc_NettoPrzedRabatem - PD.Wartosc_NettoPoRabacie) / NULLIF(PD.Ilosc, 0)
END * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) RABATNETTO
FROM ModelDanychContainer.PozycjeDokumentu PD
JOIN ModelDanychContainer.Dokumenty D ON D.ID = PD.Dokument_Id
JOIN ModelDanychContainer.Konfiguracje K ON K.ID = D.KonfiguracjaId
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu KWD ON KWD.ID = D.Dokument_KursWalutyDokumentu_Id
LEFT JOIN ModelDanychContainer.AsortymentyHistoria AH ON AH.ID = PD.AsortymentWybranyId
LEFT JOIN ModelDanychContainer.JednostkiMiarAsortymentow JMA ON JMA.ID = PD.JednostkaMiaryAsId
LEFT JOIN ModelDanychContainer.JednostkiMiar JM ON JM.ID = JMA.JednostkaMiary_Id
LEFT JOIN ModelDanychContainer.StawkiVat SV ON SV.Id = PD.StawkaVatId
LEFT JOIN ModelDanychContainer.Magazyny M ON M.ID = PD.MagazynId
LEFT JOIN ModelDanychContainer.PozycjeDokumentu PDK ON PDK.PozycjaKorygujaca_Id = PD.Id
WHERE (K.TypDokumentu IN ({FAK}) {ProformaSQL}) -- SPRZEDAŻ I ZAKUP (+ EW PROFORMA)
AND D.DataWprowadzenia >= @IMPORTOD
{(ParagonyId <= 0 ? "AND D.PodmiotId > 0" : "")}
AND D.MagazynId IN ({IdMagazynowFK})
ORDER BY D.ID, PD.LP
";

    /// <summary>
    /// Payments matched to invoices: from the invoice's settlement and schedule items to a
    /// settlement, then to the other positions in that same settlement (PR2.ID &lt;&gt; PR1.ID) and
    /// their own settlement RR2. The amount uses RR2's exchange rate and is negated when the
    /// invoice's gross value is negative, e.g. 50 on a −50 invoice becomes −50. The date filter
    /// applies to RR2's date, and pro-forma documents are not included.
    /// </summary>
    override public string FakturyWplatySQL => $@"
SELECT
PR2.ID ID,
RR2.DataPowstania DATA,
RR2.DokumentZrodlowy NUMERSTR, -- 510
ROUND(PR2.KWOTA * COALESCE(TKWP.Kurs, 1.0) / COALESCE(TKWP.LiczbaJednostek, 1), 2) * IIF(D.Wartosc_BruttoPoRabacie < 0, -1.0, 1.0) KWOTA,
D.ID FAKTURA_ID,
D.NumerWewnetrzny_PelnaSygnatura FAKTURA_NUMERSTR, -- 128
D.DataWprowadzenia FAKTURA_DATA,
CASE K.TYPDOKUMENTU
  WHEN {DS} THEN 2
  WHEN {ZK} THEN 2
  WHEN {DZ} THEN 1
END FAKTURA_IDTYPU,
FP.NAZWA FAKTURA_FORMAPLATNOSCI -- Nie da się łatwo określić formy płatności konkretnego rozrachunku
FROM ModelDanychContainer.Dokumenty D
JOIN ModelDanychContainer.Konfiguracje K ON K.ID = D.KonfiguracjaId
JOIN ModelDanychContainer.Rozrachunki RR1 ON RR1.Dokument_Id = D.ID
JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow PHR1 ON PHR1.Rozrachunek_Id = RR1.Id
JOIN ModelDanychContainer.PozycjeRozliczen PR1 ON PR1.PozycjaHarmonogramuRozrachunku_Id = PHR1.ID
JOIN ModelDanychContainer.Rozliczenia RZ ON RZ.ID = PR1.Rozliczenie_Id
JOIN ModelDanychContainer.PozycjeRozliczen PR2 ON PR2.Rozliczenie_Id = RZ.ID AND PR2.ID <> PR1.ID
JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow PHR2 ON PHR2.Id = PR2.PozycjaHarmonogramuRozrachunku_Id
JOIN ModelDanychContainer.Rozrachunki RR2 ON RR2.ID = PHR2.Rozrachunek_Id
LEFT JOIN ModelDanychContainer.FormyPlatnosci FP ON FP.ID = D.FormaPlatnosciId
LEFT JOIN ModelDanychContainer.TabelaKursowWalutPozycje TKWP ON TKWP.Id = RR2.TabelaKursowWalutPozycjaId
WHERE K.TypDokumentu IN ({FAK}) -- SPRZEDAŻ I ZAKUP
AND RR2.DataPowstania >= @IMPORTOD
{(ParagonyId <= 0 ? "AND D.PodmiotId > 0" : "")}
AND D.MagazynId IN ({IdMagazynowFK})
ORDER BY RR2.ID
";

    /// <summary>
    /// Ids of matching invoices with the same type, contractor and warehouse filters as FakturySQL
    /// but no date limit.
    /// </summary>
    override public string FakturyIdSQL => $@"
SELECT  
D.ID
FROM ModelDanychContainer.Dokumenty D  
JOIN ModelDanychContainer.Konfiguracje K ON K.ID = D.KonfiguracjaId
WHERE (K.TypDokumentu IN ({FAK}) {ProformaSQL}) -- SPRZEDAŻ I ZAKUP (+ EW PROFORMA)
{(ParagonyId <= 0 ? "AND D.PodmiotId > 0" : "")}
AND D.MagazynId IN ({IdMagazynowFK})
ORDER BY D.ID
";

    override public string DokumentyMagazynoweSQL => $@"
SELECT  
D.ID,  
D.Symbol SUFIX, -- 32 
D.NumerWewnetrzny_Numer NUMER,  
D.NumerWewnetrzny_PelnaSygnatura NUMERSTR,  -- 128
D.DataWprowadzenia DATA,  
ROUND(D.Wartosc_NettoPoRabacie * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) NETTO,  
ROUND(D.Wartosc_VatPoRabacie * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) VAT,  
D.Uwagi UWAGI,  -- 8000
D.MagazynId IDMAGAZYNUSRC,  
D.DokumentMMW_MagazynDocelowyId IDMAGAZYNUDST,
D.PodmiotId IDKONTRAHENTA,  
M.Symbol MAGAZYN, -- 64
CASE K.TYPDOKUMENTU
  WHEN 4 THEN CASE WHEN D.SposobKorygowania > 0 THEN 1 ELSE 0 END -- WZK / WZ
  WHEN 8 THEN CASE WHEN D.SposobKorygowania > 0 THEN 4 ELSE 3 END -- PZK / PZ
  WHEN 128 THEN 6 -- PW
  WHEN 256 THEN 7 -- RW
  WHEN 4096 THEN 2 -- MW
  WHEN 8192 THEN 5 -- MP
END IDTYPU,
COALESCE(D.DokumentMagazynowy_DokumentZrodlowyId, D.Dokument_DokumentPowiazany_Id) FAKTURA_ID,
COALESCE(DZ.NumerWewnetrzny_PelnaSygnatura, DP.NumerWewnetrzny_PelnaSygnatura) FAKTURA_NUMERSTR --128
FROM ModelDanychContainer.Dokumenty D  
LEFT JOIN ModelDanychContainer.KategorieDokumentow KD ON KD.ID = D.KategoriaDokumentuId  
LEFT JOIN ModelDanychContainer.Waluty W ON W.ID = D.Dokument_Waluta_Id
LEFT JOIN ModelDanychContainer.Magazyny M ON M.ID = D.MagazynId
LEFT JOIN ModelDanychContainer.Konfiguracje K ON K.ID = D.KonfiguracjaId
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu KWD ON KWD.ID = D.Dokument_KursWalutyDokumentu_Id
LEFT JOIN ModelDanychContainer.Dokumenty DK ON DK.Id = D.DokumentKorygowanyId
LEFT JOIN ModelDanychContainer.Dokumenty DZ ON DZ.ID = D.DokumentMagazynowy_DokumentZrodlowyId
LEFT JOIN ModelDanychContainer.Dokumenty DP ON DP.ID = D.Dokument_DokumentPowiazany_Id
WHERE K.TypDokumentu IN ({MAG})
AND D.DataWprowadzenia >= @IMPORTOD
AND D.MagazynId IN ({IdMagazynowFK})
ORDER BY D.ID
";

    /// <summary>
    /// Warehouse document lines, using the same net quantity, price and per-unit discount
    /// calculations as FakturyPozycjeSQL.
    /// </summary>
    override public string DokumentyMagazynowePozycjeSQL => $@"
SELECT 
PD.ID ID,
D.ID IDHEAD,
D.NumerWewnetrzny_PelnaSygnatura NUMERSTR, -- 128
PD.LP LP,
PD.Ilosc - COALESCE(PDK.ILOSC, 0) ILOSC,
JM.Symbol JM, -- 64
SV.Symbol VATNAZWA, -- 16
100 * SV.Stawka VAT,
PD.Opis OPIS, -- 8000
PD.AsortymentAktualnyId IDTOWARU,
ROUND(CASE WHEN PD.Ilosc - COALESCE(PDK.ILOSC, 0) = 0 THEN
  PD.Cena_NettoPrzedRabatem - COALESCE(PDK.Cena_NettoPrzedRabatem, 0) 
ELSE 
  PD.Cena_NettoPrzedRabatem
END * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) CENANETTO,
ROUND(CASE PD.Cena_RodzajRabatu
  WHEN 1 THEN PD.Cena_RabatWartosc
  WHEN 2 THEN PD.Cena_RabatWartosc
  WHEN 3 THEN PD.Cena_RabatWartosc / NULLIF(PD.Ilosc, 0)
  WHEN 4 THEN (PD.Wartosc_NettoPrzedRabatem - PD.Wartosc_NettoPoRabacie) / NULLIF(PD.Ilosc, 0)
END * COALESCE(KWD.Kurs, 1.0) / COALESCE(KWD.LiczbaJednostek, 1), 2) RABATNETTO
FROM ModelDanychContainer.PozycjeDokumentu PD
JOIN ModelDanychContainer.Dokumenty D ON D.ID = PD.Dokument_Id
JOIN ModelDanychContainer.Konfiguracje K ON K.ID = D.KonfiguracjaId
LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu KWD ON KWD.ID = D.Dokument_KursWalutyDokumentu_Id
LEFT JOIN ModelDanychContainer.JednostkiMiarAsortymentow JMA ON JMA.ID = PD.JednostkaMiaryAsId
LEFT JOIN ModelDanychContainer.JednostkiMiar JM ON JM.ID = JMA.JednostkaMiary_Id
LEFT JOIN ModelDanychContainer.StawkiVat SV ON SV.Id = PD.StawkaVatId
LEFT JOIN ModelDanychContainer.PozycjeDokumentu PDK ON PDK.PozycjaKorygujaca_Id = PD.Id
WHERE K.TypDokumentu IN ({MAG})
AND D.DataWprowadzenia >= @IMPORTOD
AND D.MagazynId IN ({IdMagazynowFK})
ORDER BY D.ID, PD.LP
";

    /// <summary>
    /// Ids of every warehouse document of the MAG types in the configured warehouses, with no date
    /// limit.
    /// </summary>
    override public string DokumentyMagazynoweIdSQL => $@"
SELECT  
D.ID
FROM ModelDanychContainer.Dokumenty D  
JOIN ModelDanychContainer.Konfiguracje K ON K.ID = D.KonfiguracjaId
WHERE K.TypDokumentu IN ({MAG})
AND D.MagazynId IN ({IdMagazynowFK})
ORDER BY D.ID
";
    #endregion

    #region TYPY DOKUMENTU analogicznie do Subiekt GT
    /// <summary>
    /// Each constant is a distinct single bit, from 0x1 to 0x08000000, so values can be combined or
    /// tested as flags. The static import at the top lets the SQL strings interpolate them by name.
    /// </summary>
    public class TypDokumentu
    {
      public const int ZK = 0x00000001;
      public const int ZD = 0x00000002;
      public const int WZ = 0x00000004;
      public const int PZ = 0x00000008;
      public const int KPZ = 0x00000010;
      public const int KWZ = 0x00000020;
      public const int DS = 0x00000040;
      public const int PW = 0x00000080;
      public const int RW = 0x00000100;
      public const int KDS = 0x00000200;
      public const int DZ = 0x00000400;
      public const int KDZ = 0x00000800;
      public const int MMW = 0x00001000;
      public const int MMP = 0x00002000;
      public const int ZPM = 0x00004000;
      public const int ZPR = 0x00008000;
      public const int IWS = 0x00010000;
      public const int IW = 0x00020000;
      public const int KKD = 0x00040000;
      public const int KPW = 0x00080000;
      public const int KRW = 0x00100000;
      public const int FW = 0x00200000;
      public const int KFW = 0x00400000;
      public const int NK = 0x00800000;
      public const int OE = 0x01000000;
      public const int WD = 0x02000000;
      public const int NO = 0x04000000;
      public const int KM = 0x08000000;

      /// <summary>
      /// Expands to "64,1024" (DS, DZ) for use inside an IN (...) list.
      /// </summary>
      public static string FAK => $"{DS},{DZ}";

      /// <summary>
      /// A static field, so it is built once as "4,8,128,256,4096,8192" when the type is
      /// initialised; unlike FAK it is not recomputed on each read.
      /// </summary>
      public static string MAG = $"{WZ},{PZ},{PW},{RW},{MMW},{MMP}";
    }
    #endregion
  }
}
