/*
 * Declares the record commands a module accepts: create, update, delete, open, load, initialize,
 * record navigation, printing and report design. Each takes an untyped argument and returns a
 * bool.
 */
using System.Data.SqlClient;

namespace AppManager.Interface
{
    /// <summary>
    /// IAction is Interface for All Module
    /// </summary>
    public interface IAction
    {
        bool StartNewRecord(object obj);
        bool StartUpdateRecord(object obj);
        bool StartDeleteRecord(object obj);
        bool StartOpenRecord(object obj);
        bool StartLoadRecord(object obj);
        bool StartInitialize(object obj);
        bool StartFirstRecord(object obj);
        bool StartPreviousRecord(object obj);
        bool StartNextRecord(object obj);
        bool StartLastRecord(object obj);
        /// <summary>
        /// LoadPrintControl has a matching UnLoadPrintControl, which takes no argument.
        /// </summary>
        bool LoadPrintControl(object obj);
        bool UnLoadPrintControl();
        bool StartPrint(object obj);


        bool LoadDesigner(object obj);

    }
}
