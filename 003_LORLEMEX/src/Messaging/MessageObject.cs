/*
 * Lists the commands and states used for device messages.
 */
using System;

namespace AppManager.Messaging
{
    [Serializable]
    public enum MessageCommand
    {
        /// <summary>
        /// Values are implicit and follow declaration order, from None = 0 to ReplyMessage = 26, so
        /// inserting a member renumbers every later one.
        /// </summary>
        None,
        ChangeSetting,
        AddCard,
        AddTable,
        AddBlackListCard,
        AddPermissionType,
        AddCardType,
        AddVisitorCard,
        RemoveVisitorCard,
        RemoveCard,
        RemoveTable,
        RemovePermissionType,
        RemoveBlackListCard,
        RemoveCardType,
        RemoveAllLog,
        ClearBlackList,
        ClearWhiteList,
        ClearMessageList,
        ClearSettingList,
        ClearCardTypeList,
        ClearCardList,
        ClearPermissionTypeList,
        Log,
        DevicesStatus,
        AllDeviceRole_ON,
        AllDeviceRole_OFF , 
        ReplyMessage
    }

    public enum MessageState
    {
        /// <summary>
        /// None is -1, so default(MessageState) is Passive (0), not None.
        /// </summary>
        None=-1, Passive = 0, Active = 1, Deleted = 2, DeviceForAdd = 3, Sucessfull=4, AddToDeviceError=5, Completedpart=6, DeviceForRemove=7, DeviceForRemoveError=8, FatalError = 9, Disconnected = 10, Connected = 11, Suspend = 12
    }
}
