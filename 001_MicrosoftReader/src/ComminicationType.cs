namespace AppManager.AddIns
{
    /// <summary>
    /// Link to the reader: serial port or TCP/IP
    /// </summary>
    public enum ComminicationType
    {
        /// <summary>
        /// Each Connect overload overwrites this with its own link type.
        /// </summary>
        Serial,
        Ethernet
    }
}
