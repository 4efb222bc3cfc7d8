using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace ZalleVia.DB;

/// <summary>
/// Baza SQL Server (Microsoft.Data.SqlClient); Host = serwer (może zawierać ",port" lub "\instancja"), Name = baza, User/Pass = login SQL
/// </summary>
public class SqlDb : Db
{
    /// <summary>
    /// A static constructor runs once per process, before first use. The resolver is registered
    /// only on Windows.
    /// </summary>
    static SqlDb()
    {
        if (OperatingSystem.IsWindows())
            MicrosoftDataSqlClientSNIx64Resolver.Register();
    }

    /// <summary>
    /// An empty Host falls back to the local machine.
    /// </summary>
    protected override DbConnection CreateConnection() => new SqlConnection(new SqlConnectionStringBuilder
    {
        DataSource = string.IsNullOrWhiteSpace(Host) ? "127.0.0.1" : Host,
        InitialCatalog = Name,
        UserID = User,
        Password = Pass,
        Encrypt = SqlConnectionEncryptOption.Optional,
        TrustServerCertificate = true,
    }.ToString());

    protected override DbParameter CreateParameter() => new SqlParameter();
}
