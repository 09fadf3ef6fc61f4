/*
 * Lets a plugin add or remove its Windows Forms control on the host.
 */
using System.Windows.Forms;

namespace AppManager.Interface
{
    public interface IHost
    {
        void AddPlugins(Control module);
        void RemovePlugins(Control module);

    }
}
