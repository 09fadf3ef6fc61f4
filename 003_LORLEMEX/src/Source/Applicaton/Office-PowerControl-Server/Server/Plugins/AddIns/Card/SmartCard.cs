namespace AppManager.AddIns
{
    public enum PatternType
    {
        AC500, AC550_v20, AC550_v25
    }
    public delegate bool ReceiveHandler(IDevice device, byte[] data);
    public delegate bool LogReceiveHandler(IDevice device,byte deviceId, byte[] data, ref bool Remove);
    public delegate void SearchHandler(IDevice device, byte deviceId);

    public enum LoginType
    {
        KEY_A = 0,
        KEY_B = 1        
    }

    public enum LogCollectorType
    {
        Synchronized,
        Hourly,
        TimeOfDay
    }
}
