using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Text;
using JalmeTia;
using ZalleVia;
using ZalleVia.Entities;

namespace MilaFen.Tests;

public class CoreTests
{
    /// <summary>
    /// Empty OnTest and OnExecute overrides; the test below uses only the connection members of
    /// JalmeTiaApp (DbHost, DbPath, TestConnectionMilaFen, GDB, P).
    /// </summary>
    class App : JalmeTiaApp
    {
        public override void OnTest() { }
        public override void OnExecute() { }
    }

    /// <summary>Wiersz PARAMETRY jako encja - zapis przez DbEntity.Save/SaveUpsert</summary>
    class ParametrRow : DbEntity
    {
        public override int TableId => 0;
        public override string TableName => "PARAMETRY";
        /// <summary>
        /// WHERE 0=0 is always true, so the ID filter can be appended with AND or left out; without
        /// an ID parameter every PARAMETRY row is selected.
        /// </summary>
        public override string SelectSQL(params (string, object)[] p) =>
            $"SELECT ID, NAME, WARTSTRING, WARTINTEGER, IDOPERATORA, IDREPKOPIE FROM PARAMETRY WHERE 0=0 {(p.HasParam("ID") ? "AND ID = @ID" : "")}";
        public string Name { get => GetValue<string>("Name"); set => SetValue("Name", value); }
        /// <summary>
        /// The test expects '  123456789 ' to be read back as '12345': the surrounding spaces are
        /// gone and the rest is cut to five characters.
        /// </summary>
        [MaxLength(5)]
        public string Wartstring { get => GetValue<string>("Wartstring"); set => SetValue("Wartstring", value); }
        public int Wartinteger { get => GetValue<int>("Wartinteger"); set => SetValue("Wartinteger", value); }
        public int Idoperatora { get => GetValue<int>("Idoperatora"); set => SetValue("Idoperatora", value); }
        public int Idrepkopie { get => GetValue<int>("Idrepkopie"); set => SetValue("Idrepkopie", value); }
        /// <summary>
        /// Wyliczana has no column in SelectSQL; the test sets it and still expects Save to
        /// succeed.
        /// </summary>
        public string Wyliczana { get => GetValue<string>("Wyliczana"); set => SetValue("Wyliczana", value); }
    }

    [Fact]
    public void JalmeTiaApp_LaczySieJakPlanerIPrzechodziNaSysdba()
    {
        // DbHost and DbPath name the same server and database that Baza.MilaFen uses. The asserts
        // expect TestConnectionMilaFen to end up logged in as sysdba, on a server whose version
        // starts with 3., in database number 0, which is marked as the main one.
        var app = new App { DbHost = "127.0.0.1", DbPath = "milafen" };
        Assert.True(app.TestConnectionMilaFen());
        Assert.Equal("sysdba", app.GDB.User);
        Assert.Equal("masterkey", app.GDB.Pass);
        Assert.StartsWith("3.", app.GDB.GetServerVersion());
        Assert.Equal(0, app.GDB.BAZA_NR);
        Assert.True(app.GDB.BazaGlowna);
        Assert.NotNull(app.P);
    }

