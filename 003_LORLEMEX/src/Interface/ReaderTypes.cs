/*
 * Defines shared serial-reader types: port and baud-rate enums, record state, key types, and a
 * reader callback delegate. It also defines LogData, a fixed-layout struct for marshaled log
 * records.
 */
using System;
using System.Runtime.InteropServices;
namespace AppManager.Interface
{
    /// <summary>
    /// Each value equals its COM number, so (int)PORTS.COM3 is 3.
    /// </summary>
    public enum PORTS
    {
        COM1 = 1,
        COM2 = 2,
        COM3 = 3,
        COM4 = 4,
        COM5 = 5,
        COM6 = 6,
        COM7 = 7,
        COM8 = 8,
        COM9 = 9
    }
    public enum RecordState
    {
        None,New,Opened
	}

    /// <summary>
    /// Each value is the bit rate itself, so (int)BAUDRATES.BAUDRATE_19200 gives 19200 directly.
    /// </summary>
    public enum BAUDRATES
    {
        BAUDRATE_9600 = 9600,
        BAUDRATE_19200 = 19200,
        BAUDRATE_38400 = 38400,
        BAUDRATE_57600 = 57600,
        BAUDRATE_115200 = 115200
    }
    public delegate void Reader(short _readerId,Object _value);
    public enum KEYTYPES
    {
        LOGIN_KEYTYPE_AA,
        LOGIN_KEYTYPE_BB,
        LOGIN_KEYTYPE_FF,
        LOGIN_KEYTYPE_STORED_A,
        LOGIN_KEYTYPE_STORED_B
    }

    /// <summary>
    /// All fields are bytes or fixed-size byte arrays laid out in order, so the marshaled size is 1
    /// + 4 + 1 + 1 + 3 × 4 = 19 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]    
    public struct LogData
    {
        public byte islog;
        /// <summary>
        /// In a default LogData every array field is null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] CardNumber;
        public byte CustomerType;
        public byte ServiceId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Time;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Date;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] LastAmount;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Amount;        
    }
}
