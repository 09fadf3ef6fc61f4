/*
 * Declares device-side operations for time tables and for the permission types, card types and
 * cancel-list entries attached to them. Each returns a bool status and takes a short timeout.
 */
using System;

namespace AppManager.AddIns
{
    public interface ITable
    {        
        /// <summary>
        /// Start and end are TimeSpan values, and DayOfWeek is a plain byte parameter, not the
        /// System.DayOfWeek enum.
        /// </summary>
        bool AddTable(byte TableNo, TimeSpan StartTime, TimeSpan EndTime, byte OrderId, byte PermissCount, byte DayOfWeek, bool Enabled, short timeOut);
        bool AddPermissionType(short PermissionTypeId, byte TableNo, short timeOut);
        bool AddCardType(int CardTypeId, byte TableNo, short timeOut);
        
        bool ClearCardType(short timeOut);
        bool ClearPermissionType(short timeOut);

        bool RemovePermissionType(short PermissionTypeId, short timeOut);
        bool RemoveCardType(int CardTypeId, short timeOut);

        bool GetCardTypeCount(ref int count, short timeout);
        bool GetPermissionTypeCount(ref int count, short timeout);

        bool AddCancelList(long cardNumber, short timeout);
        bool AddCancelList(string cardNumber, short timeout);

        /// <summary>
        /// The card number comes back through the ref parameter, as a string or a long.
        /// </summary>
        bool ReadCancelList(ref string cardNumber, short timeout);
        bool ReadCancelList(ref long cardNumber, short timeout);        

        bool RemoveCancelList(long cardNumber, short timeout);
        bool RemoveCancelList(string cardNumber, short timeout);

        bool GetCancelListCount(ref int count, short timeout);

        bool ClearCancelList(short timeOut);
        
    }
}
