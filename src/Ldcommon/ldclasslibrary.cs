/*
 * Holds what the jobs share for one call: a connection opened as soon as the object is made, a
 * data adapter, and the firm, branch, user and filter values that decide which rows a user sees.
 * The two data methods run on that connection and report through gcErrormessage instead of
 * throwing. A caught exception sets the message, is appended to a log file by WriteToErrorLog, and
 * the method returns an empty table or job number. The log is shared by every instance and guarded
 * by one static lock.
 */
using System;
using System.Data;
using System.IO;
using Oracle.ManagedDataAccess.Client;

namespace Ldcommon
{
    /// <summary>
    /// What every job takes: an open database connection with its data adapter, the user's firm, branch
    /// and filters, and the message of the last call. Each job closes and disposes the connection and the
    /// adapter when it ends, so each call takes a new ldclasslibrary.
    /// </summary>
    public class ldclasslibrary
    {
        /// <summary>
        /// Static, so calls from different instances, even on other threads, take turns appending
        /// to the one log file and their entries don't interleave.
        /// </summary>
        private static readonly object goLogLock = new object();

        /// <summary>
        /// Public and settable: jobs use it directly, and after ExchangeCollateral the tests find
        /// it null, so it is not reused for a second call.
        /// </summary>
        public OracleConnection gcConn;
        public OracleDataAdapter moDataadapter;
        /// <summary>
        /// Callers read this after each call; e.g. getsetupparameters leaves "OK 3 setup parameters
        /// read" when three rows are found.
        /// </summary>
        public string gcErrormessage = string.Empty;
        public string gcFirmnumber = string.Empty;
        /// <summary>
        /// With "H" the collateral test sees every branch of the firm; the tests narrow rows by
        /// setting "HB" together with gcBranchcode, or with gnSubho and gaSubbranchho.
        /// </summary>
        public string gcBranchid = "H";
        public string gcBranchcode = string.Empty;
        public string gcUserid = string.Empty;
        public string gcLoginipaddress = string.Empty;
        public string gcFinancialyear = string.Empty;
        /// <summary>
        /// The numeric twin of gcFinancialyear; the tests set both to the same year.
        /// </summary>
        public int gnFinancialyear;
        public int gnSubho;
        public int gnFamilyfilter;
        public int gnSubFamilyfilter;
        public int gnDealerfilter;
        public int gnTeamleaderfilter;
        public int gnIntroducerfilter;
        public int gnRelationshipfilter;
        public int gnCurDealerfilter;
        /// <summary>
        /// Empty arrays rather than null, so code can loop over them without a null check when no
        /// sub-branches are set.
        /// </summary>
        public string[] gaSubbranchho = new string[0];
        public string[] gaSubbranchcode = new string[0];

        public ldclasslibrary(string tcConnectionstring)
        {
            // The connection opens here, so a bad connection string throws from the constructor
            // itself and never reaches gcErrormessage.
            gcConn = new OracleConnection(tcConnectionstring);
            gcConn.Open();
            // The shared adapter starts with no commands; each use has to give it its own.
            moDataadapter = new OracleDataAdapter();
        }

        /// <summary>
        /// The firm's setup parameters for a module and parameter type; gcErrormessage begins "OK" when read.
        /// </summary>
        public DataTable getsetupparameters(int tnModuleno, int tnParametertype)
        {
            // Created before the try, so a failure still returns an empty table; only
            // gcErrormessage tells a failure from a firm with no parameters.
            DataTable loSetup = new DataTable();
            try
            {
                using OracleDataAdapter loAdapter = new OracleDataAdapter("SELECT * FROM SETUPPARAMETERS WHERE FIRMNUMBER = :firmnumber AND MODULENO = :moduleno AND PARAMETERTYPE = :parametertype", gcConn);
                // Added in the order of the placeholders, which matters because the command binds
                // by position unless BindByName is set.
                loAdapter.SelectCommand.Parameters.Add("firmnumber", gcFirmnumber);
                loAdapter.SelectCommand.Parameters.Add("moduleno", tnModuleno);
                loAdapter.SelectCommand.Parameters.Add("parametertype", tnParametertype);
                // Fill returns the rows it added, e.g. 3 gives "OK 3 setup parameters read".
                int lnRows = loAdapter.Fill(loSetup);
                gcErrormessage = "OK " + lnRows.ToString() + " setup parameters read";
            }
            catch (Exception ex)
            {
                gcErrormessage = "Error while reading setup parameters '" + ex.Message + "'";
                // The user and IP address are joined with no separator into one log column, and
                // the SQL column stays empty.
                WriteToErrorLog("getsetupparameters", ex.StackTrace, gcErrormessage, gcFirmnumber, gcUserid + gcLoginipaddress, string.Empty);
            }
            return loSetup;
        }

