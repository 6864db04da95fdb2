/*
 * Turns an XML file of allocation records into one or more comma-separated text files, and returns
 * a table listing the files it created. It first reads the FIRM_FILESETTING rows with FILETYPENO
 * '5' from Oracle into a table. It then sorts the XML rows and walks them in order, starting a new
 * output file whenever the file name group, ACCOUNTGROUP1 or ACCOUNTGROUP1STATUS changes, or when
 * a size limit for Cash or Futures is reached. Each finished file is recorded through
 * setUserImportFilesstat. The caller must pass an open gcConn; the finally block disposes it and
 * sets it to null on every exit, success included.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using System.IO;
using BLL;
using System.Net.Mail;
using Ldcommon;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Reflection;
namespace commonsegregaton
{
    public partial class commonexseg : BllDisposable
    {

        /// <summary>
        /// Returns true once every file is written, and sets tblExportfile to the settings rows
        /// plus one added row per output file path in FILENAMES. On any failure it returns false,
        /// with the reason in loLdcommon.gcErrormessage and tblExportfile left null.
        /// </summary>
        public bool Intraday_Allocationexport(DateTime tdTransactiondate, ldclasslibrary loLdcommon,string tcFilepath, string tcFilename,out DataTable tblExportfile)

        {
            String query = string.Empty;
            System.IO.StreamWriter file = null;
            string lcAccountnumber = string.Empty;
            tblExportfile = null;
            try
            {
                // The connection is not opened here, so the caller must open it before calling; a
                // closed connection fails at once.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "DATABASE CONNECTION ERROR.PLEASE CHECK CREDENTIALS!!! ";
                    return false;
                }
                // On a 64-bit OS the method refuses to run in a 32-bit process; on a 32-bit OS
                // this check is skipped.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (Environment.Is64BitProcess == false)
                    {
                        loLdcommon.gcErrormessage = "PLEASE INSTALL FOP 32 BIT IN 64 BIT SYSTEM" + '.' + "CONTACT GALVELIN SUPPORT PERSON";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return false;
                    }
                }
                // tcFilename is the XML input file, not the output folder, so it must already
                // exist.
                if (File.Exists(tcFilename) == false)
                {
                    loLdcommon.gcErrormessage = "FILE PATH ERROR" + '.' + tcFilename.Trim() + " PATH IS NOT EXIST";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return false;
                }
                string lcFileLocation = string.Empty;
                // An empty or blank tcFilepath sends the output to the user's temp folder.
                if (tcFilepath.Trim() == "")
                {
                    lcFileLocation = System.IO.Path.GetTempPath();
                }
                else
                {
                    lcFileLocation = tcFilepath.Trim();
                }

                // A missing output folder is created; if creation throws, the error is logged and
                // the method returns false before any database read.
                if (Directory.Exists(lcFileLocation) == false)
                {
                    try
                    {
                        Directory.CreateDirectory(lcFileLocation);
                    }
                    catch (Exception exc)
                    {
                        string lcErrorlinenumber = string.Empty;
                        if (Regex.IsMatch(exc.StackTrace, @":line(\d+)"))
                        {
                            if (Regex.Match(exc.StackTrace, @":line(\d+)").Index > 0)
                            {
                                lcErrorlinenumber = exc.StackTrace.Substring(exc.StackTrace.IndexOf(@":line(\d+)", 0) + 6);
                            }
                        }
                        loLdcommon.gcErrormessage = "FAILED TO CREATE A FOLDER IN A PATH: FILE PATH ERROR" + '.' + lcFileLocation + " PATH IS NOT EXIST";
                        loLdcommon.WriteToErrorLog("SEGREGATION", exc.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, "null", query);
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return false;
                    }
                }

                // Besides holding the file settings, this table collects the output file paths,
                // and its copy becomes tblExportfile.
                DataTable loTblfile = new DataTable();
                query = "SELECT FILESTRUCTURE_ID,FIRM_NUMBER,FILETYPENO,FILEGENERATIONORDER,ACCOUNTGROUP1,ACCOUNTGROUP1STATUS,ACCOUNTGROUP2,ACCOUNTGROUP2STATUS,ACCOUNTGROUP3,ACCOUNTGROUP3STATUS,  " +
                    " ACCOUNTGROUP2FROM,ACCOUNTGROUP2TO,CONDITION,USERDEFINEDFILENAME,USERDEFINEDFILENAMEEXTENSION,FILENAMEDISPLAY,HEADERMANDATORY,FOOTERMANDATORY,RECORDTYPE, " +
                    " HEADERNO,HEADERVALUE,FILESEQUENCENO,DELIMITER1,FILECOLUMNNAME,DATABASECOLUMN,DATAVALUETYPE,DATAFIELDLENGTH,DATASTARTPOSITION,DATAENDPOSITION,DATAFIELDALIGNMENT,  " +
                    " DATAFIELDFORMAT,DATAFIELDPAD,DELIMITER2,FIELDFROMDATE,FIELDFROMDATEFORMAT,FIELDTODATE,FIELDTODATEFORMAT,DELIMITER3,FOOTERNO,FOOTERVALUE,FILENAMES FROM FIRM_FILESETTING    " +
                    " WHERE FILETYPENO = '5'  " +
                    " ORDER BY FILEGENERATIONORDER";

                loLdcommon.moDataadapter = new OracleDataAdapter(query, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loTblfile);

                DataTable ldtblFilerecords = new DataTable();
                // Every column read below (ACCOUNTGROUP1, QUANTITY, OPENQTY, TRADEDATE and others)
                // must exist in the loaded table; a missing column throws and ends in the catch
                // block.
                ldtblFilerecords.ReadXml(tcFilename);
                if (ldtblFilerecords.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "FILE PATH ERROR" + '.' + tcFilename.Trim() + " FILE IS EMPTY";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    ldtblFilerecords?.Dispose(); ldtblFilerecords = null;
                    tblExportfile?.Dispose();tblExportfile = null;
                    loTblfile?.Dispose(); loTblfile = null;
                    return false;
                }
                // Sorting puts rows of the same account groups next to each other, so the loop
                // below changes files only at group borders instead of reopening groups.
                ldtblFilerecords.DefaultView.Sort = "ACCOUNTGROUP1 ASC,ACCOUNTGROUP2 ASC,ACCOUNTGROUP3 ASC,CUSTOMERDESIGNATION3,CUSTOMERAC";
                // ToTable copies the rows in sorted order, so the index loop below follows the
                // sort.
                ldtblFilerecords = ldtblFilerecords.DefaultView.ToTable();

                // getsetupparameters reports success by leaving gcErrormessage starting with "OK";
                // any other prefix makes this method return false. A message shorter than two
                // characters makes Substring throw and ends in the catch block.
                DataTable loSetupparameters = loLdcommon.getsetupparameters(1, 5);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return false;
                }
                string FilePath = string.Empty;
                // The first row sets the current group (file name, ACCOUNTGROUP1, status), and the
                // loop compares each later row with it.
                string lcAccountgroup1 = Convert.ToString(ldtblFilerecords.Rows[0]["ACCOUNTGROUP1"]);
                string g_USERDEFINEDFILENAME = Convert.ToString(ldtblFilerecords.Rows[0]["USERDEFINEDFILENAME"]).Trim();
                string lcAccountgroup1status = Convert.ToString(ldtblFilerecords.Rows[0]["ACCOUNTGROUP1STATUS"]);
                int iCount = 1;
                // For example, with extension X, group G1, status A and counter 1, Cash gives
                // ISOVRE_X_yyyyMMdd_Cash_G1_A_0001.txt. Futures gives ISFTRE_..._001 with a
                // three-digit counter and no extension. Options gives ISOPRE_..._0001.txt. Any
                // other name gives X_..._0001 with no prefix and no extension.
                if (Convert.ToString(ldtblFilerecords.Rows[0]["USERDEFINEDFILENAME"]).Trim().Trim() == "Cash")
                {
                    FilePath = lcFileLocation + @"\ISOVRE_" + Convert.ToString(ldtblFilerecords.Rows[0]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + g_USERDEFINEDFILENAME.Trim() + "_" + lcAccountgroup1.Trim() + "_" + lcAccountgroup1status.Trim() + @"_" + iCount.ToString().PadLeft(4, '0') + ".txt";
                }
                else if (Convert.ToString(ldtblFilerecords.Rows[0]["USERDEFINEDFILENAME"]).Trim() == "Futures")
                {
                    FilePath = lcFileLocation + @"\ISFTRE_" + Convert.ToString(ldtblFilerecords.Rows[0]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + g_USERDEFINEDFILENAME.Trim() + "_" + lcAccountgroup1.Trim() + "_" + lcAccountgroup1status.Trim() + @"_" + iCount.ToString().PadLeft(3, '0');
                }
                else if (Convert.ToString(ldtblFilerecords.Rows[0]["USERDEFINEDFILENAME"]).Trim() == "Options")
                {
                    FilePath = lcFileLocation + @"\ISOPRE_" + Convert.ToString(ldtblFilerecords.Rows[0]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + g_USERDEFINEDFILENAME.Trim() + "_" + lcAccountgroup1.Trim() + "_" + lcAccountgroup1status.Trim() + @"_" + iCount.ToString().PadLeft(4, '0') + ".txt";
                }
                else
                {
                    FilePath = Path.Combine(lcFileLocation, Convert.ToString(ldtblFilerecords.Rows[0]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + g_USERDEFINEDFILENAME.Trim() + "_" + lcAccountgroup1.Trim() + "_" + lcAccountgroup1status.Trim() + @"_" + iCount.ToString().PadLeft(4, '0'));
                }
                // A file left by an earlier run with the same name is removed before the writer
                // opens it.
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
                file = new StreamWriter(FilePath);
                // Only FILENAMES is filled in the added row; its other columns stay DBNull.
                DataRow loFilerow = loTblfile.NewRow();
                loFilerow["FILENAMES"] = FilePath;
                loTblfile.Rows.Add(loFilerow);
                // rcont and l_totreccount hold the same count for the current file: every row with
                // a non-blank status, including rows that are skipped for zero quantity.
                int rcont = 0;
                long l_totreccount = 0; long l_processedcount = 0;
                for (int i = 0; i <= ldtblFilerecords.Rows.Count - 1; i++)
                {
                    // Rows with a blank ACCOUNTGROUP1STATUS produce no output, do not count toward
                    // the limits, and never start a new file.
                    if (!string.IsNullOrEmpty(Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP1STATUS"]).Trim()))
                    {
                        // A new file starts when the group changes, after 50000 counted rows for
                        // Cash, or after 5000 for Futures. For example, in a Futures group the
                        // 5001st counted row finds l_totreccount at 5000 and opens file _002 for
                        // the same group.
                        if ((lcAccountgroup1 != Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP1"])) || (g_USERDEFINEDFILENAME != Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim())
                         || (lcAccountgroup1status != Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP1STATUS"]))
                         || ((rcont == 50000) && (g_USERDEFINEDFILENAME.Trim() == "Cash")) || ((l_totreccount == 5000) && (g_USERDEFINEDFILENAME.Trim() == "Futures")))
                        {

                            // Closing first flushes the writer, so the size read for the stats
                            // below is the final size.
                            if (file != null)
                                file.Close();

                            // A new ACCOUNTGROUP1 or file name restarts the counter, which becomes
                            // 1 after the increment below. A status change or a size rollover
                            // keeps counting, so Cash G1 A _0001 followed by status B gives G1 B
                            // _0002.
                            if ((lcAccountgroup1 != Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP1"])) || (g_USERDEFINEDFILENAME != Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim()))
                                iCount = 0;

                            // The current group is updated before the new path is built, because
                            // the path is made from these values.
                            g_USERDEFINEDFILENAME = Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim();
                            lcAccountgroup1 = Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP1"]);
                            lcAccountgroup1status = Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP1STATUS"]);

                            // Stats are recorded for the file just closed, so this must stay above
                            // the reassignment of FilePath.
                            loLdcommon.setUserImportFilesstat(DateTime.Now, "Excel File export", FilePath, "null",
                            "null", 0, l_totreccount, l_processedcount, new System.IO.FileInfo(FilePath).Length,
                            File.GetLastWriteTime(FilePath), 0, 0.00);
                            iCount += 1;
                            if (Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim().Trim() == "Cash")
                            {
                                FilePath = lcFileLocation + @"\ISOVRE_" + Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + g_USERDEFINEDFILENAME.Trim() + "_" + lcAccountgroup1.Trim() + "_" + lcAccountgroup1status.Trim() + @"_" + iCount.ToString().PadLeft(4, '0') + ".txt";
                            }
                            else if (Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim() == "Futures")
                            {
                                FilePath = lcFileLocation + @"\ISFTRE_" + Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + g_USERDEFINEDFILENAME.Trim() + "_" + lcAccountgroup1.Trim() + "_" + lcAccountgroup1status.Trim() + @"_" + iCount.ToString().PadLeft(3, '0');
                            }
                            else if (Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim() == "Options")
                            {
                                FilePath = lcFileLocation + @"\ISOPRE_" + Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + g_USERDEFINEDFILENAME.Trim() + "_" + lcAccountgroup1.Trim() + "_" + lcAccountgroup1status.Trim() + @"_" + iCount.ToString().PadLeft(4, '0') + ".txt";
                            }
                            else
                            {
                                FilePath = Path.Combine(lcFileLocation, Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + "_" + g_USERDEFINEDFILENAME.Trim() + "_" + lcAccountgroup1.Trim() + "_" + lcAccountgroup1status.Trim() + @"_" + iCount.ToString().PadLeft(4, '0'));
                            }

                            if (File.Exists(FilePath))
                                File.Delete(FilePath);

                            // Counters restart for the new file, so the size limits apply to each
                            // file separately.
                            rcont = 0;
                            l_totreccount = 0;
                            l_processedcount = 0;
                            file = new StreamWriter(FilePath);
                            loFilerow = loTblfile.NewRow();
                            loFilerow["FILENAMES"] = FilePath;
                            loTblfile.Rows.Add(loFilerow);
                        }
                        if (string.IsNullOrEmpty(Convert.ToString(ldtblFilerecords.Rows[i]["HEADERVALUE"])))
                        {
                            ldtblFilerecords.Rows[i]["HEADERVALUE"] = "null";
                        }
                        if (string.IsNullOrEmpty(Convert.ToString(ldtblFilerecords.Rows[i]["QUANTITY"])))
                        {
                            ldtblFilerecords.Rows[i]["QUANTITY"] = 0;
                        }

                        // A row is written only when its quantity is non-zero, or when HEADERVALUE
                        // is "SL" whatever the quantity.
                        if (Convert.ToDouble(ldtblFilerecords.Rows[i]["QUANTITY"]) != 0 || (Convert.ToString(ldtblFilerecords.Rows[i]["HEADERVALUE"]).Trim()) == "SL")
                        {
                            // Kept so the catch block can log the account of the last row that
                            // reached the writer.
                            lcAccountnumber = Convert.ToString(ldtblFilerecords.Rows[i]["CUSTOMERAC"]).Trim();
                            // These blank fields are written out as the text "null".
                            // AVGREQIREDMARGIN becomes 0 so the Futures calculation can convert
                            // it.
                            if (string.IsNullOrEmpty(Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP3"])))
                            {
                                ldtblFilerecords.Rows[i]["ACCOUNTGROUP3"] = "null";
                            }
                            if (string.IsNullOrEmpty(Convert.ToString(ldtblFilerecords.Rows[i]["CUSTOMERDESIGNATION3"])))
                            {
                                ldtblFilerecords.Rows[i]["CUSTOMERDESIGNATION3"] = "null";
                            }
                            if (string.IsNullOrEmpty(Convert.ToString(ldtblFilerecords.Rows[i]["AVGREQIREDMARGIN"])))
                            {
                                ldtblFilerecords.Rows[i]["AVGREQIREDMARGIN"] = 0;
                            }
                            if (string.IsNullOrEmpty(Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"])))
                            {
                                ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"] = "null";
                            }
                            // Each line has nine comma-joined fields: TRADEDATE, ACCOUNTGROUP1,
                            // CUSTOMERDESIGNATION1, the file name extension, ACCOUNTGROUP3,
                            // CUSTOMERAC, CUSTOMERDESIGNATION3, then a quantity and a tail field.
                            // For Futures the quantity is the absolute value of AVGREQIREDMARGIN
                            // minus OPENQTY, formatted with digit grouping and at most two
                            // decimals: margin 1500 and OPENQTY 250.5 give 1,249.5, and a
                            // difference of exactly 0 gives an empty field. Other groups write
                            // OPENQTY as it stands. The tail field is empty for Options, "NP" for
                            // Cash, and EXCURRENCY otherwise.
                            file.WriteLine(Convert.ToString(ldtblFilerecords.Rows[i]["TRADEDATE"]) + ','
                                          + Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP1"]).Trim() + ','
                                          + Convert.ToString(ldtblFilerecords.Rows[i]["CUSTOMERDESIGNATION1"]).Trim() + ','
                                          + Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAMEEXTENSION"]).Trim() + ','
                                          + Convert.ToString(ldtblFilerecords.Rows[i]["ACCOUNTGROUP3"]).Trim() + ','
                                          + Convert.ToString(ldtblFilerecords.Rows[i]["CUSTOMERAC"]).Trim() + ','
                                          + Convert.ToString(ldtblFilerecords.Rows[i]["CUSTOMERDESIGNATION3"]).Trim() + ','
                                          + (Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim() == "Futures"
                                           ? string.Format("{0:#,###,###,###.##}", (Math.Abs(Convert.ToDouble(ldtblFilerecords.Rows[i]["AVGREQIREDMARGIN"]) - Convert.ToDouble(ldtblFilerecords.Rows[i]["OPENQTY"]))))
                                           : Convert.ToString(ldtblFilerecords.Rows[i]["OPENQTY"]).Trim()) + ','
                                           + (Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim() == "Options" ? ""
                                           : (Convert.ToString(ldtblFilerecords.Rows[i]["USERDEFINEDFILENAME"]).Trim() == "Cash" ? "NP"
                                           : Convert.ToString(ldtblFilerecords.Rows[i]["EXCURRENCY"]).Trim())
                                          ));
                        }
                        // Counting happens whether or not the row was written, so zero-quantity
                        // rows still move a file toward its limit.
                        rcont = rcont + 1;
                        l_totreccount = l_totreccount + 1;
                        l_processedcount = l_processedcount + 1;
                    }
                }
                // The copy is taken before loTblfile is disposed below, so the caller gets a table
                // that does not depend on it.
                tblExportfile = loTblfile.Copy();
                if(file != null)
                    file.Close();
                file = null;

                file?.Dispose(); file = null;
                loTblfile?.Dispose(); loTblfile = null;
                ldtblFilerecords?.Dispose(); ldtblFilerecords = null;
                query = null;
                loSetupparameters?.Dispose(); loSetupparameters = null; query = null;
                // The last file is only recorded here, after its writer is closed; FilePath still
                // holds that last path.
                loLdcommon.setUserImportFilesstat(DateTime.Now, "Excel File export", FilePath, "null",
                    "null", 0, l_totreccount, l_processedcount, new System.IO.FileInfo(FilePath).Length,
                    File.GetLastWriteTime(FilePath), 0, 0.00);
                // On success the connection is closed here, and the finally block then disposes
                // it.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return true;
            }
            catch (Exception exc)
            {
                int lineNumber = 0;
                if (Regex.IsMatch(exc.StackTrace, @":line(\d+)"))
                {
                    if (Regex.Match(exc.StackTrace, @":line(\d+)").Index > 0)
                    {
                        lineNumber = Convert.ToInt32(exc.StackTrace.Substring(exc.StackTrace.IndexOf(@":line(\d+)", 0) + 6));
                    }
                }
                // The caller sees the exception message and this method's name in gcErrormessage.
                loLdcommon.gcErrormessage = "SQLEXCEPTION: " + exc.Message + Environment.NewLine + "EXCEPTION_SOURCE: "
                     + MethodBase.GetCurrentMethod().Name + "( ErrorFileNo.:" + lineNumber.ToString();
                // Closing releases the handle on the partly written file; the file itself stays on
                // disk.
                if (file != null)
                {
                    file.Close();
                }
                file?.Dispose();
                file = null;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                // Two entries are logged under "POSTINGTOLEDGER": one with the last written
                // account number, then one with the stack trace.
                loLdcommon.WriteToErrorLog("POSTINGTOLEDGER", "21" + lcAccountnumber + 
                    "File created with Zero record and Zero amount", loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, query);

                loLdcommon.WriteToErrorLog("POSTINGTOLEDGER", exc.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, query);
                return false;

            }
            finally
            {
                // This runs on every exit, including the early returns. After it, loLdcommon has
                // no connection or adapter, so a new connection must be set before the next
                // database call.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;

            }
        }
    }
}
