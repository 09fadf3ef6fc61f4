namespace AppManager.AddIns
{
    public enum PatternType
    {
        AC500, AC550_v20, AC550_v25
    }
    public delegate bool ReceiveHandler(IDevice device, byte[] data);
    /// <summary>
    /// Remove is passed by ref; whatever the handler assigns is what the caller reads back.
    /// </summary>
    public delegate bool LogReceiveHandler(IDevice device,byte deviceId, byte[] data, ref bool Remove);
    public delegate void SearchHandler(IDevice device, byte deviceId);
    public delegate void ConnectionStateHandler(IDevice device, bool state);
    public delegate void ErrorMessageHandler(IDevice device, int errorNo, string message);

    /// <summary>
    /// What the device is built as
    /// </summary>
    public enum DeviceType
    {
        CardReader, DoorController, Turnstile
    }

    /// <summary>
    /// Which way the reader lets people pass
    /// </summary>
    public enum DeviceOriantation
    {
        /// <summary>
        /// No member is zero, so default(DeviceOriantation) matches neither name.
        /// </summary>
        Entry = 1, Exit = 2
    }

    /// <summary>
    /// Whether the reader asks the host or decides from its own lists
    /// </summary>
    public enum DeviceWorkType
    {
        /// <summary>
        /// Same here: a zero value matches no member.
        /// </summary>
        Online = 1, Offline = 2
    }

    /// <summary>
    /// Antipassback: a card may not pass the same way twice in a row
    /// </summary>
    public enum Antipasspack
    {
        Off, Soft, Hard
    }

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
