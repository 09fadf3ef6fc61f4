/*
 * Declares the current user's id and names, and a call that applies program-node security to a
 * plugin.
 */
using System;

namespace AppManager.Interface
{
    public interface ISystemUser
    {        
        Guid UserId();
        String User_Name();
        String User_LastName();
        // Program , Node , View Security
        void GetUserProgramNodeSecurity(ref IPlugin _plugin,string InstanceId);


    }
}
