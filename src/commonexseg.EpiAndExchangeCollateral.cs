/*
 * Two export and query routines share one Ldcommon.ldclasslibrary object, which carries the Oracle
 * connection, the data adapter, the error message and the branch settings. bodepiexport reads an
 * XML file into a DataTable, writes one text line per row whose numeric column is non-zero, and
 * records file statistics. ExchangeCollateral builds an Oracle query from string-table pieces, the
 * firm number, an optional branch condition and the transaction date, then fills and returns a
 * DataTable. Each method reports failure by setting gcErrormessage and returning null. Both need
 * gcConn to be open on entry, and their finally blocks dispose and null the adapter and
 * connection, so the caller must assign a fresh open connection before every call.
 */
namespace commonsegregaton
{
    public partial class commonexseg : BLL.BllDisposable
    {
        /// <summary>
        /// Returns the full path of the written text file, or null after setting gcErrormessage.
        /// tcFilename is the XML source and must already exist; tcFilepath is the output folder,
        /// where blank means the system temp folder.
        /// </summary>
        public string bodepiexport(Ldcommon.ldclasslibrary loLdcommon, string tcFilepath, string tcFilename)
        {
            // These two checks sit before the try, so the finally block does not run for them. On
            // these early returns the connection is at most closed, and it stays assigned on the
            // shared object.
            if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = StringTable.Get(581686);
                return null;
            }
            // A 32-bit process running on a 64-bit OS is rejected before any file work starts.
            if (System.Environment.Is64BitOperatingSystem && !System.Environment.Is64BitProcess)
            {
                loLdcommon.gcErrormessage = StringTable.Get(153);
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }
            System.IO.StreamWriter loExportfile = null;
            string errorstacktrace = string.Empty;
            try
            {
                string lcFolder;
                if (!System.IO.File.Exists(tcFilename))
                {
                    loLdcommon.gcErrormessage = StringTable.Get(547477) + tcFilename.Trim() + StringTable.Get(547494);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                // Whitespace-only input counts as blank, because the value is compared after Trim.
                if (tcFilepath.Trim() == "")
                {
                    lcFolder = System.IO.Path.GetTempPath();
                }
                else
                {
                    lcFolder = tcFilepath.Trim();
                }
                // A missing folder is created, including any missing parent folders. If creation
                // fails, the error is logged with an empty query-text argument and null is
                // returned.
                if (!System.IO.Directory.Exists(lcFolder))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(lcFolder);
                    }
                    catch (System.Exception ex)
                    {
                        loLdcommon.gcErrormessage = StringTable.Get(547525) + lcFolder + StringTable.Get(547494);
                        loLdcommon.WriteToErrorLog(StringTable.Get(601420), ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, StringTable.Get(17495), errorstacktrace);
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                }
                System.Data.DataTable loExportxml = new System.Data.DataTable();
                // The DataTable gets its schema and rows from the XML file, so the column names
                // looked up below must exist in that file. Otherwise the indexer throws and the
                // catch returns null.
                loExportxml.ReadXml(tcFilename);
                // The output name is the folder, a fixed prefix, the current time in a
                // table-defined format and a suffix, joined by plain concatenation with no
                // separator added here.
                string lcExportfilename = lcFolder + StringTable.Get(601445) + System.DateTime.Now.ToString(StringTable.Get(601470)) + StringTable.Get(547937);
                // lnRows counts every row read, while lnWritten counts only the lines written. For
                // example, 5 rows of which 2 hold 0.0 give lnRows 5 and lnWritten 3.
                int lnRows = loExportxml.Rows.Count;
                int lnWritten = 0;
                loExportfile = new System.IO.StreamWriter(lcExportfilename);
                for (int i = 0; i <= loExportxml.Rows.Count - 1; i++)
                {
                    if (System.Convert.ToDouble(loExportxml.Rows[i][StringTable.Get(601499)]) != 0.0)
                    {
                        // Each line is the trimmed key column, a fixed separator, then the numeric
                        // value formatted by double.ToString in the current culture.
                        loExportfile.WriteLine(System.Convert.ToString(loExportxml.Rows[i][StringTable.Get(451445)]).Trim() + StringTable.Get(601520) + System.Convert.ToDouble(loExportxml.Rows[i][StringTable.Get(601499)]).ToString());
                        lnWritten++;
                    }
                }
                if (loExportfile != null)
                {
                    // Closing flushes the writer, so the FileInfo length and last-write time read
                    // at the next step describe the finished file.
                    loExportfile.Close();
                }
                // With the reference cleared, the catch block will not close the writer again if a
                // later step throws.
                loExportfile = null;
                // The run is recorded with the output path, the row and written counts, and the
                // file size and timestamp. Two numeric arguments are passed as 0 and one as 0.0.
                loLdcommon.setUserImportFilesstat(System.DateTime.Now, StringTable.Get(601523), lcExportfilename, StringTable.Get(17495), StringTable.Get(17495), 0, lnRows, lnWritten, new System.IO.FileInfo(lcExportfilename).Length, System.IO.File.GetLastWriteTime(lcExportfilename), 0, 0.0);
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                if (loExportxml != null && loExportxml.Rows != null)
                {
                    loExportxml.Rows.Clear();
                }
                loExportxml.Dispose();
                return lcExportfilename;
            }
            catch (System.Exception ex)
            {
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                if (loExportfile != null)
                {
                    loExportfile.Close();
                }
                string lcErrorline = string.Empty;
                // A location suffix is taken from the stack trace only when the pattern matches
                // past its start. The suffix is the text after the first occurrence of a marker
                // string, skipping 6 characters, and it is appended to the message as text.
                if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, StringTable.Get(485256)) && System.Text.RegularExpressions.Regex.Match(ex.StackTrace, StringTable.Get(485256)).Index > 0)
                {
                    lcErrorline = ex.StackTrace.Substring(ex.StackTrace.IndexOf(StringTable.Get(485267), 0) + 6);
                }
                loLdcommon.gcErrormessage = StringTable.Get(485280) + ex.Message + System.Environment.NewLine + StringTable.Get(485327) + System.Reflection.MethodBase.GetCurrentMethod().Name + StringTable.Get(583145) + lcErrorline;
                // The error is logged under the running method's name with an empty firm number.
                // errorstacktrace is still empty here because this method builds no query.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, "", StringTable.Get(17495), errorstacktrace);
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }
            finally
            {
                // The finally block runs after every path inside the try, success or failure, and
                // releases the shared adapter and connection. Later calls need a new connection
                // assigned first.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }

        /// <summary>
        /// Returns the rows for tdTransactiondate, or null on any failure with gcErrormessage set.
        /// The open-connection check sits inside the try, so even its early return goes through the
        /// finally block and disposes the connection.
        /// </summary>
        public System.Data.DataTable ExchangeCollateral(System.DateTime tdTransactiondate, Ldcommon.ldclasslibrary loLdcommon)
        {
            string errorstacktrace = string.Empty;
            try
            {
                if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = StringTable.Get(1);
                    return null;
                }
                if (System.Environment.Is64BitOperatingSystem && !System.Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = StringTable.Get(153);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                // lcBranchcodes stays empty unless the branch test below passes, and in that case
                // no branch condition is added to the query.
                string lcBranchcodes = string.Empty;
                string lcBranchdealers = string.Empty;
                // The branch test compares the first character of gcBranchid with one table string
                // and excludes one exact id. An empty gcBranchid makes Substring throw, which the
                // catch turns into a null result.
                if (loLdcommon.gcBranchid.Substring(0, 1) == StringTable.Get(406) && loLdcommon.gcBranchid != StringTable.Get(409))
                {
                    // When gnSubho is 1, the condition lists every sub-branch from gaSubbranchho.
                    // Any other value gives a single-branch condition built from gcBranchcode.
                    if (loLdcommon.gnSubho == 1)
                    {
                        lcBranchcodes = StringTable.Get(420);
                        // Each entry is wrapped in table strings. A separator follows while the
                        // next entry is non-blank, and the closing string follows the first blank
                        // entry, which ends the loop. For example, {"A","B",""} gives opener, A,
                        // separator, B, closer. If the array's last entry is non-blank, no closer
                        // is appended here.
                        for (int i = 0; i <= loLdcommon.gaSubbranchho.Length - 1; i++)
                        {
                            lcBranchcodes = lcBranchcodes + StringTable.Get(601544) + loLdcommon.gaSubbranchho[i] + StringTable.Get(466);
                            if (i + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                            {
                                if (loLdcommon.gaSubbranchho[i + 1].Trim() != string.Empty)
                                {
                                    lcBranchcodes += StringTable.Get(471);
                                }
                                else
                                {
                                    lcBranchcodes += StringTable.Get(480);
                                    break;
                                }
                            }
                        }
                        if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1)
                        {
                            lcBranchdealers += StringTable.Get(420);
                            for (int i = 0; i <= loLdcommon.gaSubbranchcode.Length - 1; i++)
                            {
                                if (loLdcommon.gnFamilyfilter == 1)
                                {
                                    lcBranchdealers = lcBranchdealers + StringTable.Get(483) + loLdcommon.gaSubbranchcode[i] + StringTable.Get(466);
                                }
                                else if (loLdcommon.gnSubFamilyfilter == 1)
                                {
                                    lcBranchdealers = lcBranchdealers + StringTable.Get(516) + loLdcommon.gaSubbranchcode[i] + StringTable.Get(466);
                                }
                                else if (loLdcommon.gnDealerfilter == 1)
                                {
                                    lcBranchdealers = lcBranchdealers + StringTable.Get(555) + loLdcommon.gaSubbranchcode[i] + StringTable.Get(466);
                                }
                                else if (loLdcommon.gnCurDealerfilter == 1)
                                {
                                    lcBranchdealers = lcBranchdealers + StringTable.Get(596) + loLdcommon.gaSubbranchcode[i] + StringTable.Get(466);
                                }
                                else if (loLdcommon.gnTeamleaderfilter == 1)
                                {
                                    lcBranchdealers = lcBranchdealers + StringTable.Get(645) + loLdcommon.gaSubbranchcode[i] + StringTable.Get(466);
                                }
                                else if (loLdcommon.gnIntroducerfilter == 1)
                                {
                                    lcBranchdealers = lcBranchdealers + StringTable.Get(688) + loLdcommon.gaSubbranchcode[i] + StringTable.Get(466);
                                }
                                else
                                {
                                    lcBranchdealers = lcBranchdealers + StringTable.Get(739) + loLdcommon.gaSubbranchcode[i] + StringTable.Get(466);
                                }
                                if (i + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                {
                                    if (loLdcommon.gaSubbranchcode[i + 1].Trim() != string.Empty)
                                    {
                                        lcBranchdealers += StringTable.Get(471);
                                    }
                                    else
                                    {
                                        lcBranchdealers += StringTable.Get(480);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        lcBranchcodes = StringTable.Get(601585) + loLdcommon.gcBranchcode + StringTable.Get(466);
                    }
                }
                // The query text is collected in errorstacktrace, which is cleared first. Its only
                // inputs are table strings, gcFirmnumber, lcBranchcodes and the date, all inserted
                // directly into the text.
                System.Data.DataTable loCollateral = new System.Data.DataTable();
                errorstacktrace = string.Empty;
                errorstacktrace += StringTable.Get(601634);
                errorstacktrace += StringTable.Get(601695);
                errorstacktrace += StringTable.Get(39944);
                errorstacktrace += StringTable.Get(601790);
                errorstacktrace += StringTable.Get(324708);
                errorstacktrace += StringTable.Get(201017);
                errorstacktrace += StringTable.Get(15461);
                errorstacktrace += StringTable.Get(601907);
                errorstacktrace += StringTable.Get(39944);
                errorstacktrace += StringTable.Get(601988);
                errorstacktrace += StringTable.Get(324708);
                errorstacktrace += StringTable.Get(201017);
                errorstacktrace += StringTable.Get(15461);
                errorstacktrace += StringTable.Get(602105);
                errorstacktrace += StringTable.Get(39944);
                errorstacktrace += StringTable.Get(602190);
                errorstacktrace += StringTable.Get(324708);
                errorstacktrace += StringTable.Get(201017);
                errorstacktrace += StringTable.Get(15461);
                errorstacktrace += StringTable.Get(602307);
                errorstacktrace += StringTable.Get(602386);
                errorstacktrace += StringTable.Get(602449);
                errorstacktrace += StringTable.Get(602522);
                errorstacktrace += StringTable.Get(602633);
                // This is the only place the branch condition enters the query. It follows the
                // firm-number piece and precedes the first date bound.
                errorstacktrace = errorstacktrace + StringTable.Get(35208) + loLdcommon.gcFirmnumber + StringTable.Get(466) + lcBranchcodes;
                // Every date in the query uses the same table-defined format string, so the pieces
                // at this step and at the later date steps must agree with the format the database
                // expects.
                errorstacktrace = errorstacktrace + StringTable.Get(602736) + tdTransactiondate.ToString(StringTable.Get(6507)) + StringTable.Get(6528);
                errorstacktrace += StringTable.Get(602819);
                errorstacktrace += StringTable.Get(602926);
                errorstacktrace += StringTable.Get(603001);
                errorstacktrace += StringTable.Get(603147);
                errorstacktrace += StringTable.Get(603270);
                errorstacktrace += StringTable.Get(603329);
                errorstacktrace += StringTable.Get(603475);
                errorstacktrace += StringTable.Get(603633);
                errorstacktrace += StringTable.Get(603779);
                errorstacktrace += StringTable.Get(603820);
                errorstacktrace += StringTable.Get(603950);
                errorstacktrace += StringTable.Get(278844);
                errorstacktrace += StringTable.Get(604080);
                errorstacktrace += StringTable.Get(604153);
                errorstacktrace += StringTable.Get(604230);
                errorstacktrace += StringTable.Get(604293);
                errorstacktrace += StringTable.Get(604352);
                errorstacktrace += StringTable.Get(604409);
                errorstacktrace += StringTable.Get(604468);
                errorstacktrace += StringTable.Get(604529);
                errorstacktrace += StringTable.Get(604592);
                errorstacktrace += StringTable.Get(604663);
                errorstacktrace += StringTable.Get(604732);
                errorstacktrace += StringTable.Get(604799);
                errorstacktrace += StringTable.Get(604862);
                errorstacktrace += StringTable.Get(604937);
                errorstacktrace += StringTable.Get(605008);
                errorstacktrace += StringTable.Get(605083);
                errorstacktrace += StringTable.Get(605144);
                errorstacktrace += StringTable.Get(605199);
                errorstacktrace += StringTable.Get(605268);
                // The firm number is inserted again in several later subqueries, so each of them
                // is filtered by the same firm.
                errorstacktrace = errorstacktrace + StringTable.Get(605375) + loLdcommon.gcFirmnumber + StringTable.Get(466);
                errorstacktrace += StringTable.Get(605462);
                errorstacktrace += StringTable.Get(605596);
                errorstacktrace += StringTable.Get(605754);
                errorstacktrace += StringTable.Get(605900);
                errorstacktrace = errorstacktrace + StringTable.Get(606052) + loLdcommon.gcFirmnumber + StringTable.Get(466);
                errorstacktrace = errorstacktrace + StringTable.Get(606184) + tdTransactiondate.ToString(StringTable.Get(6507)) + StringTable.Get(606390);
                errorstacktrace = errorstacktrace + StringTable.Get(606455) + tdTransactiondate.ToString(StringTable.Get(6507)) + StringTable.Get(606570);
                errorstacktrace = errorstacktrace + StringTable.Get(606455) + tdTransactiondate.ToString(StringTable.Get(6507)) + StringTable.Get(606570);
                errorstacktrace += StringTable.Get(606639);
                errorstacktrace += StringTable.Get(606819);
                errorstacktrace = errorstacktrace + StringTable.Get(606973) + loLdcommon.gcFirmnumber + StringTable.Get(466);
                errorstacktrace = errorstacktrace + StringTable.Get(607100) + tdTransactiondate.ToString(StringTable.Get(6507)) + StringTable.Get(607240);
                errorstacktrace += StringTable.Get(607295);
                errorstacktrace += StringTable.Get(607388);
                errorstacktrace += StringTable.Get(607481);
                errorstacktrace += StringTable.Get(607558);
                errorstacktrace += StringTable.Get(607627);
                errorstacktrace = errorstacktrace + StringTable.Get(607726) + loLdcommon.gcFirmnumber + StringTable.Get(466);
                errorstacktrace += StringTable.Get(607835);
                // The adapter is stored on the shared object, which lets the finally block dispose
                // it. Fill runs the built text as its select command and adds the result columns
                // to the new table.
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(errorstacktrace, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loCollateral);
                // gcErrormessage is overwritten with a table string on success too, so callers
                // should test the returned table for null rather than read the message.
                loLdcommon.gcErrormessage = StringTable.Get(485249);
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // On success the query text is dropped. On failure it is still set and reaches the
                // error log as the last argument in the catch.
                errorstacktrace = null;
                return loCollateral;
            }
            catch (System.Exception ex)
            {
                int lnErrorline = 0;
                if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, StringTable.Get(485256)) && System.Text.RegularExpressions.Regex.Match(ex.StackTrace, StringTable.Get(485256)).Index > 0)
                {
                    // In this method the location suffix is converted to an integer, and the value
                    // stays 0 when the pattern does not match.
                    lnErrorline = System.Convert.ToInt32(ex.StackTrace.Substring(ex.StackTrace.IndexOf(StringTable.Get(485267), 0) + 6));
                }
                loLdcommon.gcErrormessage = StringTable.Get(485280) + ex.Message + System.Environment.NewLine + StringTable.Get(485327) + System.Reflection.MethodBase.GetCurrentMethod().Name + StringTable.Get(485346) + lnErrorline.ToString();
                // The log entry carries the firm number, the user id joined directly to the login
                // IP address, and the full query text that failed.
                loLdcommon.WriteToErrorLog(StringTable.Get(607892), ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, errorstacktrace);
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }
            finally
            {
                // Disposal runs on every exit through the try, including the early returns for a
                // closed connection or a 32-bit process. The shared object is therefore left with
                // no connection afterward.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
