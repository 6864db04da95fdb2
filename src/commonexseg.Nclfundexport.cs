/*
 * Writes the rows of an NCL details table to pipe-delimited text files, one file for each run of
 * equal FILENAME values, in the given folder or the system temp folder. Rows are sorted by
 * filename and txnseq, so each group is contiguous. When the group changes, the previous writer is
 * closed and a new file is opened, registered in tblNclFilename and given a header chosen by
 * group. Progress goes back through tnPercentage, and import-file statistics are recorded for the
 * last file written. Failures are logged through loLdcommon and close its connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Ldcommon;

namespace commonsegregaton
{
    public partial class commonexseg : BLL.BllDisposable
    {
        /// <summary>
        /// tblNcldetails must carry every column read below, and tblNclFilename must have a
        /// "filename" column. tnPercentage is overwritten after each row, so a caller holding the
        /// same variable sees progress as it advances.
        /// </summary>
        public void Nclfundexport(DateTime tdTransactiondate, ldclasslibrary loLdcommon, DataTable tblNcldetails, string tcFilepath, ref DataTable tblNclFilename, ref int tnPercentage, int tnTimebasedsegreagation)
        {
            // Stays empty until the statistics call at the end, and is passed to the error log in
            // both catch blocks.
            string lcSql = string.Empty;
            // Declared outside the try so the catch block can close a file left open by a failure.
            StreamWriter sw = null;
            // Holds the userno of the row being written, so the outer catch can log which row
            // failed.
            string tcssrno = string.Empty;
            try
            {
                string tcfolderpath;
                // A blank or whitespace-only path falls back to the system temp folder.
                if (tcFilepath.Trim() == "")
                    tcfolderpath = Path.GetTempPath();
                else
                    tcfolderpath = tcFilepath.Trim();

                if (!Directory.Exists(tcfolderpath))
                {
                    try
                    {
                        Directory.CreateDirectory(tcfolderpath);
                    }
                    #region catch
                    catch (Exception ex)
                    {
                        // A directory that cannot be created ends the export before any file is
                        // touched. The message is logged and the shared connection is closed
                        // before returning.
                        loLdcommon.gcErrormessage = "The value specified for tcFolderpath (" + tcfolderpath + ")" + " is a file. The tcFolderpath value should specify the path to a directory, possibly a directory that contains the ";
                        loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, "", lcSql);
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return;
                    }
                    #endregion catch
                }

                tblNcldetails.DefaultView.Sort = "filename,txnseq";
                // ToTable copies the rows in view order, so Rows[i] below follows filename then
                // txnseq. Only the local parameter is rebound, and the caller's variable still
                // refers to the unsorted table.
                tblNcldetails = tblNcldetails.DefaultView.ToTable();
                // Only the tenantunicode of the first returned row is used, as part of every
                // output file name.
                DataTable loSetupparameters = loLdcommon.getsetupparameters(1, 5);
                // The call reports success through a message starting with "OK". Any other prefix
                // closes the connection and returns without writing files.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return;
                }
                string tcfilename = string.Empty;
                string lcFilegroup = string.Empty;
                int tntotalrows = tblNcldetails.Rows.Count;
                // Reset for each new file, so after the loop it counts only the rows of the last
                // file.
                int tnProcessrows = 0;

                for (int i = 0; i <= tblNcldetails.Rows.Count - 1; i++)
                {
                    // Because of the sort, a new FILENAME value means the previous group is
                    // finished. For example, the values A, A, B open two files, one holding two
                    // rows and one holding one row.
                    if (string.IsNullOrEmpty(lcFilegroup) || lcFilegroup != Convert.ToString(tblNcldetails.Rows[i]["FILENAME"]))
                    {
                        lcFilegroup = Convert.ToString(tblNcldetails.Rows[i]["FILENAME"]);
                        if (sw != null)
                            sw.Close();
                        // For a group "NEFT" and tenant code "T1", the name is NEFT_T1_ followed
                        // by the eight-digit yyyyMMdd transaction date and ".txt", inside the
                        // chosen folder.
                        tcfilename = Path.Combine(tcfolderpath, lcFilegroup.Trim() + "_" + Convert.ToString(loSetupparameters.Rows[0]["tenantunicode"]).Trim() + "_" + tdTransactiondate.ToString("yyyyMMdd") + ".txt");
                        // Removes a file left by an earlier run, so the new file starts empty.
                        if (File.Exists(tcfilename))
                            File.Delete(tcfilename);
                        tnProcessrows = 0;
                        // Each opened file is appended to tblNclFilename, which lets the caller
                        // find all the outputs.
                        DataRow row = tblNclFilename.NewRow();
                        row["filename"] = tcfilename;
                        tblNclFilename.Rows.Add(row);
                        sw = new StreamWriter(tcfilename);
                        // Only the groups named here get a header line. Files for any other group
                        // start directly with data rows.
                        if (lcFilegroup.Trim() == "SD01")
                            sw.WriteLine("Nodal Code|Account Number|IFSC|MICR|Bank Name|Branch|ACH Code|IIN|Account Type|Mandate Exists|Mandate Reference|Amount|Path FileName|Transaction Code|Transaction Reference|Transaction Remarks");
                        else if (lcFilegroup.Trim() == "ECS")
                            sw.WriteLine("Txn_Type|Srno|Destinationcode|Txn_Date|Userno|Userrefno|Destinationbank|Destinationbranch|Destinationacctno|Type_acc|Beneficiary_acno|Aacct_name|Amount|Beneficiary_name|lc_code|Date_begin|Date_end|Freq_code|Finalcollectiondate|dayOfMonth");
                        else if (lcFilegroup.Trim() == "NMCM" || lcFilegroup.Trim() == "BENF")
                            sw.WriteLine("DestinationBank|DestinationBranch|DestinationAcctType|DestinationAcctNo|DestinationName|TransactionCategory|DestinationLoccode|DestinationCenter|TransactionAmount|DestinationAdd1|DestinationAdd2|DestinationAdd3|DestinationEmail|DestinationPhone1|FileBank|FileBranch|FileAcctType|FileAcctNo|FileName");
                        else if (lcFilegroup.Trim() == "IMPS" || lcFilegroup.Trim() == "NEFT")
                            sw.WriteLine("DestinationCode|txnseq|SourceCode|userno|DestinationBank|DestinationBranch|DestinationAcctNo|DestinationAcctType|DESTINATIONMOBILENO|DESTINATIONMAILID|TransactionAmount|usernarration|BenfCode|BenfName|BenfBank|BenfBranch|BenfMailid|BenfMobile");
                        else if (lcFilegroup.Trim() == "BTAE" || lcFilegroup.Trim() == "AGGR")
                            sw.WriteLine("entry_type|userno|scheme_code|sol_id|client_code|dp_id|dp_name|client_name|loan_acct|creation_date|portfolio_code|portfolio_date|allocation_priority|allocation_type|allocation_value|freq_code|fortuningday|day_of_week|remarks");
                    }

                    // Set before the write so that an exception during the write is logged against
                    // this userno.
                    tcssrno = Convert.ToString(tblNcldetails.Rows[i]["userno"]).Trim();
                    // Every field is trimmed and joined with "|" in a fixed column order. When the
                    // group name starts with "02", several slots take other columns or "*"
                    // placeholders. When DestAccttype is also "10", the three slots after userno
                    // all take transactioncode. A Freqcode of zero is written as "*". A group name
                    // shorter than two characters makes Substring throw, which lands in the outer
                    // catch.
                    sw.WriteLine(Convert.ToString(tblNcldetails.Rows[i]["filename"]) + "|" + Convert.ToString(tblNcldetails.Rows[i]["txnseq"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestinationBank"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestinationBranch"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestinationAcctNo"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["tenantunicode"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestAccttype"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestinationName"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["userno"]).Trim() + "|" + (Convert.ToString(tblNcldetails.Rows[i]["DestAccttype"]).Trim() == "10" && lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["transactioncode"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["txtrcode"]).Trim()) + "|" + (Convert.ToString(tblNcldetails.Rows[i]["DestAccttype"]).Trim() == "10" && lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["transactioncode"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["transactionrefno"]).Trim()) + "|" + (Convert.ToString(tblNcldetails.Rows[i]["DestAccttype"]).Trim() == "10" && lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["transactioncode"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["Amount"]).Trim()) + "|" + Convert.ToString(tblNcldetails.Rows[i]["Txn_date"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Date_begin"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Finalcollectiondate"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["dayOfMonth"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["AgencyBank"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Path_filename"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Remarks"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Lccode"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Accountnumber"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["AccountTypeCode"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["AccCountNumber"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["AccountStatus"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["NclMandateExists"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["MandateReference"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Address1"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Address2"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Address3"]).Trim() + "|" + (lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["transactioncode"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["emailid"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["Userrefno"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["Mobile1"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["TransactionAmount"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["DestinationAcctType"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["usernarration"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["Fromto"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["transactiondate"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["BenfCode"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["BenfName"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["BenfBank"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["BenfBranch"]).Trim()) + "|" + Convert.ToString(tblNcldetails.Rows[i]["BenfMailid"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["BenfMobile"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestinationLoccode"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestinationCenter"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["TransactionCategory"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestinationMobileNo"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["DestinationMailid"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["SourceCode"]).Trim() + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["transactioncode"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["Userrefno"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["TransactionAmount"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["usernarration"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["transactiondate"]).Trim()) + "|" + Convert.ToString(tblNcldetails.Rows[i]["Path_filename"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Date_end"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Type_acc"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Beneficiary_acno"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Aacct_name"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Beneficiary_name"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["Destinationcode"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["portfolio_code"]).Trim() + "|" + (lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["allocation_type"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["scheme_code"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? Convert.ToString(tblNcldetails.Rows[i]["allocation_value"]).Trim() : Convert.ToString(tblNcldetails.Rows[i]["client_code"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["allocation_type"]).Trim()) + "|" + (lcFilegroup.Substring(0, 2) == "02" ? "*" : Convert.ToString(tblNcldetails.Rows[i]["allocation_value"]).Trim()) + "|" + Convert.ToString(tblNcldetails.Rows[i]["loan_acct"]).Trim() + "|" + Convert.ToString(tblNcldetails.Rows[i]["portfolio_date"]).Trim() + "|" + (Convert.ToDouble(tblNcldetails.Rows[i]["Freqcode"]) == 0 ? "*" : Convert.ToString(tblNcldetails.Rows[i]["Freqcode"]).Trim()));

                    // Integer percentage of all rows, not of the current file. For example, with
                    // 250 rows and i = 124, (125 * 100) / 250 = 50. The division is safe because
                    // the loop runs only when the row count is positive.
                    tnPercentage = (i + 1) * 100 / tntotalrows;
                    tnProcessrows++;
                }

                // Closes the writer of the last group, which the loop itself never closes.
                if (sw != null)
                    sw.Close();
                sw = null;
                tblNcldetails = null;
                // Statistics cover only tcfilename, the last file written, with tnProcessrows from
                // that file and tntotalrows from all rows. With an empty table tcfilename stays
                // empty, so FileInfo throws and control goes to the catch.
                lcSql = loLdcommon.setUserImportFilesstat(DateTime.Now, "Files Bifurcated", tcfilename, string.Empty, string.Empty, 0, tntotalrows, tnProcessrows, new FileInfo(tcfilename).Length, File.GetLastWriteTime(tcfilename), 0, 0);
            }
            catch (Exception ex)
            {
                // Stays 0 unless a number can be read after "in line" in the stack trace.
                int lnErrorline = 0;
                if (Regex.IsMatch(ex.StackTrace, "in line"))
                {
                    if (Regex.Match(ex.StackTrace, "in line").Index > 0)
                    {
                        // Skips six characters past the start of "in line" and takes the first run
                        // of digits after that point. TryParse leaves 0 when no digits are found.
                        int.TryParse(Regex.Match(ex.StackTrace.Substring(ex.StackTrace.IndexOf("in line", 0) + 6), @"\d+").Value, out lnErrorline);
                    }
                }
                // The message combines the exception text with the method name and the extracted
                // line number, joined by "+".
                loLdcommon.gcErrormessage = "Error while Importing '" + ex.Message + Environment.NewLine + "' in " + MethodBase.GetCurrentMethod().Name + "+" + lnErrorline.ToString();
                // Closes the open output file so its handle is released even after a failure.
                if (sw != null)
                    sw.Close();
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                // The first log entry identifies the failing row by its userno. The second entry
                // records the full stack trace under the same message.
                loLdcommon.WriteToErrorLog("ExpFiles", "Sequncefile" + tcssrno, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcSql);
                loLdcommon.WriteToErrorLog("ExpFiles", ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcSql);
            }
        }
    }
}
