using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using AppManager.AddIns.Crypto;

namespace AppManager.AddIns
{
    /// <summary>
    /// Driver of the ACS500 card reader. Each command is one request frame through DeviceComminication
    /// (data: a command code and its ASCII arguments); the reader answers 'A' and its data, or 'R' and the reason.
    /// </summary>
    public class ACS500 : IDevice, ISmartCard, ITable, IDisposable
    {
        internal bool m_isConnected;
        /// <summary>
        /// Commands go to id 1 until DeviceId or SetDeviceId changes it.
        /// </summary>
        private byte m_deviceId = 1;
        private DeviceComminication m_comminication;
        private Exception m_lastError;
        private ICrypto m_writeReadCrypto;
        private string m_originalKey = "FFFFFFFFFFFF";
        private string m_readKey = "FFFFFFFFFFFF";
        private string m_writeKey = "FFFFFFFFFFFF";

        /// <summary>
        /// Raised when the link to the reader is up
        /// </summary>
        public event ConnectionStateHandler OnConnect;

        /// <summary>
        /// Raised when the link to the reader is lost
        /// </summary>
        public event ConnectionStateHandler OnDisconnect;

        /// <summary>
        /// Raised with the error of a command that failed
        /// </summary>
        public event ErrorMessageHandler OnErrorMessage;

        /// <summary>
        /// Raised for each log record read from the reader; set Remove to delete it in the reader
        /// </summary>
        public event LogReceiveHandler OnLogReceive;

        #region Connection

        /// <summary>
        /// Id of the reader on the bus that the commands go to
        /// </summary>
        public byte DeviceId
        {
            get { return m_deviceId; }
            set { m_deviceId = value; }
        }

        /// <summary>
        /// Why the last command or connection failed
        /// </summary>
        public Exception LastError
        {
            get { return m_lastError; }
        }

        /// <summary>
        /// Cipher of the crypto reads and writes and of the sector keys
        /// </summary>
        public ICrypto WriteReadCrypto
        {
            get { return m_writeReadCrypto; }
            set { m_writeReadCrypto = value; }
        }

        /// <summary>
        /// Opens the serial link
        /// </summary>
        public bool Connect(string port, int baudRate)
        {
            // The link object is made on the first Connect and reused by every later one.
            if (m_comminication == null)
                m_comminication = new DeviceComminication(this, ComminicationType.Serial);
            bool result = m_comminication.Connect(port, baudRate);
            m_lastError = m_comminication.m_lastError;
            if (result)
                OnConnectionState(true);
            return result;
        }

        /// <summary>
        /// Opens the TCP/IP link
        /// </summary>
        public bool Connect(IPAddress address, int port)
        {
            if (m_comminication == null)
                m_comminication = new DeviceComminication(this, ComminicationType.Ethernet);
            bool result = m_comminication.Connect(address, port);
            m_lastError = m_comminication.m_lastError;
            // Makes sure a failed connect always leaves LastError set, even when the link reported
            // no error.
            if (!result && m_lastError == null)
                m_lastError = new IOException(Resource.ERR_2002);
            return result;
        }

        /// <summary>
        /// Closes the link
        /// </summary>
        public void Dispose()
        {
            if (m_comminication != null)
                m_comminication.Dispose();
        }

        internal void OnConnectionState(bool state)
        {
            // Copying the delegate into a local keeps the null check and the call on the same list
            // of subscribers.
            ConnectionStateHandler handler = state ? OnConnect : OnDisconnect;
            if (handler != null)
                handler(this, state);
        }

        internal void SendErrorMessage(IDevice device, int errorNo, string message)
        {
            if (OnErrorMessage != null)
                OnErrorMessage(device, errorNo, message);
        }

        /// <summary>
        /// Sends one command and returns the data of the reader's answer, or null with LastError set
        /// </summary>
        private string Execute(string command, short timeout)
        {
            if (m_comminication == null)
                return Refuse(2002, Resource.ERR_2002);
            // Commands go out as ASCII, so characters outside ASCII in a message, key or card
            // number are sent as '?'.
            byte[] answer = m_comminication.Send(Encoding.ASCII.GetBytes(command), timeout);
            // LastError is replaced on every command, so it only describes the latest one. A null
            // answer returns here without raising OnErrorMessage.
            m_lastError = m_comminication.m_lastError;
            if (answer == null)
                return null;
            // The length test also guarantees that data[0] below exists. Byte 1 must match
            // m_deviceId, so answers from another reader on the same bus are refused.
            if (answer.Length < 6 || answer[0] != 0xFF || answer[1] != m_deviceId)
                return Refuse(3001, "Answer from another device");
            // The data starts after the first three bytes and stops before the last two. The
            // shortest accepted frame of 6 bytes leaves one character, which is the 'A' or 'R'
            // status alone.
            string data = Encoding.ASCII.GetString(answer, 3, answer.Length - 5);
            if (data[0] != 'A')
                return Refuse(3002, "Refused by the reader: " + data.Substring(1));
            return data.Substring(1);
        }

