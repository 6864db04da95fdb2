using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace commonsegregaton
{
    /// <summary>
    /// The texts the jobs take by number: messages, names, formats and SQL fragments. They ship in the
    /// embedded resource StringTable.txt, one "id TAB text" line each.
    /// </summary>
    public static class StringTable
    {
        private static readonly Dictionary<int, string> gaStrings = Load();

        public static string Get(int tnId)
        {
            return gaStrings[tnId];
        }

        private static Dictionary<int, string> Load()
        {
            Dictionary<int, string> laStrings = new Dictionary<int, string>();
            using Stream loStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("commonsegregaton.StringTable.txt");
            using StreamReader loReader = new StreamReader(loStream);
            string lcLine;
            while ((lcLine = loReader.ReadLine()) != null)
            {
                int lnTab = lcLine.IndexOf('\t');
                if (lnTab > 0)
                {
                    laStrings[int.Parse(lcLine.Substring(0, lnTab))] = lcLine.Substring(lnTab + 1);
                }
            }
            return laStrings;
        }
    }
}
