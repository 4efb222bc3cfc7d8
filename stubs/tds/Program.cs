// Stand-in serwera SQL Server z bazą Subiekt nexo (ModelDanychContainer), z którą łączy się IWSubiektNexoApp (SqlDb,
// Microsoft.Data.SqlClient). Mały serwer TDS 7.4 na 127.0.0.1 (port z argumentu, domyślnie 1433): pre-login bez
// szyfrowania, LOGIN7, wsady SQL i wywołania sp_executesql z parametrami, zbiory wyników, błędy. Każde polecenie
// przekazuje do bazy PostgreSQL (127.0.0.1:5432; baza, użytkownik i hasło z loginu TDS) po jedynym tłumaczeniu
// składni T-SQL: SELECT TOP n -> LIMIT n. LEN, IIF i operator + na tekstach definiuje sama baza (stubs/nexo).
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"TDS 127.0.0.1:{port} -> PostgreSQL 127.0.0.1:5432");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Sesja(client).Obsluz()) { IsBackground = true }.Start();
}

class Sesja(TcpClient client)
{
    readonly NetworkStream s = client.GetStream();
    NpgsqlConnection pg;
    int packetSize = 4096;
    // Polish_CI_AS
    static readonly byte[] Collation = [0x15, 0x04, 0xD0, 0x00, 0x00];

