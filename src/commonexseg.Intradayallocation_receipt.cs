/*
 * Reads intraday allocation receipts from an Oracle database into a DataTable, using a shared
 * context object that supplies the open connection, the firm, the branch and filter settings, and
 * the error-message field. Every piece of command text, format string and message comes from
 * Localization.GetStringRT by numeric key. The method first checks the connection and the process
 * bitness. It then builds optional branch and dealer filter fragments and runs a short query into
 * a scratch table. After that it assembles and runs a long query whose result is returned. The
 * context's data adapter and connection are disposed and set to null on every exit, so each call
 * uses up the connection it was given.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using System.Text.RegularExpressions;
using BLL;
using Ldcommon;

namespace commonsegregaton
{
   public partial class commonexseg:BllDisposable
    {

       /// <summary>
       /// Returns the filled receipts table on success, or null when the connection is not open,
       /// the process is 32-bit on a 64-bit OS, or any exception occurs; in every null case
       /// loLdcommon.gcErrormessage holds the reason. tdStartdate, tdEpidate, tnIgnoreRemissier and
       /// tnIncludemarginaccount are written straight into the command text, the dates through
       /// format strings and the integers as decimal text.
       /// </summary>
       public DataTable Intradayallocation_receipt(DateTime tdStartdate, ldclasslibrary loLdcommon, int tnIgnoreRemissier, int tnIncludemarginaccount, DateTime tdEpidate)
       {
            // Declared outside the try so the catch block can pass whatever command text had been
            // built so far to the error log; it is still empty if the failure happens before the
            // first query is assembled.
            string strsql = string.Empty;

            // The finally block runs after each return inside this try, including the two early
            // null returns. So the adapter and connection on loLdcommon are always disposed and
            // nulled when the method ends.
            try
            {
                // Precondition: the caller must hand over an already opened connection. Nothing
                // here opens it, and a closed one ends the call with message key 1 and a null
                // result.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = Localization.GetStringRT(1);
                    return null;
                }
                #region bit64 connection
                // On a 32-bit OS this whole check is skipped; only a 32-bit process running on a
                // 64-bit OS is refused, with message key 153.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = Localization.GetStringRT(153);

                        // Closed here before returning, then disposed and nulled by the finally
                        // block as on every other path.
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }

                        return null;
                    }
                }
                #endregion
                // Both fragments stay empty unless the branch conditions below are met. They are
                // appended directly after the firm-number clause of the main query, so an empty
                // value adds no filter at all.
                string lcBranchcodes = string.Empty;
                string lcBranchdealers = "";

                    // Only the first character of gcBranchid is compared. An empty string makes
                    // Substring throw ArgumentOutOfRangeException, and a null makes it throw
                    // NullReferenceException; either way the catch block turns it into a null
                    // result with a logged message.
                    if (loLdcommon.gcBranchid.Substring(0, 1) == Localization.GetStringRT(406))
                    {
                        // When gcBranchid equals piece 409 exactly, no branch or dealer filter is
                        // built, even though its first character matched.
                        if (loLdcommon.gcBranchid != Localization.GetStringRT(409))
                        {
                            // gnSubho equal to 1 builds a list from the gaSubbranchho array and
                            // may add a dealer list. Any other value falls through to the
                            // single-branch fragment built from gcBranchcode.
                            if (loLdcommon.gnSubho == 1)
                            {
                                // The fragment opens with piece 420, and each element is wrapped
                                // between pieces 433 and 466.
                                lcBranchcodes = Localization.GetStringRT(420);
                                // The loop walks the array from the start and stops at the first
                                // blank element, so entries after a blank one are never included.
                                for (int i = 0; i <= loLdcommon.gaSubbranchho.Length - 1; i++)
                                {
                                    lcBranchcodes = lcBranchcodes + Localization.GetStringRT(433) + loLdcommon.gaSubbranchho[i] + Localization.GetStringRT(466);

                                    // After each element the code looks one slot ahead. A
                                    // non-blank next element adds separator 471, and a blank one
                                    // adds closing piece 480 and stops. Example with {"A","B",""}:
                                    // 420 433 A 466 471 433 B 466 480. With {"A","B"} nothing
                                    // follows B because there is no next slot, so 480 is not
                                    // appended. With an empty array only 420 remains.
                                    if (i + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                    {
                                        if (loLdcommon.gaSubbranchho[i + 1].Trim() != string.Empty)
                                        {
                                            lcBranchcodes = lcBranchcodes + Localization.GetStringRT(471);
                                        }
                                        else
                                        {
                                            lcBranchcodes = lcBranchcodes + Localization.GetStringRT(480);
                                            break;
                                        }
                                    }
                                }
                                // The block is entered when any one of the seven filter flags
                                // equals 1. The single | operator evaluates all seven comparisons,
                                // which has no side effects here.
                                if (loLdcommon.gnFamilyfilter == 1 | loLdcommon.gnSubFamilyfilter == 1 | loLdcommon.gnDealerfilter == 1 | loLdcommon.gnTeamleaderfilter == 1 | loLdcommon.gnIntroducerfilter == 1 | loLdcommon.gnRelationshipfilter == 1 | loLdcommon.gnCurDealerfilter == 1)
                                {
                                    // Same layout as the branch list: opening piece 420, each code
                                    // wrapped in a flag-specific prefix and 466, then separators
                                    // chosen by looking ahead.
                                    lcBranchdealers += Localization.GetStringRT(420);
                                    // Iterates gaSubbranchcode, not gaSubbranchho. The look-ahead
                                    // rules at the end of each pass match the branch loop: a blank
                                    // next element adds 480 and ends the list.
                                    for (int i = 0; i <= loLdcommon.gaSubbranchcode.Length - 1; i++)
                                    {
                                        // Only one prefix is used per element, chosen by the first
                                        // flag equal to 1 in this order: Family, SubFamily,
                                        // Dealer, CurDealer, Teamleader, Introducer. The final
                                        // else can only be reached when gnRelationshipfilter is
                                        // the flag that opened the block. Since every element
                                        // tests the same flags, all elements get the same prefix.
                                        if (loLdcommon.gnFamilyfilter == 1)
                                            lcBranchdealers = lcBranchdealers + Localization.GetStringRT(483) + loLdcommon.gaSubbranchcode[i] + Localization.GetStringRT(466);
                                        else if (loLdcommon.gnSubFamilyfilter == 1)
                                            lcBranchdealers = lcBranchdealers + Localization.GetStringRT(516) + loLdcommon.gaSubbranchcode[i] + Localization.GetStringRT(466);
                                        else if (loLdcommon.gnDealerfilter == 1)
                                            lcBranchdealers = lcBranchdealers + Localization.GetStringRT(555) + loLdcommon.gaSubbranchcode[i] + Localization.GetStringRT(466);
                                        else if (loLdcommon.gnCurDealerfilter == 1)
                                            lcBranchdealers = lcBranchdealers + Localization.GetStringRT(596) + loLdcommon.gaSubbranchcode[i] + Localization.GetStringRT(466);
                                        else
                                            if (loLdcommon.gnTeamleaderfilter == 1)
                                                lcBranchdealers = lcBranchdealers + Localization.GetStringRT(645) + loLdcommon.gaSubbranchcode[i] + Localization.GetStringRT(466);
                                            else
                                                if (loLdcommon.gnIntroducerfilter == 1)
                                                    lcBranchdealers = lcBranchdealers + Localization.GetStringRT(688) + loLdcommon.gaSubbranchcode[i] + Localization.GetStringRT(466);
                                                else
                                                    lcBranchdealers = lcBranchdealers + Localization.GetStringRT(739) + loLdcommon.gaSubbranchcode[i] + Localization.GetStringRT(466);

                                        // Same look-ahead as the branch list. For {"X",""} the
                                        // result is 420, prefix, X, 466, 480; for {"X"} the
                                        // closing 480 is never added.
                                        if (i + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                        {
                                            if (loLdcommon.gaSubbranchcode[i + 1].Trim() != string.Empty)
                                            {
                                                lcBranchdealers = lcBranchdealers + Localization.GetStringRT(471);
                                            }
                                            else
                                            {
                                                lcBranchdealers = lcBranchdealers + Localization.GetStringRT(480);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Used when gnSubho is not 1: a single branch code from
                                // gcBranchcode, wrapped in pieces 794 and 466. No dealer fragment
                                // is built on this path.
                                lcBranchcodes = Localization.GetStringRT(794) + loLdcommon.gcBranchcode + Localization.GetStringRT(466);
                            }
                        }
                    }

                // A short query of three pieces fills dtClients. The table is released again
                // before the method returns, and only dtReceipts goes back to the caller.
                DataTable dtClients = new DataTable();
                strsql = Localization.GetStringRT(960);
                strsql += Localization.GetStringRT(1017);
                strsql += Localization.GetStringRT(1032);
                // The adapter is stored on the shared context so the finally block can dispose it.
                // It is replaced by the second adapter further down. Because the connection is
                // already open, Fill leaves it open afterwards, and the second query relies on
                // that.
                loLdcommon.moDataadapter = new OracleDataAdapter(strsql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(dtClients);
                
                // The main command text is built by appending pieces in a fixed order into one
                // string. Inserting, removing or reordering any piece changes the command the
                // database receives, so edits must keep neighbouring pieces consistent.
                DataTable dtReceipts = new DataTable();
                strsql = string.Empty;
                // Resetting strsql to empty just above means the text from the first query does
                // not leak into this one.
                strsql += Localization.GetStringRT(461134);
                strsql += Localization.GetStringRT(434735);
                strsql += Localization.GetStringRT(1698);
                strsql += Localization.GetStringRT(434836);
                strsql += Localization.GetStringRT(434959);
                strsql += Localization.GetStringRT(534551);
                strsql += Localization.GetStringRT(435097);
                strsql += Localization.GetStringRT(434959);
                strsql += Localization.GetStringRT(534602);
                strsql += Localization.GetStringRT(435097);
                strsql += Localization.GetStringRT(435220);
                strsql += Localization.GetStringRT(534653);
                strsql += Localization.GetStringRT(435097);
                strsql += Localization.GetStringRT(435380);
                strsql += Localization.GetStringRT(534704);
                strsql += Localization.GetStringRT(62148);
                strsql += Localization.GetStringRT(534755);
                strsql += Localization.GetStringRT(62197);
                strsql += Localization.GetStringRT(435522);
                strsql += Localization.GetStringRT(435656);
                strsql += Localization.GetStringRT(435790);
                strsql += Localization.GetStringRT(435926);
                strsql += Localization.GetStringRT(436080);
                strsql += Localization.GetStringRT(63216);
                strsql += Localization.GetStringRT(436203);
                strsql += Localization.GetStringRT(258155);
                strsql += Localization.GetStringRT(88581);
                strsql += Localization.GetStringRT(534806);
                strsql += Localization.GetStringRT(534901);
                // First point where runtime values enter. The firm number is wrapped between
                // pieces 436351 and 466, followed at once by the branch and dealer fragments,
                // which must supply their own joining text because nothing is placed between them.
                strsql = strsql + Localization.GetStringRT(436351) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466) + lcBranchcodes + lcBranchdealers;
                // This uses the string field gcFinancialyear, wrapped in 436354-style quoting
                // pieces, while the numeric gnFinancialyear is appended later without any
                // wrapping.
                strsql = strsql + Localization.GetStringRT(436454) + loLdcommon.gcFinancialyear + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(461193);
                strsql += Localization.GetStringRT(88864);
                strsql += Localization.GetStringRT(88915);
                strsql += Localization.GetStringRT(89045);
                strsql += Localization.GetStringRT(535008);
                strsql += Localization.GetStringRT(89250);
                strsql += Localization.GetStringRT(89045);
                strsql += Localization.GetStringRT(535065);
                strsql += Localization.GetStringRT(89250);
                strsql += Localization.GetStringRT(89441);
                strsql += Localization.GetStringRT(535122);
                strsql += Localization.GetStringRT(89250);
                strsql += Localization.GetStringRT(89668);
                strsql += Localization.GetStringRT(535179);
                strsql += Localization.GetStringRT(89877);
                strsql += Localization.GetStringRT(535236);
                strsql += Localization.GetStringRT(252262);
                strsql += Localization.GetStringRT(17824);
                strsql += Localization.GetStringRT(100062);
                strsql += Localization.GetStringRT(18011);
                // This firm-number clause and the two segments after it reappear further down with
                // the same piece keys, so the two places build identical clause text.
                strsql = strsql + Localization.GetStringRT(18076) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(18133);
                // tnIgnoreRemissier is written as plain decimal text: 0 becomes "0" and 1 becomes
                // "1". It sits between pieces 18208 and 17495, and the method itself does not
                // check its range.
                strsql = strsql + Localization.GetStringRT(18208) + tnIgnoreRemissier.ToString() + Localization.GetStringRT(17495);
                strsql += Localization.GetStringRT(18245);
                strsql += Localization.GetStringRT(523581);
                strsql += Localization.GetStringRT(23950);
                strsql += Localization.GetStringRT(299185);
                strsql += Localization.GetStringRT(86968);
                strsql += Localization.GetStringRT(87001);
                strsql += Localization.GetStringRT(87112);
                strsql += Localization.GetStringRT(535293);
                strsql += Localization.GetStringRT(87280);
                strsql += Localization.GetStringRT(87112);
                strsql += Localization.GetStringRT(535332);
                strsql += Localization.GetStringRT(87280);
                strsql += Localization.GetStringRT(87434);
                strsql += Localization.GetStringRT(535371);
                strsql += Localization.GetStringRT(87280);
                strsql += Localization.GetStringRT(87625);
                strsql += Localization.GetStringRT(535410);
                strsql += Localization.GetStringRT(87798);
                strsql += Localization.GetStringRT(535371);
                strsql += Localization.GetStringRT(87835);
                strsql += Localization.GetStringRT(523624);
                strsql += Localization.GetStringRT(523729);
                strsql += Localization.GetStringRT(523770);
                strsql += Localization.GetStringRT(523889);
                strsql += Localization.GetStringRT(524023);
                strsql += Localization.GetStringRT(524148);
                strsql += Localization.GetStringRT(524286);
                strsql += Localization.GetStringRT(524405);
                strsql += Localization.GetStringRT(524539);
                strsql += Localization.GetStringRT(524677);
                strsql += Localization.GetStringRT(524286);
                strsql += Localization.GetStringRT(524815);
                strsql += Localization.GetStringRT(524971);
                strsql += Localization.GetStringRT(525113);
                strsql += Localization.GetStringRT(524286);
                strsql += Localization.GetStringRT(525255);
                strsql += Localization.GetStringRT(524539);
                strsql += Localization.GetStringRT(524677);
                strsql += Localization.GetStringRT(525393);
                strsql += Localization.GetStringRT(87967);
                strsql += Localization.GetStringRT(525454);
                strsql += Localization.GetStringRT(525521);
                // Firm number again, wrapped between piece 88506 and closing piece 466.
                strsql = strsql + Localization.GetStringRT(88506) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(88581);
                strsql += Localization.GetStringRT(534806);
                strsql += Localization.GetStringRT(534901);
                strsql += Localization.GetStringRT(88783);
                strsql += Localization.GetStringRT(88864);
                strsql += Localization.GetStringRT(88915);
                strsql += Localization.GetStringRT(89045);
                strsql += Localization.GetStringRT(535008);
                strsql += Localization.GetStringRT(89250);
                strsql += Localization.GetStringRT(89045);
                strsql += Localization.GetStringRT(535065);
                strsql += Localization.GetStringRT(89250);
                strsql += Localization.GetStringRT(89441);
                strsql += Localization.GetStringRT(535122);
                strsql += Localization.GetStringRT(89250);
                strsql += Localization.GetStringRT(89668);
                strsql += Localization.GetStringRT(535179);
                strsql += Localization.GetStringRT(89877);
                strsql += Localization.GetStringRT(535122);
                strsql += Localization.GetStringRT(89932);
                strsql += Localization.GetStringRT(525655);
                strsql += Localization.GetStringRT(525746);
                strsql += Localization.GetStringRT(90129);
                strsql += Localization.GetStringRT(90238);
                strsql += Localization.GetStringRT(525799);
                strsql += Localization.GetStringRT(525914);
                strsql += Localization.GetStringRT(90442);
                strsql += Localization.GetStringRT(90551);
                strsql += Localization.GetStringRT(526041);
                strsql += Localization.GetStringRT(526168);
                strsql += Localization.GetStringRT(90442);
                strsql += Localization.GetStringRT(90751);
                strsql += Localization.GetStringRT(526295);
                strsql += Localization.GetStringRT(526427);
                strsql += Localization.GetStringRT(90442);
                strsql += Localization.GetStringRT(90934);
                strsql += Localization.GetStringRT(526041);
                strsql += Localization.GetStringRT(526168);
                strsql += Localization.GetStringRT(528347);
                strsql += Localization.GetStringRT(535449);
                strsql += Localization.GetStringRT(535496);
                strsql += Localization.GetStringRT(535571);
                strsql += Localization.GetStringRT(535680);
                strsql += Localization.GetStringRT(15804);
                strsql += Localization.GetStringRT(535838);
                strsql += Localization.GetStringRT(15972);
                strsql += Localization.GetStringRT(16095);
                strsql += Localization.GetStringRT(16210);
                strsql += Localization.GetStringRT(16695);
                strsql += Localization.GetStringRT(16825);
                strsql += Localization.GetStringRT(16971);
                // Firm number wrapped between piece 17117 and 466, as in the other firm clauses.
                strsql = strsql + Localization.GetStringRT(17117) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(17196);
                strsql += Localization.GetStringRT(17293);
                // gnFinancialyear.ToString() gives plain digits with no closing piece, so the
                // piece appended next follows the digits directly.
                strsql = strsql + Localization.GetStringRT(535931) + loLdcommon.gnFinancialyear.ToString();
                // tdStartdate is written twice in a row with two different format strings (keys
                // 6507 and 17717), each framed by its own pieces. Any culture-dependent parts of
                // those formats follow the current thread culture.
                strsql = strsql + Localization.GetStringRT(17498) + tdStartdate.ToString(Localization.GetStringRT(6507)) + Localization.GetStringRT(6528);
                // Second rendering of the same start date, using format key 17717 and closing
                // piece 17734.
                strsql = strsql + Localization.GetStringRT(17587) + tdStartdate.ToString(Localization.GetStringRT(17717)) + Localization.GetStringRT(17734);
                strsql += Localization.GetStringRT(17739);
                strsql += Localization.GetStringRT(17824);
                strsql += Localization.GetStringRT(100062);
                strsql += Localization.GetStringRT(18011);
                // The repeated firm clause mentioned earlier; its neighbours match the earlier
                // segment key for key.
                strsql = strsql + Localization.GetStringRT(18076) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(18133);
                // tnIgnoreRemissier inserted a second time, in the same form as before.
                strsql = strsql + Localization.GetStringRT(18208) + tnIgnoreRemissier.ToString() + Localization.GetStringRT(17495);
                strsql += Localization.GetStringRT(18245);
                strsql += Localization.GetStringRT(200031);
                strsql += Localization.GetStringRT(247058);
                strsql += Localization.GetStringRT(200092);
                strsql += Localization.GetStringRT(65377);
                // Firm number wrapped between piece 18695 and 466.
                strsql = strsql + Localization.GetStringRT(18695) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(536016);
                // The only place tdEpidate is used. It is formatted with the same format key 6507
                // as the start date and closed with piece 536079.
                strsql = strsql + Localization.GetStringRT(393358) + tdEpidate.ToString(Localization.GetStringRT(6507)) + Localization.GetStringRT(536079);
                strsql += Localization.GetStringRT(536120);
                strsql += Localization.GetStringRT(491726);
                strsql += Localization.GetStringRT(536250);
                strsql += Localization.GetStringRT(536353);
                strsql += Localization.GetStringRT(536448);
                strsql += Localization.GetStringRT(198019);
                strsql += Localization.GetStringRT(536620);
                strsql += Localization.GetStringRT(536683);
                strsql += Localization.GetStringRT(536786);
                strsql += Localization.GetStringRT(536885);
                strsql += Localization.GetStringRT(536980);
                // Start date again, formatted with key 6507 and closed with 536079.
                strsql = strsql + Localization.GetStringRT(200181) + tdStartdate.ToString(Localization.GetStringRT(6507)) + Localization.GetStringRT(536079);
                strsql += Localization.GetStringRT(537073);
                strsql += Localization.GetStringRT(537198);
                strsql += Localization.GetStringRT(537261);
                strsql += Localization.GetStringRT(198716);
                // Firm number wrapped between piece 537370 and 466.
                strsql = strsql + Localization.GetStringRT(537370) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(537439);
                strsql += Localization.GetStringRT(537583);
                strsql += Localization.GetStringRT(247058);
                strsql += Localization.GetStringRT(537620);
                strsql += Localization.GetStringRT(86968);
                strsql += Localization.GetStringRT(537721);
                strsql += Localization.GetStringRT(537832);
                strsql += Localization.GetStringRT(87798);
                strsql += Localization.GetStringRT(537915);
                strsql += Localization.GetStringRT(537938);
                strsql += Localization.GetStringRT(537997);
                strsql += Localization.GetStringRT(538076);
                strsql += Localization.GetStringRT(37240);
                strsql += Localization.GetStringRT(538167);
                strsql += Localization.GetStringRT(37473);
                strsql += Localization.GetStringRT(538266);
                strsql += Localization.GetStringRT(538389);
                strsql += Localization.GetStringRT(37997);
                strsql += Localization.GetStringRT(15461);
                strsql += Localization.GetStringRT(38129);
                strsql += Localization.GetStringRT(538510);
                strsql += Localization.GetStringRT(538658);
                strsql += Localization.GetStringRT(538737);
                strsql += Localization.GetStringRT(538877);
                strsql += Localization.GetStringRT(539029);
                strsql += Localization.GetStringRT(539175);
                strsql += Localization.GetStringRT(539309);
                strsql += Localization.GetStringRT(539461);
                // Start date formatted with key 17717 and closed with piece 104968.
                strsql = strsql + Localization.GetStringRT(539661) + tdStartdate.ToString(Localization.GetStringRT(17717)) + Localization.GetStringRT(104968);
                strsql += Localization.GetStringRT(539776);
                strsql += Localization.GetStringRT(539916);
                strsql += Localization.GetStringRT(15461);
                strsql += Localization.GetStringRT(539999);
                strsql += Localization.GetStringRT(540080);
                strsql += Localization.GetStringRT(540244);
                strsql += Localization.GetStringRT(540361);
                strsql += Localization.GetStringRT(37473);
                // Start date formatted with key 6507 and closed with piece 540573.
                strsql = strsql + Localization.GetStringRT(540458) + tdStartdate.ToString(Localization.GetStringRT(6507)) + Localization.GetStringRT(540573);
                strsql += Localization.GetStringRT(540616);
                // Start date formatted with key 17717 and closed with piece 540840.
                strsql = strsql + Localization.GetStringRT(540743) + tdStartdate.ToString(Localization.GetStringRT(17717)) + Localization.GetStringRT(540840);
                strsql += Localization.GetStringRT(540855);
                strsql += Localization.GetStringRT(540989);
                strsql += Localization.GetStringRT(45334);
                strsql += Localization.GetStringRT(541175);
                strsql += Localization.GetStringRT(15461);
                strsql += Localization.GetStringRT(38129);
                strsql += Localization.GetStringRT(541240);
                strsql += Localization.GetStringRT(541325);
                strsql += Localization.GetStringRT(47283);
                strsql += Localization.GetStringRT(325464);
                strsql += Localization.GetStringRT(47439);
                strsql += Localization.GetStringRT(47564);
                strsql += Localization.GetStringRT(48033);
                strsql += Localization.GetStringRT(48104);
                strsql += Localization.GetStringRT(48219);
                strsql += Localization.GetStringRT(320855);
                strsql += Localization.GetStringRT(31926);
                strsql += Localization.GetStringRT(16350);
                strsql += Localization.GetStringRT(34857);
                strsql += Localization.GetStringRT(34978);
                strsql += Localization.GetStringRT(541448);
                strsql += Localization.GetStringRT(541586);
                strsql += Localization.GetStringRT(541716);
                strsql += Localization.GetStringRT(541841);
                // The only place tnIncludemarginaccount is used, written as decimal text between
                // pieces 541983 and 499505.
                strsql = strsql + Localization.GetStringRT(541983) + tnIncludemarginaccount.ToString() + Localization.GetStringRT(499505);
                // Start date formatted with key 6507 and closed with 536079.
                strsql = strsql + Localization.GetStringRT(542119) + tdStartdate.ToString(Localization.GetStringRT(6507)) + Localization.GetStringRT(536079);
                // Unlike the earlier use, gnFinancialyear is framed here by pieces 32229 and
                // 17495.
                strsql = strsql + Localization.GetStringRT(32229) + loLdcommon.gnFinancialyear.ToString() + Localization.GetStringRT(17495);
                strsql += Localization.GetStringRT(49622);
                strsql += Localization.GetStringRT(49727);
                strsql += Localization.GetStringRT(49854);
                strsql += Localization.GetStringRT(49943);
                strsql += Localization.GetStringRT(50062);
                strsql += Localization.GetStringRT(50198);
                strsql += Localization.GetStringRT(16695);
                strsql += Localization.GetStringRT(50307);
                strsql += Localization.GetStringRT(50449);
                strsql += Localization.GetStringRT(326654);
                strsql += Localization.GetStringRT(326743);
                strsql += Localization.GetStringRT(326856);
                strsql += Localization.GetStringRT(326959);
                strsql += Localization.GetStringRT(51092);
                strsql += Localization.GetStringRT(51171);
                strsql += Localization.GetStringRT(211301);
                strsql += Localization.GetStringRT(542202);
                // Firm number wrapped between piece 51294 and 466.
                strsql = strsql + Localization.GetStringRT(51294) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(51365);
                strsql += Localization.GetStringRT(17293);
                strsql += Localization.GetStringRT(542311);
                strsql += Localization.GetStringRT(542384);
                strsql += Localization.GetStringRT(542445);
                strsql += Localization.GetStringRT(542538);
                strsql += Localization.GetStringRT(542629);
                strsql += Localization.GetStringRT(15461);
                strsql += Localization.GetStringRT(542664);
                strsql += Localization.GetStringRT(437162);
                strsql += Localization.GetStringRT(437223);
                strsql += Localization.GetStringRT(437286);
                strsql += Localization.GetStringRT(437371);
                strsql += Localization.GetStringRT(454627);
                strsql += Localization.GetStringRT(437531);
                // Firm number wrapped between piece 437622 and 466. The same frame, followed by
                // the same three pieces, appears again a little further down.
                strsql = strsql + Localization.GetStringRT(437622) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(454722);
                strsql += Localization.GetStringRT(454791);
                strsql += Localization.GetStringRT(454959);
                strsql += Localization.GetStringRT(455133);
                strsql += Localization.GetStringRT(438139);
                strsql += Localization.GetStringRT(437223);
                strsql += Localization.GetStringRT(437286);
                strsql += Localization.GetStringRT(437371);
                strsql += Localization.GetStringRT(455263);
                strsql += Localization.GetStringRT(438259);
                strsql += Localization.GetStringRT(437531);
                strsql += Localization.GetStringRT(455324);
                strsql += Localization.GetStringRT(455403);
                strsql += Localization.GetStringRT(455494);
                strsql += Localization.GetStringRT(455581);
                strsql += Localization.GetStringRT(455680);
                // Second use of the 437622 firm frame, followed by the same pieces 454722, 454791
                // and 454959 as the first.
                strsql = strsql + Localization.GetStringRT(437622) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(454722);
                strsql += Localization.GetStringRT(454791);
                strsql += Localization.GetStringRT(454959);
                strsql += Localization.GetStringRT(542781);
                strsql += Localization.GetStringRT(542937);
                strsql += Localization.GetStringRT(538167);
                strsql += Localization.GetStringRT(542990);
                strsql += Localization.GetStringRT(543124);
                strsql += Localization.GetStringRT(66450);
                strsql += Localization.GetStringRT(543209);
                strsql += Localization.GetStringRT(543359);
                strsql += Localization.GetStringRT(543507);
                strsql += Localization.GetStringRT(543582);
                strsql += Localization.GetStringRT(543742);
                strsql += Localization.GetStringRT(543898);
                // Firm number wrapped between piece 544066 and 466.
                strsql = strsql + Localization.GetStringRT(544066) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(544175);
                strsql += Localization.GetStringRT(544341);
                strsql += Localization.GetStringRT(544499);
                strsql += Localization.GetStringRT(544612);
                strsql += Localization.GetStringRT(544778);
                strsql += Localization.GetStringRT(544861);
                strsql += Localization.GetStringRT(545031);
                strsql += Localization.GetStringRT(545116);
                strsql += Localization.GetStringRT(545163);
                strsql += Localization.GetStringRT(336852);
                // Last use of tdStartdate, formatted with key 6507 and closed with piece 545238.
                strsql = strsql + Localization.GetStringRT(278094) + tdStartdate.ToString(Localization.GetStringRT(6507)) + Localization.GetStringRT(545238);
                strsql += Localization.GetStringRT(545323);
                strsql += Localization.GetStringRT(545402);
                strsql += Localization.GetStringRT(278242);
                strsql += Localization.GetStringRT(278343);
                strsql += Localization.GetStringRT(439531);
                strsql += Localization.GetStringRT(439622);
                strsql += Localization.GetStringRT(456184);
                strsql += Localization.GetStringRT(279862);
                strsql += Localization.GetStringRT(456291);
                strsql += Localization.GetStringRT(545479);
                strsql += Localization.GetStringRT(456386);
                strsql += Localization.GetStringRT(545544);
                strsql += Localization.GetStringRT(545678);
                strsql += Localization.GetStringRT(545775);
                strsql += Localization.GetStringRT(545884);
                strsql += Localization.GetStringRT(546009);
                strsql += Localization.GetStringRT(546122);
                strsql += Localization.GetStringRT(546215);
                strsql += Localization.GetStringRT(546288);
                strsql += Localization.GetStringRT(546351);
                strsql += Localization.GetStringRT(546402);
                strsql += Localization.GetStringRT(546473);
                strsql += Localization.GetStringRT(546607);
                strsql += Localization.GetStringRT(546666);
                strsql += Localization.GetStringRT(293755);
                strsql += Localization.GetStringRT(546701);
                strsql += Localization.GetStringRT(546822);
                strsql += Localization.GetStringRT(546939);
                strsql += Localization.GetStringRT(447076);
                // Last runtime value: the firm number, wrapped between piece 447121 and 466,
                // before the closing pieces.
                strsql = strsql + Localization.GetStringRT(447121) + loLdcommon.gcFirmnumber + Localization.GetStringRT(466);
                strsql += Localization.GetStringRT(547056);
                strsql += Localization.GetStringRT(547167);
                strsql += Localization.GetStringRT(547323);

                // The new adapter replaces the reference to the first one on the context, so only
                // this adapter is disposed by the finally block.
                loLdcommon.moDataadapter = new OracleDataAdapter(strsql, loLdcommon.gcConn);
                // Any database error raised here, such as malformed command text or a failed
                // execution, is caught below and turned into a null result with a logged message.
                loLdcommon.moDataadapter.Fill(dtReceipts);

                // Overwritten with piece 485249 on success, so after a non-null return
                // gcErrormessage no longer holds text from an earlier call.
                loLdcommon.gcErrormessage = Localization.GetStringRT(485249);

                // The connection is closed before returning, and the finally block disposes it
                // afterwards.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // dtClients is released here because only dtReceipts is handed back to the caller.
                if (dtClients != null)
                {
                    dtClients.Dispose();
                }
                dtClients = null;
                strsql = null;

                // The caller becomes the owner of dtReceipts and is responsible for disposing it.
                return dtReceipts;

            }

            catch (Exception exc)
            {
                // Errorline stays 0 unless a line number can be pulled from the stack trace below.
                int Errorline = 0;
                // A line number is extracted only when pattern 485256 matches the stack trace at a
                // position greater than 0. A match at index 0, or no match at all, leaves
                // Errorline at 0.
                if (Regex.IsMatch(exc.StackTrace, Localization.GetStringRT(485256)))
                {
                    if (Regex.Match(exc.StackTrace, Localization.GetStringRT(485256)).Index > 0)
                    {
                        // The search begins 6 characters past the start of marker 485267 and takes
                        // the first run of digits. For example, if the marker is found at index
                        // 100, scanning starts at index 106. When no digits follow, Value is empty
                        // and TryParse leaves Errorline at 0; a run too large for int also yields
                        // 0.
                        int.TryParse(Regex.Match(exc.StackTrace.Substring(exc.StackTrace.IndexOf(Localization.GetStringRT(485267), 0) + 6), @"\d+").Value, out Errorline);
                    }
                }
                // The message is built as piece 485280, the exception text, a newline, piece
                // 485327, the name of this method, piece 485346 and the extracted line number, in
                // that order.
                loLdcommon.gcErrormessage = Localization.GetStringRT(485280) + exc.Message + System.Environment.NewLine +
                    Localization.GetStringRT(485327) + System.Reflection.MethodBase.GetCurrentMethod().Name + Localization.GetStringRT(485346) + Errorline.ToString();

                // The log call receives the stack trace, the composed message, the firm number,
                // the user id joined directly to the login IP address with no separator, and
                // strsql as it stood when the failure occurred, which may be partial.
                loLdcommon.WriteToErrorLog(Localization.GetStringRT(547424), exc.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, strsql);

                // The connection is closed if it is still open, whatever step failed, before null
                // is returned.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                // Every failure returns null, just as the guard checks do, so callers must read
                // gcErrormessage to learn the cause.
                return null;

            }

            finally
            {
                // The null-conditional is needed because an early return before the first adapter
                // is created leaves moDataadapter at whatever it held before, possibly null.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;

                // The connection is disposed and nulled on every exit, so the caller must assign
                // and open a new connection on loLdcommon.gcConn before calling this or any other
                // method that reads it.
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
