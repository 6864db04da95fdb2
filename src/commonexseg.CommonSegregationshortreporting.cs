/*
 * Builds and runs one Oracle query that lists per-row short quantities for a single transaction
 * date, and returns the rows as a DataTable. The query unions three kinds of blocks: trade rows
 * netted by sign, pledge and release rows, and option assignment and exercise rows. The intraday
 * flag picks between a short set of blocks and a longer set that also reads the B-prefixed tables
 * and rows filtered by the CM code. A branch filter taken from the caller's ldclasslibrary state
 * is applied to the whole union. Status text goes back through gcErrormessage, and the shared
 * adapter and connection are disposed before the method returns.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BLL;
using Ldcommon;
using Oracle.ManagedDataAccess.Client;

namespace commonsegregaton
{
    public partial class commonexseg : BllDisposable
    {
        /// <summary>
        /// Returns the filled table, or null when the connection is not open, the process is 32-bit
        /// on a 64-bit OS, no rows match, or any exception is thrown. On every path
        /// loLdcommon.gcErrormessage holds the reason or the row count. tnIntradayshortage of 0
        /// gives the end-of-day query; any other value gives the intraday query, which also binds
        /// tcCmccode.
        /// </summary>
        public DataTable CommonSegregationshortreporting(DateTime tdTransactiondate, ldclasslibrary loLdcommon, int tnIntradayshortage, string tcCmccode)
        {
            // Declared outside the try block so that the catch block can pass the SQL text built
            // so far to the error log.
            string lcSqlcmd = string.Empty;
            DataTable loDatatable = new DataTable();
            try
            {
                // Precondition: the caller opens gcConn before the call. This early return still
                // passes through the finally block, which disposes gcConn and sets it to null.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Database Connection Issue";
                    return null;
                }
                // A 32-bit process on a 64-bit OS is refused before any SQL is built. The
                // connection is closed here, and the finally block disposes it.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "32-Bit JIT Compiler Issue. Please Change Flags Accordingly.";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                }
                // Both filters start empty. An empty string adds nothing after "WHERE 1 = 1", so
                // the query is then not limited by branch.
                string lcBranch = string.Empty;
                string lcSubbranchcode = string.Empty;
                // Only ids that start with "H" and are longer than the bare "H" get a filter. An
                // id of exactly "H", or one that starts with another letter, leaves both filters
                // empty. An empty gcBranchid makes Substring throw, which ends in the catch block
                // and returns null.
                if (loLdcommon.gcBranchid.Substring(0, 1) == "H")
                {
                    if (loLdcommon.gcBranchid != "H")
                    {
                        // When gnSubho is 1 the filter covers the list held in gaSubbranchho.
                        // Otherwise the filter covers the single gcBranchcode.
                        if (loLdcommon.gnSubho == 1)
                        {
                            lcBranch = " AND BRANCH_CODE IN (";
                            // Each entry is quoted and appended. A comma goes before the next
                            // entry, and a blank entry after the current one closes the list.
                            // Example: { "B1", "B2", "" } builds " AND BRANCH_CODE IN ('B1', 'B2')
                            // ", and the loop stops before it reaches the blank entry.
                            for (int i = 0; i <= loLdcommon.gaSubbranchho.Length - 1; i++)
                            {
                                lcBranch = lcBranch + "'" + loLdcommon.gaSubbranchho[i] + "'";
                                if (i + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                {
                                    // The look-ahead only runs when a next entry exists. A blank
                                    // or whitespace entry marks the end of the used part of the
                                    // array.
                                    if (loLdcommon.gaSubbranchho[i + 1].Trim() != String.Empty)
                                    {
                                        lcBranch += ", ";
                                    }
                                    else
                                    {
                                        lcBranch += ") ";
                                        break;
                                    }
                                }
                            }
                            // A second IN list, built from gaSubbranchcode, is added when any one
                            // of the seven filter flags is 1. It is appended after lcBranch, so a
                            // row must pass both lists.
                            if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1)
                            {
                                lcSubbranchcode += " AND BRANCH_CODE IN (";
                                for (int i = 0; i <= loLdcommon.gaSubbranchcode.Length - 1; i++)
                                {
                                    // The flags are checked in a fixed order, and each branch
                                    // appends the same quoted gaSubbranchcode entry. Whichever
                                    // flag matches, the text added is identical.
                                    if (loLdcommon.gnFamilyfilter == 1)
                                    {
                                        lcSubbranchcode = lcSubbranchcode + "'" + loLdcommon.gaSubbranchcode[i] + "'";
                                    }
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                    {
                                        lcSubbranchcode = lcSubbranchcode + "'" + loLdcommon.gaSubbranchcode[i] + "'";
                                    }
                                    else if (loLdcommon.gnDealerfilter == 1)
                                    {
                                        lcSubbranchcode = lcSubbranchcode + "'" + loLdcommon.gaSubbranchcode[i] + "'";
                                    }
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                    {
                                        lcSubbranchcode = lcSubbranchcode + "'" + loLdcommon.gaSubbranchcode[i] + "'";
                                    }
                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                    {
                                        lcSubbranchcode = lcSubbranchcode + "'" + loLdcommon.gaSubbranchcode[i] + "'";
                                    }
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                    {
                                        lcSubbranchcode = lcSubbranchcode + "'" + loLdcommon.gaSubbranchcode[i] + "'";
                                    }
                                    else
                                    {
                                        lcSubbranchcode = lcSubbranchcode + "'" + loLdcommon.gaSubbranchcode[i] + "'";
                                    }
                                    // The same look-ahead rule as the first list applies here. A
                                    // blank next entry appends ") " and ends the loop, and a
                                    // non-blank one appends ", ".
                                    if (i + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                    {
                                        if (loLdcommon.gaSubbranchcode[i + 1].Trim() != String.Empty)
                                        {
                                            lcSubbranchcode += ", ";
                                        }
                                        else
                                        {
                                            lcSubbranchcode += ") ";
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A plain branch login is limited to its own gcBranchcode.
                            lcBranch = " AND BRANCH_CODE IN('" + loLdcommon.gcBranchcode + "') ";
                        }
                    }
                }
                lcSqlcmd = "";
                // Mode 0 builds three blocks with SETTLEMENT_NO tags of -1. Any other value builds
                // fifteen blocks, tagged with the original settlement numbers or with -2 to -5.
                // The negative tags let a consumer tell which block produced a pledge or option
                // row.
                if (tnIntradayshortage == 0)
                {
                    // Block 1 reads trade rows from BTRN and BMTD for the date and groups them by
                    // settlement and client key. The gcFirmnumber prefix selects the "_DP" schema
                    // for the firm.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    // TRANTYPE 101 counts as positive, and the other selected type, 111, counts as
                    // negative. Example: 101 with a quantity of 500 and 111 with a quantity of 200
                    // in one group give SHORT_QUANTITY 300. No HAVING clause is applied, so zero
                    // or negative nets are kept.
                    lcSqlcmd += "SUM(QUANTITY*DECODE(TRANTYPE,101,1,-1)) AS SHORT_QUANTITY FROM ( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM " + loLdcommon.gcFirmnumber + "_DP.BTRN WHERE  TRANTYPE IN (101,111) ";
                    // Only the date part of tdTransactiondate is used. Both TRANSACTION_DATE and
                    // Y_DT_TRANSACTION_DATE must equal it, so a row dated on any other day is
                    // excluded.
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') UNION ALL ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM " + loLdcommon.gcFirmnumber + "_DP.BMTD WHERE  TRANTYPE IN (101,111) ";
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD')) ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE, NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "UNION ALL ";
                    // Block 2 covers pledge and release rows. BMRG is joined to BOLTRN on
                    // TRANSACTION_NO, limited to TRANTYPE 116 and 117, and every table is limited
                    // to the same date on both date columns.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -1 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    // 'PL' rows add PLEDGEQTY minus PLEDGEINVOKEQTY, and 'RP' rows add UNPLEDGEQTY
                    // minus RELEASEINVOKEQTY. Any other type adds 0, nulls count as 0, and each
                    // term is multiplied by FACTOR. Example: PL 100-40 and RP 30-0 with FACTOR 1
                    // give 90. ABS turns a net of -20 into 20.
                    lcSqlcmd = lcSqlcmd + "ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR)) AS SHORT_QUANTITY FROM  " + loLdcommon.gcFirmnumber + "_DP.BMRG A," + loLdcommon.gcFirmnumber + "_DP.BOLTRN B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_NO=  B.TRANSACTION_NO  AND B.TRANTYPE IN (116,117) ";
                    lcSqlcmd += "AND B.TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND  B.Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    // Grouping is by B.TRANSACTION_NO, while the select list outputs the constant
                    // 0. This gives one row per pledge transaction, and every such row shows
                    // TRANSACTION_NO 0.
                    lcSqlcmd = lcSqlcmd + "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,B.TRANSACTION_NO, -1,'NA',CM_CODE,NVL(BEN_CODE,' ')";
                    // Repeats the full select expression so that groups whose absolute net is 0
                    // are dropped.
                    lcSqlcmd += "HAVING ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR))> 0 ";
                    lcSqlcmd += "UNION ALL ";
                    // Block 3 covers option rows. 'AS' and 'BL' rows add ASSIGNQTY, 'EF' rows add
                    // EXERCISEDQTY, and all other types add 0. Grouping uses the client key alone,
                    // so all contracts for one instrument and client fold into one row.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -1 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(DECODE(B.TRANSACTION_TYPE, 'AS' , ASSIGNQTY, 0)+";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE, 'EF' , EXERCISEDQTY, 0) +";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE , 'BL' , ASSIGNQTY, 0))AS SHORT_QUANTITY ";
                    lcSqlcmd += "FROM " + loLdcommon.gcFirmnumber + "_DP.OPTCONT A,";
                    lcSqlcmd += "( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    // The inline view reads BOLTRN rows of TRANTYPE 112, 113 and 114 for the date.
                    // It keeps only rows with a positive REFERED_SERIAL_NO, because a null or 0
                    // reference cannot match a contract.
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY,NVL(REFERED_SERIAL_NO,0) REFERED_SERIAL_NO FROM " + loLdcommon.gcFirmnumber + "_DP.BOLTRN  WHERE  TRANTYPE IN (112,113,114) ";
                    lcSqlcmd += "AND TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND NVL(REFERED_SERIAL_NO,0) >0 ";
                    lcSqlcmd += ")B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    // Each option row is matched to its OPTCONT contract through the reference
                    // number. The contract must also carry the same date on both date columns.
                    lcSqlcmd += "AND A.CONTRACT_NO  = B.REFERED_SERIAL_NO ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY, 0, -1,'NA',CM_CODE,NVL(BEN_CODE,' ') ";
                }
                else
                {
                    // The intraday query repeats the three end-of-day blocks, with the pledge and
                    // option rows tagged -2 instead of -1.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(QUANTITY*DECODE(TRANTYPE,101,1,-1)) AS SHORT_QUANTITY FROM ( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM  " + loLdcommon.gcFirmnumber + "_DP.BTRN WHERE  TRANTYPE IN (101,111) ";
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "','YYYY-MM-DD') AND ";
                    lcSqlcmd += "Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "','YYYY-MM-DD') UNION ALL ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM " + loLdcommon.gcFirmnumber + "_DP.BMTD WHERE  TRANTYPE IN (101,111) ";
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD')) ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE, NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "UNION ALL ";
                    // The constant is also repeated in the GROUP BY clause. When the tag changes,
                    // both places must change together.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -2 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd = lcSqlcmd + "ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR)) AS SHORT_QUANTITY FROM  " + loLdcommon.gcFirmnumber + "_DP.BMRG A," + loLdcommon.gcFirmnumber + "_DP.BOLTRN B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_NO=  B.TRANSACTION_NO  AND B.TRANTYPE IN (116,117) ";
                    lcSqlcmd += "AND B.TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND  B.Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd = lcSqlcmd + "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,B.TRANSACTION_NO, -2,'NA',CM_CODE,NVL(BEN_CODE,' ')";
                    lcSqlcmd += "HAVING ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR))> 0 ";
                    lcSqlcmd += "UNION ALL ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -2 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(DECODE(B.TRANSACTION_TYPE, 'AS' , ASSIGNQTY, 0)+";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE, 'EF' , EXERCISEDQTY, 0) +";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE , 'BL' , ASSIGNQTY, 0))AS SHORT_QUANTITY ";
                    lcSqlcmd += "FROM " + loLdcommon.gcFirmnumber + "_DP.OPTCONT A,";
                    lcSqlcmd += "( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY,NVL(REFERED_SERIAL_NO,0) REFERED_SERIAL_NO FROM " + loLdcommon.gcFirmnumber + "_DP.BOLTRN  WHERE  TRANTYPE IN (112,113,114) ";
                    lcSqlcmd += "AND TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND NVL(REFERED_SERIAL_NO,0) >0 ";
                    lcSqlcmd += ")B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.CONTRACT_NO  = B.REFERED_SERIAL_NO ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY, 0, -2,'NA',CM_CODE,NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "UNION ALL ";
                    // The B-prefixed trade block reads BSHBTRN only, with no month table in the
                    // union. It uses the same +1/-1 netting by TRANTYPE.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(QUANTITY*DECODE(TRANTYPE,101,1,-1)) AS SHORT_QUANTITY FROM ( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM  " + loLdcommon.gcFirmnumber + "_DP.BSHBTRN WHERE  TRANTYPE IN (101,111) ";
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD')) ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE, NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "UNION ALL ";
                    // This pledge block, tagged -3, reads BMRG and BOLTRN from the fixed SHB_DP
                    // schema rather than from the gcFirmnumber schema. Its option block reads
                    // BSHBOLTRN but still joins the firm's OPTCONT.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -3 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd = lcSqlcmd + "ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR)) AS SHORT_QUANTITY FROM  SHB_DP.BMRG A,SHB_DP.BOLTRN B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_NO =  B.TRANSACTION_NO  AND B.TRANTYPE IN (116,117) ";
                    lcSqlcmd += "AND B.TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND  B.Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd = lcSqlcmd + "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,B.TRANSACTION_NO, -3,'NA',CM_CODE,NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "HAVING ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR))> 0 ";
                    lcSqlcmd += "UNION ALL ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -3 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(DECODE(B.TRANSACTION_TYPE, 'AS' , ASSIGNQTY, 0)+";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE, 'EF' , EXERCISEDQTY, 0) +";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE , 'BL' , ASSIGNQTY, 0))AS SHORT_QUANTITY ";
                    lcSqlcmd += "FROM " + loLdcommon.gcFirmnumber + "_DP.OPTCONT A,";
                    lcSqlcmd += "( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    // BSHBOLTRN uses the same filters as BOLTRN above: the date on both columns
                    // and a positive reference number.
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY,NVL(REFERED_SERIAL_NO,0) REFERED_SERIAL_NO FROM " + loLdcommon.gcFirmnumber + "_DP.BSHBOLTRN WHERE  TRANTYPE IN (112,113,114) ";
                    lcSqlcmd += "AND TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND NVL(REFERED_SERIAL_NO,0) >0 ";
                    lcSqlcmd += ")B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.CONTRACT_NO = B.REFERED_SERIAL_NO ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY, 0, -3,'NA',CM_CODE,NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "UNION ALL ";
                    // The last six blocks repeat the firm and B-prefixed blocks with "CM_CODE =
                    // :CMCODE" added. The rows for the requested CM code therefore appear again,
                    // alongside the unfiltered rows above.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(QUANTITY*DECODE(TRANTYPE,101,1,-1)) AS SHORT_QUANTITY FROM ( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM " + loLdcommon.gcFirmnumber + "_DP.BTRN WHERE  TRANTYPE IN (101,111) ";
                    // :CMCODE appears many times in the text. One parameter fills every occurrence
                    // because the command binds by name.
                    lcSqlcmd += "AND CM_CODE = :CMCODE ";
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') UNION ALL ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM " + loLdcommon.gcFirmnumber + "_DP.BMTD WHERE  TRANTYPE IN (101,111) ";
                    lcSqlcmd += "AND CM_CODE = :CMCODE ";
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD')) ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE, NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "UNION ALL ";
                    // The CM-filtered pledge rows from the firm schema are tagged -4.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -4 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd = lcSqlcmd + "ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR)) AS SHORT_QUANTITY FROM " + loLdcommon.gcFirmnumber + "_DP.BMRG A," + loLdcommon.gcFirmnumber + "_DP.BOLTRN B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_NO=  B.TRANSACTION_NO  AND B.TRANTYPE IN (116,117) ";
                    lcSqlcmd += "AND B.TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND  B.Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND CM_CODE = :CMCODE ";
                    lcSqlcmd = lcSqlcmd + "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,B.TRANSACTION_NO, -4,'NA',CM_CODE,NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "HAVING ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR))> 0 ";
                    lcSqlcmd += "UNION ALL ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -4 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(DECODE(B.TRANSACTION_TYPE, 'AS' , ASSIGNQTY, 0)+";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE, 'EF' , EXERCISEDQTY, 0) +";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE , 'BL' , ASSIGNQTY, 0))AS SHORT_QUANTITY ";
                    lcSqlcmd += "FROM " + loLdcommon.gcFirmnumber + "_DP.OPTCONT A,";
                    lcSqlcmd += "( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY,NVL(REFERED_SERIAL_NO,0) REFERED_SERIAL_NO FROM " + loLdcommon.gcFirmnumber + "_DP.BOLTRN  WHERE  TRANTYPE IN (112,113,114) ";
                    lcSqlcmd += "AND TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND CM_CODE = :CMCODE ";
                    lcSqlcmd += "AND NVL(REFERED_SERIAL_NO,0) >0 ";
                    lcSqlcmd += ")B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.CONTRACT_NO  = B.REFERED_SERIAL_NO ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY, 0, -4,'NA',CM_CODE,NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "UNION ALL ";
                    // The CM-filtered B-prefixed trade block reads both BSHBTRN and BSHBMTD. The
                    // unfiltered B-prefixed block earlier reads BSHBTRN alone.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(QUANTITY*DECODE(TRANTYPE,101,1,-1)) AS SHORT_QUANTITY FROM ( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM " + loLdcommon.gcFirmnumber + "_DP.BSHBTRN WHERE TRANTYPE IN (101,111) ";
                    lcSqlcmd += "AND CM_CODE = :CMCODE ";
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') UNION ALL ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY FROM " + loLdcommon.gcFirmnumber + "_DP.BSHBMTD WHERE TRANTYPE IN (101,111) ";
                    lcSqlcmd += "AND CM_CODE = :CMCODE ";
                    lcSqlcmd += "AND TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "Y_DT_TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD')) ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE, NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "UNION ALL ";
                    // The CM-filtered pledge rows from SHB_DP and the option rows from BSHBOLTRN
                    // are tagged -5.
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -5 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd = lcSqlcmd + "ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR)) AS SHORT_QUANTITY FROM SHB_DP.BMRG A,SHB_DP.BOLTRN B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_NO=  B.TRANSACTION_NO  AND B.TRANTYPE IN (116,117) ";
                    lcSqlcmd += "AND B.TRANSACTION_DATE  = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND  B.Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') AND ";
                    lcSqlcmd += "A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND CM_CODE = :CMCODE ";
                    lcSqlcmd = lcSqlcmd + "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,B.TRANSACTION_NO, -5,'NA',CM_CODE,NVL(BEN_CODE,' ') ";
                    lcSqlcmd += "HAVING ABS(SUM(DECODE(B.TRANSACTION_TYPE,'PL',NVL(PLEDGEQTY,0)-NVL(PLEDGEINVOKEQTY,0),'RP',NVL(UNPLEDGEQTY,0)-NVL(RELEASEINVOKEQTY,0), 0)*FACTOR))> 0 ";
                    lcSqlcmd += "UNION ALL ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,0 AS TRANSACTION_NO, -5 AS SETTLEMENT_NO,'NA' AS SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS MEMBERCODE,";
                    lcSqlcmd += "SUM(DECODE(B.TRANSACTION_TYPE, 'AS' , ASSIGNQTY, 0)+";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE, 'EF' , EXERCISEDQTY, 0) +";
                    lcSqlcmd += "DECODE(B.TRANSACTION_TYPE , 'BL' , ASSIGNQTY, 0))AS SHORT_QUANTITY ";
                    lcSqlcmd += "FROM " + loLdcommon.gcFirmnumber + "_DP.OPTCONT A,";
                    lcSqlcmd += "( ";
                    lcSqlcmd += "SELECT BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY,TRANSACTION_NO,SETTLEMENT_NO,SETTLEMENT_TYPE,CM_CODE,NVL(BEN_CODE,' ') AS BEN_CODE,";
                    lcSqlcmd += "TRANTYPE,TRANSACTION_TYPE,QUANTITY,NVL(REFERED_SERIAL_NO,0) REFERED_SERIAL_NO FROM " + loLdcommon.gcFirmnumber + "_DP.BSHBOLTRN  WHERE  TRANTYPE IN (112,113,114) ";
                    lcSqlcmd += "AND TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND Y_DT_TRANSACTION_DATE = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND CM_CODE = :CMCODE ";
                    lcSqlcmd += "AND NVL(REFERED_SERIAL_NO,0) >0 ";
                    lcSqlcmd += ")B ";
                    lcSqlcmd += "WHERE A.TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.Y_DT_TRANSACTION_DATE   = TO_DATE('" + tdTransactiondate.ToString("yyyy-MM-dd") + "', 'YYYY-MM-DD') ";
                    lcSqlcmd += "AND A.CONTRACT_NO  = B.REFERED_SERIAL_NO ";
                    lcSqlcmd += "GROUP BY BRANCH_CODE,INSTRUMENT_CODE,PRODUCT_CODE,CATEGORY, 0, -5,'NA',CM_CODE,NVL(BEN_CODE,' ') ";
                }
                // Wrapping the union lets the branch filters test the BRANCH_CODE output column of
                // every block at once. "1 = 1" lets each filter begin with " AND", and it stands
                // alone when both filters are empty.
                lcSqlcmd = "SELECT * FROM (" + lcSqlcmd + ") WHERE 1 = 1" + lcBranch + lcSubbranchcode;
                // The adapter is stored on loLdcommon rather than in a local variable. The finally
                // block disposes it and clears it on every path.
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlcmd, loLdcommon.gcConn);
                if (tnIntradayshortage != 0)
                {
                    // Only the intraday text contains :CMCODE, so the parameter is added only
                    // then. BindByName makes ODP.NET match the one named parameter to all of its
                    // occurrences instead of binding by position.
                    loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                    // A null CM code is sent as DBNull. "CM_CODE = NULL" matches nothing, so the
                    // CM-filtered blocks then return no rows, while the unfiltered blocks still
                    // do.
                    loLdcommon.moDataadapter.SelectCommand.Parameters.Add("CMCODE", OracleDbType.Varchar2).Value = (object)tcCmccode ?? DBNull.Value;
                }
                // Fill uses the connection that was checked as open earlier. Any Oracle error here
                // goes to the catch block with the full SQL text in lcSqlcmd.
                loLdcommon.moDataadapter.Fill(loDatatable);
                // An empty result is reported as null, not as an empty table. Callers test for
                // null and read gcErrormessage to learn which case occurred.
                if (loDatatable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "No More Records To Process To Shortages Enquiry.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    // The empty table is disposed here because nothing else holds it.
                    loDatatable?.Dispose();
                    loDatatable = null;
                    lcSqlcmd = null;
                    return null;
                }
                // On success the message carries the row count. Example: 42 rows produce "... Are
                // : 42".
                loLdcommon.gcErrormessage = "Records Successfully Processed. Total Records Available In This Enquiry Are : " + loDatatable.Rows.Count.ToString();
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                lcSqlcmd = null;
                // The returned table is owned by the caller. Only the adapter and the connection
                // are disposed in the finally block.
                return loDatatable;
            }
            catch (Exception ex)
            {
                // Every failure, including the Substring error for an empty branch id, closes the
                // connection and ends with null and a message.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                string lcLinenumber = String.Empty;
                if (Regex.IsMatch(ex.StackTrace, "([0-9][0-9][0-9])"))
                {
                    if (Regex.Match(ex.StackTrace, "([0-9][0-9][0-9])").Index > 0)
                    {
                        lcLinenumber = ex.StackTrace.Substring(ex.StackTrace.IndexOf("line", 0) + 5);
                    }
                }
                loLdcommon.gcErrormessage = "Error trace = " + ex.Message + Environment.NewLine + "Error occured in " + MethodBase.GetCurrentMethod().Name + " at line no " + lcLinenumber;
                // The message, the stack trace and the SQL built so far are passed to the shared
                // error log under this method's name, with "DB" as the category.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, "", "DB", lcSqlcmd);
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }
            finally
            {
                // Runs on every exit, whether normal, early return or exception. Because gcConn is
                // disposed and set to null here, the caller must assign and open a new connection
                // on loLdcommon before the next call.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
