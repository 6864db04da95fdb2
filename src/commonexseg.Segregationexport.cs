/*
 * Splits the rows of an XML file into comma-separated output files and returns the list of files
 * it wrote. Segregationexport first checks the shared connection, the process bitness, the input
 * file and the output folder. It then loads lap_params as the base of the result table, reads and
 * sorts the XML, and streams rows into StreamWriter files named from row fields and the
 * transaction date. Each finished file is reported through setUserImportFilesstat on the
 * ldclasslibrary object, which also carries the connection, adapter and error message used here.
 * The finally block disposes and nulls that object's adapter and connection on every path, so each
 * call needs a newly opened connection.
 */
namespace commonsegregaton {
    using Ldcommon;
    using Oracle.ManagedDataAccess.Client;
    using System;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;


    public partial class commonexseg : BLL.BllDisposable
    {
        /// <summary>
        /// Returns true once all files are written; on false the reason is left in
        /// loLdcommon.gcErrormessage. tcFilename is the XML input and tcFilepath the output folder.
        /// tdTransactiondate appears in every output name as yyyyMMdd. tblExportfile is assigned
        /// only after the row loop finishes.
        /// </summary>
        public bool Segregationexport(DateTime tdTransactiondate, ldclasslibrary loLdcommon, string tcFilepath, string tcFilename, out DataTable tblExportfile)
        {
            string cqsql = string.Empty;
            // Declared outside the try so the catch block can still close a half-written file.
            System.IO.StreamWriter loBcp = null;
            // Holds the Session of the last row selected for output, so the catch block can name
            // it in the error log.
            string lcSession = string.Empty;
            tblExportfile = null;

          

            try
            {
                // The connection must already be open. This early return does not close it, but
                // the finally block still disposes it.
                if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Connection fail. Unable to proceed";
                    return false;
                }

                // Rejects only a 32-bit process running on a 64-bit OS; on a 32-bit OS this check
                // passes.
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = "This process requires a 64 bit operating system... Unable to proceed";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }

               
                // Every early return below sets gcErrormessage and closes the connection before
                // returning false.
                if (!System.IO.File.Exists(tcFilename))
                {
                    loLdcommon.gcErrormessage = "File : " + tcFilename.Trim() + " does not exist...";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }

                string savepath = string.Empty;
                // A blank or all-space folder falls back to the system temp folder.
                if (tcFilepath.Trim() == "")
                {
                    savepath = Path.GetTempPath();
                }
                else
                {
                    savepath = tcFilepath.Trim();
                }
                if (!Directory.Exists(savepath))
                {
                    try
                    {
                        // A creation failure is handled locally: it is logged and the method
                        // returns false, without reaching the outer catch.
                        Directory.CreateDirectory(savepath);
                    }
                    catch (Exception ex)
                    {
                        string cvMsg = string.Empty;
                        string cErrMsg = ex.StackTrace;
                        if (Regex.IsMatch(cErrMsg, "at (.+?):[0-9]+ in [A-Za-z]:.+"))
                        {
                            if (Regex.Match(ex.StackTrace, "at (.+?):[0-9]+ in [A-Za-z]:.+").Index > 0)
                            {
                                string cLineno = System.Convert.ToString(cErrMsg.Substring(cErrMsg.IndexOf("at (.+?):[0-9]+ in [A-Za-z]:.+", 0) + 6));
                            }
                        }

                        loLdcommon.gcErrormessage = "Could not access / create directory : " + savepath + " does not exist...";
                        // cqsql is still empty at this point, so the log gets only the stack trace
                        // and message.
                        loLdcommon.WriteToErrorLog("Error in Segregationexport: ", ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, " ", cqsql);

                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }

                        return false;
                    }
                }