    public void Obsluz()
    {
        try
        {
            while (true)
            {
                var (typ, d) = Czytaj();
                switch (typ)
                {
                    case 0x12: Wyslij(PreLogin()); break;
                    case 0x10: if (!Login(d)) return; break;
                    case 0x01: Wykonaj(Encoding.Unicode.GetString(d, BitConverter.ToInt32(d, 0), d.Length - BitConverter.ToInt32(d, 0)), [], false); break;
                    case 0x03:
                        try { Rpc(d); }
                        catch (Exception ex) when (ex is not IOException) { var w = new W(); w.Error(50000, ex.Message); w.Done(0xFE, 0x02, 0, 0); Wyslij(w); }
                        break;
                    // Commands run synchronously on this thread, so an attention packet is only
                    // read after the earlier results were sent. This DONE with the attention flag
                    // acknowledges it but cancels nothing, unlike SQL Server.
                    case 0x06: { var w = new W(); w.Done(0xFD, 0x20, 0, 0); Wyslij(w); break; }
                    default: { var w = new W(); w.Error(50000, $"Nieobsługiwany typ pakietu TDS 0x{typ:X2}"); w.Done(0xFD, 0x02, 0, 0); Wyslij(w); break; }
                }
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        catch (Exception ex) { Console.WriteLine("Błąd sesji: " + ex); }
        finally { pg?.Dispose(); client.Dispose(); }
    }

    // --- pakiety: nagłówek 8 bajtów (typ, status, długość BE, SPID, numer, okno), komunikat kończy status EOM (0x01)
    (byte, byte[]) Czytaj()
    {
        var ms = new MemoryStream();
        while (true)
        {
            var h = new byte[8];
            s.ReadExactly(h);
            var dane = new byte[(h[2] << 8 | h[3]) - 8];
            s.ReadExactly(dane);
            ms.Write(dane);
            if ((h[1] & 1) != 0)
                return (h[0], ms.ToArray());
        }
    }

    void Wyslij(W w)
    {
        var d = w.ToArray();
        int off = 0, max = packetSize - 8;
        byte nr = 1;
        do
        {
            int n = Math.Min(max, d.Length - off);
            bool ostatni = off + n >= d.Length;
            s.Write([0x04, (byte)(ostatni ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, nr++, 0]);
            s.Write(d, off, n);
            off += n;
        } while (off < d.Length);
    }

    // --- PRELOGIN: VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS wyłączony
    static W PreLogin()
    {
        var w = new W();
        // The reply declares encryption unsupported, so sessions never use TLS. SQL Server can
        // negotiate TLS, and a SqlClient connection that requires encryption fails against this
        // server.
        byte[][] opcje = [[0x10, 0x00, 0x03, 0xE8, 0, 0], [0x02], [0x00], [0x00]];
        byte[] tokeny = [0x00, 0x01, 0x02, 0x04];
        int off = opcje.Length * 5 + 1;
        for (int i = 0; i < opcje.Length; i++)
        {
            w.B(tokeny[i]); w.BE16(off); w.BE16(opcje[i].Length);
            off += opcje[i].Length;
        }
        w.B(0xFF);
        foreach (var o in opcje)
            w.Write(o);
        return w;
    }

    // --- LOGIN7: nazwy UCS-2 wg par (przesunięcie, długość); hasło: XOR 0xA5 i zamiana półbajtów
    bool Login(byte[] d)
    {
        string Pole(int poz, bool haslo = false)
        {
            var b = d.AsSpan(BitConverter.ToUInt16(d, poz), BitConverter.ToUInt16(d, poz + 2) * 2).ToArray();
            if (haslo)
                for (int i = 0; i < b.Length; i++) { var x = b[i] ^ 0xA5; b[i] = (byte)((x >> 4) | (x << 4)); }
            return Encoding.Unicode.GetString(b);
        }
        // Only the user, password and database fields are read and the option flags are ignored.
        // Integrated Windows authentication, which SQL Server supports, cannot work here, and the
        // credentials are checked only when PostgreSQL opens the connection.
        string user = Pole(40), baza = Pole(68);
        int rozmiar = BitConverter.ToInt32(d, 8);
        var w = new W();
        try
        {
            pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            { Host = "127.0.0.1", Port = 5432, Pooling = false, Username = user, Password = Pole(44, true), Database = baza == "" ? null : baza }.ConnectionString);
            pg.Open();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Logowanie {user}@{baza}: {ex.Message}");
            w.Error(18456, $"Login failed for user '{user}'. ({ex.Message})", 14);
            w.Done(0xFD, 0x02, 0, 0);
            Wyslij(w);
            return false;
        }
        if (rozmiar >= 512 && rozmiar <= 32767)
            packetSize = rozmiar;
        w.EnvChange(1, pg.Database, "master");
        w.B(0xE3); w.U16(3 + Collation.Length); w.B(7); w.B((byte)Collation.Length); w.Write(Collation); w.B(0);
        w.EnvChange(4, packetSize.ToString(), "4096");
        var nazwa = "PostgreSQL " + pg.ServerVersion;
        w.B(0xAD); w.U16(1 + 4 + 1 + nazwa.Length * 2 + 4); w.B(1); w.Write([0x74, 0x00, 0x00, 0x04]);
        w.BVarChar(nazwa); w.Write([16, 0, 0x03, 0xE8]);
        w.Done(0xFD, 0, 0, 0);
        Wyslij(w);
        return true;
    }

    // --- RPC: tylko sp_executesql (ProcID 10 lub nazwa); @stmt, @params, dalej wartości parametrów
    void Rpc(byte[] d)
    {
        int p = BitConverter.ToInt32(d, 0);
        int nameLen = BitConverter.ToUInt16(d, p); p += 2;
        string proc = "sp_executesql";
        if (nameLen == 0xFFFF) { if (BitConverter.ToUInt16(d, p) != 10) proc = "#" + BitConverter.ToUInt16(d, p); p += 2; }
        else { proc = Encoding.Unicode.GetString(d, p, nameLen * 2); p += nameLen * 2; }
        p += 2;
        var pars = new List<(string, object)>();
        while (p < d.Length)
        {
            int n = d[p++];
            var nazwa = Encoding.Unicode.GetString(d, p, n * 2);
            p += n * 2 + 1;
            pars.Add((nazwa, Wartosc(d, ref p)));
        }
        // Any procedure other than sp_executesql gets error 2812, even one SQL Server would run.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || pars.Count == 0 || pars[0].Item2 is not string sql)
        {
            var w = new W();
            w.Error(2812, $"Could not find stored procedure '{proc}'.");
            w.Done(0xFE, 0x02, 0, 0);
            Wyslij(w);
            return;
        }
        // The @params declaration list is skipped, so parameter types come from the values decoded
        // off the wire rather than from the declared T-SQL types.
        Wykonaj(sql, pars.Skip(2).Select(i => new NpgsqlParameter(i.Item1.TrimStart('@'), i.Item2)).ToArray(), true);
    }

    // TYPE_INFO + wartość parametru (typy, które SqlClient wysyła dla wartości .NET; długie polecenie jako ntext)
    static object Wartosc(byte[] d, ref int p)
    {
        byte t = d[p++];
        int n;
        switch (t)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x24:
                p++; n = d[p++];
                if (n == 0) return DBNull.Value;
                p += n;
                return t switch
                {
                    0x26 => n switch { 1 => (object)d[p - 1], 2 => BitConverter.ToInt16(d, p - 2), 4 => BitConverter.ToInt32(d, p - 4), _ => BitConverter.ToInt64(d, p - 8) },
                    0x68 => d[p - 1] != 0,
                    0x6D => n == 4 ? BitConverter.ToSingle(d, p - 4) : BitConverter.ToDouble(d, p - 8),
                    0x24 => new Guid(d.AsSpan(p - 16, 16)),
                    _ => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, p - 8)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, p - 4) * 10 / 3.0)),
                };
            case 0x6A or 0x6C:
                p++; p++; int skala = d[p++]; n = d[p++];
                if (n == 0) return DBNull.Value;
                var v = (decimal)new BigInteger(d.AsSpan(p + 1, n - 1), true) / (decimal)BigInteger.Pow(10, skala);
                v = d[p] == 0 ? -v : v;
                p += n;
                return v;
            case 0x28 or 0x2A:
                int sk = t == 0x2A ? d[p++] : 0; n = d[p++];
                if (n == 0) return DBNull.Value;
                long czas = 0;
                for (int i = n - 4; i >= 0 && t == 0x2A; i--) czas = czas << 8 | d[p + i];
                var dzien = d[p + n - 3] | d[p + n - 2] << 8 | d[p + n - 1] << 16;
                p += n;
                return new DateTime(1, 1, 1).AddDays(dzien).AddTicks(czas * (long)Math.Pow(10, 7 - sk));
            case 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD:
                int max = BitConverter.ToUInt16(d, p); p += 2;
                bool tekst = t is 0xE7 or 0xA7 or 0xEF or 0xAF;
                if (tekst) p += 5;
                var ms = new MemoryStream();
                if (max == 0xFFFF)
                {
                    if (BitConverter.ToUInt64(d, p) == ulong.MaxValue) { p += 8; return DBNull.Value; }
                    p += 8;
                    while ((n = BitConverter.ToInt32(d, p)) > 0) { ms.Write(d, p + 4, n); p += 4 + n; }
                    p += 4;
                }
                else
                {
                    n = BitConverter.ToUInt16(d, p); p += 2;
                    if (n == 0xFFFF) return DBNull.Value;
                    ms.Write(d, p, n); p += n;
                }
                return !tekst ? ms.ToArray() : t is 0xE7 or 0xEF ? Encoding.Unicode.GetString(ms.ToArray()) : Encoding.Latin1.GetString(ms.ToArray());
            case 0x63 or 0x23 or 0x22:
                p += t == 0x22 ? 4 : 9;
                n = BitConverter.ToInt32(d, p); p += 4;
                if (n < 0) return DBNull.Value;
                p += n;
                return t == 0x22 ? d[(p - n)..p] : t == 0x63 ? Encoding.Unicode.GetString(d, p - n, n) : Encoding.Latin1.GetString(d, p - n, n);
            default:
                n = t switch { 0x30 or 0x32 => 1, 0x34 => 2, 0x38 => 4, _ => 8 };
                p += n;
                // Other types, such as time or datetimeoffset, throw NotSupportedException, which
                // the RPC handler in Obsluz reports as error 50000. SQL Server accepts them.
                return t switch { 0x30 => d[p - 1], 0x32 => d[p - 1] != 0, 0x34 => BitConverter.ToInt16(d, p - 2), 0x38 => BitConverter.ToInt32(d, p - 4), 0x7F => BitConverter.ToInt64(d, p - 8), 0x3E => BitConverter.ToDouble(d, p - 8), _ => throw new NotSupportedException($"Typ parametru TDS 0x{t:X2}") };
        }
    }

    // --- wykonanie w PostgreSQL; wynik: COLMETADATA + ROW dla każdego zbioru, DONE (wsad) lub DONEINPROC/DONEPROC (RPC)
    void Wykonaj(string sql, NpgsqlParameter[] pars, bool rpc)
    {
        var w = new W();
        try
        {
            using var cmd = new NpgsqlCommand(Tlumacz(sql), pg);
            cmd.Parameters.AddRange(pars);
            using var r = cmd.ExecuteReader();
            long ostatniDone = -1;
            do
            {
                if (r.FieldCount == 0)
                    continue;
                var wiersze = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    r.GetValues(row);
                    wiersze.Add(row);
                }
                var typy = Enumerable.Range(0, r.FieldCount).Select(r.GetFieldType).ToArray();
                var skale = Enumerable.Range(0, r.FieldCount).Select(i => wiersze.Select(x => x[i] is decimal v ? (int)v.Scale : 0).DefaultIfEmpty(0).Max()).ToArray();
                w.B(0x81); w.U16(r.FieldCount);
                for (int i = 0; i < r.FieldCount; i++)
                {
                    w.Write([0, 0, 0, 0, 1, 0]);
                    w.TypeInfo(typy[i], skale[i]);
                    w.BVarChar(r.GetName(i));
                }
                foreach (var row in wiersze)
                {
                    w.B(0xD1);
                    for (int i = 0; i < row.Length; i++)
                        w.Value(typy[i], skale[i], row[i]);
                }
                ostatniDone = w.Position;
                w.Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, wiersze.Count);
            } while (r.NextResult());
            if (rpc)
            {
                // The return status is always 0 and no output parameter values are sent back. SQL
                // Server returns them for parameters marked as output.
                w.B(0x79); w.Write(new byte[4]);
                w.Done(0xFE, r.RecordsAffected >= 0 ? 0x10 : 0, 0xE0, Math.Max(r.RecordsAffected, 0));
            }
            else if (ostatniDone >= 0)
                w.GetBuffer()[ostatniDone + 1] &= 0xFE; // ostatni zbiór wyników kończy wsad
            else
                w.Done(0xFD, r.RecordsAffected >= 0 ? 0x10 : 0, 0, Math.Max(r.RecordsAffected, 0));
        }
        catch (Exception ex)
        {
            var pe = ex as PostgresException;
            Console.WriteLine($"Błąd: {ex.Message}\n{sql}");
            w = new W();
            // Only four SQLSTATE values map to SQL Server error numbers. Every other failure
            // reports 50000 instead of the number SQL Server would give.
            w.Error(pe?.SqlState switch { "42601" => 102, "42P01" => 208, "42703" => 207, "42883" => 195, _ => 50000 }, pe?.MessageText ?? ex.Message);
            w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
        }
        Wyslij(w);
    }

    // SELECT TOP n ... -> SELECT ... LIMIT n (LIMIT przed nawiasem zamykającym podzapytanie, średnikiem lub na końcu)
    public static string Tlumacz(string sql)
    {
        Match m;
        // A TOP with a variable or expression, such as TOP (@n), does not match this pattern and
        // reaches PostgreSQL unchanged.
        while ((m = Regex.Match(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase)).Success)
        {
            int i = m.Index + m.Length, glebokosc = 0;
            for (; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'') i = sql.IndexOf('\'', i + 1) is var k and >= 0 ? k : sql.Length;
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') i = sql.IndexOf('\n', i) is var k and >= 0 ? k : sql.Length;
                else if (c == '(') glebokosc++;
                else if (c == ')' && glebokosc-- == 0 || c == ';' && glebokosc == 0) break;
            }
            sql = sql[..m.Index] + "SELECT " + sql[(m.Index + m.Length)..i] + "\nLIMIT " + m.Groups[1].Value + sql[i..];
        }
        return sql;
    }
}

