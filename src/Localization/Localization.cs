namespace commonsegregaton
{
    /// <summary>
    /// The string table under the name some jobs call it by.
    /// </summary>
    public static class Localization
    {
        public static string GetStringRT(int tnId)
        {
            return StringTable.Get(tnId);
        }
    }
}
