/*
 * Runs commonexseg jobs against a Workspace database filled with Execute, and checks both the
 * returned table and gcErrormessage. Each job call gets a fresh ldclasslibrary from Ldcommon(),
 * because a job leaves the connection null. Rows are narrowed by setting gcBranchid to "HB" with a
 * branch code, with a sub-head-office list, or with the family filter that Familyuser sets. Rows
 * from another firm, another day or another financial year are inserted on purpose, as data the
 * job must leave out.
 */
using System;
using System.Data;
using System.Linq;
using Ldcommon;
using Xunit;

namespace commonsegregaton.Tests
{
    /// <summary>The jobs that read or write the database and hand back a table or a status.</summary>
    public class DatabaseJobTests
    {
        /// <summary>
        /// The process date of every job call; rows on other days exist only to be excluded.
        /// </summary>
        private static readonly DateTime gdDate = new DateTime(2025, 3, 1);

        /// <summary>
        /// Only the first three rows are firm ABC on the date: the 999 row is on the next day and
        /// the 777 row belongs to firm XYZ. B1 should show cash 100 + BG 40 = 140, and B2 FD 25.
        /// </summary>
        [Fact]
        public void ExchangeCollateral_SumsTheFirmsCollateralOfTheDate_AndABranchUserSeesOnlyItsBranches()
        {
            using Workspace loSpace = new Workspace();
            loSpace.Execute("INSERT INTO EXCHANGECOLLATERAL VALUES ('ABC', 'B1', TO_DATE('2025-03-01','YYYY-MM-DD'), 'NSE', 'CM', 'CASH', 100);"
                + "INSERT INTO EXCHANGECOLLATERAL VALUES ('ABC', 'B1', TO_DATE('2025-03-01','YYYY-MM-DD'), 'NSE', 'CM', 'BG', 40);"
                + "INSERT INTO EXCHANGECOLLATERAL VALUES ('ABC', 'B2', TO_DATE('2025-03-01','YYYY-MM-DD'), 'NSE', 'CM', 'FD', 25);"
                + "INSERT INTO EXCHANGECOLLATERAL VALUES ('ABC', 'B1', TO_DATE('2025-03-02','YYYY-MM-DD'), 'NSE', 'CM', 'CASH', 999);"
                + "INSERT INTO EXCHANGECOLLATERAL VALUES ('XYZ', 'B1', TO_DATE('2025-03-01','YYYY-MM-DD'), 'NSE', 'CM', 'CASH', 777);");

            ldclasslibrary loHeadoffice = loSpace.Ldcommon();
            DataTable loAll = new commonexseg().ExchangeCollateral(gdDate, loHeadoffice);
            Assert.Equal("Records Successfully Processed.", loHeadoffice.gcErrormessage);
            // The job leaves gcConn null, which is why each later call takes a new ldclasslibrary.
            Assert.Null(loHeadoffice.gcConn);
            Assert.Equal(new[] { "B1", "B2" }, loAll.Rows.Cast<DataRow>().Select(loRow => (string)loRow["BRANCH_CODE"]));
            Assert.Equal(100m, loAll.Rows[0]["CASHCOLLATERAL"]);
            Assert.Equal(40m, loAll.Rows[0]["BGCOLLATERAL"]);
            Assert.Equal(140m, loAll.Rows[0]["TOTALCOLLATERAL"]);
            Assert.Equal(25m, loAll.Rows[1]["FDCOLLATERAL"]);

            ldclasslibrary loSubho = loSpace.Ldcommon();
            loSubho.gcBranchid = "HB";
            loSubho.gnSubho = 1;
            // B9 has no rows and the empty element matches none, so only B2's row is left.
            loSubho.gaSubbranchho = new[] { "B2", "B9", "" };
            DataTable loSubhorows = new commonexseg().ExchangeCollateral(gdDate, loSubho);
            Assert.Equal("B2", Assert.Single(loSubhorows.Rows.Cast<DataRow>())["BRANCH_CODE"]);

            ldclasslibrary loBranch = loSpace.Ldcommon();
            loBranch.gcBranchid = "HB";
            loBranch.gcBranchcode = "B1";
            DataTable loBranchrows = new commonexseg().ExchangeCollateral(gdDate, loBranch);
            Assert.Equal("B1", Assert.Single(loBranchrows.Rows.Cast<DataRow>())["BRANCH_CODE"]);
        }

