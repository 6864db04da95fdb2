// Stand-in for Oracle.ManagedDataAccess.Client.OracleTransaction (no Oracle server can be had here):
// a transaction of the SQLite database behind the connection.
using System;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Unlike ODP.NET's class, this is no DbTransaction.
    /// </summary>
    public class OracleTransaction : IDisposable
    {
        internal readonly SqliteTransaction goSqlite;

        internal OracleTransaction(SqliteTransaction toSqlite)
        {
            goSqlite = toSqlite;
        }

        public void Commit()
        {
            goSqlite.Commit();
        }

        public void Rollback()
        {
            goSqlite.Rollback();
        }

        public void Dispose()
        {
            goSqlite.Dispose();
        }
    }
}