    [Fact]
    public void Db_ParametryKonwersjeIWynikiZapytan()
    {
        using var db = new Disposer(Baza.MilaFen());
        var d = db.Db;
        // nazwy parametrów bez @ i w innej wielkości liter niż w SQL
        Assert.Equal("abc", d.GetScalar<string>("SELECT CAST(@Tekst AS VARCHAR(10)) FROM RDB$DATABASE", "", d.P("tekst", "abc")));
        // A text value '7' is converted to int 7.
        Assert.Equal(7, d.GetScalar<int>("SELECT '7' FROM RDB$DATABASE", -1));
        Assert.Equal("5", d.GetScalar<string>("SELECT 5 FROM RDB$DATABASE", ""));
        // A NULL result and a query with no rows both give the default passed as the second
        // argument.
        Assert.Equal(-1, d.GetScalar<int>("SELECT NULL FROM RDB$DATABASE", -1));
        Assert.Equal(-2, d.GetScalar<int>("SELECT 1 FROM RDB$DATABASE WHERE 1=0", -2));
        // DOUBLE PRECISION 2.5 comes back as decimal 2.5m exactly.
        Assert.Equal(2.5m, d.GetScalar<decimal>("SELECT CAST(2.5 AS DOUBLE PRECISION) FROM RDB$DATABASE", 0m));
        // A parameter that the SQL never references is accepted, and a NULL result with null as
        // the default gives null.
        Assert.Null(d.GetScalar<string>("SELECT CAST(NULL AS VARCHAR(5)) FROM RDB$DATABASE", null, d.P("NIEUZYWANY", 1)));

        // GetDataTable returns the number of rows loaded, here 1 from the one-row RDB$DATABASE.
        Assert.Equal(1, d.GetDataTable("SELECT CAST(NULL AS VARCHAR(5)) TEKST, 3 LICZBA, CAST('2026-01-02' AS DATE) DATA FROM RDB$DATABASE", out DataTable dt));
        // Column names are matched regardless of case, and a NULL text column is read as an empty
        // string, unlike GetScalar, which returned its default.
        Assert.Equal("", dt.Rows[0].Get<string>("Tekst"));
        Assert.Equal(3m, dt.Rows[0].Get<decimal>("liczba"));
        // The same numeric column is read both as decimal 3 and as the text '3'.
        Assert.Equal("3", dt.Rows[0].Get<string>("LICZBA"));
        Assert.Equal(new DateTime(2026, 1, 2), dt.Rows[0].Get<DateTime>("DATA"));

        // With no rows, GetFirstRow returns false.
        Assert.False(d.GetFirstRow("SELECT 1 X FROM RDB$DATABASE WHERE 1=0", out _));

        // The first column becomes the key and the second the value; the returned count is the
        // number of entries, 2.
        Assert.Equal(2, d.GetDictionary("SELECT 1, 'a' FROM RDB$DATABASE UNION ALL SELECT 2, 'b' FROM RDB$DATABASE", out Dictionary<int, string> dict));
        Assert.Equal("b", dict[2]);
        // Two rows with the same value 5 collapse into one set entry, so the returned count is 1
        // and not the row count.
        Assert.Equal(1, d.GetHashSet("SELECT 5 FROM RDB$DATABASE UNION ALL SELECT 5 FROM RDB$DATABASE", out HashSet<int> set));

        List<Rec> lista = null!;
        // Columns are matched to the record's constructor parameters by name, not by position
        // (NAZWA comes first in the SELECT). IdTypu has no column and stays 0. The list starts as
        // null and is filled through ref.
        Assert.Equal(1, d.GetRecordList("SELECT 'x' NAZWA, 9 ID FROM RDB$DATABASE", ref lista, null));
        Assert.Equal(new Rec(9, "x", 0), lista[0]);
    }

    record Rec(int Id, string Nazwa, int IdTypu);

    [Fact]
    public void Db_TransakcjeGeneratoryIParametryWyjsciowe()
    {
        using var db = new Disposer(Baza.MilaFen());
        var d = db.Db;
        // After GEN_ID with step 1 returns v, the test expects both GetNextID and GEN_ID without a
        // step to return v + 1. One of the two must therefore leave the generator unchanged, or
        // the second call would give v + 2.
        var id = d.GEN_ID("PARAMETRY_ID", 1);
        Assert.Equal(id + 1, d.GetNextID("PARAMETRY_ID", null));
        Assert.Equal(id + 1, d.GEN_ID("PARAMETRY_ID"));

        using (var t = d.StartTransaction())
        {
            d.ExecuteNonQuery("INSERT INTO PARAMETRY (ID, NAME) VALUES (@ID, 'T_ROLLBACK')", t, d.P("ID", -id));
            // polecenie bez transakcji widzi trwającą transakcję StartTransaction
            Assert.Equal(1, d.GetScalar<int>("SELECT COUNT(*) FROM PARAMETRY WHERE NAME = 'T_ROLLBACK'", 0));
            t.Rollback();
        }
        Assert.Equal(0, d.GetScalar<int>("SELECT COUNT(*) FROM PARAMETRY WHERE NAME = 'T_ROLLBACK'", 0));

        // The first lock on record id succeeds and yields idBlokady, and msg is used as the
        // assertion message. A second identical request is refused with a message naming the
        // holder. After UsunBlokade the same lock can be taken again.
        Assert.True(d.ZalozBlokade(77, id, -1, out var msg, out var idBlokady), msg);
        Assert.False(d.ZalozBlokade(77, id, -1, out msg, out _));
        Assert.StartsWith("Pozycja zablokowana do edycji przez SYSDBA", msg);
        d.UsunBlokade(idBlokady);
        Assert.True(d.ZalozBlokade(77, id, -1, out _, out idBlokady));
        d.UsunBlokade(idBlokady);
    }