// Zapis tokenów TDS (little-endian)
class W : MemoryStream
{
    public void B(byte b) => WriteByte(b);
    public void U16(int v) => Write(BitConverter.GetBytes((ushort)v));
    public void BE16(int v) { B((byte)(v >> 8)); B((byte)v); }
    public void BVarChar(string v) { B((byte)v.Length); Write(Encoding.Unicode.GetBytes(v)); }
    public void UsVarChar(string v) { U16(v.Length); Write(Encoding.Unicode.GetBytes(v)); }

    public void EnvChange(byte typ, string nowa, string stara)
    {
        B(0xE3); U16(3 + 2 * (nowa.Length + stara.Length)); B(typ); BVarChar(nowa); BVarChar(stara);
    }

    public void Done(byte token, int status, int cmd, long wiersze)
    {
        B(token); U16(status); U16(cmd); Write(BitConverter.GetBytes(wiersze));
    }

    public void Error(int numer, string tekst, byte klasa = 16)
    {
        var srv = "nexo";
        B(0xAA); U16(4 + 1 + 1 + 2 + tekst.Length * 2 + 1 + srv.Length * 2 + 1 + 4);
        Write(BitConverter.GetBytes(numer)); B(1); B(klasa); UsVarChar(tekst); BVarChar(srv); B(0); Write(BitConverter.GetBytes(1));
    }

