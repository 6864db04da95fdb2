using System;
using System.Data;
using System.Globalization;
using System.IO;
using Ldcommon;
using Oracle.ManagedDataAccess.Client;

namespace commonsegregaton.Tests
{
    /// <summary>
    /// A folder of its own for one test: the database made from the shipped schema (with the firm's setup
    /// parameters), the DP schemas ABC_DP and SHB_DP, and the test's input and output files. The jobs format
    /// numbers in the current culture, so the test runs in the invariant one.
    /// </summary>
    internal sealed class Workspace : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps each test's databases and files apart, so tests can run
        /// side by side.
        /// </summary>
        public readonly string gcFolder = Path.Combine(Path.GetTempPath(), "segtest_" + Guid.NewGuid().ToString("N"));

        public Workspace()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(gcFolder);
            // The schema must exist before the SETUPPARAMETERS row is inserted. Each DP schema
            // then gets its own database file under its name.
            Execute(Schema("segregation.sql"));
            Execute("INSERT INTO SETUPPARAMETERS (FIRMNUMBER, MODULENO, PARAMETERTYPE, TENANTUNICODE) VALUES ('ABC', 1, 5, 'TEN01')");
            Execute(Schema("segregation_dp.sql"), "ABC_DP");
            Execute(Schema("segregation_dp.sql"), "SHB_DP");
        }

        /// <summary>
        /// The trailing separator lets callers append a file name directly.
        /// </summary>
        public string Output => gcFolder + Path.DirectorySeparatorChar;

        public ldclasslibrary Ldcommon()
        {
            return new ldclasslibrary(Connectionstring("segregation")) { gcFirmnumber = "ABC", gcUserid = "U1" };
        }

        public void Execute(string tcSql, string tcDatabase = "segregation")
        {
            using OracleConnection loConnection = new OracleConnection(Connectionstring(tcDatabase));
            loConnection.Open();
            using OracleCommand loCommand = loConnection.CreateCommand();
            loCommand.CommandText = tcSql;
            loCommand.ExecuteNonQuery();
        }

        public DataTable Query(string tcSql)
        {
            using OracleConnection loConnection = new OracleConnection(Connectionstring("segregation"));
            loConnection.Open();
            using OracleDataAdapter loAdapter = new OracleDataAdapter(tcSql, loConnection);
            DataTable loTable = new DataTable();
            loAdapter.Fill(loTable);
            return loTable;
        }

        /// <summary>Writes the rows as the jobs' XML input (with its schema) and returns the file's path.</summary>
        public string Xml(string tcName, string[] taColumns, params object[][] taRows)
        {
            DataTable loTable = new DataTable("Row");
            foreach (string lcColumn in taColumns)
            {
                // Columns added without a type are string columns.
                loTable.Columns.Add(lcColumn);
            }
            foreach (object[] laRow in taRows)
            {
                // Values fill the columns in order.
                loTable.Rows.Add(laRow);
            }
            string lcFile = Path.Combine(gcFolder, tcName);
            loTable.WriteXml(lcFile, XmlWriteMode.WriteSchema);
            return lcFile;
        }

        public void Dispose()
        {
            Directory.Delete(gcFolder, true);
        }

        private string Connectionstring(string tcDatabase)
        {
            // Each database is a file in the folder, e.g. "ABC_DP" becomes ABC_DP.db.
            return "Data Source=" + Path.Combine(gcFolder, tcDatabase + ".db");
        }

        private static string Schema(string tcFile)
        {
            // Schema files are read from the Schema folder beside the test binaries.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", tcFile));
        }
    }
}
