/*
 * Describes a filterable device entry with untyped id, parent id and name, plus an int Selected
 * value.
 */
using System.Windows.Forms;
using AppManager.Controls.Utils;

namespace AppManager.Controls
{
	public interface IFilterDevice
	{
        object DeviceId { get; set; }
        object ParentDeviceId { get; set; }
        object DeviceName { get; set; }
        int Selected { get; set; }        
    }
}
