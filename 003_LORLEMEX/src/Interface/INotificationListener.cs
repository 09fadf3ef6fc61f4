/*
 * Receives notifications that carry a bus name and an untyped payload.
 */
using System;

namespace AppManager.Interface
{
    public interface INotificationListener
    {
        void Notify(String busName, Object data);
    }
}
