// Stand-in for Oracle.ManagedDataAccess.Client.OracleDataAdapter (no Oracle server can be had here): fills a
// DataTable from its select command, typing the columns as Oracle's client does: numbers as decimal, DATE
// columns as DateTime, the rest as text.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Fill runs the select on the connection as it stands and reads every row before it adds any
    /// column, typing each column from the values read. Unlike the Oracle client's adapter, which
    /// opens a closed connection for the fill and closes it afterwards, this stub fails unless the
    /// caller has already opened the connection.
    /// </summary>
    public class OracleDataAdapter : IDisposable
    {
        public OracleCommand SelectCommand;

        public OracleDataAdapter()
        {
        }

        public OracleDataAdapter(string tcSql, OracleConnection toConnection)
        {
            SelectCommand = new OracleCommand(tcSql, toConnection);
        }

        public int Fill(DataTable toTable)
        {
            using SqliteDataReader loReader = SelectCommand.ExecuteReader();
            List<object[]> laRows = new List<object[]>();
            string[] laDeclared = new string[loReader.FieldCount];
            for (int i = 0; i < loReader.FieldCount; i++)
            {
                laDeclared[i] = loReader.GetDataTypeName(i);
            }
            while (loReader.Read())
            {
                object[] laValues = new object[loReader.FieldCount];
                loReader.GetValues(laValues);
                laRows.Add(laValues);
            }
            DataColumn[] laColumns = new DataColumn[loReader.FieldCount];
            for (int i = 0; i < loReader.FieldCount; i++)
            {
                string lcName = loReader.GetName(i);
                laColumns[i] = toTable.Columns.Contains(lcName) ? toTable.Columns[lcName] : toTable.Columns.Add(lcName, Columntype(laDeclared[i], laRows, i));
            }
            foreach (object[] laValues in laRows)
            {
                DataRow loRow = toTable.NewRow();
                for (int i = 0; i < laColumns.Length; i++)
                {
                    object loValue = laValues[i];
                    if (loValue is DBNull)
                    {
                        continue;
                    }
                    loRow[laColumns[i]] = laColumns[i].DataType == typeof(DateTime) ? DateTime.ParseExact((string)loValue, OracleConnection.gcDateformat, CultureInfo.InvariantCulture)
                        : laColumns[i].DataType == typeof(decimal) ? Convert.ToDecimal(loValue, CultureInfo.InvariantCulture)
                        : Convert.ToString(loValue, CultureInfo.InvariantCulture);
                }
                toTable.Rows.Add(loRow);
            }
            return laRows.Count;
        }

        public void Dispose()
        {
            SelectCommand?.Dispose();
        }

        private static Type Columntype(string tcDeclared, List<object[]> taRows, int tnColumn)
        {
            bool llText = false;
            bool llNumber = false;
            foreach (object[] laValues in taRows)
            {
                llText |= laValues[tnColumn] is string;
                llNumber |= laValues[tnColumn] is long || laValues[tnColumn] is double;
            }
            string lcDeclared = (tcDeclared ?? string.Empty).ToUpperInvariant();
            if (lcDeclared.Contains("DATE") && !llNumber)
            {
                return typeof(DateTime);
            }
            if (llText)
            {
                return typeof(string);
            }
            return llNumber || lcDeclared.Contains("NUMBER") || lcDeclared.Contains("INT") || lcDeclared.Contains("REAL") || lcDeclared.Contains("FLOAT") || lcDeclared.Contains("DOUBLE") || lcDeclared.Contains("DEC")
                ? typeof(decimal) : typeof(string);
        }
    }
}
