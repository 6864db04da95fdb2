// Stand-in for Oracle.ManagedDataAccess.Client.OracleConnection: no Oracle server can be had here, so the
// connection opens the SQLite database file named by "Data Source" and gives it the Oracle functions the
// library's SQL calls (NVL, DECODE, TO_DATE). An Oracle schema (SCHEMA.TABLE) is the SQLite file
// SCHEMA.db beside that database, attached when a statement first names it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : IDisposable
    {
        internal const string gcDateformat = "yyyy-MM-dd HH:mm:ss";
        internal readonly SqliteConnection goSqlite;
        private readonly HashSet<string> gaAttached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public OracleConnection(string tcConnectionstring)
        {
            DbConnectionStringBuilder loBuilder = new DbConnectionStringBuilder();
            loBuilder.ConnectionString = tcConnectionstring;
            goSqlite = new SqliteConnection("Data Source=" + Convert.ToString(loBuilder["Data Source"]) + ";Pooling=False");
        }

        public ConnectionState State
        {
            get { return goSqlite.State; }
        }

        public void Open()
        {
            goSqlite.Open();
            gaAttached.Clear();
            goSqlite.CreateFunction("NVL", (object toValue, object toDefault) => toValue == null || toValue is DBNull ? toDefault : toValue);
            goSqlite.CreateFunction("DECODE", (object[] taArgs) => Decode(taArgs));
            goSqlite.CreateFunction("TO_DATE", (string tcValue, string tcFormat) => tcValue == null ? null : DateTime.ParseExact(tcValue.Trim(), Netformat(tcFormat), CultureInfo.InvariantCulture).ToString(gcDateformat, CultureInfo.InvariantCulture));
        }

        public void Close()
        {
            goSqlite.Close();
        }

        public void Dispose()
        {
            goSqlite.Dispose();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(string.Empty, this);
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(goSqlite.BeginTransaction());
        }

        // Attaches every schema the statement names that has a database file beside the main one.
        internal void Attachschemas(string tcSql)
        {
            string lcFolder = Path.GetDirectoryName(Path.GetFullPath(goSqlite.DataSource));
            foreach (Match loMatch in Regex.Matches(tcSql, @"\b([A-Za-z][A-Za-z0-9_$#]*)\s*\.\s*[A-Za-z]"))
            {
                string lcSchema = loMatch.Groups[1].Value;
                string lcFile = Path.Combine(lcFolder, lcSchema + ".db");
                if (!gaAttached.Contains(lcSchema) && File.Exists(lcFile))
                {
                    using SqliteCommand loAttach = goSqlite.CreateCommand();
                    loAttach.CommandText = "ATTACH DATABASE $file AS \"" + lcSchema + "\"";
                    loAttach.Parameters.AddWithValue("$file", lcFile);
                    loAttach.ExecuteNonQuery();
                    gaAttached.Add(lcSchema);
                }
            }
        }

        // DECODE(expr, search1, result1, ..., default): the result of the first search equal to expr; NULL equals NULL.
        private static object Decode(object[] taArgs)
        {
            for (int i = 1; i + 1 < taArgs.Length; i += 2)
            {
                if (Same(taArgs[0], taArgs[i]))
                {
                    return taArgs[i + 1];
                }
            }
            return taArgs.Length % 2 == 0 ? taArgs[taArgs.Length - 1] : DBNull.Value;
        }

        private static bool Same(object toLeft, object toRight)
        {
            bool llLeftnull = toLeft == null || toLeft is DBNull;
            bool llRightnull = toRight == null || toRight is DBNull;
            if (llLeftnull || llRightnull)
            {
                return llLeftnull && llRightnull;
            }
            if (toLeft is string || toRight is string)
            {
                return Convert.ToString(toLeft, CultureInfo.InvariantCulture) == Convert.ToString(toRight, CultureInfo.InvariantCulture);
            }
            return Convert.ToDouble(toLeft, CultureInfo.InvariantCulture) == Convert.ToDouble(toRight, CultureInfo.InvariantCulture);
        }

        // An Oracle date format model ('YYYY-MM-DD', 'dd/MM/yyyy', 'HH24:MI:SS') as a .NET format string.
        private static string Netformat(string tcFormat)
        {
            return Regex.Replace(tcFormat, "YYYY|YY|RR|MON|MM|DD|HH24|HH|MI|SS", loMatch =>
            {
                switch (loMatch.Value.ToUpperInvariant())
                {
                    case "YYYY": return "yyyy";
                    case "YY":
                    case "RR": return "yy";
                    case "MON": return "MMM";
                    case "MM": return "MM";
                    case "DD": return "dd";
                    case "HH24": return "HH";
                    case "HH": return "hh";
                    case "MI": return "mm";
                    default: return "ss";
                }
            }, RegexOptions.IgnoreCase);
        }
    }
}
