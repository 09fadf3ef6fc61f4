/*
 * Declares a serial card reader that opens a COM port, selects a card, and reads or writes the
 * card's value as a number or as text. It also counts tokens, fetches log records as LogData, and
 * manages the reader's clock, keys, sector and block numbers.
 */
using System;

namespace AppManager.Interface
{
    public interface IReader
    {
        PORTS ComPort { get; set; }
        string SelectCardId();
        double ReadCardValue();
        bool WriteCardValue(double value);
        bool WriteCardValueText(string value);
        bool WriteCardValueText(byte[] value);
        LogData GetReaderLog();
        bool SetReaderLog();
        bool CheckReader();
        string ReadCardValueText();
        bool FormatCard();
        int ReadCardToken(short Type);
        bool TriggerReader();
        bool ReaderBip();
        /// <summary>
        /// Increment and decrement each have four overloads: no arguments, an int count, a short
        /// type, or a type with a count.
        /// </summary>
        bool IncrementCardToken();
        bool IncrementCardToken(int TokenCount);
        bool IncrementCardToken(short Type);
        bool IncrementCardToken(short Type, int TokenCount);
        /// <summary>
        /// The port can be opened with the typed PORTS and BAUDRATES enums, or with a raw port name
        /// and an int baud rate.
        /// </summary>
        bool OpenPort(PORTS ComPort, BAUDRATES ComBaundRate);
        bool OpenPort(string ComPort, int ComBaundRate);
        bool DecrementCardToken();
        bool DecrementCardToken(int TokenCount);
        bool DecrementCardToken(short Type);
        bool DecrementCardToken(short Type, int TokenCount);
        bool Active { get; }
        short SectorNo { get; set; }
        short BlockNo { get; set; }
        string OriginalCardKey { get; set; }
        string ReadWriteKey { get; set; }
        string ReadKey { get; set; }
        string WriteKey { get; set; }
        /// <summary>
        /// Declared here directly, because IReader does not extend IDisposable, so callers must
        /// invoke it explicitly.
        /// </summary>
        void Dispose();
        short ReaderID { get; set; }
        void ResetReader();
        void Continue();
        DateTime GetDateTime();
        void SetDateTime(DateTime _time);
        
    }
}
