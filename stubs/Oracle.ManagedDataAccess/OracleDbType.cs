// Stand-in for Oracle.ManagedDataAccess.Client.OracleDbType (no Oracle server can be had here):
// the parameter types the library names.
namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Char,
        Date,
        Double,
        Varchar2
    }
}