        /// <summary>
        /// C1 is a plain receipt, REM carries the flag in the seventh column and MRG the one in the
        /// eighth. OLD falls before the start date, LATE after the end date, FY24 is in another
        /// financial year and XYZ belongs to another firm.
        /// </summary>
        [Fact]
        public void Intradayallocationreceipt_ReturnsReceiptsFromTheStartDateToTheEpiDate_AsTheFlagsAllow()
        {
            using Workspace loSpace = new Workspace();
            loSpace.Execute("INSERT INTO INTRADAYRECEIPT VALUES ('ABC', 2025, 'B1', 'C1', TO_DATE('2025-03-01','YYYY-MM-DD'), 10, 0, 0);"
                + "INSERT INTO INTRADAYRECEIPT VALUES ('ABC', 2025, 'B1', 'REM', TO_DATE('2025-03-02','YYYY-MM-DD'), 20, 1, 0);"
                + "INSERT INTO INTRADAYRECEIPT VALUES ('ABC', 2025, 'B1', 'MRG', TO_DATE('2025-03-02','YYYY-MM-DD'), 30, 0, 1);"
                + "INSERT INTO INTRADAYRECEIPT VALUES ('ABC', 2025, 'B1', 'OLD', TO_DATE('2025-02-28','YYYY-MM-DD'), 40, 0, 0);"
                + "INSERT INTO INTRADAYRECEIPT VALUES ('ABC', 2025, 'B1', 'LATE', TO_DATE('2025-03-09','YYYY-MM-DD'), 50, 0, 0);"
                + "INSERT INTO INTRADAYRECEIPT VALUES ('ABC', 2024, 'B1', 'FY24', TO_DATE('2025-03-01','YYYY-MM-DD'), 60, 0, 0);"
                + "INSERT INTO INTRADAYRECEIPT VALUES ('XYZ', 2025, 'B1', 'XYZ', TO_DATE('2025-03-01','YYYY-MM-DD'), 70, 0, 0);");

            // With the first flag at 1, REM is dropped; with the second flag at 0, MRG is dropped.
            // So the seventh column marks what the first flag ignores, and the eighth marks what
            // the second flag includes.
            Assert.Equal(new[] { "C1", "MRG", "REM" }, Clients(loSpace.Ldcommon(), 0, 1));
            Assert.Equal(new[] { "C1", "MRG" }, Clients(loSpace.Ldcommon(), 1, 1));
            Assert.Equal(new[] { "C1", "REM" }, Clients(loSpace.Ldcommon(), 0, 0));

            // A B2 receipt lets the branch user and the family user each be shown to see only C2,
            // not the B1 clients.
            loSpace.Execute("INSERT INTO INTRADAYRECEIPT VALUES ('ABC', 2025, 'B2', 'C2', TO_DATE('2025-03-01','YYYY-MM-DD'), 80, 0, 0)");
            ldclasslibrary loBranch = loSpace.Ldcommon();
            loBranch.gcBranchid = "HB";
            loBranch.gcBranchcode = "B2";
            Assert.Equal(new[] { "C2" }, Clients(loBranch, 0, 1));
            Assert.Equal(new[] { "C2" }, Clients(Familyuser(loSpace), 0, 1));
        }

        /// <summary>A sub-head-office user over B1 and B2 whose family filter keeps B2.</summary>
        private static ldclasslibrary Familyuser(Workspace toSpace)
        {
            ldclasslibrary loLdcommon = toSpace.Ldcommon();
            loLdcommon.gcBranchid = "HB";
            loLdcommon.gnSubho = 1;
            loLdcommon.gaSubbranchho = new[] { "B1", "B2", "" };
            loLdcommon.gnFamilyfilter = 1;
            // The family list keeps only B2 from the B1 and B2 of the sub-head-office list, which
            // is why this user sees only B2 rows.
            loLdcommon.gaSubbranchcode = new[] { "B2", "" };
            return loLdcommon;
        }

        private static string[] Clients(ldclasslibrary loLdcommon, int tnIgnoreRemissier, int tnIncludemarginaccount)
        {
            // Both forms of the year are set to 2025, and the FY24 row must stay out.
            loLdcommon.gcFinancialyear = "2025";
            loLdcommon.gnFinancialyear = 2025;
            // Receipts run from gdDate to 2025-03-05, so the 03-02 rows count and the 03-09 row
            // does not.
            DataTable loReceipts = new commonexseg().Intradayallocation_receipt(gdDate, loLdcommon, tnIgnoreRemissier, tnIncludemarginaccount, new DateTime(2025, 3, 5));
            Assert.Equal("Records Successfully Processed.", loLdcommon.gcErrormessage);
            // Sorted, so the assertions don't depend on the order of the query's rows.
            return loReceipts.Rows.Cast<DataRow>().Select(loRow => (string)loRow["CLIENTCODE"]).OrderBy(lcCode => lcCode).ToArray();
        }