    [Fact]
    public void DbEntity_SaveWstawiaAktualizujeIUpsert()
    {
        using var db = new Disposer(Baza.MilaFen());
        var d = db.Db;
        var e = new ParametrRow { Name = "T_ENCJA", Wartstring = "  123456789 ", Idoperatora = -1, Idrepkopie = -1, Wyliczana = "x" };
        // Save inserts because Id is not set, assigns the new Id and clears HasModifiedData.
        e.Save(d);
        Assert.True(e.Id > 0);
        Assert.False(e.HasModifiedData);

        // GetDbEntity loads the row by ID through SelectSQL with the ID parameter; a freshly
        // loaded entity reports no modified data.
        var w = d.GetDbEntity<ParametrRow>(e.Id);
        Assert.Equal("12345", w.Wartstring); // przycięte do MaxLength
        Assert.False(w.HasModifiedData);
        // Only Wartinteger is changed; the reads that follow show that the update stored 4 and
        // left WARTSTRING as it was.
        w.Wartinteger = 4;
        w.Save(d);
        Assert.Equal(4, d.GetScalar<int>("SELECT WARTINTEGER FROM PARAMETRY WHERE ID = @ID", 0, d.P("ID", e.Id)));
        Assert.Equal("12345", d.GetScalar<string>("SELECT WARTSTRING FROM PARAMETRY WHERE ID = @ID", "", d.P("ID", e.Id)));

        // SaveUpsert uses an Id set by hand. For e.Id it overwrites the existing row, so Name
        // becomes T_ENCJA2, and for e.Id + 100000 the test expects a new row with that ID. Both
        // writes run in one transaction, committed after them.
        var u = new ParametrRow { Id = e.Id, Name = "T_ENCJA2", Idoperatora = -1, Idrepkopie = -1 };
        using (var t = d.StartTransaction())
        {
            u.SaveUpsert(d, t);
            new ParametrRow { Id = e.Id + 100000, Name = "T_ENCJA3", Idoperatora = -1, Idrepkopie = -1 }.SaveUpsert(d, t);
            t.Commit();
        }
        Assert.Equal("T_ENCJA2", d.GetDbEntity<ParametrRow>(e.Id).Name);
        Assert.Equal("T_ENCJA3", d.GetDbEntity<ParametrRow>(e.Id + 100000).Name);
        // Without an Id, SaveUpsert throws InvalidOperationException, here with no transaction.
        Assert.Throws<InvalidOperationException>(() => new ParametrRow().SaveUpsert(d, null));

        // nieudane wstawienie: encja bez wygenerowanego ID, ponowny zapis wstawia wiersz
        var bledny = new ParametrRow { Name = new string('X', 81), Idoperatora = -1, Idrepkopie = -1 };
        // Any exception type passes; the 81-character name makes the insert fail.
        Assert.ThrowsAny<Exception>(() => bledny.Save(d));
        bledny.Name = "T_ENCJA4";
        bledny.Save(d);
        Assert.Equal("T_ENCJA4", d.GetDbEntity<ParametrRow>(bledny.Id).Name);
    }

