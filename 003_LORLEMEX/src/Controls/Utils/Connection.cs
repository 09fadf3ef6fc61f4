using System.Data.SqlClient;

namespace AppManager.Controls.Utils
{
    /// <summary>
    /// AUTHENTICATION Mode of SQL 
    /// </summary>
    public enum AUTHENTICATION
    {
        /// <summary>
        /// Values are fixed at 0 and 1, so stored numbers keep their meaning.
        /// </summary>
        Windows_AuthenticationMode=0,
        SQLServer_And_AuthenticationMode=1
    }    
}
