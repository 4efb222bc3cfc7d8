/*
 * Runs ADO.NET queries through a provider-specific subclass that supplies the connection and
 * parameter objects. Results are mapped into dictionaries, tables, sets, records or entity
 * objects. Every command goes through Command, which calls CheckConnection, so the connection is
 * opened or reopened on demand; it then attaches either the passed transaction or the one kept by
 * StartTransaction. Entity loading builds SQL from the entity's SelectSQL, binds only the
 * parameters named in it and fills properties through the indexer. It then recurses through
 * WczytajPowiazane for related entities, down to the depth given by varnt. Column sets used by
 * IsPhysicalColumn are cached per instance.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;
using ZalleVia.Entities;
using ZalleVia.Interfaces;

namespace ZalleVia.DB;

/// <summary>
/// Informacje o kolumnie wyniku zapytania (dla generatora encji)
/// </summary>
public class DbColumnInfo
{
    public string BaseTableName { get; set; } = "";
    public string ColumnName { get; set; } = "";
    public bool AllowDBNull { get; set; }
    public Type DataType { get; set; } = typeof(object);
    public int ColumnSize { get; set; }
}

/// <summary>
/// Bazowa obsługa bazy danych przez ADO.NET - wspólna dla Firebird, SQL Server i ODBC
/// </summary>
public abstract class Db
{
    public string Host { get; set; } = "";
    public string Name { get; set; } = "";
    public string User { get; set; } = "";
    public string Pass { get; set; } = "";
    /// <summary>
    /// The logger may be null; Connect guards its use with ?.
    /// </summary>
    public ILogger L { get; set; }
    public virtual string DbName => Name;

    /// <summary>
    /// Null until Connect succeeds, and replaced on every Connect.
    /// </summary>
    protected DbConnection Connection;
    /// <summary>
    /// Holds the last transaction opened by StartTransaction; Command attaches it to calls made
    /// without an explicit transaction while its Connection property is non-null.
    /// </summary>
    private DbTransaction _transaction;
    /// <summary>
    /// Caches physical column names per table, with both table and column lookups ignoring case.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _columns = new(StringComparer.OrdinalIgnoreCase);

    protected abstract DbConnection CreateConnection();
    protected abstract DbParameter CreateParameter();
    protected virtual string ParamName(string name) => "@" + name.TrimStart('@');

    /// <summary>
    /// Disposes any previous connection first, so reconnecting never leaves two connections open;
    /// failures are logged and reported as false instead of thrown.
    /// </summary>
    public bool Connect()
    {
        try
        {
            Disconnect();
            Connection = CreateConnection();
            Connection.Open();
            AfterConnect();
            return true;
        }
        catch (Exception ex)
        {
            L?.Error($"Błąd połączenia z bazą danych {Host}:{DbName} ({User}): {ex.Message}");
            return false;
        }
    }

    public void Disconnect()
    {
        Connection?.Dispose();
        Connection = null;
    }

    public virtual void AfterConnect()
    {
    }

    /// <summary>
    /// Reconnects whenever the connection is missing or not open, and throws only if that attempt
    /// also fails.
    /// </summary>
    public void CheckConnection()
    {
        if (Connection?.State != ConnectionState.Open && !Connect())
            throw new Exception($"Brak połączenia z bazą danych {DbName}");
    }

    public virtual string GetServerVersion() => Connection?.ServerVersion ?? "";

    public IDbDataParameter P(string name, object value)
    {
        var p = CreateParameter();
        p.ParameterName = ParamName(name);
        // A null value is sent as DBNull.Value, because an ADO.NET parameter with a null Value is
        // not treated as SQL NULL.
        p.Value = value ?? DBNull.Value;
        return p;
    }

    /// <summary>
    /// An output parameter gets no value; it is read back after execution by the ExecuteNonQuery
    /// overload that returns a result dictionary.
    /// </summary>
    public IDbDataParameter PO(string name)
    {
        var p = CreateParameter();
        p.ParameterName = ParamName(name);
        p.Direction = ParameterDirection.Output;
        return p;
    }

    public IDbDataParameter[] DbParams(IDictionary<string, object> values) =>
        values.Select(kv => P(kv.Key, kv.Value)).ToArray();

    /// <summary>
    /// readOnly == null is treated as false; the new transaction is stored so later calls without a
    /// transaction join it.
    /// </summary>
    public IDbTransaction StartTransaction(bool? readOnly = null)
    {
        CheckConnection();
        _transaction = BeginTransaction(readOnly == true);
        return _transaction;
    }

    /// <summary>
    /// The base version ignores readOnly and uses the provider's default transaction.
    /// </summary>
    protected virtual DbTransaction BeginTransaction(bool readOnly) => Connection.BeginTransaction();

    /// <summary>
    /// Polecenie w podanej transakcji; bez niej w transakcji rozpoczętej przez StartTransaction, o ile nadal trwa
    /// </summary>
    protected DbCommand Command(string sql, IDbTransaction t, IEnumerable<IDbDataParameter> p)
    {
        CheckConnection();
        var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        // An explicit transaction takes precedence; otherwise the stored one is used only while
        // its Connection is still set.
        cmd.Transaction = (DbTransaction)t ?? (_transaction?.Connection != null ? _transaction : null);
        // A null parameter list simply adds no parameters.
        foreach (var par in p ?? [])
            cmd.Parameters.Add(par);
        return cmd;
    }

    public T GetScalar<T>(string sql, T defValue, params IDbDataParameter[] p) => GetScalar(sql, null, defValue, p);

    public T GetScalar<T>(string sql, IDbTransaction t, T defValue, params IDbDataParameter[] p)
    {
        using var cmd = Command(sql, t, p);
        // The raw scalar, which may be null or DBNull, is passed with defValue to
        // Extensions.ConvertValue.
        return Extensions.ConvertValue(cmd.ExecuteScalar(), defValue);
    }

    public bool GetFirstRow(string sql, out IDictionary<string, object> row, params IDbDataParameter[] p) => GetFirstRow(sql, out row, null, p);

    public bool GetFirstRow(string sql, out IDictionary<string, object> row, IDbTransaction t, params IDbDataParameter[] p)
    {
        // The dictionary is created before the query, so the out value is an empty dictionary
        // rather than null when no row is found; only the first row is read, and a repeated column
        // name keeps its last value.
        row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        using var cmd = Command(sql, t, p);
        using var r = cmd.ExecuteReader();
        if (!r.Read())
            return false;
        for (int i = 0; i < r.FieldCount; i++)
            row[r.GetName(i)] = r.GetValue(i);
        return true;
    }

    public int GetDataTable(string sql, out DataTable dt, params IDbDataParameter[] p) => GetDataTable(sql, out dt, null, p);

    public int GetDataTable(string sql, out DataTable dt, IDbTransaction t, params IDbDataParameter[] p)
    {
        dt = new DataTable();
        using var cmd = Command(sql, t, p);
        using var r = cmd.ExecuteReader();
        // wiersze bez klucza z metadanych (DataTable.Load scaliłby wiersze o tym samym ID, np. z gałęzi UNION ALL)
        for (int i = 0; i < r.FieldCount; i++)
            dt.Columns.Add(dt.Columns.Contains(r.GetName(i)) ? r.GetName(i) + i : r.GetName(i), r.GetFieldType(i));
        while (r.Read())
            dt.Rows.Add(Enumerable.Range(0, r.FieldCount).Select(r.GetValue).ToArray());
        return dt.Rows.Count;
    }

    public int GetHashSet<T>(string sql, out HashSet<T> set, params IDbDataParameter[] p) => GetHashSet(sql, out set, null, p);

    /// <summary>
    /// Only the first column is read, and duplicate values collapse, so the returned count can be
    /// lower than the number of rows.
    /// </summary>
    public int GetHashSet<T>(string sql, out HashSet<T> set, IDbTransaction t, params IDbDataParameter[] p)
    {
        set = new HashSet<T>();
        using var cmd = Command(sql, t, p);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            set.Add(Extensions.ConvertValue(r.GetValue(0), default(T)));
        return set.Count;
    }

    public int GetDictionary<TK, TV>(string sql, out Dictionary<TK, TV> d, params IDbDataParameter[] p) => GetDictionary(sql, out d, null, p);

    /// <summary>
    /// The first column is the key and the second the value; a later row with the same key
    /// overwrites the earlier one.
    /// </summary>
    public int GetDictionary<TK, TV>(string sql, out Dictionary<TK, TV> d, IDbTransaction t, params IDbDataParameter[] p)
    {
        d = new Dictionary<TK, TV>();
        using var cmd = Command(sql, t, p);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            d[Extensions.ConvertValue(r.GetValue(0), default(TK))] = Extensions.ConvertValue(r.GetValue(1), default(TV));
        return d.Count;
    }

    /// <summary>
    /// Lista rekordów (record) - kolumny wyniku przypisywane do parametrów konstruktora po nazwie, brak kolumny = wartość domyślna
    /// </summary>
    public int GetRecordList<T>(string sql, ref List<T> list, IDbTransaction t, params IDbDataParameter[] p)
    {
        list ??= new List<T>();
        var ctor = typeof(T).GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        var pars = ctor.GetParameters();
        using var cmd = Command(sql, t, p);
        using var r = cmd.ExecuteReader();
        // Column names must be unique ignoring case, otherwise ToDictionary throws before any row
        // is read.
        var kolumny = Enumerable.Range(0, r.FieldCount).ToDictionary(r.GetName, i => i, StringComparer.OrdinalIgnoreCase);
        while (r.Read())
            list.Add((T)ctor.Invoke(pars.Select(cp => Extensions.ConvertValue(
                kolumny.TryGetValue(cp.Name, out var i) ? r.GetValue(i) : null,
                cp.ParameterType.IsValueType ? Activator.CreateInstance(cp.ParameterType) : null, cp.ParameterType)).ToArray()));
        return list.Count;
    }

    public int ExecuteNonQuery(string sql, params IDbDataParameter[] p) => ExecuteNonQuery(sql, (IDbTransaction)null, p);

    public int ExecuteNonQuery(string sql, IDbTransaction t, params IDbDataParameter[] p)
    {
        using var cmd = Command(sql, t, p);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Wykonanie z parametrami wyjściowymi (PO) - ich wartości w słowniku result (nazwy bez @)
    /// </summary>
    public int ExecuteNonQuery(string sql, out IDictionary<string, object> result, params IDbDataParameter[] p)
    {
        // No explicit transaction is passed, so the call runs in the stored transaction if one is
        // active.
        using var cmd = Command(sql, null, p);
        var n = cmd.ExecuteNonQuery();
        // Output, InputOutput and ReturnValue parameters are all collected, keyed without the @,
        // so PO("ID") is read back as result["ID"].
        result = p.Where(i => i.Direction != ParameterDirection.Input)
            .ToDictionary(i => i.ParameterName.TrimStart('@'), i => i.Value, StringComparer.OrdinalIgnoreCase);
        return n;
    }

    /// <summary>
    /// The base class has no generator support; FbDb overrides this method.
    /// </summary>
    public virtual int GetNextID(string generatorName, IDbTransaction t) =>
        throw new NotSupportedException($"Brak generatora {generatorName} w bazie {DbName}");

    /// <summary>
    /// Czy kolumna fizycznie istnieje w tabeli encji (pomija kolumny wyliczane w SELECT)
    /// </summary>
    public bool IsPhysicalColumn(DbEntity entity, string column)
    {
        // Each table's schema is fetched once with an empty-result query and then served from
        // _columns.
        if (!_columns.TryGetValue(entity.TableName, out var kolumny))
            _columns[entity.TableName] = kolumny = GetSQLSchema($"SELECT * FROM {entity.TableName} WHERE 1=0")
                .Select(c => c.ColumnName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return kolumny.Contains(column);
    }

    public List<DbColumnInfo> GetSQLSchema(string sql)
    {
        // Every @name is replaced by NULL so the schema query needs no bound parameters; "WHERE ID
        // = @ID" becomes "WHERE ID = NULL", and SchemaOnly returns no rows.
        using var cmd = Command(Regex.Replace(sql, @"@\w+", "NULL"), null, null);
        using var r = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
        return r.GetSchemaTable().Rows.Cast<DataRow>().Select(c => new DbColumnInfo
        {
            BaseTableName = c.Get<string>("BaseTableName"),
            ColumnName = c.Get<string>("ColumnName"),
            AllowDBNull = c.Get<bool>("AllowDBNull"),
            DataType = (Type)c["DataType"],
            ColumnSize = c.Get<int>("ColumnSize"),
        }).ToList();
    }

    /// <summary>
    /// Returns C# source text for a default value, not the value itself, and null for types not
    /// listed, such as bool.
    /// </summary>
    public virtual string GetCSharpDefault(DbColumnInfo col) => col.DataType switch
    {
        var t when t == typeof(string) => "string.Empty",
        var t when t == typeof(DateTime) => "new DateTime(1899, 12, 30)",
        var t when t == typeof(decimal) => "0m",
        var t when t == typeof(double) => "0d",
        var t when t == typeof(short) => "(short)0",
        var t when t == typeof(int) => "0",
        _ => null
    };

    /// <summary>
    /// Filters by an ID parameter and returns null when no row matches.
    /// </summary>
    public T GetDbEntity<T>(int id, int varnt = 1) where T : DbEntity, new() =>
        GetDbEntities<T>(null, varnt, ("ID", id)).FirstOrDefault();

    public T[] GetDbEntities<T>(params (string, object)[] p) where T : DbEntity, new() => GetDbEntities<T>(null, 1, p);

    /// <summary>
    /// Wczytuje encje zapytaniem z ich SelectSQL; varnt = głębokość wczytywania powiązanych encji ([DynamicParam], [StaticParam])
    /// </summary>
    public T[] GetDbEntities<T>(IDbTransaction t, int varnt, params (string, object)[] p) where T : DbEntity, new() =>
        GetDbEntities(typeof(T), t, varnt, p).Cast<T>().ToArray();

    private List<DbEntity> GetDbEntities(Type type, IDbTransaction t, int varnt, (string Name, object Value)[] p)
    {
        // A throwaway instance supplies the SQL, so the type needs a public parameterless
        // constructor.
        var sql = ((DbEntity)Activator.CreateInstance(type)).SelectSQL(p);
        var wSql = Regex.Matches(sql, @"@(\w+)").Select(m => m.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only parameters whose names appear as @name in the SQL are bound; with (ID, 5) and (TYP,
        // 2) against SQL that uses only @ID, TYP is dropped.
        GetDataTable(sql, out var dt, t, p.Where(i => wSql.Contains(i.Name)).Select(i => P(i.Name, i.Value)).ToArray());

        var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var result = new List<DbEntity>();
        foreach (DataRow row in dt.Rows)
        {
            var e = (DbEntity)Activator.CreateInstance(type);
            foreach (DataColumn c in dt.Columns)
            {
                // The ID column is written to Id directly and never through the indexer.
                if (c.ColumnName.Equals("ID", StringComparison.OrdinalIgnoreCase))
                {
                    e.Id = Extensions.ConvertValue(row[c], 0);
                    continue;
                }
                var prop = props.FirstOrDefault(i => i.Name.Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase) && i.GetIndexParameters().Length == 0);
                var v = row[c];
                // A value is stored unchanged when it is DBNull, has no matching property, or
                // already fits the property type; otherwise it is converted, for example an Int16
                // column bound to an int property.
                e[c.ColumnName] = v is DBNull || prop == null || prop.PropertyType.IsAssignableFrom(v.GetType())
                    ? v : Extensions.ConvertValue(v, null, prop.PropertyType);
            }
            // varnt counts levels of related loading: 1 loads direct relations with varnt 0, so
            // their own relations are not loaded.
            if (varnt > 0)
                WczytajPowiazane(e, props, t, varnt - 1);
            // Called only after every column and related entity has been set on the entity.
            e.ResetModifiedColumns();
            result.Add(e);
        }
        return result;
    }

    /// <summary>
    /// "Id" is read from the Id property because the ID column never goes through the indexer.
    /// </summary>
    private static object Wartosc(DbEntity e, string name) => name.Equals("Id", StringComparison.OrdinalIgnoreCase) ? e.Id : e[name];

    private void WczytajPowiazane(DbEntity e, PropertyInfo[] props, IDbTransaction t, int varnt)
    {
        foreach (var prop in props)
        {
            var dyn = prop.GetCustomAttributes<DynamicParamAttribute>().ToArray();
            if (dyn.Length == 0)
                continue;
            // Dynamic parameters take their values from this entity's properties, and static
            // attribute values are appended after them.
            var p = dyn.Select(d => (d.ParamName, Wartosc(e, d.PropertyName)))
                .Concat(prop.GetCustomAttributes<StaticParamAttribute>().Select(s => (s.ParamName, s.ParamValue))).ToArray();
            // klucz obcy <= 0 oznacza brak powiązanego rekordu
            if (p.Take(dyn.Length).Any(i => Extensions.ConvertValue(i.Item2, 0) <= 0))
                continue;
            // For array properties, the element type is loaded and all matches are kept; a
            // single-valued property gets the first match or null.
            var typ = prop.PropertyType.IsArray ? prop.PropertyType.GetElementType() : prop.PropertyType;
            var lista = GetDbEntities(typ, t, varnt, p);
            if (prop.PropertyType.IsArray)
            {
                var arr = Array.CreateInstance(typ, lista.Count);
                for (int i = 0; i < lista.Count; i++)
                    arr.SetValue(lista[i], i);
                prop.SetValue(e, arr);
            }
            else
                prop.SetValue(e, lista.FirstOrDefault());
        }
    }
}
