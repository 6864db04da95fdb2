/*
 * Both methods read a DataTable serialized as XML from an input file and write each row whose
 * BILLINGMODE is non-zero to a timestamped text file as one pipe-delimited line. They then record
 * counts and file details through setUserImportFilesstat and return the output path. The shared
 * ldclasslibrary object carries the connection, the data adapter and gcErrormessage, which holds
 * the reason whenever a method returns null. Each method first requires an open connection and a
 * 64-bit process on a 64-bit OS, then checks the input file and resolves the export folder. Once
 * the try block is entered, the finally block disposes and nulls gcConn, so a second call on the
 * same object throws at its first gcConn.State check.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BLL;
using Ldcommon;

namespace commonsegregaton
{
    public partial class commonexseg : BllDisposable
    {
        /// <summary>
        /// Returns the full output file path on success and null on any failure. The XML file named
        /// by tcFilename is the only data source. The connection is only checked, closed and
        /// disposed here.
        /// </summary>
        public string commonsegragationexport(ldclasslibrary loLdcommon, string tcFilepath, string tcFilename)
        {
            // This check and the bitness check return before the try block, so the finally cleanup
            // does not run and gcConn stays assigned.
            if (loLdcommon.gcConn.State != ConnectionState.Open)

            {
                loLdcommon.gcErrormessage = "The Connection has been closed";
                return null;

            }
            // Only a 32-bit process on a 64-bit OS is rejected; a 64-bit process, or any process
            // on a 32-bit OS, continues.
            if (Environment.Is64BitOperatingSystem == true)
            {
                if (Environment.Is64BitProcess == false)
                {
                    loLdcommon.gcErrormessage = "The Application is a 32-bit Application and it is not compatible with 64-bit OS";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
            }

            // Declared outside the try block so the catch can close a writer that was opened
            // before a row failed.
            StreamWriter loExportfile = null;
            // Stays empty in this method and is handed unchanged to every WriteToErrorLog call.
            string lcLogfile = string.Empty;
            try
            {
                DataTable loSapdatatable;
                // The untrimmed name is tested, while the error message shows the trimmed one.
                if (!File.Exists(tcFilename))
                {
                    loLdcommon.gcErrormessage = "The Export file " + tcFilename.Trim() + " does not exist";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                string lcExportpath;
                // A blank or whitespace-only folder falls back to the system temp folder. A null
                // tcFilepath throws here, is caught below and gives null.
                if (tcFilepath.Trim() == "")
                {
                    lcExportpath = Path.GetTempPath();
                }
                else
                {
                    lcExportpath = tcFilepath.Trim();
                }

                if (Directory.Exists(lcExportpath) == false)
                {
                    try
                    {
                        Directory.CreateDirectory(lcExportpath);
                    }
                    catch (Exception e)
                    {
                        string lcMethodAtRuntime = string.Empty;
                        if (Regex.IsMatch(e.StackTrace, "at System"))
                        {
                            if (Regex.Match(e.StackTrace, "at System").Index > 0)
                            {
                                lcMethodAtRuntime = e.StackTrace.Substring(e.StackTrace.IndexOf("at System", 0) + 3);
                            }
                        }

                        loLdcommon.gcErrormessage = "Invalid Export path " + lcExportpath + " does not exist";
                        // Unlike the outer catch, this log entry carries gcFirmnumber.
                        loLdcommon.WriteToErrorLog("CommonsegragationExport", e.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, "", lcLogfile);
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }

                        return null;
                    }
                }
                loSapdatatable = new DataTable();
                // Columns come from the schema held in the XML. A file that cannot be read this
                // way throws into the outer catch.
                loSapdatatable.ReadXml(tcFilename);

                
                string lcOutputfilename = string.Empty;
                // The timestamp has one-second resolution, so two exports in the same second get
                // the same name, and the StreamWriter below overwrites the earlier file.
                lcOutputfilename = lcExportpath + @"\" + "Commonsegregation" + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + ".txt";
                int lnNoofrecords;
                int lnRowscompleted;
                // lnNoofrecords counts every input row, and lnRowscompleted counts only the rows
                // written. With 10 rows of which 3 have BILLINGMODE 0, the two counts are 10 and
                // 7.
                lnNoofrecords = loSapdatatable.Rows.Count;
                lnRowscompleted = 0;
                loExportfile = new StreamWriter(lcOutputfilename);

                for (int i = 0; i <= loSapdatatable.Rows.Count - 1; i++)
                {
                    if (Convert.ToDouble(loSapdatatable.Rows[i]["BILLINGMODE"]) != 0)
                    {



                        // The field order is the billing month as yyyyMMdd, the literal D, the
                        // trimmed account, seven numeric fields, then the trimmed retailer and
                        // generator ids. Numbers are printed through double.ToString in the
                        // current culture, so 18.0 becomes "18" and 12.5 may show a comma as its
                        // decimal separator.
                        loExportfile.WriteLine(Convert.ToDateTime(loSapdatatable.Rows[i]["BILLINGMONTH"]).ToString("yyyyMMdd")
                            + "|"
                            + "D"
                            + "|" 
                            + Convert.ToString(loSapdatatable.Rows[i]["ACCOUNT"]).Trim()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["PROFILESELECT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["BILLINGLIMIT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["SERVTAXENTSELLPERCENT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["SERVTAXPROCESSINGFEEPERCENT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["SERVTAXCREDITASSPERCENT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["BILLINGMODE"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["BILLINGBLOCK"]).ToString()
                            + "|"
                            + Convert.ToString(loSapdatatable.Rows[i]["RETAILERCOMPID"]).Trim()
                            + "|"
                            + Convert.ToString(loSapdatatable.Rows[i]["GENERATORCOMPID"]).Trim()
                            );
                        lnRowscompleted = lnRowscompleted + 1;

                    }
                }

                // The writer must be closed before FileInfo reads the length, or buffered lines
                // may not yet be counted in the file size.
                if (loExportfile != null)
                {
                    loExportfile.Close();
                }

                // Records the stat type label, the output path, both row counts, the final file
                // size and the last write time.
                loLdcommon.setUserImportFilesstat(DateTime.Now, "acomexport", lcOutputfilename, "", "", 0, lnNoofrecords, lnRowscompleted, new FileInfo(lcOutputfilename).Length, System.IO.File.GetLastWriteTime(lcOutputfilename), 0, 0);
                loExportfile.Dispose();
                loExportfile = null;
                // Releases the table's rows before the connection is closed and the path is
                // returned.
                loSapdatatable?.Rows?.Clear();
                loSapdatatable?.Dispose();
                loSapdatatable = null;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return lcOutputfilename;
            }
            catch (Exception e)
            {
                // The partial output file is left on disk; only the writer and the connection are
                // closed.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                if (loExportfile != null)
                {
                    loExportfile.Close();
                }
                loExportfile?.Dispose();
                loExportfile = null;
                string lcMethodAtRuntime = string.Empty;

                // Keeps the stack trace text from the first "at System" onward, without the "at "
                // prefix. A match at position 0 is skipped. For "   at System.IO.File..." the
                // match index is 3, and the substring starts at 6, giving "System.IO.File...".
                if (Regex.IsMatch(e.StackTrace, "at System"))
                {
                    if (Regex.Match(e.StackTrace, "at System").Index > 0)
                    {
                        lcMethodAtRuntime = e.StackTrace.Substring(e.StackTrace.IndexOf("at System", 0) + 3);
                    }
                }
                // GetCurrentMethod names this method, so the message and the log entry identify
                // which export failed.
                loLdcommon.gcErrormessage = "Error : " + e.Message + Environment.NewLine + "Method  Name: " + MethodInfo.GetCurrentMethod().Name + " \n " + lcMethodAtRuntime;
                loLdcommon.WriteToErrorLog(MethodInfo.GetCurrentMethod().Name, e.StackTrace, loLdcommon.gcErrormessage, "", "", lcLogfile);
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;


            }
            finally
            {
                // Runs after every return inside the try block, including the missing-file and
                // bad-folder returns. The caller's adapter and connection are disposed and set to
                // null.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }


        }
        /// <summary>
        /// Follows the same steps as commonsegragationexport. The second field is SAMAZIID instead
        /// of the literal D, the output file name begins with Sa04export, and statistics are
        /// recorded under the sa04exportimport label.
        /// </summary>
        public string Sa04export(ldclasslibrary loLdcommon, string tcFilepath, string tcFilename)
        {
            if (loLdcommon.gcConn.State != ConnectionState.Open)

            {
                loLdcommon.gcErrormessage = "The Connection has been closed";
                return null;

            }
            if (Environment.Is64BitOperatingSystem == true)
            {
                if (Environment.Is64BitProcess == false)
                {
                    loLdcommon.gcErrormessage = "The Application is a 32-bit Application and it is not compatible with 64-bit OS";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
            }
            StreamWriter loExportfile = null;
            string lcLogfile = string.Empty;
            try
            {
                DataTable loSapdatatable;
                string lcExportpath;
                if (!File.Exists(tcFilename))
                {
                    loLdcommon.gcErrormessage = "The Export file " + tcFilename.Trim() + " does not exist";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                if (tcFilepath.Trim() == "")
                {
                    lcExportpath = Path.GetTempPath();
                }
                else
                {
                    lcExportpath = tcFilepath.Trim();
                }

                if (Directory.Exists(lcExportpath) == false)
                {
                    try
                    {
                        Directory.CreateDirectory(lcExportpath);
                    }
                    catch (Exception e)
                    {
                        string lcMethodAtRuntime = string.Empty;
                        if (Regex.IsMatch(e.StackTrace, "at System"))
                        {
                            if (Regex.Match(e.StackTrace, "at System").Index > 0)
                            {
                                lcMethodAtRuntime = e.StackTrace.Substring(e.StackTrace.IndexOf("at System", 0) + 3);
                            }
                        }

                        loLdcommon.gcErrormessage = "Invalid Export path " + lcExportpath + " does not exist";
                        // This log entry uses the fixed name Sa04export rather than the reflected
                        // method name used in the outer catch.
                        loLdcommon.WriteToErrorLog("Sa04export", e.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, "", lcLogfile);
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }

                        return null;
                    }
                }
                loSapdatatable = new DataTable();
                loSapdatatable.ReadXml(tcFilename);

                
                string lcOutputfilename = string.Empty;
                lcOutputfilename = lcExportpath + @"\" + "Sa04export" + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + ".txt";
                int lnNoofrecords;
                int lnRowscompleted;
                lnNoofrecords = loSapdatatable.Rows.Count;
                lnRowscompleted = 0;
                loExportfile = new StreamWriter(lcOutputfilename);

                for (int i = 0; i <= loSapdatatable.Rows.Count - 1; i++)
                {
                    if (Convert.ToDouble(loSapdatatable.Rows[i]["BILLINGMODE"]) != 0)
                    {



                        loExportfile.WriteLine(Convert.ToDateTime(loSapdatatable.Rows[i]["BILLINGMONTH"]).ToString("yyyyMMdd")
                            + "|"
                            + (Convert.ToDouble(loSapdatatable.Rows[i]["SAMAZIID"]) == 99 ? "" : Convert.ToString(loSapdatatable.Rows[i]["SAMAZIID"]))
                            + "|"
                            + Convert.ToString(loSapdatatable.Rows[i]["ACCOUNT"]).Trim()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["PROFILESELECT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["BILLINGLIMIT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["SERVTAXENTSELLPERCENT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["SERVTAXPROCESSINGFEEPERCENT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["SERVTAXCREDITASSPERCENT"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["BILLINGMODE"]).ToString()
                            + "|"
                            + Convert.ToDouble(loSapdatatable.Rows[i]["BILLINGBLOCK"]).ToString()
                            + "|"
                            + Convert.ToString(loSapdatatable.Rows[i]["RETAILERCOMPID"]).Trim()
                            + "|"
                            + Convert.ToString(loSapdatatable.Rows[i]["GENERATORCOMPID"]).Trim()
                            );
                        // Counts only the rows that pass the BILLINGMODE filter, and this count
                        // goes to setUserImportFilesstat as rows completed.
                        lnRowscompleted = lnRowscompleted + 1;

                    }

                }

                if (loExportfile != null)
                {
                    loExportfile.Close();
                }

                loLdcommon.setUserImportFilesstat(DateTime.Now, "sa04exportimport", lcOutputfilename, "", "", 0, lnNoofrecords, lnRowscompleted, new FileInfo(lcOutputfilename).Length, System.IO.File.GetLastWriteTime(lcOutputfilename), 0, 0);
                // The writer was already closed above; the null-conditional call also covers a
                // writer that was never assigned.
                loExportfile?.Dispose();
                loExportfile = null;
                loSapdatatable?.Rows?.Clear();
                loSapdatatable?.Dispose();
                loSapdatatable = null;
                // Clearing lcLogfile on the success path does not matter for logging, because the
                // catch below can no longer run after this point.
                lcLogfile = null;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return lcOutputfilename;
            }
            catch (Exception e)
            {
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // Here the writer is only closed, not set to null. That has no effect, because the
                // finally block and the return follow.
                if (loExportfile != null)
                {
                    loExportfile.Close();
                }
                string lcMethodAtRuntime = string.Empty;

                if (Regex.IsMatch(e.StackTrace, "at System"))
                {
                    if (Regex.Match(e.StackTrace, "at System").Index > 0)
                    {
                        lcMethodAtRuntime = e.StackTrace.Substring(e.StackTrace.IndexOf("at System", 0) + 3);
                    }
                }
                // The text after "Method  Name:" comes from reflection, so it matches this
                // method's declared name.
                loLdcommon.gcErrormessage = "Error : " + e.Message + Environment.NewLine + "Method  Name: " + MethodInfo.GetCurrentMethod().Name + " \n " + lcMethodAtRuntime;
                loLdcommon.WriteToErrorLog(MethodInfo.GetCurrentMethod().Name, e.StackTrace, loLdcommon.gcErrormessage, "", "", lcLogfile);
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;

            }
            finally
            {
                // Because gcConn is disposed and nulled here, the caller must supply a new open
                // connection before calling either export again.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }


        }
    }
}
