/*
 * A Firebird variant of the base database class that supplies Firebird connections, parameters and
 * transaction options. It adds engine version lookup and generator access through GEN_ID, which is
 * also used by GetNextID.
 */
using System.Data;
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;

namespace ZalleVia.DB;

/// <summary>
/// Baza Firebird (FirebirdSql.Data.FirebirdClient); Name = ścieżka lub alias bazy na serwerze Host
/// </summary>
public class FbDb : Db
{
    public int DBDialect { get; set; } = 3;
    public string DBCharset { get; set; } = "NONE";

    protected override DbConnection CreateConnection() => new FbConnection(new FbConnectionStringBuilder
    {
        DataSource = string.IsNullOrWhiteSpace(Host) ? "127.0.0.1" : Host,
        Database = Name,
        UserID = User,
        Password = Pass,
        Dialect = DBDialect,
        Charset = DBCharset,
        Pooling = false,
    }.ToString());

    protected override DbParameter CreateParameter() => new FbParameter();

    /// <summary>
    /// Uses read-committed record-version isolation that waits on lock conflicts; readOnly only
    /// switches between read and write access.
    /// </summary>
    protected override DbTransaction BeginTransaction(bool readOnly) => ((FbConnection)Connection).BeginTransaction(new FbTransactionOptions
    {
        TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait
            | (readOnly ? FbTransactionBehavior.Read : FbTransactionBehavior.Write)
    });

    /// <summary>
    /// The base ServerVersion is the fallback value, and this query itself goes through
    /// CheckConnection.
    /// </summary>
    public override string GetServerVersion() =>
        GetScalar("SELECT RDB$GET_CONTEXT('SYSTEM', 'ENGINE_VERSION') FROM RDB$DATABASE", base.GetServerVersion());

    /// <summary>
    /// The generator name is inserted into the SQL text; increment 0 returns the current value
    /// without advancing it, while 1 advances it and returns the new value.
    /// </summary>
    public int GEN_ID(string generator, int increment = 0, IDbTransaction t = null) =>
        GetScalar($"SELECT GEN_ID({generator}, {increment}) FROM RDB$DATABASE", t, 0);

    /// <summary>
    /// Each call advances the generator by one, so every call consumes a new value even if its
    /// transaction is rolled back.
    /// </summary>
    public override int GetNextID(string generatorName, IDbTransaction t) => GEN_ID(generatorName, 1, t);
}
