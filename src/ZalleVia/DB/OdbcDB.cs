using System.Data.Common;
using System.Data.Odbc;

namespace ZalleVia.DB;

/// <summary>
/// Baza przez ODBC (System.Data.Odbc); Name = nazwa źródła danych (DSN), User/Pass = login do bazy (puste - z DSN).
/// Parametry w SQL pozycyjne (?), nazwy parametrów nie mają znaczenia.
/// </summary>
public class OdbcDB : Db
{
    protected override DbConnection CreateConnection()
    {
        var cs = new OdbcConnectionStringBuilder { Dsn = Name };
        // UID and PWD are set only when User is given. Otherwise the DSN supplies credentials and
        // Pass is ignored.
        if (!string.IsNullOrEmpty(User))
        {
            cs["UID"] = User;
            cs["PWD"] = Pass;
        }
        return new OdbcConnection(cs.ConnectionString);
    }

    protected override DbParameter CreateParameter() => new OdbcParameter();
}
