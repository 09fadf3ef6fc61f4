/*
 * Extends IAction with hooks for each record command: an On hook and a matching OnEnd hook for
 * new, update, delete, open, load, initialize, first, previous, next, last and print. It also adds
 * calls for security info and device-list changes. An implementer must provide every IAction
 * member as well.
 */
using System;

namespace AppManager.Interface
{
    public interface IOperation:IAction
    {
        bool OnNewRecord(Object obj);        
        bool OnUpdateRecord(Object obj);
        bool OnDeleteRecord(Object obj);
        bool OnOpenRecord(Object obj);
        bool OnLoadRecord(Object obj);        
        bool OnInitializeRecord(Object obj);
        bool OnFirstRecord(Object obj);
        bool OnPreviousRecord(Object obj);
        bool OnNextRecord(Object obj);
        bool OnLastRecord(Object obj);

        /// <summary>
        /// Pairs with OnInitializeRecord, although this name drops the Record suffix.
        /// </summary>
        bool OnEndInitialize(Object obj);
        bool OnEndUpdateRecord(Object obj);
        bool OnEndNewRecord(Object obj);
        bool OnEndDeleteRecord(Object obj);
        bool OnEndNextRecord(Object obj);
        bool OnEndPreviousRecord(Object obj);
        bool OnEndLastRecord(Object obj);
        bool OnEndFirstRecord(Object obj);
        bool OnEndLoadRecord(Object obj);
        bool OnEndOpenRecord(Object obj);

        void SetSecurityInfo(Object obj);
        bool OnDeviceListChanged(Object obj);


        bool OnPrint(Object obj);
        bool OnEndPrint(Object obj);
        
    }    
}
