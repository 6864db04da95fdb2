// Makes a database from the shipped schema with a few rows, then runs the ExchangeCollateral job on it.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using commonsegregaton;
using Ldcommon;
using Oracle.ManagedDataAccess.Client;

// The database file sits in a fixed folder under the temp path; CreateDirectory does nothing if
// the folder already exists.
string lcFolder = Path.Combine(Path.GetTempPath(), "segregation_example");
string lcDatabase = Path.Combine(lcFolder, "segregation.db");
Directory.CreateDirectory(lcFolder);
// Deleting the file first lets each run start empty, so the schema's statements and the three
// inserts don't meet tables left by an earlier run; File.Delete doesn't throw when the file is
// absent.
File.Delete(lcDatabase);

using (OracleConnection loConnection = new OracleConnection("Data Source=" + lcDatabase))
{
    loConnection.Open();
    using OracleCommand loCommand = loConnection.CreateCommand();
    // Oracle runs one statement a command, without its closing semicolon: the schema is split where a line ends in one.
    string[] laSchema = Regex.Split(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "segregation.sql")), @";\s*$", RegexOptions.Multiline);
    // The schema comes first so that its tables exist when the rows are inserted: firm ABC, branch
    // B1 with cash 250000 and BG 100000 on NSE/CM, and B2 with FD 75000 on BSE/FO.
    foreach (string lcStatement in laSchema.Concat(new[]
    {
        "INSERT INTO EXCHANGECOLLATERAL VALUES ('ABC', 'B1', TO_DATE('2025-03-01','YYYY-MM-DD'), 'NSE', 'CM', 'CASH', 250000)",
        "INSERT INTO EXCHANGECOLLATERAL VALUES ('ABC', 'B1', TO_DATE('2025-03-01','YYYY-MM-DD'), 'NSE', 'CM', 'BG', 100000)",
        "INSERT INTO EXCHANGECOLLATERAL VALUES ('ABC', 'B2', TO_DATE('2025-03-01','YYYY-MM-DD'), 'BSE', 'FO', 'FD', 75000)"
    }))
    {
        // The split leaves whitespace-only pieces, such as the text after the last semicolon, and
        // these are skipped.
        if (lcStatement.Trim() != string.Empty)
        {
            loCommand.CommandText = lcStatement;
            loCommand.ExecuteNonQuery();
        }
    }
}

// The constructor opens its own connection to the same file; firm ABC matches the inserted rows,
// and the branch id keeps its default "H".
ldclasslibrary loLdcommon = new ldclasslibrary("Data Source=" + lcDatabase) { gcFirmnumber = "ABC" };
DataTable loCollateral = new commonexseg().ExchangeCollateral(new DateTime(2025, 3, 1), loLdcommon);
// The job reports success or failure in gcErrormessage rather than by throwing, so the message is
// printed before the rows.
Console.WriteLine(loLdcommon.gcErrormessage);
foreach (DataRow loRow in loCollateral.Rows)
{
    // As the job's test shows, the total is the sum of the kinds, so B1 NSE/CM should total 250000
    // + 100000 = 350000.
    Console.WriteLine("{0} {1} {2}/{3}: cash {4}, BG {5}, FD {6}, total {7}", loRow["FIRMNUMBER"], loRow["BRANCH_CODE"], loRow["EXCHANGE"], loRow["SEGMENT"],
        loRow["CASHCOLLATERAL"], loRow["BGCOLLATERAL"], loRow["FDCOLLATERAL"], loRow["TOTALCOLLATERAL"]);
}
