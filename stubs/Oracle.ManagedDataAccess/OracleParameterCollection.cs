// Stand-in for Oracle.ManagedDataAccess.Client.OracleParameterCollection (no Oracle server can be had here):
// the parameters of one command, in the order they were added.
using System.Collections.Generic;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleParameterCollection : List<OracleParameter>
    {
        public OracleParameter Add(string tcName, object toValue)
        {
            OracleParameter loParameter = new OracleParameter(tcName, toValue);
            base.Add(loParameter);
            return loParameter;
        }

        public OracleParameter Add(string tcName, OracleDbType tnType)
        {
            OracleParameter loParameter = new OracleParameter(tcName, tnType);
            base.Add(loParameter);
            return loParameter;
        }

        public new OracleParameter Add(OracleParameter toParameter)
        {
            base.Add(toParameter);
            return toParameter;
        }
    }
}
