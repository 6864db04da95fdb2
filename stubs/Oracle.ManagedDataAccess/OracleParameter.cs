// Stand-in for Oracle.ManagedDataAccess.Client.OracleParameter (no Oracle server can be had here):
// a named value, or an array of values when the command binds arrays.
using System;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleParameter : IDisposable
    {
        internal string ParameterName;
        internal OracleDbType OracleDbType;
        public object Value;

        public OracleParameter(string tcName, OracleDbType tnType)
        {
            ParameterName = tcName;
            OracleDbType = tnType;
        }

        public OracleParameter(string tcName, object toValue)
        {
            ParameterName = tcName;
            Value = toValue;
        }

        public void Dispose()
        {
            Value = null;
        }
    }
}