        /// <summary>
        /// Records one row of file statistics of a process and returns its job number.
        /// </summary>
        public string setUserImportFilesstat(DateTime tdProcessdate, string tcProcessname, string tcFilename, string tcUserid, string tcIpaddress, int tnStatus, long tnTotalrecords, long tnProcessedrecords, long tnFilesize, DateTime tdFiletime, int tnRejectedrecords, double tnAmount)
        {
            // The job number is the process date down to the millisecond, e.g. 2025-03-01
            // 09:30:15.250 gives "20250301093015250"; two calls with the same date get the same
            // number.
            string lcJobno = tdProcessdate.ToString("yyyyMMddHHmmssfff");
            try
            {
                using OracleCommand loCommand = gcConn.CreateCommand();
                // The parameters below are added in the same order as these placeholders, since
                // binding is by position.
                loCommand.CommandText = "INSERT INTO USERIMPORTFILESSTAT (JOBNO, FIRMNUMBER, PROCESSDATE, PROCESSNAME, FILENAME, USERID, IPADDRESS, STATUS, TOTALRECORDS, PROCESSEDRECORDS, FILESIZE, FILETIME, REJECTEDRECORDS, AMOUNT) "
                    + "VALUES (:jobno, :firmnumber, :processdate, :processname, :filename, :userid, :ipaddress, :status, :totalrecords, :processedrecords, :filesize, :filetime, :rejectedrecords, :amount)";
                loCommand.Parameters.Add("jobno", lcJobno);
                loCommand.Parameters.Add("firmnumber", gcFirmnumber);
                loCommand.Parameters.Add("processdate", tdProcessdate);
                loCommand.Parameters.Add("processname", tcProcessname);
                loCommand.Parameters.Add("filename", tcFilename);
                loCommand.Parameters.Add("userid", tcUserid);
                loCommand.Parameters.Add("ipaddress", tcIpaddress);
                loCommand.Parameters.Add("status", tnStatus);
                loCommand.Parameters.Add("totalrecords", tnTotalrecords);
                loCommand.Parameters.Add("processedrecords", tnProcessedrecords);
                loCommand.Parameters.Add("filesize", tnFilesize);
                loCommand.Parameters.Add("filetime", tdFiletime);
                loCommand.Parameters.Add("rejectedrecords", tnRejectedrecords);
                loCommand.Parameters.Add("amount", tnAmount);
                loCommand.ExecuteNonQuery();
                // Returned only once the insert has run, so a non-empty job number means the row
                // exists.
                return lcJobno;
            }
            catch (Exception ex)
            {
                gcErrormessage = "Error while recording file statistics '" + ex.Message + "'";
                WriteToErrorLog("setUserImportFilesstat", ex.StackTrace, gcErrormessage, gcFirmnumber, tcUserid + tcIpaddress, tcFilename);
                // An empty job number is how the caller learns that the insert failed.
                return string.Empty;
            }
        }

        /// <summary>
        /// Appends an error to the log file ldcommon_errorlog.txt in the temporary folder; it needs no connection.
        /// </summary>
        public void WriteToErrorLog(string tcMethodname, string tcStacktrace, string tcMessage, string tcFirmnumber, string tcUser, string tcSql)
        {
            lock (goLogLock)
            {
                // Each entry is a line of local time, firm, user and method, then the message,
                // stack trace and SQL, and a blank line; a null stack trace concatenates as empty.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "ldcommon_errorlog.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + tcFirmnumber + " | " + tcUser + " | " + tcMethodname + Environment.NewLine
                    + tcMessage + Environment.NewLine + tcStacktrace + Environment.NewLine + tcSql + Environment.NewLine + Environment.NewLine);
            }
        }
    }
}
