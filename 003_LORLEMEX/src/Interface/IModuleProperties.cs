/*
 * Declares a module with a single settable read-only switch.
 */
using System.Windows.Forms;

namespace AppManager.Interface
{
    public interface IModuleProperties
    {        
        bool IsReadOnly { get; set; }
    }
}
