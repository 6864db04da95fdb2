/*
 * Declares a partial class, disposable through its base, that holds five public integer fields and
 * has an empty constructor.
 */
using BLL;
using Oracle.ManagedDataAccess.Client;
namespace commonsegregaton
{
    public partial class commonexseg: BllDisposable
    {
        public int gnNCLPercentage;
        public int gnICLPercentage;
        public int gnMCXPercentage;
        public int gnNCDXPercentage;
        public int gnCMFOPercentage;
        /// <summary>
        /// Nothing is initialized here, so each field starts at zero until assigned.
        /// </summary>
        public commonexseg()
        {

        }
        
        
        
        

    }
}
