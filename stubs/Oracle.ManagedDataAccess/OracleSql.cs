// Part of the Oracle client stand-in (no Oracle server can be had here): turns the Oracle SQL of one
// command into SQL that SQLite runs the same way. String literals are set aside first, so that only
// code is rewritten: an anonymous block BEGIN ...; END; becomes its statements, DELETE table WHERE
// gains its FROM, a constant in GROUP BY stays a constant (SQLite would read a bare integer as a column
// position), and :name placeholders are kept for binding by name or numbered for binding by position.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Oracle.ManagedDataAccess.Client
{
    internal class OracleSql
    {
        private static readonly Regex goClause = new Regex(@"\G(?<!\w)(HAVING|UNION|ORDER|INTERSECT|MINUS|EXCEPT)\b", RegexOptions.IgnoreCase);
        internal readonly string gcCode;
        internal readonly string gcSqlite;
        internal readonly List<string> gaPlaceholders = new List<string>();

        internal OracleSql(string tcSql, bool tlBindbyname)
        {
            List<string> laLiterals = new List<string>();
            string lcCode = Regex.Replace(tcSql, "'(?:[^']|'')*'", loMatch =>
            {
                laLiterals.Add(loMatch.Value);
                return "\u0001" + (laLiterals.Count - 1) + "\u0002";
            });
            lcCode = Regex.Replace(lcCode, @"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            lcCode = Regex.Replace(lcCode, @"(^|;)(\s*)DELETE\s+(?!FROM\b)", "$1$2DELETE FROM ", RegexOptions.IgnoreCase);
            lcCode = Groupconstants(lcCode);
            lcCode = Regex.Replace(lcCode, @"(?<![:\w]):([A-Za-z_][A-Za-z0-9_$#]*)", loMatch =>
            {
                gaPlaceholders.Add(loMatch.Groups[1].Value);
                return tlBindbyname ? loMatch.Value : ":p" + gaPlaceholders.Count;
            });
            gcCode = lcCode;
            gcSqlite = Regex.Replace(lcCode, "\u0001([0-9]+)\u0002", loMatch => laLiterals[int.Parse(loMatch.Groups[1].Value)]);
        }

        // Wraps each whole-number term of every GROUP BY list in a CAST, so SQLite groups by the value.
        private static string Groupconstants(string tcCode)
        {
            StringBuilder loResult = new StringBuilder();
            int lnDone = 0;
            foreach (Match loGroup in Regex.Matches(tcCode, @"\bGROUP\s+BY\b", RegexOptions.IgnoreCase))
            {
                int lnStart = loGroup.Index + loGroup.Length;
                loResult.Append(tcCode, lnDone, lnStart - lnDone);
                int lnDepth = 0;
                int lnTerm = lnStart;
                int i = lnStart;
                for (; i <= tcCode.Length; i++)
                {
                    bool llEnd = i == tcCode.Length || tcCode[i] == ';' || (tcCode[i] == ')' && lnDepth == 0)
                        || (lnDepth == 0 && goClause.Match(tcCode, i).Success);
                    if (llEnd || (tcCode[i] == ',' && lnDepth == 0))
                    {
                        string lcTerm = tcCode.Substring(lnTerm, i - lnTerm);
                        loResult.Append(Regex.IsMatch(lcTerm, @"^\s*[-+]?\s*[0-9]+\s*$") ? "CAST(" + lcTerm.Trim() + " AS INTEGER)" : lcTerm);
                        if (llEnd)
                        {
                            break;
                        }
                        loResult.Append(',');
                        lnTerm = i + 1;
                    }
                    else if (tcCode[i] == '(')
                    {
                        lnDepth++;
                    }
                    else if (tcCode[i] == ')')
                    {
                        lnDepth--;
                    }
                }
                lnDone = i;
            }
            loResult.Append(tcCode, lnDone, tcCode.Length - lnDone);
            return loResult.ToString();
        }
    }
}
