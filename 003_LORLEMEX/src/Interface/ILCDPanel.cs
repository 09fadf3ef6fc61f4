/*
 * Declares a disposable display that is opened on a serial port chosen by the PORTS and BAUDRATES
 * enums.
 */
using System;

namespace AppManager.Interface
{
    public interface ILCDPanel:IDisposable 
    {
        void ShowDisplay(byte[] data);
        void ShowDisplay(string data);
        void ClearDisplay();
        void OpenPort(PORTS _com, BAUDRATES _baudrates);
    }
}