                // The result table starts as every lap_params row ordered by Sort29. Rows added
                // later set only "filepath", so that table must have a filepath column, and the
                // other columns of added rows stay null.
                DataTable ldtUploadfile = new DataTable();
                cqsql = "Select * from lap_params order by Sort29 ";
                loLdcommon.moDataadapter = new OracleDataAdapter(cqsql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(ldtUploadfile);

                DataTable ldtfile = new DataTable();
                ldtfile.ReadXml(tcFilename);
                // An input with no rows is rejected after the tables loaded so far are disposed.
                if (ldtfile.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "File : " + tcFilename.Trim() + " has no records... Unable to process";

                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }

                    if (ldtfile != null)
                    {
                        ldtfile.Dispose();
                        ldtfile = null;
                    }

                    if (tblExportfile != null)
                    {
                        tblExportfile.Dispose();
                        tblExportfile = null;
                    }
                    if (ldtUploadfile != null)
                    {
                        ldtUploadfile.Dispose();
                        ldtUploadfile = null;
                    }
                    return false;
                }
                // LOB sorts ascending and Formatby descending, so all rows of one LOB and format
                // sit together, e.g. RECORDCOUNT before FILESIZE before DELIMETER. The loop only
                // compares each row with the current key, so this grouping keeps each LOB and
                // format in a single numbered run.
                ldtfile.DefaultView.Sort = "LOB, Formatby desc";
                // ToTable makes the sorted order real, because Rows[] indexing ignores
                // DefaultView.
                ldtfile = ldtfile.DefaultView.ToTable();