    [Fact]
    public void Parametry_KolejnoscWyszukiwaniaIDomyslne()
    {
        using var db = new Disposer(Baza.MilaFen());
        var d = db.Db;
        // Deleting both names first gives every run the same starting rows.
        d.ExecuteNonQuery("DELETE FROM PARAMETRY WHERE NAME IN ('C_KNF_REPLIKACJA_SUFIKS_BAZY', 'C_KNF_GONETUPDATE_BAZA')");
        d.ExecuteNonQuery("INSERT INTO PARAMETRY (ID, NAME, WARTSTRING, IDOPERATORA, IDREPKOPIE) VALUES (GEN_ID(PARAMETRY_ID, 1), 'C_KNF_REPLIKACJA_SUFIKS_BAZY', 'R5', -1, 5)");
        d.ExecuteNonQuery("INSERT INTO PARAMETRY (ID, NAME, WARTINTEGER, IDOPERATORA, IDREPKOPIE) VALUES (GEN_ID(PARAMETRY_ID, 1), 'C_KNF_GONETUPDATE_BAZA', 1, -1, -1)");

        // The arguments after the name are the operator and the replica number; replica 5 finds
        // the row stored with IDREPKOPIE 5.
        Assert.Equal("R5", new Parametry(d).GetValue(null, "C_KNF_REPLIKACJA_SUFIKS_BAZY", null, 5));
        Assert.Equal("", new Parametry(d).GetValue(null, "C_KNF_REPLIKACJA_SUFIKS_BAZY", null, 6)); // inna replika: domyślna
        // WARTINTEGER 1 is returned as true for this name.
        Assert.Equal(true, new Parametry(d).GetValue(null, "C_KNF_GONETUPDATE_BAZA"));
        // Names without any row fall back to built-in defaults (false, 100), while a name unknown
        // to Parametry throws KeyNotFoundException.
        Assert.Equal(false, new Parametry(d).GetValue(null, "C_KNF_GONETUPDATE_APLIKACJA"));
        Assert.Equal(100, new Parametry(d).GetValue(null, "C_KNF_KORESPONDENCJA_SMS_LIMIT"));
        Assert.Throws<KeyNotFoundException>(() => new Parametry(d).GetValue(null, "C_BRAK"));

        // wiersz operatora przed wierszem replikacji i globalnym; wartość zapamiętana osobno dla każdego operatora
        d.ExecuteNonQuery("DELETE FROM PARAMETRY WHERE NAME = 'C_KNF_WYDRUKI_DANE_OPERATORA'");
        d.ExecuteNonQuery("INSERT INTO PARAMETRY (ID, NAME, WARTSTRING, IDOPERATORA, IDREPKOPIE) VALUES (GEN_ID(PARAMETRY_ID, 1), 'C_KNF_WYDRUKI_DANE_OPERATORA', 'globalny', -1, -1)");
        d.ExecuteNonQuery("INSERT INTO PARAMETRY (ID, NAME, WARTSTRING, IDOPERATORA, IDREPKOPIE) VALUES (GEN_ID(PARAMETRY_ID, 1), 'C_KNF_WYDRUKI_DANE_OPERATORA', 'operator 7', 7, -1)");
        d.ExecuteNonQuery("INSERT INTO PARAMETRY (ID, NAME, WARTSTRING, IDOPERATORA, IDREPKOPIE) VALUES (GEN_ID(PARAMETRY_ID, 1), 'C_KNF_WYDRUKI_DANE_OPERATORA', 'replika 5', -1, 5)");
        // Operator 7 with replica 5 matches all three rows and gets the operator row. Operator 8
        // has no row of its own and no replica is given, so the global row is returned.
        var p = new Parametry(d);
        Assert.Equal("operator 7", p.GetValue(null, "C_KNF_WYDRUKI_DANE_OPERATORA", 7, 5));
        Assert.Equal("globalny", p.GetValue(null, "C_KNF_WYDRUKI_DANE_OPERATORA", 8));
    }