    // int, bigint, smallint, decimal(38,s), float, datetime, bit, varbinary(max), nvarchar(max) (pozostałe jako tekst)
    public void TypeInfo(Type t, int skala)
    {
        // Column types come from the .NET type of each PostgreSQL column, not from declared SQL
        // Server types. Decimals are always sent with precision 38 and the largest scale found in
        // the rows. Date-times are sent as datetime, with its 1/300-second resolution. Every other
        // type, such as Guid, is sent as nvarchar(max) text.
        if (t == typeof(int)) Write([0x26, 4]);
        else if (t == typeof(long)) Write([0x26, 8]);
        else if (t == typeof(short)) Write([0x26, 2]);
        else if (t == typeof(decimal)) Write([0x6A, 17, 38, (byte)skala]);
        else if (t == typeof(double)) Write([0x6D, 8]);
        else if (t == typeof(DateTime)) Write([0x6F, 8]);
        else if (t == typeof(bool)) Write([0x68, 1]);
        else if (t == typeof(byte[])) Write([0xA5, 0xFF, 0xFF]);
        else { Write([0xE7, 0xFF, 0xFF]); Write([0x15, 0x04, 0xD0, 0x00, 0x00]); }
    }

    public void Value(Type t, int skala, object v)
    {
        bool nul = v is null or DBNull;
        if (t == typeof(byte[]) || !(t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(decimal) || t == typeof(double) || t == typeof(DateTime) || t == typeof(bool)))
        {
            // PLP: długość całkowita, fragmenty (długość + dane), fragment 0 kończy
            if (nul) { Write(BitConverter.GetBytes(ulong.MaxValue)); return; }
            var b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
            Write(BitConverter.GetBytes((ulong)b.Length));
            if (b.Length > 0) { Write(BitConverter.GetBytes(b.Length)); Write(b); }
            Write(BitConverter.GetBytes(0));
            return;
        }
        if (nul) { B(0); return; }
        switch (v)
        {
            case int i: B(4); Write(BitConverter.GetBytes(i)); break;
            case long l: B(8); Write(BitConverter.GetBytes(l)); break;
            case short h: B(2); Write(BitConverter.GetBytes(h)); break;
            case double f: B(8); Write(BitConverter.GetBytes(f)); break;
            case bool x: B(1); B((byte)(x ? 1 : 0)); break;
            case DateTime dt:
                var dni = (dt.Date - new DateTime(1900, 1, 1)).Days;
                var tyk = (uint)Math.Round(dt.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                if (tyk >= 300u * 86400) { dni++; tyk = 0; }
                B(8); Write(BitConverter.GetBytes(dni)); Write(BitConverter.GetBytes(tyk));
                break;
            case decimal m:
                var bity = decimal.GetBits(m);
                var calosc = new BigInteger((uint)bity[0]) | new BigInteger((uint)bity[1]) << 32 | new BigInteger((uint)bity[2]) << 64;
                calosc *= BigInteger.Pow(10, skala - m.Scale);
                var bajty = new byte[16];
                calosc.TryWriteBytes(bajty, out _, true);
                B(17); B((byte)(m < 0 ? 0 : 1)); Write(bajty);
                break;
        }
    }
}