        private bool Run(string command, short timeout)
        {
            // True only when the reader answered 'A'; the data of the answer is dropped.
            return Execute(command, timeout) != null;
        }

        /// <summary>
        /// Sets LastError and raises OnErrorMessage with the number. It returns null so that string
        /// commands can return its result directly.
        /// </summary>
        private string Refuse(int errorNo, string message)
        {
            m_lastError = new IOException(message);
            SendErrorMessage(this, errorNo, message);
            return null;
        }

        #endregion

        #region Reader

        /// <summary>
        /// Whether the reader answers
        /// </summary>
        public bool CheckDevice(short timeout)
        {
            return Run("C", timeout);
        }

        /// <summary>
        /// Gives the reader a new id on the bus; the commands that follow go to the new id
        /// </summary>
        public bool SetDeviceId(byte deviceId, short timeout)
        {
            if (!Run("I" + deviceId, timeout))
                return false;
            // The id changes only after the reader accepted the command, so the answer to it is
            // still checked against the old id.
            m_deviceId = deviceId;
            return true;
        }

        /// <summary>
        /// Shows a confirm message on the reader's display
        /// </summary>
        public bool SetConfirmMessage(string message, short timeout)
        {
            return Run("M" + message, timeout);
        }

        /// <summary>
        /// Shows an error message on the reader's display
        /// </summary>
        public bool SetErrorMessage(string message, short timeout)
        {
            return Run("E" + message, timeout);
        }

        /// <summary>
        /// Sets the reader's clock
        /// </summary>
        public bool SetTime(DateTime time, short timeout)
        {
            // The invariant culture keeps the Gregorian calendar and this digit layout whatever
            // the machine's culture is.
            return Run("T" + time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), timeout);
        }

