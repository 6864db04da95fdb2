// Stand-in for Oracle.ManagedDataAccess.Client.OracleCommand (no Oracle server can be had here): runs its
// Oracle SQL on the SQLite database behind the connection. Parameters bind by position, as Oracle does,
// unless BindByName is set; with ArrayBindCount the statement runs once for each element of the arrays.
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleCommand : IDisposable
    {
        public string CommandText;
        internal OracleConnection Connection;
        public OracleTransaction Transaction;
        public bool BindByName;
        public int ArrayBindCount;
        public OracleParameterCollection Parameters = new OracleParameterCollection();

        public OracleCommand(string tcSql, OracleConnection toConnection)
        {
            CommandText = tcSql;
            Connection = toConnection;
        }

        public int ExecuteNonQuery()
        {
            if (ArrayBindCount <= 0)
            {
                using SqliteCommand loCommand = Sqlitecommand(-1);
                return loCommand.ExecuteNonQuery();
            }
            int lnRows = 0;
            for (int i = 0; i < ArrayBindCount; i++)
            {
                using SqliteCommand loCommand = Sqlitecommand(i);
                lnRows += loCommand.ExecuteNonQuery();
            }
            return lnRows;
        }

        internal SqliteDataReader ExecuteReader()
        {
            return Sqlitecommand(-1).ExecuteReader();
        }

        public void Dispose()
        {
            Parameters.Clear();
        }

        // The SQLite command for this text, with element tnElement of each array parameter (all of a value when -1).
        private SqliteCommand Sqlitecommand(int tnElement)
        {
            OracleSql loSql = new OracleSql(CommandText, BindByName);
            Connection.Attachschemas(loSql.gcCode);
            SqliteCommand loCommand = Connection.goSqlite.CreateCommand();
            loCommand.CommandText = loSql.gcSqlite;
            loCommand.Transaction = Transaction?.goSqlite;
            for (int i = 0; i < loSql.gaPlaceholders.Count; i++)
            {
                string lcName = BindByName ? loSql.gaPlaceholders[i] : "p" + (i + 1);
                OracleParameter loParameter = BindByName ? Parameters.Find(toItem => string.Equals(toItem.ParameterName.TrimStart(':'), lcName, StringComparison.OrdinalIgnoreCase)) : (i < Parameters.Count ? Parameters[i] : null);
                if (loParameter != null && !loCommand.Parameters.Contains(":" + lcName))
                {
                    object loValue = tnElement >= 0 && loParameter.Value is Array laValues ? laValues.GetValue(tnElement) : loParameter.Value;
                    loCommand.Parameters.AddWithValue(":" + lcName, loValue is DateTime ldValue ? ldValue.ToString(OracleConnection.gcDateformat, CultureInfo.InvariantCulture) : loValue ?? DBNull.Value);
                }
            }
            return loCommand;
        }
    }
}