                // Export continues only if this call leaves gcErrormessage starting with "OK".
                DataTable ldtSetupparameters = loLdcommon.getsetupparameters(1, 5);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }

                string cvPath = string.Empty;
                // The current key is seeded from the first row, so row 0 does not trigger a file
                // switch.
                string cvKey = System.Convert.ToString(ldtfile.Rows[0]["LOB"]);
                string cvFormat = System.Convert.ToString(ldtfile.Rows[0]["Formatby"]).Trim();
                string cvDelimeter = System.Convert.ToString(ldtfile.Rows[0]["Subfiledelimeter"]);
                // The run number starts at 1 and is part of every output name.
                int lnfilerun = 1;
                // Name layout is filetype_yyyyMMdd_format_LOB_delimiter_run. For filetype X,
                // format DELIMETER, LOB L1, delimiter D and run 1 this gives
                // X_yyyyMMdd_DELIMETER_L1_D_0001.DSV. RECORDCOUNT pads the run to 3 digits with no
                // extension; FILESIZE matches DELIMETER; any other format gets 4 digits and no
                // extension.
                if (System.Convert.ToString(ldtfile.Rows[0]["Formatby"]).Trim().Trim() == "DELIMETER")
                {
                    cvPath = savepath + Path.DirectorySeparatorChar + System.Convert.ToString(ldtfile.Rows[0]["filetype"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + cvFormat.Trim() + "_" + cvKey.Trim() + "_" + cvDelimeter.Trim() + "_" + lnfilerun.ToString().PadLeft(4, '0') + ".DSV";
                }
                else if (System.Convert.ToString(ldtfile.Rows[0]["Formatby"]).Trim() == "RECORDCOUNT")
                {
                    cvPath = savepath + Path.DirectorySeparatorChar + System.Convert.ToString(ldtfile.Rows[0]["filetype"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + cvFormat.Trim() + "_" + cvKey.Trim() + "_" + cvDelimeter.Trim() + "_" + lnfilerun.ToString().PadLeft(3, '0');
                }
                else if (System.Convert.ToString(ldtfile.Rows[0]["Formatby"]).Trim() == "FILESIZE")
                {
                    cvPath = savepath + Path.DirectorySeparatorChar + System.Convert.ToString(ldtfile.Rows[0]["filetype"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + cvFormat.Trim() + "_" + cvKey.Trim() + "_" + cvDelimeter.Trim() + "_" + lnfilerun.ToString().PadLeft(4, '0') + ".DSV";
                }
                else
                {
                    cvPath = savepath + Path.DirectorySeparatorChar + System.Convert.ToString(ldtfile.Rows[0]["filetype"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + cvFormat.Trim() + "_" + cvKey.Trim() + "_" + cvDelimeter.Trim() + "_" + lnfilerun.ToString().PadLeft(4, '0');
                }

                // A file left from an earlier export with the same name is removed before writing.
                if (System.IO.File.Exists(cvPath))
                {
                    System.IO.File.Delete(cvPath);
                }
                loBcp = new System.IO.StreamWriter(cvPath);
                // Each file gets its row in the result table when it is opened, so files that end
                // up empty are listed too.
                DataRow loNewrow = ldtUploadfile.NewRow();
                loNewrow["filepath"] = cvPath;
                ldtUploadfile.Rows.Add(loNewrow);

                // lnrecords drives the DELIMETER limit and lnrecordcount the RECORDCOUNT limit.
                // lnrecordcount and lnlinecount are also passed to setUserImportFilesstat. All
                // four counters restart for each new file.
                int lnrecords = 0;
                int lnsplitrecords = 0;
                long lnrecordcount = 0;
                long lnlinecount = 0;
                int lnRow = 0;
                while (lnRow <= ldtfile.Rows.Count - 1)
                {
                    // Rows with a blank Subfiledelimeter are skipped entirely and are not counted
                    // toward any limit.
                    if (!string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["Subfiledelimeter"]).Trim()))
                    {
                        // A new file starts when LOB, format or delimiter changes, or when the
                        // count reaches its limit. The limit is checked before the current row is
                        // counted. So with DELIMETER, rows 1 to 50000 go to run 1 and row 50001
                        // opens run 2. RECORDCOUNT does the same at 5000.
                        if (cvKey != System.Convert.ToString(ldtfile.Rows[lnRow]["LOB"]) || cvFormat != System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim() || cvDelimeter != System.Convert.ToString(ldtfile.Rows[lnRow]["Subfiledelimeter"]) || (lnrecords == 50000 && cvFormat.Trim() == "DELIMETER") || (lnrecordcount == 5000 && cvFormat.Trim() == "RECORDCOUNT"))
                        {
                            if (loBcp != null)
                            {
                                loBcp.Close();
                            }

                            // Only a LOB or format change restarts numbering: 0 here, then plus
                            // one below, gives run 1. A delimiter change or a limit split
                            // continues the current sequence.
                            if (cvKey != System.Convert.ToString(ldtfile.Rows[lnRow]["LOB"]) || cvFormat != System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim())
                            {
                                lnfilerun = 0;
                            }

                            // The key is updated before the new name is built, so the name uses
                            // the new row's values.
                            cvFormat = System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim();
                            cvKey = System.Convert.ToString(ldtfile.Rows[lnRow]["LOB"]);
                            cvDelimeter = System.Convert.ToString(ldtfile.Rows[lnRow]["Subfiledelimeter"]);

                            // Records stats for the file just closed, using cvPath before it is
                            // replaced. It runs after Close, so the length reflects the flushed
                            // content.
                            loLdcommon.setUserImportFilesstat(DateTime.Now, "IMPORTXMLFILE", cvPath, " ", " ", 0, lnrecordcount, lnlinecount, new FileInfo(cvPath).Length, System.IO.File.GetLastWriteTime(cvPath), 0, 0);

                            lnfilerun = lnfilerun + 1;
                            if (System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim().Trim() == "DELIMETER")
                            {
                                cvPath = savepath + Path.DirectorySeparatorChar + System.Convert.ToString(ldtfile.Rows[lnRow]["filetype"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + cvFormat.Trim() + "_" + cvKey.Trim() + "_" + cvDelimeter.Trim() + "_" + lnfilerun.ToString().PadLeft(4, '0') + ".DSV";
                            }
                            else if (System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim() == "RECORDCOUNT")
                            {
                                cvPath = savepath + Path.DirectorySeparatorChar + System.Convert.ToString(ldtfile.Rows[lnRow]["filetype"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + cvFormat.Trim() + "_" + cvKey.Trim() + "_" + cvDelimeter.Trim() + "_" + lnfilerun.ToString().PadLeft(3, '0');
                            }
                            else if (System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim() == "FILESIZE")
                            {
                                cvPath = savepath + Path.DirectorySeparatorChar + System.Convert.ToString(ldtfile.Rows[lnRow]["filetype"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + cvFormat.Trim() + "_" + cvKey.Trim() + "_" + cvDelimeter.Trim() + "_" + lnfilerun.ToString().PadLeft(4, '0') + ".DSV";
                            }
                            else
                            {
                                cvPath = savepath + Path.DirectorySeparatorChar + System.Convert.ToString(ldtfile.Rows[lnRow]["filetype"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + cvFormat.Trim() + "_" + cvKey.Trim() + "_" + cvDelimeter.Trim() + "_" + lnfilerun.ToString().PadLeft(4, '0');
                            }

                            if (System.IO.File.Exists(cvPath))
                            {
                                System.IO.File.Delete(cvPath);
                            }
                            lnsplitrecords = 0;
                            lnrecords = 0;

                            lnrecordcount = 0;
                            lnlinecount = 0;
                            loBcp = new System.IO.StreamWriter(cvPath);
                            loNewrow = ldtUploadfile.NewRow();
                            loNewrow["filepath"] = cvPath;
                            ldtUploadfile.Rows.Add(loNewrow);
                        }

                        if (string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["Subrecordcode"])))
                        {
                            ldtfile.Rows[lnRow]["Subrecordcode"] = " ";
                        }
                        if (string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["Records"])))
                        {
                            ldtfile.Rows[lnRow]["Records"] = 0;
                        }

                        // Only rows with a nonzero Records value or a CANCEL subrecord code are
                        // written. Other rows still count toward the split limits below.
                        if (System.Convert.ToDouble(ldtfile.Rows[lnRow]["Records"]) != 0 || System.Convert.ToString(ldtfile.Rows[lnRow]["Subrecordcode"]).Trim() == "CANCEL")
                        {
                            // Captured before writing, so a failure in this row's output is logged
                            // under its session.
                            lcSession = System.Convert.ToString(ldtfile.Rows[lnRow]["Session"]).Trim();
                            if (string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["Stackname"])))
                            {
                                ldtfile.Rows[lnRow]["Stackname"] = " ";
                            }
                            if (string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["Contest"])))
                            {
                                ldtfile.Rows[lnRow]["Contest"] = " ";
                            }
                            if (string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["SubAmount"])))
                            {
                                ldtfile.Rows[lnRow]["SubAmount"] = 0;
                            }
                            if (string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"])))
                            {
                                ldtfile.Rows[lnRow]["Formatby"] = " ";
                            }

                            // RECORDCOUNT rows are written only if Condition is ZERO or SubAmount
                            // differs from Amount. Rows of every other format are written
                            // unconditionally.
                            if (System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim() == "RECORDCOUNT" && (System.Convert.ToString(ldtfile.Rows[lnRow]["Condition"]) == "ZERO" || Math.Abs(System.Convert.ToDouble(ldtfile.Rows[lnRow]["SubAmount"]) - System.Convert.ToDouble(ldtfile.Rows[lnRow]["Amount"])) != 0) || System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim() != "RECORDCOUNT")
                            {
                                // Nine fields are joined by commas: Segregationid, LOB, Provider,
                                // filetype (only if Stackname is blank), Stackname, Session (only
                                // if Stackname is blank), Contest, amount, and the last field. For
                                // RECORDCOUNT with Condition DIFF, the amount is |SubAmount −
                                // Amount| to two decimals, e.g. 100 and 87.5 give 12.50; otherwise
                                // it is Amount as text. The last field is empty for FILESIZE, 0
                                // for DELIMETER and Recordcode otherwise.
                                loBcp.WriteLine(System.Convert.ToString(ldtfile.Rows[lnRow]["Segregationid"]) + "," + System.Convert.ToString(ldtfile.Rows[lnRow]["LOB"]).Trim() + "," + System.Convert.ToString(ldtfile.Rows[lnRow]["Provider"]).Trim() + "," + (string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["Stackname"]).Trim()) ? System.Convert.ToString(ldtfile.Rows[lnRow]["filetype"]).Trim() : "") + "," + System.Convert.ToString(ldtfile.Rows[lnRow]["Stackname"]).Trim() + "," + (string.IsNullOrEmpty(System.Convert.ToString(ldtfile.Rows[lnRow]["Stackname"]).Trim()) ? System.Convert.ToString(ldtfile.Rows[lnRow]["Session"]).Trim() : "") + "," + System.Convert.ToString(ldtfile.Rows[lnRow]["Contest"]).Trim() + "," + (System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim() == "RECORDCOUNT" && System.Convert.ToString(ldtfile.Rows[lnRow]["Condition"]) == "DIFF" ? string.Format("{0:0.00}", Math.Abs(System.Convert.ToDouble(ldtfile.Rows[lnRow]["SubAmount"]) - System.Convert.ToDouble(ldtfile.Rows[lnRow]["Amount"]))) : System.Convert.ToString(ldtfile.Rows[lnRow]["Amount"]).Trim()) + "," + (System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim() == "FILESIZE" ? "" : System.Convert.ToString(ldtfile.Rows[lnRow]["Formatby"]).Trim() == "DELIMETER" ? "0" : System.Convert.ToString(ldtfile.Rows[lnRow]["Recordcode"]).Trim()));
                            }
                        }

                        // Counted for every row with a delimiter, whether or not a line was
                        // written.
                        lnrecordcount = lnrecordcount + 1;
                        lnrecords = lnrecords + 1;
                        lnsplitrecords = lnsplitrecords + 1;
                        lnlinecount = lnlinecount + 1;
                    }
                    lnRow += 1;
                }
                // A copy is taken because ldtUploadfile is disposed just below.
                tblExportfile = ldtUploadfile.Copy();

                if (loBcp != null)
                {
                    loBcp.Close();
                }


                if (loBcp != null)
                {
                    loBcp.Dispose();
                    loBcp = null;
                }
                if (ldtSetupparameters != null)
                {
                    ldtSetupparameters.Dispose();
                    ldtSetupparameters = null;
                }
                if (ldtUploadfile != null)
                {
                    ldtUploadfile.Dispose();
                    ldtUploadfile = null;
                }
                if (ldtfile != null)
                {
                    if (ldtfile.Rows != null)
                    {
                        ldtfile.Rows.Clear();
                    }
                    ldtfile.Dispose();
                    ldtfile = null;
                }

                cqsql = null;
                loNewrow = null;
                // Stats for the last file, which the loop never reaches. cvPath still names that
                // file and the writer is already closed.
                loLdcommon.setUserImportFilesstat(DateTime.Now, "IMPORTXMLFILE", cvPath, " ", " ", 0, lnrecordcount, lnlinecount, new FileInfo(cvPath).Length, System.IO.File.GetLastWriteTime(cvPath), 0, 0);

                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Stays 0 unless the stack-trace text parses into a number.
                int lnLineNumber = 0;

                string cErrMsg = ex.StackTrace;
                if (Regex.IsMatch(cErrMsg, "at (.+?):[0-9]+ in [A-Za-z]:.+"))
                {
                    if (Regex.Match(ex.StackTrace, "at (.+?):[0-9]+ in [A-Za-z]:.+").Index > 0)
                    {
                        lnLineNumber = System.Convert.ToInt32(cErrMsg.Substring(cErrMsg.IndexOf("at (.+?):[0-9]+ in [A-Za-z]:.+", 0) + 6));
                    }
                }

                // Replaces any earlier message, so the caller sees the exception text with the
                // method name.
                loLdcommon.gcErrormessage = "Error : " + ex.Message + Environment.NewLine + "Method : " + MethodBase.GetCurrentMethod().Name + "   Line : " + lnLineNumber.ToString();

                // The open output file is released, so its partial content stays on disk.
                if (loBcp != null)
                {
                    loBcp.Close();
                }
                if (loBcp != null)
                {
                    loBcp.Dispose();
                    loBcp = null;
                }

                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                // Writes two log entries: one naming the last session, the other holding the full
                // stack trace.
                loLdcommon.WriteToErrorLog("Error in Segregationexport: ", "Error in process : " + lcSession + "  records sent to upload", loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, cqsql);
                loLdcommon.WriteToErrorLog("Error in Segregationexport: ", ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, cqsql);
                return false;
            }
            finally
            {
                // Runs after every return and after the catch, leaving loLdcommon with no adapter
                // and no connection.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
