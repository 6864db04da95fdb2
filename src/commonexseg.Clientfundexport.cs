/*
 * Splits client fund transfer records by product group and writes each group to its own
 * pipe-delimited text file, with one worker thread per group. The records come from an XML file
 * when tnFastmethod is 0, or from the table the caller passes in otherwise. Clientfundexport
 * checks the connection and the process bitness, sets up a timing log, and reads the firm numbers
 * from tblentities. It then copies the rows of each parent code (MF, PE, MC, DSK, CHQR) into a
 * separate table and starts Fm on a thread for each group that has rows. It polls every five
 * seconds until every thread has finished or one has reported an error through the shared
 * gcErrormessage. Finally it returns the firm numbers plus one row per written file path in
 * tblExportfile.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Oracle.ManagedDataAccess.Client;


namespace commonsegregaton
{
    public partial class commonexseg : BLL.BllDisposable
    {
        /// <summary>
        /// This is used to read the client fund records from the xml file (or the given table in fast method)
        /// and segregate them product wise on separate threads into the export table.
        /// </summary>
        public bool Clientfundexport(DateTime tdTransactiondate, Ldcommon.ldclasslibrary loLdcommon, string tcFilepath, string tcFilename, out DataTable tblExportfile, int tnNewformat, int tnFastmethod, DataTable tblClifundfastexp, int tnTimebasedsegreagation)
        {
            // Declared outside the try so the catch block can pass the last SQL text to the error
            // log.
            string sqlTxt = string.Empty;
            // Declared outside the try so the catch block can close the timing log if a later step
            // throws.
            StreamWriter sw = null;
            tblExportfile = null;

            string lccurrentsystemdate = string.Empty;
            try
            {
                // The caller must open the connection before calling; this method only closes it,
                // on every exit path it takes.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "db_not_open";
                    return false;
                }
               
                // A 32-bit process on a 64-bit OS is rejected before any file or database work
                // starts, and the connection is closed first.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "process_noit_64bit";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return false;
                    }
                }


                // Only the XML path needs the input file; in fast mode the caller's table is used
                // and tcFilename is only used in messages.
                if(tnFastmethod==0)
                {
                    if (!File.Exists(tcFilename))
                    {

                        loLdcommon.gcErrormessage = "FILE " + tcFilename.Trim() + " NOT FOUND ";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return false;
                    }
                }
                string doccopypath;

                // The same folder rule is repeated in Fm, so the timing log and the group files
                // land in one folder: the temp folder when tcFilepath is blank, else the trimmed
                // path.
                if (tcFilepath.Trim() == "")
                {
                    doccopypath = Path.GetTempPath();
                }
                else
                {
                    doccopypath = tcFilepath.Trim();
                }

                if (!Directory.Exists(doccopypath))
                {
                    try
                    {
                        Directory.CreateDirectory(doccopypath);
                    }
                    catch (Exception e)
                    {
                        // Find the first file path in the stack trace.
                        if (Regex.IsMatch(e.StackTrace, @"\s[a-zA-Z]:\\"))
                        {
                            // There is a file path in the stack trace.
                            if (Regex.Match(e.StackTrace, @"\s[a-zA-Z]:\\").Index > 0)
                            {
                                // The first file found in the stack trace is the one for the last executed line.
                                string yy = Convert.ToString((e.StackTrace.Substring(e.StackTrace.IndexOf("In ", 0) + 6)));
                            }
                        }

                        // The directory could not be created, so the error is logged with the
                        // stack trace and the method stops.
                        loLdcommon.gcErrormessage = "Directory " + doccopypath + " NOT FOUND ";
                        loLdcommon.WriteToErrorLog(this.ToString(), e.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, "", sqlTxt);
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return false;
                    }
                }


                // The timing log name joins a timestamp and the trimmed user id, for example
                // timeoflogs_dd-MM-yy HH-mm-ssUSER.txt, so runs by different users or at different
                // seconds do not overwrite each other.
                sw = new StreamWriter(Path.Combine(doccopypath, "timeoflogs" + "_" + DateTime.Now.ToString("dd-MM-yy HH-mm-ss") + loLdcommon.gcUserid.Trim() + ".txt"));
                sw.WriteLine(@"Process start at " + DateTime.Now.ToString("dd-MM-yy HH-mm-ss"));
                DataTable dtClientFundTransfer = new DataTable();
                // ReadXml fills an empty table whose schema comes from the file; the column names
                // used in the filters below must exist in it.
                if(tnFastmethod==0)
                {
                    dtClientFundTransfer.ReadXml(tcFilename); 
                }
                else
                {
                    dtClientFundTransfer = tblClifundfastexp;
                    sw.WriteLine(@"After fill xml at  " + DateTime.Now.ToString("dd-MM-yy HH-mm-ss"));
                }

                // An empty input ends the run as a failure, and the tables are disposed so nothing
                // is left for the caller.
                if (dtClientFundTransfer.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "FILE " + tcFilename.Trim() + " NOT FOUND OR NOT HAVING RECORDS ";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    sw.Close();
                    dtClientFundTransfer?.Dispose();
                    dtClientFundTransfer = null;
                    tblClifundfastexp?.Dispose();
                    tblClifundfastexp = null;
                    tblExportfile?.Dispose();
                    tblExportfile = null;

                    return false;
                }

                // getsetupparameters reports through gcErrormessage, and any value not starting
                // with "OK" is treated as failure.
                loLdcommon.getsetupparameters(1, 5);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    sw.Close();
                    return false;
                }
                DataTable dtEntFirmnumber = new DataTable();

                // The firm number table is the base of the export; its schema is cloned for the
                // per-group result tables below.
                sqlTxt = "select entities_fld_firmnumber from tblentities";

                loLdcommon.moDataadapter = new OracleDataAdapter(sqlTxt, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(dtEntFirmnumber);

                // Each clone has the entities_fld_firmnumber column but no rows, so Fm can add a
                // file path in column 0 and the results later merge back into dtEntFirmnumber.
                DataTable dtresultMF = dtEntFirmnumber.Clone();
                DataTable dtresultMC = dtEntFirmnumber.Clone();
                DataTable dtresultDSK = dtEntFirmnumber.Clone();
                DataTable dtresultChQR = dtEntFirmnumber.Clone();

                DataTable dtresultPE = dtEntFirmnumber.Clone();

                Thread thrFM = null;

                // RowFilter on the shared DefaultView is changed for each group, so each group is
                // copied with ToTable before the filter moves on. Each thread therefore works on
                // its own table, not on the live view.
                dtClientFundTransfer.DefaultView.RowFilter = "REC_TYPE='" + "SF" + "' and parentcode = '" + "MF" + "' ";
                DataTable dtdatafastMF = dtClientFundTransfer.DefaultView.ToTable("dtdatafastMF", false, new string[] { "REC_TYPE", "TXNCODE", "FIRMCODE", "CLIENTCODE", "INVESTCODE", "AMT", "CHEQUENO", "IFSCCODE", "BANKACCTYPE", "BANKACC", "BANKCODE", "BANKNAME", "PRINCBANK", "PRINCACCTYPE", "PRINCACC", "PRINCNAME", "PRINCMAILID", "PRINCMOBNO", "PRINCALTCONTACTNO", "PRINCADDRESS", "PRINCPINCODE", "BANKBRANCH", "PANNO", "PRODCODE", "PARENTCODE", "FOLIONO", "CHEQUEDT", "BANKCITY", "DEALCODE", "BROKCODE", "SUBBROKCODE", "BRANCHCD", "OPER_BY_ID", "SYSTEM_IP(RETURN_CODE)", "POSTIP(ERROR_MSG)", "OCCUPATIONCODE", "CLIENTCATEGORY", "PERTIN", "DPID", "CLIENTID" });
                // The lambda captures this group's own copy and result table, so the threads share
                // no DataTable except through loLdcommon.
                thrFM = new Thread(new ThreadStart(() => Fm(dtdatafastMF, dtresultMF, tdTransactiondate, loLdcommon, tcFilepath, tnTimebasedsegreagation))) { Name = ("MF") };
                // Empty groups never start their thread; Fm reads Rows[0] and would fail on an
                // empty table. The wait loop accepts the Unstarted state for this reason.
                if (dtdatafastMF.Rows.Count != 0)
                    thrFM.Start();
                sw.WriteLine(@"After fm new In time " + DateTime.Now.ToString("dd-MM-yy HH-mm-ss") + " in rows " + dtdatafastMF.Rows.Count);

                Thread thrPE = null;
                // The PE, MC, DSK and CHQR groups repeat the same filter, copy and start steps
                // with their own parent code and thread name; Fm's error message reports the
                // thread name.
                dtClientFundTransfer.DefaultView.RowFilter = "REC_TYPE='" + "SF" + "' and parentcode = '" + "PE" + "'  ";
                DataTable dtdatafastPE = dtClientFundTransfer.DefaultView.ToTable("dtdatafastPE", false, new string[] { "REC_TYPE", "TXNCODE", "FIRMCODE", "CLIENTCODE", "INVESTCODE", "AMT", "CHEQUENO", "IFSCCODE", "BANKACCTYPE", "BANKACC", "BANKCODE", "BANKNAME", "PRINCBANK", "PRINCACCTYPE", "PRINCACC", "PRINCNAME", "PRINCMAILID", "PRINCMOBNO", "PRINCALTCONTACTNO", "PRINCADDRESS", "PRINCPINCODE", "BANKBRANCH", "PANNO", "PRODCODE", "PARENTCODE", "FOLIONO", "CHEQUEDT", "BANKCITY", "DEALCODE", "BROKCODE", "SUBBROKCODE", "BRANCHCD", "OPER_BY_ID", "SYSTEM_IP(RETURN_CODE)", "POSTIP(ERROR_MSG)", "OCCUPATIONCODE", "CLIENTCATEGORY", "PERTIN", "DPID", "CLIENTID" });
                thrPE = new Thread(new ThreadStart(() => Fm(dtdatafastPE, dtresultPE, tdTransactiondate, loLdcommon, tcFilepath, tnTimebasedsegreagation))) { Name = ("PE") };

                if (dtdatafastPE.Rows.Count != 0)
                    thrPE.Start();

                sw.WriteLine(@"After PE new In time " + DateTime.Now.ToString("dd-MM-yy HH-mm-ss") + " in rows " + dtdatafastPE.Rows.Count);


                Thread thrMC = null;
                dtClientFundTransfer.DefaultView.RowFilter = "REC_TYPE='" + "SF" + "' and parentcode = '" + "MC" + "' ";
                DataTable dtdatafastMC = dtClientFundTransfer.DefaultView.ToTable("dtdatafastPE", false, new string[] { "REC_TYPE", "TXNCODE", "FIRMCODE", "CLIENTCODE", "INVESTCODE", "AMT", "CHEQUENO", "IFSCCODE", "BANKACCTYPE", "BANKACC", "BANKCODE", "BANKNAME", "PRINCBANK", "PRINCACCTYPE", "PRINCACC", "PRINCNAME", "PRINCMAILID", "PRINCMOBNO", "PRINCALTCONTACTNO", "PRINCADDRESS", "PRINCPINCODE", "BANKBRANCH", "PANNO", "PRODCODE", "PARENTCODE", "FOLIONO", "CHEQUEDT", "BANKCITY", "DEALCODE", "BROKCODE", "SUBBROKCODE", "BRANCHCD", "OPER_BY_ID", "SYSTEM_IP(RETURN_CODE)", "POSTIP(ERROR_MSG)", "OCCUPATIONCODE", "CLIENTCATEGORY", "PERTIN", "DPID", "CLIENTID" });
                thrMC = new Thread(new ThreadStart(() => Fm(dtdatafastMC, dtresultMC, tdTransactiondate, loLdcommon, tcFilepath, tnTimebasedsegreagation))) { Name = ("MC") };


                if (dtdatafastMC.Rows.Count != 0)
                    thrMC.Start();

                sw.WriteLine(@"After MC new In time " + DateTime.Now.ToString("dd-MM-yy HH-mm-ss") + " in rows " + dtdatafastMC.Rows.Count);


                Thread thrDSK = null;
                dtClientFundTransfer.DefaultView.RowFilter = "REC_TYPE='" + "SF" + "' and parentcode = '" + "DSK" + "'  ";
                DataTable dtdatafastDSK = dtClientFundTransfer.DefaultView.ToTable("dtdatafastPE", false, new string[] { "REC_TYPE", "TXNCODE", "FIRMCODE", "CLIENTCODE", "INVESTCODE", "AMT", "CHEQUENO", "IFSCCODE", "BANKACCTYPE", "BANKACC", "BANKCODE", "BANKNAME", "PRINCBANK", "PRINCACCTYPE", "PRINCACC", "PRINCNAME", "PRINCMAILID", "PRINCMOBNO", "PRINCALTCONTACTNO", "PRINCADDRESS", "PRINCPINCODE", "BANKBRANCH", "PANNO", "PRODCODE", "PARENTCODE", "FOLIONO", "CHEQUEDT", "BANKCITY", "DEALCODE", "BROKCODE", "SUBBROKCODE", "BRANCHCD", "OPER_BY_ID", "SYSTEM_IP(RETURN_CODE)", "POSTIP(ERROR_MSG)", "OCCUPATIONCODE", "CLIENTCATEGORY", "PERTIN", "DPID", "CLIENTID" });
                thrDSK = new Thread(new ThreadStart(() => Fm(dtdatafastDSK, dtresultDSK, tdTransactiondate, loLdcommon, tcFilepath, tnTimebasedsegreagation))) { Name = ("DSK") };

                if (dtdatafastDSK.Rows.Count != 0)
                    thrDSK.Start();


                sw.WriteLine(@"After DSK new In time " + DateTime.Now.ToString("dd-MM-yy HH-mm-ss") + " in rows " + dtdatafastDSK.Rows.Count);


                Thread thrChQr = null;
                dtClientFundTransfer.DefaultView.RowFilter = "REC_TYPE='" + "SF" + "' and parentcode = '" + "CHQR" + "' ";
                DataTable dtdatafastChQR = dtClientFundTransfer.DefaultView.ToTable("dtdatafastPE", false, new string[] { "REC_TYPE", "TXNCODE", "FIRMCODE", "CLIENTCODE", "INVESTCODE", "AMT", "CHEQUENO", "IFSCCODE", "BANKACCTYPE", "BANKACC", "BANKCODE", "BANKNAME", "PRINCBANK", "PRINCACCTYPE", "PRINCACC", "PRINCNAME", "PRINCMAILID", "PRINCMOBNO", "PRINCALTCONTACTNO", "PRINCADDRESS", "PRINCPINCODE", "BANKBRANCH", "PANNO", "PRODCODE", "PARENTCODE", "FOLIONO", "CHEQUEDT", "BANKCITY", "DEALCODE", "BROKCODE", "SUBBROKCODE", "BRANCHCD", "OPER_BY_ID", "SYSTEM_IP(RETURN_CODE)", "POSTIP(ERROR_MSG)", "OCCUPATIONCODE", "CLIENTCATEGORY", "PERTIN", "DPID", "CLIENTID" });
                thrChQr = new Thread(new ThreadStart(() => Fm(dtdatafastChQR, dtresultChQR, tdTransactiondate, loLdcommon, tcFilepath, tnTimebasedsegreagation))) { Name = ("CHQR") };

                if (dtdatafastChQR.Rows.Count != 0)
                    thrChQr.Start();

                sw.WriteLine(@"After CHQR new In time " + DateTime.Now.ToString("dd-MM-yy HH-mm-ss") + " in rows " + dtdatafastChQR.Rows.Count);
                // The timing log is closed before the wait, so it records only the setup phase and
                // not the threads' run time.
                if (sw != null)
                {
                    sw.Close();
                }


                // Polls the worker threads rather than joining them, so an error from any thread
                // can end the wait early.
                while (true)
                {

                    // A thread counts as done when Stopped, or Unstarted because its group had no
                    // rows. For example, with 10 MF rows and no others, only thrFM started, so the
                    // loop waits for thrFM alone.
                    if ((thrFM == null || ((thrFM != null && thrFM.ThreadState == System.Threading.ThreadState.Stopped) || (thrFM != null && thrFM.ThreadState == System.Threading.ThreadState.Unstarted)))
                        && (thrPE == null || ((thrPE != null && thrPE.ThreadState == System.Threading.ThreadState.Stopped) || (thrPE != null && thrPE.ThreadState == System.Threading.ThreadState.Unstarted)))
                     && (thrMC == null || ((thrMC != null && thrMC.ThreadState == System.Threading.ThreadState.Stopped) || (thrMC != null && thrMC.ThreadState == System.Threading.ThreadState.Unstarted)))
                    && (thrDSK == null || ((thrDSK != null && thrDSK.ThreadState == System.Threading.ThreadState.Stopped) || (thrDSK != null && thrDSK.ThreadState == System.Threading.ThreadState.Unstarted)))
                    && (thrChQr == null || ((thrChQr != null && thrChQr.ThreadState == System.Threading.ThreadState.Stopped) || (thrChQr != null && thrChQr.ThreadState == System.Threading.ThreadState.Unstarted))))
                    {
                        break;
                    }
                    // Fm writes its failure into the shared gcErrormessage. Any value not starting
                    // with "OK" ends the wait without waiting for the other threads.
                    if(!string.IsNullOrEmpty(loLdcommon.gcErrormessage))
                    {
                        if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                        {
                            break;
                        }
                       
                    }

                    // Checks again every five seconds, so a finished run can take up to five more
                    // seconds to be noticed.
                    System.Threading.Thread.Sleep(5000);

                }
                // Any thread error leaves gcErrormessage without the "OK" prefix, so the method
                // returns false and no table is handed back.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }

                // Each result table holds at most one row, the path of its group's file in the
                // firm number column. These rows are added after the tblentities rows in the order
                // MF, DSK, CHQR, MC, PE.
                dtEntFirmnumber.Merge(dtresultMF);
                dtEntFirmnumber.Merge(dtresultDSK);
                dtEntFirmnumber.Merge(dtresultChQR);
                dtEntFirmnumber.Merge(dtresultMC);
                dtEntFirmnumber.Merge(dtresultPE);
                 


                // The connection is closed on success as well, so the caller must reopen it before
                // further use.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                // tblExportfile is set only here, on success; every failure path leaves it null.
                tblExportfile = dtEntFirmnumber;

                return true;
            }
            catch (Exception e)
            {
                // Stays 0 when the stack trace has no drive-letter path or no ":line N" part, for
                // example when built without line information.
                int line = 0;
                // Find the first file path in the stack trace.
                if (Regex.IsMatch(e.StackTrace, @"\s[a-zA-Z]:\\"))
                {
                    // There is a file path in the stack trace.
                    if (Regex.Match(e.StackTrace, @"\s[a-zA-Z]:\\").Index > 0)
                    {
                        // The first file found in the stack trace is the one for the last executed line.
                        int.TryParse(Regex.Match(e.StackTrace, @":line (\d+)").Groups[1].Value, out line);
                    }
                }

                // The "MS:" message gives the exception text, this method's name and the line
                // number taken from the stack trace.
                loLdcommon.gcErrormessage = "MS:" + e.Message + Environment.NewLine + "In method " + MethodBase.GetCurrentMethod().Name + " line No.:" + line.ToString();
                if (sw != null)
                {
                    sw.Close();
                }
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                loLdcommon.WriteToErrorLog(this.ToString(), e.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, sqlTxt);

                return false;
            }
            finally
            {
                // In fast mode the adapter and connection are disposed and set to null on every
                // exit. A caller using tnFastmethod 1 must create a new connection afterwards,
                // while the XML mode only closes it.
                if (tnFastmethod == 1)
                {
                    loLdcommon.moDataadapter?.Dispose();
                    loLdcommon.moDataadapter = null;

                    loLdcommon.gcConn?.Dispose();
                    loLdcommon.gcConn = null;
                }
            }
        }

        /// <summary>
        /// Writes one product group's client fund records to that group's pipe file for the transaction date
        /// (a header of the column names, then a line a record) and adds the file's path to tblResult.
        /// Runs on its own thread beside the other groups, so it does not touch the connection.
        /// </summary>
        private void Fm(DataTable tblData, DataTable tblResult, DateTime tdTransactiondate, Ldcommon.ldclasslibrary loLdcommon, string tcFilepath, int tnTimebasedsegreagation)
        {
            StreamWriter loFile = null;
            try
            {
                // Uses the same blank-path rule as Clientfundexport, so the group file goes beside
                // the timing log.
                string lcFolder = tcFilepath.Trim() == "" ? Path.GetTempPath() : tcFilepath.Trim();
                // The file name comes from the first row's PARENTCODE and the transaction date,
                // for example MF_yyyyMMdd.txt. A rerun for the same group and date replaces the
                // earlier file.
                string lcFilename = Path.Combine(lcFolder, Convert.ToString(tblData.Rows[0]["PARENTCODE"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + ".txt");
                // One array is reused for the header and for every row, since all lines have the
                // same column count.
                string[] laFields = new string[tblData.Columns.Count];
                for (int i = 0; i <= tblData.Columns.Count - 1; i++)
                {
                    laFields[i] = tblData.Columns[i].ColumnName;
                }
                // StreamWriter creates the file or overwrites an existing one.
                loFile = new StreamWriter(lcFilename);
                loFile.WriteLine(string.Join("|", laFields));
                // Each record becomes one line with its values trimmed and joined by "|", in the
                // same column order as the header.
                foreach (DataRow loRecord in tblData.Rows)
                {
                    for (int i = 0; i <= tblData.Columns.Count - 1; i++)
                    {
                        // Values are not escaped, so a "|" inside a field shifts the columns for
                        // readers of this file.
                        laFields[i] = Convert.ToString(loRecord[i]).Trim();
                    }
                    loFile.WriteLine(string.Join("|", laFields));
                }
                loFile.Close();
                loFile = null;
                // The path is recorded only after the file is closed, so a row in tblResult means
                // the file was written completely.
                DataRow loResult = tblResult.NewRow();
                loResult[0] = lcFilename;
                tblResult.Rows.Add(loResult);
            }
            catch (Exception ex)
            {
                // The message does not start with "OK", which is what the wait loop in
                // Clientfundexport checks to stop early and fail the export. The thread name tells
                // which group failed.
                loLdcommon.gcErrormessage = "Error while Exporting '" + ex.Message + Environment.NewLine + "' in " + MethodBase.GetCurrentMethod().Name + "+" + Thread.CurrentThread.Name;
                if (loFile != null)
                {
                    loFile.Close();
                }
                loLdcommon.WriteToErrorLog("Fm", ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, string.Empty);
            }
        }
    }
}