    [Fact]
    public void Utils_NapisyListyIOdmiana()
    {
        var s = "Ala ma kota i psa";
        // FetchWords takes whole words up to 8 characters: 'Ala ma' is 6, and adding ' kota' would
        // make 11. The taken words and the separator after them are removed from s.
        Assert.Equal("Ala ma", Utils.String.FetchWords(ref s, 8, " "));
        Assert.Equal("kota i psa", s);
        s = "abc;def";
        // FetchStr returns the text before the first separator and leaves the rest in s, without
        // the separator.
        Assert.Equal("abc", Utils.String.FetchStr(ref s, ";"));
        Assert.Equal("def", s);
        // These are Polish plural forms: 5 and 12 take the third form and 22 the second, so, as 12
        // shows, the teens take the third form whatever their last digit.
        Assert.Equal("5 faktur", 5.Odmien("faktura", "faktury", "faktur"));
        Assert.Equal("22 faktury", 22.Odmien("faktura", "faktury", "faktur"));
        Assert.Equal("12 faktur", 12.Odmien("faktura", "faktury", "faktur"));
        // ValueNL reads key=value lines separated by CRLF; a missing key gives the second
        // argument.
        Assert.Equal("B", "A=1\r\nB=B\r\n".ValueNL("B"));
        Assert.Equal("x", "A=1".ValueNL("C", "x"));
        Assert.Equal("2", "XB=1\r\nB=2".ValueNL("B")); // cały klucz od początku wiersza
        Assert.Equal("2", Utils.StringList.ValueCM("XB=1,B=2", "B"));
        Assert.Equal("2", Utils.StringList.ToDictionaryNL("A=1\r\nB=2")["B"]);
        // The quoted item "B=2,3" keeps its comma as one entry, so C is still found as 3.
        Assert.Equal("3", Utils.StringList.ToDictionaryCM("A=1,\"B=2,3\",C=3")["C"]);
        Assert.Equal("ul. Długa 5/3", Utils.String.FormatAdres("ul. Długa", "5", "3"));
        // An empty path returns the host:alias text unchanged.
        Assert.Equal("127.0.0.1:milafen", Utils.String.CombinePathFileAlias("", "127.0.0.1:milafen"));
        Assert.Equal(-1, ((string?)null).ToIntDef(-1));
        Assert.Equal("12", "1234".Left(2));
        Assert.Equal("1234", "PL1234".Delete(0, 2));
        // Setting bit 2 of 1 gives 1 + 4 = 5. Clearing bit 0 of 5 gives 4, whose bit 0 is false.
        // InRange clamps 9 to the upper bound 3.
        Assert.Equal(5, 1.SetBit(2));
        Assert.False(5.SetBit(0, false).GetBit(0));
        Assert.Equal(3, 9.InRange(0, 3));
    }

    [Fact]
    public void Env_RunConsoleApp_DuzeWejscieIWyjscieOrazLimitCzasu()
    {
        // program pisze dużo przed przeczytaniem całego wejścia
        var wynik = Task.Run(() => (Utils.Env.RunConsoleApp("head -c 300000 /dev/zero; wc -c", new byte[300000], out byte[] o, out byte[] e, 20000), o));
        Assert.True(wynik.Wait(30000), "zakleszczenie");
        Assert.True(wynik.Result.Item1);
        Assert.EndsWith("300000\n", Encoding.ASCII.GetString(wynik.Result.o));

        // po przekroczeniu limitu kończone jest też polecenie uruchomione przez powłokę
        Assert.False(Utils.Env.RunConsoleApp("sleep 7.123; echo x", null, out byte[] _, out byte[] blad, 500));
        Assert.Equal("Przekroczono limit czasu (500 ms).", Encoding.UTF8.GetString(blad));
        // The distinctive 7.123 argument picks out this sleep among any others, and reading
        // /proc/<pid>/cmdline ties the check to Linux.
        Assert.DoesNotContain(System.Diagnostics.Process.GetProcessesByName("sleep"), s => File.ReadAllText($"/proc/{s.Id}/cmdline").Contains("7.123"));
    }

    sealed class Disposer(MilaFenDb db) : IDisposable
    {
        public MilaFenDb Db => db;
        /// <summary>
        /// Disconnect runs when the using scope of a test ends.
        /// </summary>
        public void Dispose() => db.Disconnect();
    }
}
