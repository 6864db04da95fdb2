/*
 * Splits the rows of an XML export file into comma-separated text files, with a separate run of
 * files for each export file name, subscriber and format id, and returns a list of every file it
 * creates. The method first checks the shared connection and the process bitness. It then reads
 * the XML into a table sorted by transaction date and export file name and walks the rows, opening
 * a new output file whenever a key changes or a per-subscriber size limit is reached. Each
 * finished file is reported through setUserImportFilesstat, and each path is appended to a table
 * read from EXPORTFILELIST, which is returned through the out parameter. The finally block
 * disposes the connection and data adapter held by the shared object, whichever way the method
 * exits.
 */
using System;
using Ldcommon;
using System.Diagnostics;
using System.Data;
using System.Text.RegularExpressions;
using System.IO;
using BLL;
using Oracle.ManagedDataAccess.Client;


namespace commonsegregaton
{
    public partial class commonexseg: BllDisposable
    {
        /// <summary>
        /// Returns true when all files are written; on false, gcErrormessage on loLdcommon holds
        /// the reason. tcFilename is the XML input and tcFilepath the output folder, where blank
        /// means the system temp folder. tdTransactiondate only supplies the ddMMyy part of each
        /// file name. Because the finally block disposes gcConn and sets it to null, the caller
        /// must give loLdcommon a new open connection before each call.
        /// </summary>
        public Boolean bod_Segregationexport(DateTime tdTransactiondate, ldclasslibrary loLdcommon, string tcFilepath, string tcFilename, out DataTable tblExportfile)
        {
            string tlcFormat = string.Empty;
            System.IO.StreamWriter loExportfile = null;
            string tlcSql = string.Empty;
            // Set only after every row has been processed, so a failure during setup or in the
            // loop leaves it null.
            tblExportfile = null;
            try
            {
                // This return still passes through the finally block, so even a connection that
                // was never open is disposed and cleared.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Transaction was not Completed.Please try again2";
                    return false;
                }
                // Rejects a 32-bit process on a 64-bit system; on a 32-bit system the check is
                // skipped.
                if (Environment.Is64BitOperatingSystem == true)
                {
                    if (Environment.Is64BitProcess != true)
                    {
                        loLdcommon.gcErrormessage = "Operating system is 64 bit and Application or service is compiled as 32 bit Please change";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return false;
                    }
                }

                if (File.Exists(tcFilename)==false)
                {
                    loLdcommon.gcErrormessage = "File " + tcFilename.Trim() + " does not exist";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }
                string tlcExportfileDirectoryname;
                // A blank or whitespace-only path falls back to the temp folder.
                if (tcFilepath.Trim()=="")
                { tlcExportfileDirectoryname = Path.GetTempPath(); }
                else
                { tlcExportfileDirectoryname = tcFilepath.Trim(); }
                if (Directory.Exists(tlcExportfileDirectoryname) == false)
                {
                    try
                    {
                        Directory.CreateDirectory(tlcExportfileDirectoryname);
                    }
                    catch (Exception e)
                    {
                        string stkTrace = e.StackTrace;
                        string tcErrlineno = string.Empty;
                        if (Regex.IsMatch(stkTrace, @"\d" + @"\d\d\d\d\d"+ Environment.NewLine))
                        {
                            if (Regex.Match(stkTrace, @"\d" + @"\d\d\d\d\d" + Environment.NewLine).Index > 0)
                            {
                                tcErrlineno = stkTrace.Substring(stkTrace.IndexOf(@"\d" + @"\d\d\d\d\d" + Environment.NewLine, 0)+6);

                            }
                        }
                        // A creation failure is reported as a missing directory and logged with
                        // its stack trace.
                        loLdcommon.gcErrormessage = "Directory " + tlcExportfileDirectoryname + " does not exist";
                        loLdcommon.WriteToErrorLog("Segregationexport", e.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, "000", tlcSql);
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return false;

                    }
                }

                DataTable tblExportlist = new DataTable();

                // Supplies the EXFILENAME column to which each created path is added; the method
                // does not write those added rows back to the database.
                tlcSql = "SELECT EXFILENAME FROM EXPORTFILELIST";
                loLdcommon.moDataadapter = new OracleDataAdapter(tlcSql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(tblExportlist);

                DataTable loExportxml = new DataTable();
                // ReadXml infers the columns from the file. The sort and the loop use
                // transactiondate, exfilename, subscribername, formatid, destfile, sequence,
                // amount, format, voucherno, serialno, amountorg, suffix, lesseedes, tranno and
                // accountname, so a missing column throws and ends in the catch block.
                loExportxml.ReadXml(tcFilename);
                if (loExportxml.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "File " + tcFilename.Trim() + " does not have any data.Insert data in table";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    loExportxml?.Dispose();
                    loExportxml = null;
                    tblExportfile?.Dispose();
                    tblExportfile = null;
                    tblExportlist?.Dispose();
                    tblExportlist = null;
                    return false;
                }
                // Sorting by transaction date, then export file name, keeps rows with the same
                // export name together. Subscriber and format id are not sort keys, so rows where
                // those values alternate still start a new file at each change.
                loExportxml.DefaultView.Sort = "transactiondate,exfilename" ;
                 loExportxml = loExportxml.DefaultView.ToTable();

                DataTable loSetupparmeters = loLdcommon.getsetupparameters(1, 5);
                // getsetupparameters reports through gcErrormessage; any message not starting with
                // OK aborts and is left for the caller.
                if (loLdcommon.gcErrormessage.Substring(0,2) !="OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }
                string tcFilenamefullpath = string.Empty;
                // The first row seeds the tracking values, so its keys name the first file even if
                // the loop later skips that row.
                string tlcExportfilename = Convert.ToString(loExportxml.Rows[0]["exfilename"]);
                string tlcSubsriber = Convert.ToString(loExportxml.Rows[0]["subscribername"]).Trim();
                string tlcFormatid = Convert.ToString(loExportxml.Rows[0]["formatid"]);
                short tlnFilecounter = 1;
                // Names follow destfile_ddMMyy_subscriber_exfilename_formatid_counter. HEM and UAT
                // pad the counter to four digits and add .txt, SMC pads to three with no
                // extension, and any other subscriber pads to four with no extension. For example,
                // destfile AB, subscriber HEM, exfilename EX, formatid F1 and counter 1 give
                // AB_ddMMyy_HEM_EX_F1_0001.txt.
                if (Convert.ToString(loExportxml.Rows[0]["subscribername"]).Trim().Trim()=="HEM")
                {
                    tcFilenamefullpath =tlcExportfileDirectoryname +  "\\" + Convert.ToString(loExportxml.Rows[0]["destfile"]).Trim() + "_" + tdTransactiondate.ToString("ddMMyy") + "_" + tlcSubsriber.Trim() + "_" + tlcExportfilename.Trim() + "_" + tlcFormatid.Trim() + "_" + tlnFilecounter.ToString().PadLeft(4, '0') + ".txt";

                }
                else if (Convert.ToString(loExportxml.Rows[0]["subscribername"]).Trim() =="SMC")
                {
                    tcFilenamefullpath = tlcExportfileDirectoryname + "\\" + Convert.ToString(loExportxml.Rows[0]["destfile"]).Trim() + "_" + tdTransactiondate.ToString("ddMMyy") + "_" + tlcSubsriber.Trim() + "_" + tlcExportfilename.Trim() + "_" + tlcFormatid.Trim() + "_" + tlnFilecounter.ToString().PadLeft(3, '0');
                }
                else if (Convert.ToString(loExportxml.Rows[0]["subscribername"]).Trim() == "UAT")
                {
                    tcFilenamefullpath = tlcExportfileDirectoryname + "\\" + Convert.ToString(loExportxml.Rows[0]["destfile"]).Trim() + "_" + tdTransactiondate.ToString("ddMMyy") + "_" + tlcSubsriber.Trim() + "_" + tlcExportfilename.Trim() + "_" + tlcFormatid.Trim() + "_" + tlnFilecounter.ToString().PadLeft(4, '0') + ".txt";
                }
                else
                {
                    tcFilenamefullpath = Path.Combine(tlcExportfileDirectoryname, Convert.ToString(loExportxml.Rows[0]["destfile"]).Trim() + "_" + tdTransactiondate.ToString("ddMMyy") + "_" + tlcSubsriber.Trim() + "_" + tlcExportfilename.Trim() + "_" + tlcFormatid.Trim() + "_" + tlnFilecounter.ToString().PadLeft(4, '0'));
                }
                // An existing file with the same name is removed, so a rerun for the same date
                // replaces earlier output.
                if (File.Exists(tcFilenamefullpath) == true)
                {
                    File.Delete(tcFilenamefullpath);
                }

                loExportfile = new System.IO.StreamWriter(tcFilenamefullpath);
                DataRow loDr;
                // Every opened file is listed, including one that ends up with no lines.
                loDr = tblExportlist.NewRow();
                loDr["exfilename"] = tcFilenamefullpath;
                tblExportlist.Rows.Add(loDr);
                // tlnLine and tlnRecs count the rows since the current file was opened and drive
                // the size limits, while tlnTotrecs counts across all files and is never reset.
                int tlnLine = 0;
                int tlnOrderline = 0;
                long tlnRecs = 0;
                long tlnTotrecs = 0;
                int tlnI = 0;

                while (tlnI <= loExportxml.Rows.Count - 1)
                {
                    // Rows with a blank formatid are skipped entirely: they neither start a file
                    // nor count toward any limit.
                    if (!string.IsNullOrEmpty(Convert.ToString(loExportxml.Rows[tlnI]["formatid"]).Trim()))
                    {
                        // A new file starts when the export name, subscriber or format id differs
                        // from the current file's, or when a HEM file has reached 50000 rows or a
                        // UAT file 5000 rows. && binds tighter than ||, so each limit applies only
                        // to its own subscriber. The limits count rows processed, including rows
                        // that are not written because their amount is zero.
                        if (tlcExportfilename != Convert.ToString(loExportxml.Rows[tlnI]["exfilename"]) || tlcSubsriber != Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim() || tlcFormatid != Convert.ToString(loExportxml.Rows[tlnI]["formatid"]) || tlnLine == 50000 && tlcSubsriber.Trim() == "HEM" || (tlnRecs == 5000 && tlcSubsriber.Trim() == "UAT"))
                        {
                            // The writer is closed before the statistics call so that the file
                            // length read from disk includes all buffered lines.
                            if (loExportfile != null)
                            { loExportfile.Close(); }
                            // A new export name or subscriber restarts numbering at 1 after the
                            // increment below. A format id change or a size limit continues the
                            // numbering, so a HEM file split after 50000 rows goes from _0001 to
                            // _0002.
                            if (tlcExportfilename != Convert.ToString(loExportxml.Rows[tlnI]["exfilename"]) || tlcSubsriber != Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim())
                            {
                                tlnFilecounter = 0;
                            }
                            tlcSubsriber = Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim();
                            tlcExportfilename = Convert.ToString(loExportxml.Rows[tlnI]["exfilename"]);
                            tlcFormatid = Convert.ToString(loExportxml.Rows[tlnI]["formatid"]);
                            // Reports the file just closed: tcFilenamefullpath still holds its
                            // path here, tlnRecs holds its row count and tlnTotrecs the running
                            // total.
                            loLdcommon.setUserImportFilesstat(DateTime.Now, "Exportimegenricsegregation", tcFilenamefullpath, "000", "000", 0, tlnRecs, tlnTotrecs, new FileInfo(tcFilenamefullpath).Length, System.IO.File.GetLastWriteTime(tcFilenamefullpath), 0, 0);
                            tlnFilecounter = (short)(tlnFilecounter + 1);
                            // Uses the same naming rules as the first file, but takes the values
                            // from the current row.
                            if (Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim().Trim() == "HEM")
                            {
                                tcFilenamefullpath = tlcExportfileDirectoryname +  "\\"  + Convert.ToString(loExportxml.Rows[tlnI]["destfile"]).Trim() + "_" + tdTransactiondate.ToString("ddMMyy") + "_" + tlcSubsriber.Trim() + "_" + tlcExportfilename.Trim() + "_" + tlcFormatid.Trim() + "_" + tlnFilecounter.ToString().PadLeft(4, '0') + ".txt";
                            }
                            else if (Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim() == "SMC")
                            {
                                tcFilenamefullpath = tlcExportfileDirectoryname +  "\\"  + Convert.ToString(loExportxml.Rows[tlnI]["destfile"]).Trim() + "_" + tdTransactiondate.ToString("ddMMyy") + "_" + tlcSubsriber.Trim() + "_" + tlcExportfilename.Trim() + "_" + tlcFormatid.Trim() + "_" + tlnFilecounter.ToString().PadLeft(3, '0');
                            }
                            else if (Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim() == "UAT")
                            {
                                tcFilenamefullpath = tlcExportfileDirectoryname + "\\" + Convert.ToString(loExportxml.Rows[tlnI]["destfile"]).Trim() + "_" + tdTransactiondate.ToString("ddMMyy") + "_" + tlcSubsriber.Trim() + "_" + tlcExportfilename.Trim() + "_" + tlcFormatid.Trim() + "_" + tlnFilecounter.ToString().PadLeft(4, '0') + ".txt";
                            }
                            else
                            {
                                tcFilenamefullpath = Path.Combine(tlcExportfileDirectoryname, Convert.ToString(loExportxml.Rows[tlnI]["destfile"]).Trim() + "_" + tdTransactiondate.ToString("ddMMyy") + "_" + tlcSubsriber.Trim() + "_" + tlcExportfilename.Trim() + "_" + tlcFormatid.Trim() + "_" + tlnFilecounter.ToString().PadLeft(4, '0'));
                            }
                            if (File.Exists(tcFilenamefullpath) == true)
                            {
                                File.Delete(tcFilenamefullpath);
                            }

                            // The per-file counters restart; the running total does not.
                            tlnOrderline = 0;
                            tlnLine = 0;
                            tlnRecs = 0;
                            loExportfile = new System.IO.StreamWriter(tcFilenamefullpath);

                            loDr = tblExportlist.NewRow();
                            loDr["exfilename"] = tcFilenamefullpath;
                            tblExportlist.Rows.Add(loDr);
                        }
                        // A blank sequence becomes 000 and a blank amount 0 so that the test below
                        // can convert them.
                        if (string.IsNullOrEmpty(Convert.ToString(loExportxml.Rows[tlnI]["sequence"])))
                        { loExportxml.Rows[tlnI]["sequence"] = "000"; }
                        if (string.IsNullOrEmpty(Convert.ToString(loExportxml.Rows[tlnI]["amount"])))
                        loExportxml.Rows[tlnI]["amount"] = 0;
                        // Only rows with a nonzero amount, or with sequence 999 whatever the
                        // amount, produce an output line.
                        if (Convert.ToDouble(loExportxml.Rows[tlnI]["amount"]) != 0 || Convert.ToString(loExportxml.Rows[tlnI]["sequence"]).Trim() == "999")
                        {
                            // Kept so the catch block can log the format of the last row reached.
                            tlcFormat = Convert.ToString(loExportxml.Rows[tlnI]["format"]).Trim();
                            if (string.IsNullOrEmpty(Convert.ToString(loExportxml.Rows[tlnI]["voucherno"])))
                            loExportxml.Rows[tlnI]["voucherno"] = "000";
                            if (string.IsNullOrEmpty(Convert.ToString(loExportxml.Rows[tlnI]["serialno"])))
                            loExportxml.Rows[tlnI]["serialno"] = "000";
                            if (string.IsNullOrEmpty(Convert.ToString(loExportxml.Rows[tlnI]["amountorg"])))
                            loExportxml.Rows[tlnI]["amountorg"] = 0;
                            // Defaulting subscribername here does not change which file the row
                            // goes to, because the file keys were already compared above.
                            if (string.IsNullOrEmpty(Convert.ToString(loExportxml.Rows[tlnI]["subscribername"])))
                            loExportxml.Rows[tlnI]["subscribername"] = "000";
                            // Writes nine comma-separated fields with no quoting. The eighth field
                            // is suffix, except for SMC, where it is the absolute difference of
                            // amountorg and suffix with two decimals. For example, amountorg 100
                            // and suffix 125.5 give 25.50, and a difference of 0.5 gives .50
                            // because # placeholders drop a leading zero. The ninth field is empty
                            // for UAT, the text *ERROR for HEM and accountname for any other
                            // subscriber.
                            loExportfile.WriteLine(Convert.ToString(loExportxml.Rows[tlnI]["lesseedes"]) + "," + Convert.ToString(loExportxml.Rows[tlnI]["exfilename"]).Trim() + "," + Convert.ToString(loExportxml.Rows[tlnI]["tranno"]).Trim() + "," + Convert.ToString(loExportxml.Rows[tlnI]["destfile"]).Trim() + "," + Convert.ToString(loExportxml.Rows[tlnI]["voucherno"]).Trim() + "," + Convert.ToString(loExportxml.Rows[tlnI]["format"]).Trim() + "," + Convert.ToString(loExportxml.Rows[tlnI]["serialno"]).Trim() + "," + (Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim()=="SMC" ? string.Format("{0:####.00}", Math.Abs(Convert.ToDouble(loExportxml.Rows[tlnI]["amountorg"]) - Convert.ToDouble(loExportxml.Rows[tlnI]["suffix"])) ):Convert.ToString(loExportxml.Rows[tlnI]["suffix"]).Trim()) + "," + (Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim()=="UAT" ? "" : Convert.ToString(loExportxml.Rows[tlnI]["subscribername"]).Trim()=="HEM" ? "*ERROR" : Convert.ToString(loExportxml.Rows[tlnI]["accountname"]).Trim()));
                        }
                        tlnOrderline++;
                        tlnLine++;
                        tlnRecs++;
                        tlnTotrecs++;
                    }
                    tlnI++;
                }
                // Hands back the list of created paths before the cleanup below.
                tblExportfile = tblExportlist;
                if (loExportfile != null)
                {
                    loExportfile.Close();
                }
                loExportfile?.Dispose();
                loExportfile = null;
                tlcSql = null;
                tblExportlist?.Dispose();
                tblExportlist = null;
                loSetupparmeters?.Dispose();
                loSetupparmeters = null;
                loExportxml?.Rows?.Clear();
                loExportxml?.Dispose();
                loExportxml = null;
                loDr = null;
                // Reports the last file, which the rollover branch in the loop never reaches.
                loLdcommon.setUserImportFilesstat(DateTime.Now, "Exportimegenricsegregation", tcFilenamefullpath, "000", "000", 0, tlnRecs,tlnTotrecs , new FileInfo(tcFilenamefullpath).Length, System.IO.File.GetLastWriteTime(tcFilenamefullpath), 0, 0);
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return true;
            }
            catch (System.Exception ex)
            {
                int errorline = 0;
                // Takes a run of six digits followed by a line break in the stack trace as the
                // line number. It reports 0 if no such run is found or if the run starts the
                // trace.
                if (Regex.IsMatch(ex.StackTrace, @"\d" + @"\d\d\d\d\d"+ Environment.NewLine))
                {
                    if (Regex.Match(ex.StackTrace, @"\d" + @"\d\d\d\d\d"+ Environment.NewLine).Index > 0)
                        { errorline =Convert.ToInt32(Regex.Match(ex.StackTrace, @"\d" + @"\d\d\d\d\d"+ Environment.NewLine).Value); }
                }
                loLdcommon.gcErrormessage = "Exception Error; Message:" + ex.Message + Environment.NewLine + " at " + System.Reflection.MethodBase.GetCurrentMethod().Name + " On line no : " + errorline.ToString();
                if (loExportfile != null)
                {
                    loExportfile.Close();
                }
                loExportfile?.Dispose();
                loExportfile = null;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // Writes two log entries: one with the last format reached and the SQL text, and
                // one with the full stack trace.
                loLdcommon.WriteToErrorLog("Exportimegenricsegregation","Importfile:" + tlcFormat + "  On line no Insert file" ,loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, (loLdcommon.gcUserid +loLdcommon.gcLoginipaddress) , tlcSql);
                loLdcommon.WriteToErrorLog("Exportimegenricsegregation", ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber,  (loLdcommon.gcUserid + loLdcommon.gcLoginipaddress), tlcSql);
                return false;
            }
            finally
            {
                // Runs on every return, so loLdcommon is left with no data adapter and no
                // connection.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }

    }
}
