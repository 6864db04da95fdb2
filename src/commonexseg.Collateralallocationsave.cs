/*
 * Replaces one firm's rows in npasset1 for a single transaction date with rows read from an XML
 * file. The method first checks three things: that the shared connection on loLdcommon is open,
 * that the process is not 32-bit on a 64-bit OS, and that the file exists. It then loads the file
 * into a DataTable. In one transaction it deletes the firm's rows for that date and array-binds
 * one insert for each XML row with a positive amt_dist. It returns "True" on success, or null with
 * loLdcommon.gcErrormessage set, and on every exit it disposes and clears loLdcommon's connection
 * and data adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using System.Text.RegularExpressions;


namespace commonsegregaton
{
    public partial class commonexseg:BLL.BllDisposable
    {
        public string Collateralallocationsave(string tcXmlFileName, DateTime tdTransactiondate, Ldcommon.ldclasslibrary loLdcommon, int tnAngleselection)
        {
            string lcSql = string.Empty;
            OracleTransaction loTran = null;
            // The command is created from the shared connection before any check runs, and it is
            // reused for both the delete and the insert.
            OracleCommand loCommand = loLdcommon.gcConn.CreateCommand();
            DataTable loXmlDataTable;
            List<double> tarrAmountdisbursed;
            List<string> tarrCollateralitemcode;
            List<string> tarrAcctno;
            List<string> tarrOutletcode;
            List<string> lsEntrydates;
            List<DateTime> ldEntrytimes;
            
            List<string> tarrCollateralitemno;
            List<string> tarrAssetcode;
            List<string> tarrExectime;
            OracleParameter toParamamountdisb;
            OracleParameter toParamcollateralitemcode;
            OracleParameter toParamfirm;
            OracleParameter toParamoutletcode;
            OracleParameter toParamacctno;
            OracleParameter toParamexecdate;
            OracleParameter toParamexectime;
            OracleParameter toParamcollateralitemno;
            OracleParameter toParamassetcode;
            try
            {
                // A closed connection is reported, not reopened here. Even on this early return,
                // the finally block disposes the connection and sets it to null.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Error while database connection";
                    return null;
                }
                // Only a 32-bit process on a 64-bit OS is refused. On a 32-bit OS this check
                // passes without comparing anything.
                if (Environment.Is64BitOperatingSystem)
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "Please run in x64 bit";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                if (!File.Exists(tcXmlFileName))
                {
                    loLdcommon.gcErrormessage = "During Collateral allocation the Xml file is not available in the location as: "
                                + tcXmlFileName + " .";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                loXmlDataTable = new DataTable();
                // The loop below reads the columns amt_dist, item_code, New_assetcode, acctno and
                // BRCODE by name. If the file lacks any of them, reading that column throws, the
                // catch rolls back the delete, and the method returns null.
                loXmlDataTable.ReadXml(tcXmlFileName);

                tarrAmountdisbursed = new List<double>();
                tarrCollateralitemcode = new List<string>();
                tarrAcctno = new List<string>();
                tarrOutletcode = new List<string>();
                lsEntrydates = new List<string>();
                ldEntrytimes = new List<DateTime>();
                tarrCollateralitemno = new List<string>();
                tarrAssetcode = new List<string>();
                tarrExectime = new List<string>();

                //prepare parameter
                toParamamountdisb = new OracleParameter("amountdisbursed_p", OracleDbType.Double);
                toParamcollateralitemcode = new OracleParameter("itemcode_p", OracleDbType.Char);
                toParamfirm = new OracleParameter("firmnumber_p", OracleDbType.Char);
                toParamoutletcode = new OracleParameter("outletcode_p", OracleDbType.Char);
                toParamacctno = new OracleParameter("acctno_p", OracleDbType.Char);
                toParamexecdate = new OracleParameter("execdate_p", OracleDbType.Char);
                toParamexectime = new OracleParameter("exectime_p", OracleDbType.Char);
                toParamcollateralitemno = new OracleParameter("itemno_p", OracleDbType.Char);
                toParamassetcode = new OracleParameter("assetcode_p", OracleDbType.Date);

                // The delete and the insert share this transaction. A failing insert therefore
                // restores the deleted rows, and a successful rerun for the same firm and date
                // replaces the rows instead of adding them twice.
                loTran = loLdcommon.gcConn.BeginTransaction();
                loCommand.Transaction = loTran;
                loCommand.CommandText = "BEGIN delete npasset1 where firmnumber=:firmnumber_p and execdate=:execdate_p;";
                loCommand.CommandText += "END;";
                // ODP.NET binds parameters by position unless BindByName is set. The order of the
                // Add calls must therefore follow the order of the placeholders, here firmnumber_p
                // and then execdate_p.
                loCommand.Parameters?.Clear();
                loCommand.Parameters.Add("firmnumber_p", loLdcommon.gcFirmnumber);
                loCommand.Parameters.Add("execdate_p", tdTransactiondate);
                loCommand.ExecuteNonQuery();


                for (int lnCount = 0; lnCount <= loXmlDataTable.Rows.Count - 1; lnCount++)
                {
                    // Only rows with a positive amount are kept. For amounts 250, 0 and -10, only
                    // the first row is collected. An empty amount arrives as DBNull, and
                    // converting it throws into the catch.
                    if (Convert.ToDouble(loXmlDataTable.Rows[lnCount]["amt_dist"]) > 0)
                    {
                        tarrAmountdisbursed.Add(Convert.ToDouble(loXmlDataTable.Rows[lnCount]["amt_dist"]));
                        tarrCollateralitemcode.Add(Convert.ToString(loXmlDataTable.Rows[lnCount]["item_code"]));
                        tarrAssetcode.Add(Convert.ToString(loXmlDataTable.Rows[lnCount]["New_assetcode"]));
                        // Each list gets exactly one item per kept row, so all nine lists end with
                        // the same length. Array binding needs this, because every parameter array
                        // must match ArrayBindCount. The date string and the constant "0" values
                        // are identical on every row.
                        lsEntrydates.Add(tdTransactiondate.ToString("dd/MM/yyyy"));
                        ldEntrytimes.Add(Convert.ToDateTime("1900-01-01"));
                        tarrExectime.Add("0");
                        tarrCollateralitemno.Add("0");
                        tarrAcctno.Add(Convert.ToString(loXmlDataTable.Rows[lnCount]["acctno"]));
                        tarrOutletcode.Add(Convert.ToString(loXmlDataTable.Rows[lnCount]["BRCODE"]));
                    }
                }

                // When no row has a positive amount, the insert is skipped. The commit then keeps
                // only the delete, so the firm has no npasset1 rows left for that date.
                if (tarrCollateralitemcode.Count > 0)
                {
                    lcSql = " INSERT INTO npasset1(firmnumber, acctno , OUTLETNUMBER , itemcode , assetcode , ";
                    lcSql += "execdate , execdate1 , entrydate , netreconamt , entrytime , ";
                    lcSql += "EXECTIME , entryuserid , ITEMNO)";
                    lcSql += "VALUES(";
                    // The firm number is written into the SQL text as a literal, so it is not one
                    // of the bound values.
                    lcSql = lcSql + "'" + loLdcommon.gcFirmnumber + "' ,:firmnumber_p , :outletcode_p , :itemcode_p , :acctno_p";
                    // The transaction date is formatted as dd/MM/yyyy and parsed back with the
                    // same mask, once for execdate and once for execdate1. The third to_date does
                    // the same for entrydate, using the bound string array.
                    lcSql = lcSql + ",to_date('" + tdTransactiondate.ToString("dd/MM/yyyy") + "','dd/MM/yyyy') ";
                    lcSql = lcSql + ",to_date('" + tdTransactiondate.ToString("dd/MM/yyyy") + "','dd/MM/yyyy') ";
                    // The entry user id is the fixed text 'SYS' on every inserted row.
                    lcSql += ",to_date(:execdate_p,'dd/MM/yyyy') ,:amountdisbursed_p ,:assetcode_p ,:exectime_p ,'SYS' ,:itemno_p";
                    lcSql += ")";
                    loCommand.CommandText = lcSql;
                    // With ArrayBindCount set to n, each parameter carries an array of n values.
                    // The single ExecuteNonQuery below then inserts n rows in one round trip.
                    loCommand.ArrayBindCount = tarrCollateralitemcode.Count;

                    toParamamountdisb.Value = tarrAmountdisbursed.ToArray();
                    toParamcollateralitemcode.Value = tarrCollateralitemcode.ToArray();
                    toParamfirm.Value = tarrAcctno.ToArray();
                    toParamoutletcode.Value = tarrOutletcode.ToArray();
                    toParamacctno.Value = tarrAssetcode.ToArray();
                    toParamexecdate.Value = lsEntrydates.ToArray();
                    toParamassetcode.Value = ldEntrytimes.ToArray();
                    toParamexectime.Value = tarrExectime.ToArray();
                    toParamcollateralitemno.Value = tarrCollateralitemno.ToArray();

                    loCommand.Parameters?.Clear();
                    // The parameters are added in the same order as the placeholders in the INSERT
                    // text. The binding is positional, so changing either order alone shifts every
                    // value into a different column.
                    loCommand.Parameters.Add(toParamfirm);
                    loCommand.Parameters.Add(toParamoutletcode);
                    loCommand.Parameters.Add(toParamcollateralitemcode);
                    loCommand.Parameters.Add(toParamacctno);
                    loCommand.Parameters.Add(toParamexecdate);
                    loCommand.Parameters.Add(toParamamountdisb);
                    loCommand.Parameters.Add(toParamassetcode);
                    loCommand.Parameters.Add(toParamexectime);
                    loCommand.Parameters.Add(toParamcollateralitemno);
                    
                    loCommand.ExecuteNonQuery();
                    // The parameters are cleared after the insert, so the command holds none when
                    // it is disposed.
                    loCommand.Parameters.Clear();
                }
                // Everything from the commit down to the return runs only on success. On failure
                // the catch rolls back the transaction, and the finally block disposes the
                // connection.
                loTran.Commit();
                if (loTran != null)
                {
                    loTran.Dispose();
                    loTran = null;
                }
                if (loCommand != null)
                {
                    loCommand.Dispose();
                    loCommand = null;
                }

                lcSql = null;
                if (loXmlDataTable != null)
                {
                    loXmlDataTable.Dispose();
                    loXmlDataTable = null;
                }
                // The parameters, the lists and the DataTable exist only inside this call, so they
                // are released here before "True" is returned.
                toParamamountdisb?.Dispose();
                toParamcollateralitemcode?.Dispose();
                toParamfirm?.Dispose();
                toParamoutletcode?.Dispose();
                toParamacctno?.Dispose();
                toParamexecdate?.Dispose();
                toParamexectime?.Dispose();
                toParamcollateralitemno?.Dispose();
                toParamassetcode?.Dispose();
                toParamamountdisb = null;
                toParamcollateralitemcode = null;
                toParamfirm = null;
                toParamoutletcode = null;
                toParamacctno = null;
                toParamexecdate = null;
                toParamexectime = null;
                toParamcollateralitemno = null;
                toParamassetcode = null;
                tarrAmountdisbursed?.Clear();
                tarrCollateralitemcode?.Clear();
                tarrAcctno?.Clear();
                tarrOutletcode?.Clear();
                tarrAssetcode?.Clear();
                lsEntrydates?.Clear();
                ldEntrytimes?.Clear();
                tarrExectime?.Clear();
                tarrCollateralitemno?.Clear();

                tarrAmountdisbursed = null;
                tarrCollateralitemcode = null;
                tarrAcctno = null;
                tarrOutletcode = null;
                tarrAssetcode = null;
                lsEntrydates = null;
                ldEntrytimes = null;
                tarrExectime = null;
                tarrCollateralitemno = null;

                return "True";

            }

            catch (Exception ex)
            {
                // The rollback undoes the delete and any rows inserted so far. loTran is null only
                // when the failure came before BeginTransaction.
                if (loTran != null) { loTran.Rollback(); }
                string lcErrorline = string.Empty;
                // The line number is taken from the digits after ".cs:line" in the stack trace.
                // When the trace has no such marker, or its first digit is at index 0, lcErrorline
                // stays empty and the message ends in "at ".
                if (Regex.IsMatch(ex.StackTrace, @"\d+"))

                    if (Regex.Match(ex.StackTrace, @"\d+").Index > 0)
                        lcErrorline = Regex.Match(ex.StackTrace, @"\.cs:line (\d+)").Groups[1].Value;
                loLdcommon.gcErrormessage = "Error while Allocation execution...:  " + ex.Message + System.Environment.NewLine +
                    "Description : " + System.Reflection.MethodBase.GetCurrentMethod().Name + " at " + lcErrorline;
                // lcSql still holds the INSERT text if the failure came after it was built, and is
                // empty otherwise, so the log records the statement that was running.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, "", "0", lcSql);
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }

            finally
            {
                // The finally block runs after every return, including the early checks.
                // Afterwards gcConn and moDataadapter on loLdcommon are null, so the caller must
                // set up a new connection before the next database call.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