        /// <summary>
        /// Reads the reader's clock
        /// </summary>
        public bool GetTime(ref DateTime time, short timeout)
        {
            string answer = Execute("t", timeout);
            if (answer == null)
                return false;
            // The reply must be exactly these 14 digits, or ParseExact throws FormatException.
            time = DateTime.ParseExact(answer, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Sets how many seconds the relay stays on
        /// </summary>
        public bool SetRoleTime(byte seconds, short timeout)
        {
            return Run("R" + seconds, timeout);
        }

        /// <summary>
        /// Switches the relay
        /// </summary>
        public bool SetRoleState(bool state, short timeout)
        {
            // Convert.ToInt32 of a bool gives 1 for true and 0 for false.
            return Run("S" + Convert.ToInt32(state), timeout);
        }

        /// <summary>
        /// Reads the relay's state
        /// </summary>
        public bool GetRoleState(ref bool state, short timeout)
        {
            string answer = Execute("s", timeout);
            if (answer == null)
                return false;
            // Any reply other than "1" reads as off.
            state = answer == "1";
            return true;
        }

        /// <summary>
        /// Sets what the device is built as
        /// </summary>
        public bool SetDeviceType(DeviceType type, short timeout)
        {
            return Run("Y" + (int)type, timeout);
        }

        /// <summary>
        /// Sets which way the reader lets people pass
        /// </summary>
        public bool SetDeviceOriantation(DeviceOriantation oriantation, short timeout)
        {
            return Run("O" + (int)oriantation, timeout);
        }

        /// <summary>
        /// Sets whether the reader works online or offline
        /// </summary>
        public bool SetWorkType(DeviceWorkType workType, short timeout)
        {
            return Run("W" + (int)workType, timeout);
        }

        /// <summary>
        /// Makes the reader the main device of the bus
        /// </summary>
        public bool SetMainDevice(bool main, short timeout)
        {
            return Run("H" + Convert.ToInt32(main), timeout);
        }

        /// <summary>
        /// Turns the keypad on or off
        /// </summary>
        public bool SetKeypad(bool keypad, short timeout)
        {
            return Run("K" + Convert.ToInt32(keypad), timeout);
        }

        /// <summary>
        /// Sets the antipassback mode
        /// </summary>
        public bool SetAntipassback(Antipasspack antipassback, short timeout)
        {
            return Run("P" + (int)antipassback, timeout);
        }

        /// <summary>
        /// Sets the time control value of the reader
        /// </summary>
        public bool SetTimeControl(ushort value, short timeout)
        {
            return Run("Z" + value, timeout);
        }

        /// <summary>
        /// Stores a logo (one bit a pixel, dark pixels set) under its number, in as many frames as it takes
        /// </summary>
        public bool SetLogo(Bitmap logo, byte logoNo, short timeout)
        {
            // One bit per pixel, rounded up to whole bytes: a 10 x 3 logo has 30 bits and needs
            // (30 + 7) / 8 = 4 bytes.
            byte[] pixels = new byte[(logo.Width * logo.Height + 7) / 8];
            for (int y = 0; y < logo.Height; y++)
            {
                for (int x = 0; x < logo.Width; x++)
                {
                    int bit = y * logo.Width + x;
                    if (logo.GetPixel(x, y).GetBrightness() < 0.5f)
                        pixels[bit / 8] |= (byte)(0x80 >> (bit % 8));
                }
            }
            // Each frame carries at most 100 bytes as 200 hex digits, together with its offset so
            // the reader can place it. A 128 x 64 logo is 1024 bytes and goes in 11 frames, the
            // last one holding 24 bytes. A failed frame returns false after the earlier frames
            // were already sent.
            for (int offset = 0; offset < pixels.Length; offset += 100)
            {
                int count = Math.Min(100, pixels.Length - offset);
                if (!Run("L" + logoNo + ";" + logo.Width + ";" + logo.Height + ";" + offset + ";" + BitConverter.ToString(pixels, offset, count).Replace("-", ""), timeout))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Shows a stored logo
        /// </summary>
        public bool ShowLogo(byte logoNo, short timeout)
        {
            return Run("G" + logoNo, timeout);
        }

        /// <summary>
        /// Reads the oldest log record and raises OnLogReceive with it
        /// </summary>
        public bool GetLog(ref byte[] data, short timeout)
        {
            string record = Execute("g", timeout);
            if (record == null)
                return false;
            data = Encoding.ASCII.GetBytes(record);
            bool remove = false;
            // Remove starts false, so a record is deleted only when a handler asks for it. With no
            // handler, the record stays in the reader.
            if (OnLogReceive != null)
                OnLogReceive(this, m_deviceId, data, ref remove);
            // The record text is sent back to the reader to delete it. GetLog returns true once
            // the record is read, whatever the delete answers.
            if (remove)
                Run("D" + record, timeout);
            return true;
        }

        /// <summary>
        /// Reads how many log records the reader holds
        /// </summary>
        public bool GetLogCount(ref int count, short timeout)
        {
            return Count("n", ref count, timeout);
        }

        /// <summary>
        /// Deletes every log record
        /// </summary>
        public bool RemoveAllLog(short timeout)
        {
            return Run("X", timeout);
        }

        /// <summary>
        /// Puts a log record back into the reader's log
        /// </summary>
        public bool RestoreLog(string record, short timeout)
        {
            return Run("B" + record, timeout);
        }

        private bool Count(string command, ref int count, short timeout)
        {
            string answer = Execute(command, timeout);
            if (answer == null)
                return false;
            // A reply that is not a decimal number throws FormatException instead of returning
            // false.
            count = Convert.ToInt32(answer);
            return true;
        }

        #endregion

        #region Lists

        /// <summary>
        /// Adds a card to the card list
        /// </summary>
        public bool AddCard(string cardNumber, short timeout)
        {
            return AddCard(new string[0], cardNumber, timeout);
        }

        /// <summary>
        /// Adds a card to the card list
        /// </summary>
        public bool AddCard(long cardNumber, short timeout)
        {
            return AddCard(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Adds a card with its extra fields to the card list
        /// </summary>
        public bool AddCard(string[] args, string cardNumber, short timeout)
        {
            // Each field follows the card number after a ';'. With no fields the frame still ends
            // in ';', as in "+c00001A2B;". A null array throws ArgumentNullException.
            return Run("+c" + cardNumber + ";" + String.Join(";", args), timeout);
        }

        /// <summary>
        /// Adds a card with its extra fields to the card list
        /// </summary>
        public bool AddCard(string[] args, long cardNumber, short timeout)
        {
            return AddCard(args, Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Removes a card from the card list
        /// </summary>
        public bool RemoveCard(string cardNumber, short timeout)
        {
            return Run("-c" + cardNumber, timeout);
        }

        /// <summary>
        /// Removes a card from the card list
        /// </summary>
        public bool RemoveCard(long cardNumber, short timeout)
        {
            return RemoveCard(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Empties the card list
        /// </summary>
        public bool ClearCardList(short timeout)
        {
            return Run("0c", timeout);
        }

        /// <summary>
        /// Reads how many cards the card list holds
        /// </summary>
        public bool GetCardListCount(ref int count, short timeout)
        {
            return Count("#c", ref count, timeout);
        }

        /// <summary>
        /// Adds a card to the black list
        /// </summary>
        public bool AddBlackList(long cardNumber, short timeout)
        {
            return AddBlackList(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Adds a card to the black list
        /// </summary>
        public bool AddBlackList(string cardNumber, short timeout)
        {
            return Run("+b" + cardNumber, timeout);
        }

        /// <summary>
        /// Reads how many cards the black list holds
        /// </summary>
        public bool GetBlackListCount(ref int count, short timeout)
        {
            return Count("#b", ref count, timeout);
        }

        /// <summary>
        /// Removes a card from the black list
        /// </summary>
        public bool RemoveBlackList(string cardNumber, short timeout)
        {
            return Run("-b" + cardNumber, timeout);
        }

        /// <summary>
        /// Removes a card from the black list
        /// </summary>
        public bool RemoveBlackList(long cardNumber, short timeout)
        {
            return RemoveBlackList(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Empties the black list
        /// </summary>
        public bool ClearBlackList(short timeout)
        {
            return Run("0b", timeout);
        }

        /// <summary>
        /// Adds a card with its time table to the white list
        /// </summary>
        public bool AddWhiteList(long cardNumber, byte TableId, short timeout)
        {
            return AddWhiteList(Hex(cardNumber), TableId, timeout);
        }

        /// <summary>
        /// Adds a card with its time table to the white list
        /// </summary>
        public bool AddWhiteList(string cardNumber, byte TableId, short timeout)
        {
            return Run("+w" + cardNumber + ";" + TableId, timeout);
        }

        /// <summary>
        /// Reads how many cards the white list holds
        /// </summary>
        public bool GetWhiteListCount(ref int count, short timeout)
        {
            return Count("#w", ref count, timeout);
        }

        /// <summary>
        /// Removes a card from the white list
        /// </summary>
        public bool RemoveWhiteList(string cardNumber, short timeout)
        {
            return Run("-w" + cardNumber, timeout);
        }

        /// <summary>
        /// Removes a card from the white list
        /// </summary>
        public bool RemoveWhiteList(long cardNumber, short timeout)
        {
            return RemoveWhiteList(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Empties the white list
        /// </summary>
        public bool ClearWhiteList(short timeout)
        {
            return Run("0w", timeout);
        }

        /// <summary>
        /// Adds a card to the lost list
        /// </summary>
        public bool AddLostList(long cardNumber, short timeout)
        {
            return AddLostList(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Adds a card to the lost list
        /// </summary>
        public bool AddLostList(string cardNumber, short timeout)
        {
            return Run("+l" + cardNumber, timeout);
        }

        /// <summary>
        /// Reads how many cards the lost list holds
        /// </summary>
        public bool GetLostListCount(ref int count, short timeout)
        {
            return Count("#l", ref count, timeout);
        }

        /// <summary>
        /// Removes a card from the lost list
        /// </summary>
        public bool RemoveLostList(string cardNumber, short timeout)
        {
            return Run("-l" + cardNumber, timeout);
        }

        /// <summary>
        /// Removes a card from the lost list
        /// </summary>
        public bool RemoveLostList(long cardNumber, short timeout)
        {
            return RemoveLostList(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Empties the lost list
        /// </summary>
        public bool ClearLostList(short timeout)
        {
            return Run("0l", timeout);
        }

        /// <summary>
        /// Adds a card with its time table to the visitor list
        /// </summary>
        public bool AddVisitorList(long cardNumber, byte TableId, short timeout)
        {
            return AddVisitorList(Hex(cardNumber), TableId, timeout);
        }

        /// <summary>
        /// Adds a card with its time table to the visitor list
        /// </summary>
        public bool AddVisitorList(string cardNumber, byte TableId, short timeout)
        {
            return Run("+v" + cardNumber + ";" + TableId, timeout);
        }

        /// <summary>
        /// Reads how many cards the visitor list holds
        /// </summary>
        public bool GetVisitorListCount(ref int count, short timeout)
        {
            return Count("#v", ref count, timeout);
        }

        /// <summary>
        /// Removes a card from the visitor list
        /// </summary>
        public bool RemoveVisitorList(string cardNumber, short timeout)
        {
            return Run("-v" + cardNumber, timeout);
        }

        /// <summary>
        /// Removes a card from the visitor list
        /// </summary>
        public bool RemoveVisitorList(long cardNumber, short timeout)
        {
            return RemoveVisitorList(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Empties the visitor list
        /// </summary>
        public bool ClearVisitorList(short timeout)
        {
            return Run("0v", timeout);
        }

        /// <summary>
        /// Adds a card to the cancel list
        /// </summary>
        public bool AddCancelList(long cardNumber, short timeout)
        {
            return AddCancelList(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Adds a card to the cancel list
        /// </summary>
        public bool AddCancelList(string cardNumber, short timeout)
        {
            return Run("+x" + cardNumber, timeout);
        }

        /// <summary>
        /// Reads a card of the cancel list
        /// </summary>
        public bool ReadCancelList(ref string cardNumber, short timeout)
        {
            string answer = Execute("?x", timeout);
            if (answer == null)
                return false;
            cardNumber = answer;
            return true;
        }

        /// <summary>
        /// Reads a card of the cancel list
        /// </summary>
        public bool ReadCancelList(ref long cardNumber, short timeout)
        {
            string answer = null;
            if (!ReadCancelList(ref answer, timeout))
                return false;
            // The answer is read as hex, the inverse of Hex. Text that is not hex throws
            // FormatException, and more than 16 digits throws OverflowException.
            cardNumber = long.Parse(answer, NumberStyles.HexNumber);
            return true;
        }

        /// <summary>
        /// Removes a card from the cancel list
        /// </summary>
        public bool RemoveCancelList(long cardNumber, short timeout)
        {
            return RemoveCancelList(Hex(cardNumber), timeout);
        }

        /// <summary>
        /// Removes a card from the cancel list
        /// </summary>
        public bool RemoveCancelList(string cardNumber, short timeout)
        {
            return Run("-x" + cardNumber, timeout);
        }

        /// <summary>
        /// Reads how many cards the cancel list holds
        /// </summary>
        public bool GetCancelListCount(ref int count, short timeout)
        {
            return Count("#x", ref count, timeout);
        }

        /// <summary>
        /// Empties the cancel list
        /// </summary>
        public bool ClearCancelList(short timeOut)
        {
            return Run("0x", timeOut);
        }

        /// <summary>
        /// Adds a row of a time table: when, in which order and how often its cards may pass
        /// </summary>
        public bool AddTable(byte TableNo, TimeSpan StartTime, TimeSpan EndTime, byte OrderId, byte PermissCount, byte DayOfWeek, bool Enabled, short timeOut)
        {
            // "hhmm" prints only the hours and minutes of the TimeSpan and drops the days. So 8:30
            // gives "0830", and a span of 24 hours gives "0000".
            return Run("A" + TableNo + ";" + StartTime.ToString("hhmm") + ";" + EndTime.ToString("hhmm") + ";" + OrderId + ";" + PermissCount + ";" + DayOfWeek + ";" + Convert.ToInt32(Enabled), timeOut);
        }

        /// <summary>
        /// Adds a permission type with its time table
        /// </summary>
        public bool AddPermissionType(short PermissionTypeId, byte TableNo, short timeOut)
        {
            return Run("+p" + PermissionTypeId + ";" + TableNo, timeOut);
        }

        /// <summary>
        /// Adds a card type with its time table
        /// </summary>
        public bool AddCardType(int CardTypeId, byte TableNo, short timeOut)
        {
            return Run("+y" + CardTypeId + ";" + TableNo, timeOut);
        }

        /// <summary>
        /// Removes every card type
        /// </summary>
        public bool ClearCardType(short timeOut)
        {
            return Run("0y", timeOut);
        }

        /// <summary>
        /// Removes every permission type
        /// </summary>
        public bool ClearPermissionType(short timeOut)
        {
            return Run("0p", timeOut);
        }

        /// <summary>
        /// Removes a permission type
        /// </summary>
        public bool RemovePermissionType(short PermissionTypeId, short timeOut)
        {
            return Run("-p" + PermissionTypeId, timeOut);
        }

        /// <summary>
        /// Removes a card type
        /// </summary>
        public bool RemoveCardType(int CardTypeId, short timeOut)
        {
            return Run("-y" + CardTypeId, timeOut);
        }

        /// <summary>
        /// Reads how many card types the reader holds
        /// </summary>
        public bool GetCardTypeCount(ref int count, short timeout)
        {
            return Count("#y", ref count, timeout);
        }

        /// <summary>
        /// Reads how many permission types the reader holds
        /// </summary>
        public bool GetPermissionTypeCount(ref int count, short timeout)
        {
            return Count("#p", ref count, timeout);
        }

        private static string Hex(long cardNumber)
        {
            // X8 pads to at least eight upper-case hex digits and never cuts. 6699 gives
            // "00001A2B", a number above 0xFFFFFFFF gives more digits, and a negative one gives
            // sixteen.
            return cardNumber.ToString("X8");
        }

        #endregion

        #region Card data

        /// <summary>
        /// Key that ChangeKey logs in with
        /// </summary>
        public string OriginalKey
        {
            get { return m_originalKey; }
            set { m_originalKey = value; }
        }

        /// <summary>
        /// Key A that ChangeKey gives a sector
        /// </summary>
        public string ReadKey
        {
            get { return m_readKey; }
            set { m_readKey = value; }
        }

        /// <summary>
        /// Key B that ChangeKey gives a sector; Increment and Decrement log in with it
        /// </summary>
        public string WriteKey
        {
            get { return m_writeKey; }
            set { m_writeKey = value; }
        }

        /// <summary>
        /// Serial number of the card in the reader's field as hex text, or null
        /// </summary>
        public string SelectCard(short timeout)
        {
            return Execute("Q", timeout);
        }

        /// <summary>
        /// Logs in with OriginalKey and gives the sector ReadKey as key A and WriteKey as key B
        /// </summary>
        public bool ChangeKey(byte KeyId, byte sector, short timeout)
        {
            // KeyId is cast to LoginType as it stands, so it picks the letter the same way
            // ReadData does.
            return WriteSectorKey((LoginType)KeyId, m_originalKey, m_readKey, m_writeKey, sector, timeout);
        }

        /// <summary>
        /// Adds one to a value block
        /// </summary>
        public bool Increment(byte sector, byte block, short timeout)
        {
            return AddValue(1, sector, block, timeout);
        }

        /// <summary>
        /// Takes one from a value block
        /// </summary>
        public bool Decrement(byte sector, byte block, short timeout)
        {
            return AddValue(-1, sector, block, timeout);
        }

        private bool AddValue(int amount, byte sector, byte block, short timeout)
        {
            decimal value = 0;
            // The read and the write are two separate commands, so a change made between them is
            // overwritten, and a failed write leaves the old value. At int.MaxValue the sum no
            // longer fits, and ValueBlock throws OverflowException.
            return ReadValue(LoginType.KEY_B, m_writeKey, ref value, sector, block, timeout)
                && WriteValue(LoginType.KEY_B, m_writeKey, value + amount, sector, block, timeout);
        }

        /// <summary>
        /// Reads a block
        /// </summary>
        public bool ReadData(LoginType type, string key, ref byte[] data, byte sector, byte block, short timeout)
        {
            // The login type is sent as a letter counted from 'A': a LoginType of value 0 sends
            // 'A', and value 1 sends 'B'.
            string answer = Execute("r" + (char)('A' + (int)type) + key + ";" + sector + ";" + block, timeout);
            if (answer == null)
                return false;
            data = FromHex(answer);
            return true;
        }

        /// <summary>
        /// Reads a block as hex text
        /// </summary>
        public bool ReadData(LoginType type, string key, ref string data, byte sector, byte block, short timeout)
        {
            byte[] buffer = null;
            if (!ReadData(type, key, ref buffer, sector, block, timeout))
                return false;
            data = ToHex(buffer);
            return true;
        }

        /// <summary>
        /// Reads a block as text
        /// </summary>
        public bool ReadDataText(LoginType type, string key, ref string data, byte sector, byte block, short timeout)
        {
            byte[] buffer = null;
            if (!ReadData(type, key, ref buffer, sector, block, timeout))
                return false;
            // TrimEnd removes the zero padding that WriteData adds, so text written with
            // WriteDataText reads back the same unless it ended in a NUL itself. Bytes above 0x7F
            // decode as '?'.
            data = Encoding.ASCII.GetString(buffer).TrimEnd('\0');
            return true;
        }

        /// <summary>
        /// Reads a value block
        /// </summary>
        public bool ReadValue(LoginType type, string key, ref decimal value, byte sector, byte block, short timeout)
        {
            byte[] buffer = null;
            return ReadData(type, key, ref buffer, sector, block, timeout) && FromValueBlock(buffer, ref value);
        }

        /// <summary>
        /// Writes a block; the data is padded to 16 bytes
        /// </summary>
        public bool WriteData(LoginType type, string key, byte[] data, byte sector, byte block, short timeout)
        {
            // Shorter data is padded with zero bytes and longer data is cut at 16, so the frame
            // always carries 32 hex digits. Null data throws.
            byte[] buffer = new byte[16];
            Array.Copy(data, buffer, Math.Min(data.Length, buffer.Length));
            return Run("w" + (char)('A' + (int)type) + key + ";" + sector + ";" + block + ";" + ToHex(buffer), timeout);
        }

        /// <summary>
        /// Writes a block given as hex text
        /// </summary>
        public bool WriteData(LoginType type, string key, string data, byte sector, byte block, short timeout)
        {
            return WriteData(type, key, FromHex(data), sector, block, timeout);
        }

        /// <summary>
        /// Writes text into a block
        /// </summary>
        public bool WriteDataText(LoginType type, string key, string data, byte sector, byte block, short timeout)
        {
            // Characters outside ASCII are sent as '?', and text longer than 16 bytes is cut by
            // WriteData.
            return WriteData(type, key, Encoding.ASCII.GetBytes(data), sector, block, timeout);
        }

        /// <summary>
        /// Writes a value block
        /// </summary>
        public bool WriteValue(LoginType type, string key, decimal value, byte sector, byte block, short timeout)
        {
            return WriteData(type, key, ValueBlock(value, block), sector, block, timeout);
        }

        /// <summary>
        /// Gives the sector new keys A and B, logging in with the old key
        /// </summary>
        public bool WriteSectorKey(LoginType type, string OldKey, string NewKeyA, string NewKeyB, byte sector, short timeout)
        {
            // Only the length is checked, not that the digits are hex; a non-hex pair makes
            // FromHex throw FormatException. Refuse returns null, so false is returned explicitly.
            if (NewKeyA.Length != 12 || NewKeyB.Length != 12)
            {
                Refuse(3003, "A key has 12 hex digits");
                return false;
            }
            // This always writes block 3 of the sector. 12 + 8 + 12 hex digits make 32, which
            // FromHex turns into exactly one 16-byte block; the middle eight digits are sent as
            // they stand.
            return WriteData(type, OldKey, NewKeyA + "FF078069" + NewKeyB, sector, 3, timeout);
        }

        /// <summary>
        /// Tells the reader which sector holds the access data
        /// </summary>
        public bool WriteSectorInfo(byte order, byte sector, short timeout)
        {
            return Run("N" + order + ";" + sector, timeout);
        }

        /// <summary>
        /// Gives the reader the key that it uses
        /// </summary>
        public bool WriteEncryptionKey(string key, short timeout)
        {
            return Run("k" + key, timeout);
        }

        #endregion

        #region Crypto

        /// <summary>
        /// Key that WriteReadCrypto generates for the sector of the card in the field, as hex text
        /// </summary>
        public string GetCryptoKey(byte sector, short timeout)
        {
            // The card is selected anew each time, so the key belongs to the card in the field at
            // this moment. WriteReadCrypto must be set first; otherwise this throws
            // NullReferenceException once a card answers.
            string card = SelectCard(timeout);
            if (card == null)
                return null;
            return ToHex(m_writeReadCrypto.GenerateKey(sector, card));
        }

        /// <summary>
        /// Gives the sector the generated key as key A and B
        /// </summary>
        public bool WriteSectorKeyCrypto(LoginType type, string OldKey, byte sector, short timeout)
        {
            string key = GetCryptoKey(sector, timeout);
            // The same key goes in as key A and key B. It has to come out as 12 hex digits, that
            // is 6 bytes from GenerateKey, or WriteSectorKey refuses it with 3003.
            return key != null && WriteSectorKey(type, OldKey, key, key, sector, timeout);
        }

        /// <summary>
        /// Reads and decodes a block, logging in with the generated key
        /// </summary>
        public bool ReadDataCrypto(LoginType type, ref byte[] data, byte sector, byte block, short timeout)
        {
            string key = GetCryptoKey(sector, timeout);
            byte[] buffer = null;
            if (key == null || !ReadData(type, key, ref buffer, sector, block, timeout))
                return false;
            data = new byte[buffer.Length];
            // The generated key is used only to log in. The block content is decoded with
            // EncryptionKey, and the output has the length of the block read.
            m_writeReadCrypto.Decode(buffer, m_writeReadCrypto.EncryptionKey, data);
            return true;
        }

        /// <summary>
        /// Reads and decodes a block as hex text
        /// </summary>
        public bool ReadDataCrypto(LoginType type, ref string data, byte sector, byte block, short timeout)
        {
            byte[] buffer = null;
            if (!ReadDataCrypto(type, ref buffer, sector, block, timeout))
                return false;
            data = ToHex(buffer);
            return true;
        }

        /// <summary>
        /// Reads and decodes a block as text
        /// </summary>
        public bool ReadDataCryptoText(LoginType type, ref string data, byte sector, byte block, short timeout)
        {
            byte[] buffer = null;
            if (!ReadDataCrypto(type, ref buffer, sector, block, timeout))
                return false;
            data = Encoding.ASCII.GetString(buffer).TrimEnd('\0');
            return true;
        }

        /// <summary>
        /// Reads and decodes a value block
        /// </summary>
        public bool ReadValueCrypto(LoginType type, ref decimal value, byte sector, byte block, short timeout)
        {
            byte[] buffer = null;
            return ReadDataCrypto(type, ref buffer, sector, block, timeout) && FromValueBlock(buffer, ref value);
        }

        /// <summary>
        /// Encodes and writes a block given as hex text
        /// </summary>
        public bool WriteDataCrypto(LoginType type, string data, byte sector, byte block, short timeout)
        {
            return WriteCrypto(type, FromHex(data), sector, block, timeout);
        }

        /// <summary>
        /// Encodes and writes text into a block
        /// </summary>
        public bool WriteDataTextCrypto(LoginType type, string data, byte sector, byte block, short timeout)
        {
            return WriteCrypto(type, Encoding.ASCII.GetBytes(data), sector, block, timeout);
        }

        /// <summary>
        /// Encodes and writes a value block
        /// </summary>
        public bool WriteValueCrypto(LoginType type, decimal value, byte sector, byte block, short timeout)
        {
            return WriteCrypto(type, ValueBlock(value, block), sector, block, timeout);
        }

        private bool WriteCrypto(LoginType type, byte[] data, byte sector, byte block, short timeout)
        {
            string key = GetCryptoKey(sector, timeout);
            if (key == null)
                return false;
            // The plain data is padded to one 16-byte block before Encode, or cut to it, and the
            // encoded bytes fill the block that WriteData sends.
            byte[] plain = new byte[16];
            byte[] encoded = new byte[16];
            Array.Copy(data, plain, Math.Min(data.Length, plain.Length));
            m_writeReadCrypto.Encode(plain, m_writeReadCrypto.EncryptionKey, encoded);
            return WriteData(type, key, encoded, sector, block, timeout);
        }

        #endregion

        #region Blocks

        /// <summary>
        /// Mifare value block: value, inverted value, value, and the block address four times
        /// </summary>
        private static byte[] ValueBlock(decimal value, byte block)
        {
            // Convert.ToInt32 rounds a decimal to the nearest whole number, with halves going to
            // even, so 2.5 stores 2 and 3.5 stores 4. Values outside the int range throw
            // OverflowException.
            int number = Convert.ToInt32(value);
            byte[] data = new byte[16];
            BitConverter.GetBytes(number).CopyTo(data, 0);
            BitConverter.GetBytes(~number).CopyTo(data, 4);
            BitConverter.GetBytes(number).CopyTo(data, 8);
            // Bytes 12 to 15 hold the block address, its inverse, the address and its inverse
            // again. Example: value 5 in block 4 gives, on a little-endian machine, 05 00 00 00,
            // FA FF FF FF, 05 00 00 00, 04 FB 04 FB.
            data[12] = data[14] = block;
            data[13] = data[15] = (byte)~block;
            return data;
        }

        private bool FromValueBlock(byte[] data, ref decimal value)
        {
            int number = BitConverter.ToInt32(data, 0);
            // Only the three copies of the value are compared; the address bytes are not checked.
            // A buffer shorter than 12 bytes makes BitConverter throw before this test is reached.
            if (number != ~BitConverter.ToInt32(data, 4) || number != BitConverter.ToInt32(data, 8))
            {
                Refuse(3004, "The block is not a value block");
                return false;
            }
            value = number;
            return true;
        }

        private static string ToHex(byte[] data)
        {
            // Upper-case pairs with no separator: {0x0A, 0xFF} gives "0AFF".
            return BitConverter.ToString(data).Replace("-", "");
        }

        private static byte[] FromHex(string data)
        {
            // Only whole digit pairs are kept, so an odd length drops the last digit: "0A1" gives
            // the single byte 0x0A. A pair that is not hex throws FormatException.
            byte[] buffer = new byte[data.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = Convert.ToByte(data.Substring(i * 2, 2), 16);
            return buffer;
        }

        #endregion
    }
}