        [Fact]
        public void CommonSegregationshortreporting_NetsTheDaysTrades_AndTheIntradayRunKeepsTheCmCodesMargins()
        {
            using Workspace loSpace = new Workspace();
            // {0} is the trade type and {1} the quantity; every trade is INE1 for CM1 in
            // settlement 7 on the process date unless a Replace below changes it.
            string lcTrade = "INSERT INTO BTRN (BRANCH_CODE, INSTRUMENT_CODE, PRODUCT_CODE, CATEGORY, TRANSACTION_NO, SETTLEMENT_NO, SETTLEMENT_TYPE, CM_CODE, BEN_CODE, TRANTYPE, TRANSACTION_TYPE, QUANTITY, TRANSACTION_DATE, Y_DT_TRANSACTION_DATE) VALUES ('B1', 'INE1', 'EQ', 'C', 5, 7, 'N', 'CM1', NULL, {0}, 'T', {1}, TO_DATE('2025-03-01','YYYY-MM-DD'), TO_DATE('2025-03-01','YYYY-MM-DD'));";
            // One pledge of INE2: {0} is the transaction number that links the BOLTRN row to its
            // BMRG row, {1} the CM code and {2} the quantity the report shows.
            string lcPledge = "INSERT INTO BOLTRN (BRANCH_CODE, INSTRUMENT_CODE, PRODUCT_CODE, CATEGORY, TRANSACTION_NO, CM_CODE, BEN_CODE, TRANTYPE, TRANSACTION_TYPE, QUANTITY, TRANSACTION_DATE, Y_DT_TRANSACTION_DATE) VALUES ('B1', 'INE2', 'EQ', 'C', {0}, '{1}', 'BEN1', 116, 'PL', 0, TO_DATE('2025-03-01','YYYY-MM-DD'), TO_DATE('2025-03-01','YYYY-MM-DD'));"
                + "INSERT INTO BMRG VALUES ({0}, {2}, 0, 0, 0, 1, TO_DATE('2025-03-01','YYYY-MM-DD'), TO_DATE('2025-03-01','YYYY-MM-DD'));";
            // Into ABC_DP go INE1 trades of 100 (type 101) and 30 (type 111), pledges of 8 for CM1
            // and 9 for CM2, an INE3 trade in BSHBTRN, and an INE4 trade in branch B2.
            loSpace.Execute(string.Format(lcTrade, 101, 100) + string.Format(lcTrade, 111, 30) + string.Format(lcPledge, 21, "CM1", 8) + string.Format(lcPledge, 22, "CM2", 9)
                + string.Format(lcTrade, 101, 40).Replace("INTO BTRN", "INTO BSHBTRN").Replace("INE1", "INE3") + string.Format(lcTrade, 101, 60).Replace("'B1', 'INE1'", "'B2', 'INE4'"), "ABC_DP");
            loSpace.Execute(string.Format(lcPledge, 22, "CM2", 5), "SHB_DP");

            ldclasslibrary loLdcommon = loSpace.Ldcommon();
            // The INE1 trades net to 100 − 30 = 70, and each pledge gives its own INE2 row of 8
            // and 9.
            DataTable loShort = new commonexseg().CommonSegregationshortreporting(gdDate, loLdcommon, 0, null);
            // StartsWith, since the success message may carry more text after it.
            Assert.StartsWith("Records Successfully Processed.", loLdcommon.gcErrormessage);
            Assert.Equal(70m, loShort.Select("INSTRUMENT_CODE = 'INE1'").Single()["SHORT_QUANTITY"]);
            Assert.Equal(new[] { 8m, 9m }, loShort.Select("INSTRUMENT_CODE = 'INE2'", "SHORT_QUANTITY").Select(loRow => (decimal)loRow["SHORT_QUANTITY"]));

            ldclasslibrary loIntraday = loSpace.Ldcommon();
            // In the intraday run for CM2, CM2's margin pledge of 9 comes back under settlement -4
            // and the SHB_DP pledge of 5 under settlement -5, while INE1 and INE3 still appear
            // once each.
            DataTable loCmrows = new commonexseg().CommonSegregationshortreporting(gdDate, loIntraday, 1, "CM2");
            DataRow loMargin = loCmrows.Select("SETTLEMENT_NO = -4").Single();
            Assert.Equal("CM2", loMargin["CM_CODE"]);
            Assert.Equal(9m, loMargin["SHORT_QUANTITY"]);
            Assert.Equal(5m, loCmrows.Select("SETTLEMENT_NO = -5").Single()["SHORT_QUANTITY"]);
            Assert.Single(loCmrows.Select("INSTRUMENT_CODE = 'INE1'"));
            Assert.Single(loCmrows.Select("INSTRUMENT_CODE = 'INE3'"));

            ldclasslibrary loBranch = loSpace.Ldcommon();
            loBranch.gcBranchid = "HB";
            loBranch.gcBranchcode = "B2";
            Assert.Equal("INE4", new commonexseg().CommonSegregationshortreporting(gdDate, loBranch, 0, null).Rows.Cast<DataRow>().Single()["INSTRUMENT_CODE"]);
            // The B2 branch user and the family user both see only the INE4 trade of branch B2.
            Assert.Equal("INE4", new commonexseg().CommonSegregationshortreporting(gdDate, Familyuser(loSpace), 0, null).Rows.Cast<DataRow>().Single()["INSTRUMENT_CODE"]);

            ldclasslibrary loEmpty = loSpace.Ldcommon();
            // A day with no data gives null, not an empty table, and the message names the
            // shortages enquiry.
            Assert.Null(new commonexseg().CommonSegregationshortreporting(gdDate.AddDays(1), loEmpty, 0, null));
            Assert.Equal("No More Records To Process To Shortages Enquiry.", loEmpty.gcErrormessage);
        }

