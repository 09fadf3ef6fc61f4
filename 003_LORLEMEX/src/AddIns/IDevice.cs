namespace AppManager.AddIns
{
    /// <summary>
    /// A device on the access-control bus (a reader such as ACS500); handed to the device events.
    /// </summary>
    public interface IDevice
    {
    }
}
