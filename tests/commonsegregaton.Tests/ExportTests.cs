/*
 * Runs the commonexseg export jobs end to end and checks what they leave behind. Each test gets a
 * fresh Workspace, writes its input rows as XML through Workspace.Xml or builds a DataTable in
 * code, and runs one job. It then compares the written lines, the file list returned through the
 * out or ref table, any USERIMPORTFILESSTAT rows and the text left in gcErrormessage. Five of the
 * seven tests finish with a missing-file run on a library whose moDataadapter is set to null. Jobs
 * are given either Output, which ends with a separator, or gcFolder, which does not, and the
 * expected paths follow that choice.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Ldcommon;
using Xunit;

namespace commonsegregaton.Tests
{
    /// <summary>The jobs that read their rows from an XML file or a table and write export files.</summary>
    public class ExportTests
    {
        /// <summary>
        /// The run date passed to the dated jobs. The tests expect it in file names as ddMMyy in
        /// the bod names and as yyyyMMdd everywhere else.
        /// </summary>
        private static readonly DateTime gdDate = new DateTime(2025, 3, 1);

        [Fact]
        public void Bodepiexport_WritesTheNonZeroAmounts_AndRecordsTheFile()
        {
            using Workspace loSpace = new Workspace();
            // Three rows are given. The padded " 1201 " is expected back trimmed, the zero amount
            // is expected to be dropped, and the negative amount is kept.
            string lcXml = loSpace.Xml("bodepi.xml", new[] { "BOID", "AMOUNT" }, new object[] { " 1201 ", "100.5" }, new object[] { "1202", "0" }, new object[] { "1203", "-20" });

            ldclasslibrary loLdcommon = loSpace.Ldcommon();
            // bodepiexport returns the written path, or null when its input file is missing.
            string lcFile = new commonexseg().bodepiexport(loLdcommon, loSpace.gcFolder, lcXml);

            // Only the folder and the "Bodepiexport_" prefix are fixed, so the rest of the name is
            // not checked.
            Assert.StartsWith(Path.Combine(loSpace.gcFolder, "Bodepiexport_"), lcFile);
            Assert.Equal(new[] { "1201|100.5", "1203|-20" }, File.ReadAllLines(lcFile));
            // Assert.Single also proves the run recorded exactly one statistics row.
            DataRow loStat = Assert.Single(loSpace.Query("SELECT * FROM USERIMPORTFILESSTAT").Rows.Cast<DataRow>());
            // Totals are compared as decimals. TOTALRECORDS is 3 for every input row, and
            // PROCESSEDRECORDS is 2 for the rows actually written.
            Assert.Equal(new object[] { "bodepiexport", lcFile, 3m, 2m }, new[] { loStat["PROCESSNAME"], loStat["FILENAME"], loStat["TOTALRECORDS"], loStat["PROCESSEDRECORDS"] });

            ldclasslibrary loMissing = loSpace.Ldcommon();
            // The library used for the missing-file case has no data adapter. The test still
            // expects the missing-file outcome and message.
            loMissing.moDataadapter = null;
            Assert.Null(new commonexseg().bodepiexport(loMissing, loSpace.gcFolder, "none.xml"));
            Assert.Equal("The Export file none.xml does not exist", loMissing.gcErrormessage);
        }

        /// <summary>
        /// Column order of the billing XML. The expected output lines keep this order, except that
        /// SAMAZIID's slot is filled differently by each job.
        /// </summary>
        private static readonly string[] gaBilling = { "BILLINGMONTH", "SAMAZIID", "ACCOUNT", "PROFILESELECT", "BILLINGLIMIT", "SERVTAXENTSELLPERCENT", "SERVTAXPROCESSINGFEEPERCENT", "SERVTAXCREDITASSPERCENT", "BILLINGMODE", "BILLINGBLOCK", "RETAILERCOMPID", "GENERATORCOMPID" };

        [Fact]
        public void Commonsegragationexport_AndSa04export_WriteTheBilledRows()
        {
            using Workspace loSpace = new Workspace();
            // Row two (AC2) is expected in neither output file. " AC1 " is expected trimmed, and
            // BILLINGMONTH is expected as yyyyMMdd.
            string lcXml = loSpace.Xml("billing.xml", gaBilling,
                new object[] { "2025-03-01", "99", " AC1 ", "1", "5000", "18", "2.5", "0", "2", "0", "R1", "G1" },
                new object[] { "2025-03-01", "7", "AC2", "1", "10", "18", "0", "0", "0", "0", "R2", "G2" },
                new object[] { "2025-04-01", "12", "AC3", "2", "750", "9", "0", "1", "1", "1", "R3", "G3" });

            string lcCommon = new commonexseg().commonsegragationexport(loSpace.Ldcommon(), loSpace.Output, lcXml);
            // commonsegragationexport writes a literal D in the second field for every kept row.
            Assert.Equal(new[] { "20250301|D|AC1|1|5000|18|2.5|0|2|0|R1|G1", "20250401|D|AC3|2|750|9|0|1|1|1|R3|G3" }, File.ReadAllLines(lcCommon));

            string lcSa04 = new commonexseg().Sa04export(loSpace.Ldcommon(), loSpace.Output, lcXml);
            // Sa04export writes SAMAZIID in the second field. It is expected empty for AC1 (input
            // 99) and kept as 12 for AC3.
            Assert.Equal(new[] { "20250301||AC1|1|5000|18|2.5|0|2|0|R1|G1", "20250401|12|AC3|2|750|9|0|1|1|1|R3|G3" }, File.ReadAllLines(lcSa04));
            // Each of the two runs is expected to add one statistics row, under acomexport and
            // sa04exportimport respectively.
            Assert.Equal(2, loSpace.Query("SELECT * FROM USERIMPORTFILESSTAT WHERE PROCESSNAME IN ('acomexport', 'sa04exportimport')").Rows.Count);

            ldclasslibrary loMissing = loSpace.Ldcommon();
            loMissing.moDataadapter = null;
            Assert.Null(new commonexseg().Sa04export(loMissing, loSpace.Output, "none.xml"));
            Assert.Equal("The Export file none.xml does not exist", loMissing.gcErrormessage);
        }

        [Fact]
        public void BodSegregationexport_WritesAFilePerFileNameAndSubscriber()
        {
            using Workspace loSpace = new Workspace();
            // Each cell of the first output file is built from transactiondate, exfilename and
            // subscribername. The name uses destfile, the ddMMyy date, subscriber, exfilename and
            // formatid, followed by a 0001 counter.
            string[] laColumns = { "transactiondate", "exfilename", "subscribername", "formatid", "destfile", "sequence", "amount", "format", "voucherno", "serialno", "amountorg", "lesseedes", "tranno", "suffix", "accountname" };
            // Of the four F1/HEM rows, only V1 and the sequence-999 row are expected in the
            // output. The sequence-000 row and the row with an empty amount are not.
            string lcXml = loSpace.Xml("bod.xml", laColumns,
                new object[] { "2025-03-01", "F1", "HEM", "FM", "D1", "001", "5", "X", "V1", "S1", "5", "L1", "T1", "SF", "ACC1" },
                new object[] { "2025-03-01", "F1", "HEM", "FM", "D1", "000", "0", "X", "V2", "S2", "0", "L2", "T2", "SF", "ACC2" },
                new object[] { "2025-03-01", "F1", "HEM", "FM", "D1", "001", "", "X", "V6", "S6", "0", "L6", "T6", "SF", "ACC6" },
                new object[] { "2025-03-01", "F1", "HEM", "FM", "D1", "999", "0", "X", "", "", "0", "L3", "T3", "SF", "ACC3" },
                new object[] { "2025-03-01", "F2", "HEM", "FM", "D1", "001", "7", "X", "V4", "S4", "7", "L4", "T4", "SF", "ACC4" },
                new object[] { "2025-03-01", "F2", "XYZ", "FM", "D2", "001", "8", "X", "V5", "S5", "8", "L5", "T5", "SF", "ACC5" });

            // The out table lists one written path per row, in its exfilename column.
            Assert.True(new commonexseg().bod_Segregationexport(gdDate, loSpace.Ldcommon(), loSpace.Output, lcXml, out DataTable loFiles));

            string[] laFiles = loFiles.Rows.Cast<DataRow>().Select(loRow => (string)loRow["exfilename"]).ToArray();
            // Files are expected in the order F1/HEM, F2/HEM, F2/XYZ. So the F2 rows split by
            // subscriber as well as by file name.
            Assert.Equal(new[] { loSpace.Output + "\\D1_010325_HEM_F1_FM_0001.txt", loSpace.Output + "\\D1_010325_HEM_F2_FM_0001.txt", loSpace.Output + "D2_010325_XYZ_F2_FM_0001" }, laFiles);
            // Line fields run lesseedes, exfilename, tranno, destfile, voucherno, format,
            // serialno, suffix, then a final field. The sequence-999 row with an empty voucher and
            // serial is expected to carry 000 in both places.
            Assert.Equal(new[] { "L1,F1,T1,D1,V1,X,S1,SF,*ERROR", "L3,F1,T3,D1,000,X,000,SF,*ERROR" }, File.ReadAllLines(laFiles[0]));
            Assert.Equal(new[] { "L4,F2,T4,D1,V4,X,S4,SF,*ERROR" }, File.ReadAllLines(laFiles[1]));
            // For subscriber XYZ the final field is expected to be accountname, where both HEM
            // files end in *ERROR.
            Assert.Equal(new[] { "L5,F2,T5,D2,V5,X,S5,SF,ACC5" }, File.ReadAllLines(laFiles[2]));

            ldclasslibrary loEmpty = loSpace.Ldcommon();
            string lcEmpty = loSpace.Xml("empty.xml", laColumns);
            // An XML file with a schema but no rows makes the job return false with the empty-data
            // message.
            Assert.False(new commonexseg().bod_Segregationexport(gdDate, loEmpty, loSpace.Output, lcEmpty, out DataTable loNone));
            Assert.Equal("File " + lcEmpty + " does not have any data.Insert data in table", loEmpty.gcErrormessage);

            string lcOther = loSpace.Xml("other.xml", laColumns, new object[] { "2025-03-01", "F3", "XYZ", "FM", "D3", "001", "9", "X", "V7", "S7", "9", "L7", "T7", "SF", "ACC7" });
            // This run is given gcFolder, which has no trailing separator, yet its file is
            // expected inside that folder, as the Path.Combine on the next line shows.
            Assert.True(new commonexseg().bod_Segregationexport(gdDate, loSpace.Ldcommon(), loSpace.gcFolder, lcOther, out DataTable loOtherfiles));
            Assert.Equal(new[] { "L7,F3,T7,D3,V7,X,S7,SF,ACC7" }, File.ReadAllLines(Path.Combine(loSpace.gcFolder, "D3_010325_XYZ_F3_FM_0001")));

            ldclasslibrary loMissing = loSpace.Ldcommon();
            loMissing.moDataadapter = null;
            Assert.False(new commonexseg().bod_Segregationexport(gdDate, loMissing, loSpace.Output, "none.xml", out DataTable loNofile));
            Assert.Equal("File none.xml does not exist", loMissing.gcErrormessage);
        }

        [Fact]
        public void Segregationexport_WritesADsvFilePerLobAndFormat()
        {
            using Workspace loSpace = new Workspace();
            // Output files are named from filetype, the yyyyMMdd date, Formatby, LOB and
            // Subfiledelimeter, ending in _0001.DSV.
            string[] laColumns = { "LOB", "Formatby", "Subfiledelimeter", "filetype", "Subrecordcode", "Records", "Session", "Stackname", "Contest", "SubAmount", "Condition", "Amount", "Segregationid", "Provider", "Recordcode" };
            // The L1 rows with Records 0 (S2) and empty Records (S5) are expected to be left out.
            // The CANCEL row with Records 0 is kept.
            string lcXml = loSpace.Xml("seg.xml", laColumns,
                new object[] { "L2", "FILESIZE", "PIPE", "FT", "", "1", "S3", "", "C3", "0", "", "30", "3", "P3", "R3" },
                new object[] { "L1", "DELIMETER", "PIPE", "FT", "", "1", "S1", "", "C1", "0", "", "10", "1", "P1", "R1" },
                new object[] { "L1", "DELIMETER", "PIPE", "FT", "", "0", "S2", "", "C2", "0", "", "20", "2", "P2", "R2" },
                new object[] { "L1", "DELIMETER", "PIPE", "FT", "", "", "S5", "", "C5", "0", "", "50", "5", "P5", "R5" },
                new object[] { "L1", "DELIMETER", "PIPE", "FT", "CANCEL", "0", "S4", "STK", "C4", "0", "", "40", "4", "P4", "R4" });

            Assert.True(new commonexseg().Segregationexport(gdDate, loSpace.Ldcommon(), loSpace.gcFolder, lcXml, out DataTable loFiles));

            // Here the out table names its path column filepath.
            string[] laFiles = loFiles.Rows.Cast<DataRow>().Select(loRow => (string)loRow["filepath"]).ToArray();
            // The L1 file is expected first even though the L2 row comes first in the XML.
            Assert.Equal(new[] { Path.Combine(loSpace.gcFolder, "FT_20250301_DELIMETER_L1_PIPE_0001.DSV"), Path.Combine(loSpace.gcFolder, "FT_20250301_FILESIZE_L2_PIPE_0001.DSV") }, laFiles);
            // Line fields run Segregationid, LOB, Provider, filetype, Stackname, Session, Contest,
            // Amount, SubAmount. The CANCEL row is expected with filetype and Session empty and
            // Stackname STK.
            Assert.Equal(new[] { "1,L1,P1,FT,,S1,C1,10,0", "4,L1,P4,,STK,,C4,40,0" }, File.ReadAllLines(laFiles[0]));
            // The FILESIZE row is expected to end with an empty last field where the DELIMETER
            // rows have SubAmount.
            Assert.Equal(new[] { "3,L2,P3,FT,,S3,C3,30," }, File.ReadAllLines(laFiles[1]));

            // Without SETUPPARAMETERS the job is expected to fail and report a setup read error
            // before writing.
            loSpace.Execute("DROP TABLE SETUPPARAMETERS");
            ldclasslibrary loNosetup = loSpace.Ldcommon();
            Assert.False(new commonexseg().Segregationexport(gdDate, loNosetup, loSpace.gcFolder, lcXml, out DataTable loNotwritten));
            Assert.StartsWith("Error while reading setup parameters '", loNosetup.gcErrormessage);

            ldclasslibrary loMissing = loSpace.Ldcommon();
            loMissing.moDataadapter = null;
            Assert.False(new commonexseg().Segregationexport(gdDate, loMissing, loSpace.gcFolder, "none.xml", out DataTable loNone));
            Assert.Equal("File : none.xml does not exist...", loMissing.gcErrormessage);
        }

        [Fact]
        public void IntradayAllocationexport_WritesCashAndFuturesFilesPerAccountGroup()
        {
            using Workspace loSpace = new Workspace();
            string[] laColumns = { "ACCOUNTGROUP1", "ACCOUNTGROUP1STATUS", "ACCOUNTGROUP2", "ACCOUNTGROUP3", "CUSTOMERDESIGNATION1", "CUSTOMERDESIGNATION3", "CUSTOMERAC", "USERDEFINEDFILENAME", "USERDEFINEDFILENAMEEXTENSION", "HEADERVALUE", "QUANTITY", "AVGREQIREDMARGIN", "OPENQTY", "TRADEDATE", "EXCURRENCY" };
            // The G1 cash rows with QUANTITY 0 (AC2) and empty QUANTITY (AC4) are expected to be
            // left out.
            string lcXml = loSpace.Xml("alloc.xml", laColumns,
                new object[] { "G1", "A", "", "", "CD1", "", "AC1", "Cash", "NS", "", "10", "", "10", "01-03-2025", "INR" },
                new object[] { "G1", "A", "", "", "CD1", "", "AC2", "Cash", "NS", "", "0", "", "5", "01-03-2025", "INR" },
                new object[] { "G1", "A", "", "", "CD1", "", "AC4", "Cash", "NS", "", "", "", "5", "01-03-2025", "INR" },
                new object[] { "G2", "A", "", "", "CD2", "", "AC3", "Futures", "NF", "", "3", "12345.678", "0.5", "01-03-2025", "USD" });

            Assert.True(new commonexseg().Intraday_Allocationexport(gdDate, loSpace.Ldcommon(), loSpace.Output, lcXml, out DataTable loFiles));

            string[] laFiles = loFiles.Rows.Cast<DataRow>().Select(loRow => (string)loRow["FILENAMES"]).ToArray();
            // Cash files are expected with the ISOVRE_ prefix and futures files with ISFTRE_. The
            // out table lists them in FILENAMES.
            Assert.Equal(new[] { loSpace.Output + "\\ISOVRE_NS_20250301_Cash_G1_A_0001.txt", loSpace.Output + "\\ISFTRE_NF_20250301_Futures_G2_A_001" }, laFiles);
            // Line fields run TRADEDATE, ACCOUNTGROUP1, CUSTOMERDESIGNATION1, extension, the text
            // null, CUSTOMERAC, null again, then QUANTITY and a final field. For cash that final
            // field is NP.
            Assert.Equal(new[] { "01-03-2025,G1,CD1,NS,null,AC1,null,10,NP" }, File.ReadAllLines(laFiles[0]));
            Assert.Equal(new[] { "01-03-2025,G2,CD2,NF,null,AC3,null,12,345.18,USD" }, File.ReadAllLines(laFiles[1]));

            ldclasslibrary loEmpty = loSpace.Ldcommon();
            string lcEmpty = loSpace.Xml("empty.xml", laColumns);
            Assert.False(new commonexseg().Intraday_Allocationexport(gdDate, loEmpty, loSpace.Output, lcEmpty, out DataTable loNone));
            // The empty-input message differs from the missing-path one checked at the end.
            Assert.Equal("FILE PATH ERROR." + lcEmpty + " FILE IS EMPTY", loEmpty.gcErrormessage);

            string lcOther = loSpace.Xml("other.xml", laColumns, new object[] { "G3", "A", "", "", "CD3", "", "AC5", "Other", "NO", "", "2", "", "2", "01-03-2025", "EUR" });
            Assert.True(new commonexseg().Intraday_Allocationexport(gdDate, loSpace.Ldcommon(), loSpace.gcFolder, lcOther, out DataTable loOtherfiles));
            // A USERDEFINEDFILENAME other than Cash or Futures is expected to get no prefix and no
            // extension. Its line ends with EXCURRENCY.
            Assert.Equal(new[] { "01-03-2025,G3,CD3,NO,null,AC5,null,2,EUR" }, File.ReadAllLines(Path.Combine(loSpace.gcFolder, "NO_20250301_Other_G3_A_0001")));

            ldclasslibrary loMissing = loSpace.Ldcommon();
            loMissing.moDataadapter = null;
            Assert.False(new commonexseg().Intraday_Allocationexport(gdDate, loMissing, loSpace.Output, "none.xml", out DataTable loNofile));
            Assert.Equal("FILE PATH ERROR.none.xml PATH IS NOT EXIST", loMissing.gcErrormessage);
        }

        [Fact]
        public void Nclfundexport_WritesAPipeFilePerFileNameWithItsHeader()
        {
            using Workspace loSpace = new Workspace();
            string[] laColumns = { "FILENAME", "userno", "txnseq", "DestinationBank", "DestinationBranch", "DestinationAcctNo", "tenantunicode", "DestAccttype", "DestinationName", "transactioncode", "txtrcode", "transactionrefno", "Amount", "Txn_date", "Date_begin", "Finalcollectiondate", "dayOfMonth", "AgencyBank", "Path_filename", "Remarks", "Lccode", "Accountnumber", "AccountTypeCode", "AccCountNumber", "AccountStatus", "NclMandateExists", "MandateReference", "Address1", "Address2", "Address3", "emailid", "Userrefno", "Mobile1", "TransactionAmount", "DestinationAcctType", "usernarration", "Fromto", "transactiondate", "BenfCode", "BenfName", "BenfBank", "BenfBranch", "BenfMailid", "BenfMobile", "DestinationLoccode", "DestinationCenter", "TransactionCategory", "DestinationMobileNo", "DestinationMailid", "SourceCode", "Date_end", "Type_acc", "Beneficiary_acno", "Aacct_name", "Beneficiary_name", "Destinationcode", "portfolio_code", "allocation_type", "scheme_code", "allocation_value", "client_code", "loan_acct", "portfolio_date", "Freqcode" };
            DataTable loDetails = new DataTable();
            // The details table is built in code rather than from XML, because Nclfundexport takes
            // the DataTable directly.
            foreach (string lcColumn in laColumns)
            {
                loDetails.Columns.Add(lcColumn);
            }
            foreach (string[] laRow in new[] { new[] { "NEFT", "2", "0" }, new[] { "IMPS", "1", "3" }, new[] { "NEFT", "1", "0" } })
            {
                DataRow loRow = loDetails.NewRow();
                for (int i = 0; i < laColumns.Length; i++)
                {
                    // Every cell becomes its column name plus the row's digit, so any output field
                    // can be traced back to its source. For example, txnseq in the second row
                    // becomes txnseq1.
                    loRow[i] = laColumns[i] + laRow[1];
                }
                // FILENAME picks the output file, and Freqcode is set separately. Both NEFT rows
                // share one file, with Freqcode 0, while IMPS gets 3.
                loRow["FILENAME"] = laRow[0];
                loRow["Freqcode"] = laRow[2];
                loDetails.Rows.Add(loRow);
            }
            DataTable loNames = new DataTable();
            loNames.Columns.Add("filename");
            // Passed by ref. The job is expected to raise it to 100 by the end.
            int lnPercentage = 0;

            // The file names are expected to carry TEN01, the TENANTUNICODE inserted into
            // SETUPPARAMETERS by Workspace.
            new commonexseg().Nclfundexport(gdDate, loSpace.Ldcommon(), loDetails, loSpace.Output, ref loNames, ref lnPercentage, 0);

            Assert.Equal(100, lnPercentage);
            string[] laFiles = loNames.Rows.Cast<DataRow>().Select(loRow => (string)loRow["filename"]).ToArray();
            // Output already ends with a separator, so each name is appended directly. IMPS is
            // expected before NEFT.
            Assert.Equal(new[] { loSpace.Output + "IMPS_TEN01_20250301.txt", loSpace.Output + "NEFT_TEN01_20250301.txt" }, laFiles);
            string[] laImps = File.ReadAllLines(laFiles[0]);
            string[] laNeft = File.ReadAllLines(laFiles[1]);
            Assert.Equal("DestinationCode|txnseq|SourceCode|userno|DestinationBank|DestinationBranch|DestinationAcctNo|DestinationAcctType|DESTINATIONMOBILENO|DESTINATIONMAILID|TransactionAmount|usernarration|BenfCode|BenfName|BenfBank|BenfBranch|BenfMailid|BenfMobile", laImps[0]);
            // One header line plus one data line for the single IMPS row.
            Assert.Equal(2, laImps.Length);
            Assert.StartsWith("IMPS|txnseq1|DestinationBank1|", laImps[1]);
            // The IMPS line is expected to end with portfolio_date and then the Freqcode value 3.
            Assert.EndsWith("|portfolio_date1|3", laImps[1]);
            // The NEFT rows came in as txnseq2 then txnseq1, but are expected written in txnseq
            // order.
            Assert.Equal(new[] { "NEFT|txnseq1|", "NEFT|txnseq2|" }, laNeft.Skip(1).Select(lcLine => lcLine.Substring(0, 13)));
            // The first NEFT data line is expected to end with an asterisk field.
            Assert.EndsWith("|*", laNeft[1]);
        }

        /// <summary>
        /// Column order of the client fund XML. It is expected joined by pipes as each file's
        /// header line.
        /// </summary>
        private static readonly string[] gaClientfund = { "REC_TYPE", "TXNCODE", "FIRMCODE", "CLIENTCODE", "INVESTCODE", "AMT", "CHEQUENO", "IFSCCODE", "BANKACCTYPE", "BANKACC", "BANKCODE", "BANKNAME", "PRINCBANK", "PRINCACCTYPE", "PRINCACC", "PRINCNAME", "PRINCMAILID", "PRINCMOBNO", "PRINCALTCONTACTNO", "PRINCADDRESS", "PRINCPINCODE", "BANKBRANCH", "PANNO", "PRODCODE", "PARENTCODE", "FOLIONO", "CHEQUEDT", "BANKCITY", "DEALCODE", "BROKCODE", "SUBBROKCODE", "BRANCHCD", "OPER_BY_ID", "SYSTEM_IP(RETURN_CODE)", "POSTIP(ERROR_MSG)", "OCCUPATIONCODE", "CLIENTCATEGORY", "PERTIN", "DPID", "CLIENTID" };

        /// <summary>
        /// Builds one input row with every field set to x except REC_TYPE, CLIENTCODE and
        /// PARENTCODE, at indexes 0, 3 and 24 of gaClientfund.
        /// </summary>
        private static object[] Clientfund(string tcRectype, string tcParent, string tcClient)
        {
            object[] laRow = gaClientfund.Select(lcColumn => (object)"x").ToArray();
            laRow[0] = tcRectype;
            laRow[3] = tcClient;
            laRow[24] = tcParent;
            return laRow;
        }

        [Fact]
        public void Clientfundexport_WritesAFilePerProductGroup_FromTheXmlOrTheTableGiven()
        {
            using Workspace loSpace = new Workspace();
            // The SF rows are expected grouped by PARENTCODE into MF and PE files. The RF row (C4)
            // is expected in neither file.
            object[][] laRows = { Clientfund("SF", "MF", "C1"), Clientfund("SF", "PE", "C2"), Clientfund("SF", "MF", "C3"), Clientfund("RF", "MF", "C4") };
            string lcXml = loSpace.Xml("fund.xml", gaClientfund, laRows);

            ldclasslibrary loLdcommon = loSpace.Ldcommon();
            Assert.True(new commonexseg().Clientfundexport(gdDate, loLdcommon, loSpace.Output, lcXml, out DataTable loFiles, 0, 0, null, 0));
            // The files are expected in the workspace folder, named by parent code and the
            // yyyyMMdd date.
            string lcMf = Path.Combine(loSpace.gcFolder, "MF_20250301.txt");
            string lcPe = Path.Combine(loSpace.gcFolder, "PE_20250301.txt");
            Assert.Equal(new[] { lcMf, lcPe }, loFiles.Rows.Cast<DataRow>().Select(loRow => (string)loRow[0]));
            string[] laMf = File.ReadAllLines(lcMf);
            Assert.Equal(string.Join("|", gaClientfund), laMf[0]);
            // Field 3 is CLIENTCODE, so this checks that the MF file holds C1 and C3 in input
            // order.
            Assert.Equal(new[] { "C1", "C3" }, laMf.Skip(1).Select(lcLine => lcLine.Split('|')[3]));
            Assert.Equal("C2", File.ReadAllLines(lcPe)[1].Split('|')[3]);

            // The MF file is deleted so the next run can show it writes only what the given table
            // holds.
            File.Delete(lcMf);
            DataTable loTable = new DataTable();
            foreach (string lcColumn in gaClientfund)
            {
                loTable.Columns.Add(lcColumn);
            }
            loTable.Rows.Add(Clientfund("SF", "DSK", "C5"));
            ldclasslibrary loFast = loSpace.Ldcommon();
            // With an empty XML path, the sixth argument set to 1 and a table passed in, the job
            // reads its rows from loTable.
            Assert.True(new commonexseg().Clientfundexport(gdDate, loFast, loSpace.Output, "", out DataTable loFastfiles, 0, 1, loTable, 0));
            Assert.Equal(Path.Combine(loSpace.gcFolder, "DSK_20250301.txt"), Assert.Single(loFastfiles.Rows.Cast<DataRow>())[0]);
            // On this path the test expects gcConn to remain null.
            Assert.Null(loFast.gcConn);
            Assert.False(File.Exists(lcMf));
            File.Delete(Path.Combine(loSpace.gcFolder, "DSK_20250301.txt"));

            // A directory with the output file's name makes the write fail. The job is then
            // expected to return false, leave the out table null and set an export error.
            Directory.CreateDirectory(Path.Combine(loSpace.gcFolder, "DSK_20250301.txt"));
            ldclasslibrary loFailing = loSpace.Ldcommon();
            Assert.False(new commonexseg().Clientfundexport(gdDate, loFailing, loSpace.Output, "", out DataTable loNofiles, 0, 1, loTable, 0));
            Assert.StartsWith("Error while Exporting '", loFailing.gcErrormessage);
            Assert.Null(loNofiles);

            ldclasslibrary loTemp = loSpace.Ldcommon();
            // A user id unique to this test lets the log file below be found by pattern in the
            // shared temp folder.
            loTemp.gcUserid = "TEMPFOLDERUSER";
            // With an empty output folder, the file is expected in the system temp path. A
            // timeoflogs_ file ending in the user id is expected there too.
            Assert.True(new commonexseg().Clientfundexport(gdDate, loTemp, "", "", out DataTable loTempfiles, 0, 1, loTable, 0));
            File.Delete(Path.Combine(Path.GetTempPath(), "DSK_20250301.txt"));
            File.Delete(Assert.Single(Directory.GetFiles(Path.GetTempPath(), "timeoflogs_*TEMPFOLDERUSER.txt")));

            ldclasslibrary loMissing = loSpace.Ldcommon();
            // This missing-file case keeps its data adapter and expects a NOT FOUND message with a
            // trailing space.
            Assert.False(new commonexseg().Clientfundexport(gdDate, loMissing, loSpace.Output, "none.xml", out DataTable loNone, 0, 0, null, 0));
            Assert.Equal("FILE none.xml NOT FOUND ", loMissing.gcErrormessage);
        }
    }
}