        [Fact]
        public void Collateralallocationsave_ReplacesTheDatesRows_InOneTransaction()
        {
            using Workspace loSpace = new Workspace();
            string[] laColumns = { "amt_dist", "item_code", "New_assetcode", "acctno", "BRCODE" };
            // Three rows go into the first file, including a zero amount (IT2) and a row of branch
            // B2 (IT3); the second file has a single row.
            string lcFirst = loSpace.Xml("first.xml", laColumns, new object[] { "150.5", "IT1", "AS1", "AC1", "B1" }, new object[] { "0", "IT2", "AS2", "AC2", "B1" }, new object[] { "20", "IT3", "AS3", "AC3", "B2" });
            string lcSecond = loSpace.Xml("second.xml", laColumns, new object[] { "75", "IT9", "AS9", "AC9", "B1" });
            // Dated 2 March, so this row is on a different day from gdDate and must survive both
            // saves.
            loSpace.Execute("INSERT INTO NPASSET1 (FIRMNUMBER, ACCTNO, EXECDATE) VALUES ('ABC', 'OTHERDAY', TO_DATE('02/03/2025','dd/MM/yyyy'))");

            Assert.Equal("True", new commonexseg().Collateralallocationsave(lcFirst, gdDate, loSpace.Ldcommon(), 0));
            // The second save for the same date removes all of the first file's rows, leaving only
            // AC9 and the other day's row.
            Assert.Equal("True", new commonexseg().Collateralallocationsave(lcSecond, gdDate, loSpace.Ldcommon(), 0));

            DataTable loRows = loSpace.Query("SELECT * FROM NPASSET1 ORDER BY ACCTNO");
            Assert.Equal(new[] { "AC9", "OTHERDAY" }, loRows.Rows.Cast<DataRow>().Select(loRow => (string)loRow["ACCTNO"]));
            DataRow loSaved = loRows.Rows[0];
            // The branch comes from BRCODE, both dates are the process date, the amount 75 is read
            // back as a decimal, and the entry user is "SYS".
            Assert.Equal(new object[] { "ABC", "B1", "IT9", "AS9", gdDate, gdDate, 75m, "SYS" },
                new[] { loSaved["FIRMNUMBER"], loSaved["OUTLETNUMBER"], loSaved["ITEMCODE"], loSaved["ASSETCODE"], loSaved["EXECDATE"], loSaved["ENTRYDATE"], loSaved["NETRECONAMT"], loSaved["ENTRYUSERID"] });

            ldclasslibrary loMissing = loSpace.Ldcommon();
            // With no adapter and a file that doesn't exist, the save returns null instead of
            // "True" and names the missing XML file in its message.
            loMissing.moDataadapter = null;
            Assert.Null(new commonexseg().Collateralallocationsave(loSpace.gcFolder + "/none.xml", gdDate, loMissing, 0));
            Assert.StartsWith("During Collateral allocation the Xml file is not available", loMissing.gcErrormessage);
        }
    }
}
