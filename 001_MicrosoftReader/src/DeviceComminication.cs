/*
 * Manages one link to an ACS500 reader over either a serial port or a TCP socket: it frames
 * outgoing commands and hands back the reply. Each Connect call chooses the link type and stores
 * it in m_comminicationType, and that value later decides how Send, Disconnect and Dispose behave.
 * Send clears the shared reply state under a lock on m_Buffer and writes a frame built by
 * CreateProtocol. In its timed form, Send then blocks on m_Checktimeout until a receive handler
 * stores a reply in m_LastData and signals. Failures are kept in m_lastError and m_LastErrorCode
 * and are also reported through the reader's SendErrorMessage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;

namespace AppManager.AddIns
{
    /// <summary>
    /// Klasa hallinnoi väyläyhteyttä laitteeseen
    /// </summary>
    class DeviceComminication : IDisposable 
    {
        /// <summary>
        /// Latest complete reply, written by the receive handlers and read by the timed Send;
        /// access to it is guarded by the lock on m_Buffer.
        /// </summary>
        private byte[] m_LastData;
        private Win32Socket m_socket;
        private Win32DataProtocol m_dataProtocol;
        private SerialPort m_serialport;

        /// <summary>
        /// Starts as Serial and is overwritten by every Connect call, so after switching links it
        /// reflects only the most recent connection attempt.
        /// </summary>
        private ComminicationType m_comminicationType = ComminicationType.Serial;

        /// <summary>
        /// Internal so other code in the assembly can read the last failure; Send clears it at the
        /// start of every call.
        /// </summary>
        internal Exception m_lastError;
        internal int m_LastErrorCode;
        /// <summary>
        /// Collects raw serial bytes across DataReceived events until m_dataProtocol.CheckData
        /// yields a reply; it is also the lock object for all shared reply state.
        /// </summary>
        private ArrayList m_Buffer;

        /// <summary>
        /// AutoResetEvent that a receive handler sets when a reply is ready; one successful wait
        /// consumes the signal, so each reply releases only one Send.
        /// </summary>
        private AutoResetEvent m_Checktimeout;
        private ACS500 m_reader;

        /// <summary>
        /// Luo uuden instanssin
        /// </summary>
        /// <param name="type">väyläyhteyden tyyppi</param>
        public DeviceComminication(ACS500 device, ComminicationType type)
        {
            byte[] STX = new byte[] { 2 };
            byte[] ETX = new byte[] { 3 };
            // The same protocol object is used directly for serial input and is attached to the
            // socket in the TCP Connect, so both links share the STX/ETX framing.
            m_dataProtocol = new Win32DataProtocol(STX, ETX);
            m_dataProtocol.UseSendData = false;

            m_Buffer = new ArrayList();
            m_Checktimeout = new AutoResetEvent(false);

            m_comminicationType = type;
            m_reader = device;
        }

        /// <summary>
        /// Muodostaa serial portti yhteyden prosessinäyttöön
        /// </summary>
        /// <param name="ComPort"></param>
        /// <param name="Baudrate"></param>
        public bool Connect(string ComPort, int Baudrate)
        {
            // The link type is recorded before the try block, so it stays Serial even if opening
            // the port fails.
            m_comminicationType = ComminicationType.Serial;
            try
            {
                if (m_serialport == null)
                {
                    m_serialport = new SerialPort(ComPort.Trim(), Baudrate);
                    // The DataReceived handler is attached only when the port object is first
                    // created, so reconnecting does not subscribe it a second time.
                    m_serialport.DtrEnable = m_serialport.RtsEnable = true;                    
                    m_serialport.DataReceived += new SerialDataReceivedEventHandler(m_serialport_DataReceived);
                }
                else
                {
                    try
                    {
                        // An existing port is closed first because SerialPort does not allow
                        // PortName to change while the port is open; any error from closing is
                        // ignored.
                        m_serialport.Close();
                    }
                    catch { }
                }
                m_serialport.PortName = ComPort.Trim();
                m_serialport.BaudRate = Baudrate;
                m_serialport.Open();
                // The reader is marked connected as soon as Open succeeds; any exception instead
                // marks it disconnected and returns false.
                m_reader.m_isConnected = true;

                return true;
            }
            catch (Exception ex)
            {  
                m_reader.m_isConnected = false;
                m_lastError = ex;
                return false;
            }
        }

        /// <summary>
        /// muodostaa TCP yhteyden prosessinäyttöön
        /// </summary>
        /// <param name="IpAddress"></param>
        /// <param name="Port"></param>
        public bool Connect(IPAddress IpAddress, int Port)
        {
            return Connect(new IPEndPoint(IpAddress, Port));
        }

        /// <summary>
        /// muodostaa TCP yhteyden prosessinäyttöön
        /// </summary>
        public bool Connect(IPEndPoint IpAddress)
        {
            m_comminicationType = ComminicationType.Ethernet;
            try
            {
                if (m_socket == null)
                {
                    // The socket and its event subscriptions are created once and then reused by
                    // later TCP Connect calls.
                    m_socket = new Win32Socket(SocketType.Stream, SocketOptionLevel.Tcp);
                    m_socket.DataProtocol = m_dataProtocol;
                    m_socket.Receive += new Win32SocketReceiveHandler(m_socket_OnReceive);
                    m_socket.Connected += new Win32SocketHandler(m_socket_OnConnected);
                    m_socket.Disconnected += new Win32SocketHandler(m_socket_OnDisconnected);
                }
                m_socket.TryAgainConnection = true;
                // m_isConnected is not set here; the Connected and Disconnected handlers update it
                // when the socket reports state changes.
                return m_socket.Connect(IpAddress);
            }
            catch (Exception ex)
            {
                
                m_lastError = ex;
                return false;
            }
        }

        /// <summary>
        /// sulkee olian ja kaikkien sen yhteyksien toiminnot
        /// </summary>
        public bool Disconnect()
        {
            // The branch follows the most recent Connect, so a serial port that is still open is
            // not closed once a TCP Connect has been made.
            if (m_comminicationType == ComminicationType.Serial)
            {
                if (m_serialport != null && m_serialport.IsOpen)
                {
                    //prosessinäyttö "connection lost"
                    m_reader.OnConnectionState(false);

                    m_serialport.Close();
                    return true;
                }
                return false;
            }
            else
            {
                if (m_socket != null)
                {
                    return m_socket.Disconnect();
                }
                return false;
            }
        }

        /// <summary>
        /// tapahtuma kun tcp yhteys on katkennut
        /// </summary>
        /// <param name="socket"></param>
        private void m_socket_OnDisconnected(IWin32Socket socket)
        {
            m_reader.m_isConnected = false;

            //prosessinäyttö "connection lost"
            m_reader.OnConnectionState(false);
        }

        /// <summary>
        /// tapahtuma kun tcp yhteys on palautunut
        /// </summary>
        /// <param name="socket"></param>
        private void m_socket_OnConnected(IWin32Socket socket)
        {
            m_reader.m_isConnected = true;

            m_reader.OnConnectionState(true);
        }

        /// <summary>
        /// tapahtuma kun COM porttin dataa vastaanotettu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_serialport_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads only what is buffered now; a frame split across several events is rebuilt in
            // m_Buffer.
            int length = m_serialport.BytesToRead;
            byte[] m_data = new byte[length];
            m_serialport.Read(m_data, 0, m_data.Length);
            lock (m_Buffer)
            {
                m_Buffer.AddRange(m_data);
                // Signals the waiting Send only when CheckData returns a non-null result for the
                // accumulated bytes.
                m_LastData = m_dataProtocol.CheckData(m_Buffer);
                if (m_LastData != null) m_Checktimeout.Set();
            }
        }

        /// <summary>
        /// tapahtuma kun dataa vastaanotettu
        /// </summary>
        /// <param name="m_data"></param>
        private void m_socket_OnReceive(IWin32Socket sender, byte[] m_data)
        {
            lock (m_Buffer)
            {
                // Socket data is stored as it arrives, with no extra accumulation, and the event
                // is signalled right away.
                m_LastData = m_data;
                m_Checktimeout.Set();
            }
        }

        /// <summary>
        /// Lähettää dataa prosessialyysaattoriin
        /// </summary>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public byte[] Send(byte[] data, int timeout)
        {
            // State is reset before the frame goes out, so a stale reply or signal from an earlier
            // exchange cannot satisfy this call's wait.
            lock (m_Buffer)
            {
                m_Buffer.Clear();
                m_LastData = null;
                m_lastError = null;
                m_Checktimeout.Reset();
            }

            byte[] msg = null;

            // sarjaväyläyhteys - testi jos yhteys olemassa
            if (m_comminicationType == ComminicationType.Serial)
            {
                if (m_serialport == null || !m_serialport.IsOpen)
                {
                    m_reader.m_isConnected = false;
                    m_LastErrorCode = 2001;
                    m_lastError = new System.IO.IOException(Resource.ERR_2001);
                    m_reader.SendErrorMessage(m_reader, m_LastErrorCode, m_lastError.Message);
                    return null;
                }
                // Discarding the port buffers removes any unread leftovers, so the next bytes
                // received belong to this command's reply.
                m_serialport.DiscardInBuffer();
                m_serialport.DiscardOutBuffer();

                msg = CreateProtocol(data);
                m_serialport.Write(msg, 0, msg.Length);
            }
            else
            {
                if (m_socket == null)
                {
                    m_LastErrorCode = 2002;
                    m_lastError = new System.IO.IOException(Resource.ERR_2002);
                    m_reader.SendErrorMessage(m_reader, m_LastErrorCode, m_lastError.Message);
                    return null;
                }
                if (m_socket.State != Win32SocketState.Connected)
                {
                    m_LastErrorCode = 2002;
                    m_lastError = new System.IO.IOException(Resource.ERR_2002);
                    m_reader.SendErrorMessage(m_reader, m_LastErrorCode, m_lastError.Message);
                    return null;
                }
                msg = CreateProtocol(data);
                m_socket.Send(msg);
            }
            // Blocks for up to timeout milliseconds; a signal gives back m_LastData, and otherwise
            // code 1010 is recorded and null is returned.
            if (m_Checktimeout.WaitOne(timeout, false))
            {
                m_LastErrorCode = 0;
                m_lastError = null;
                return m_LastData;
            }
            else
            {
                m_lastError = new System.IO.IOException(Resource.ERR_1010);
                m_LastErrorCode = 1010;
                m_reader.SendErrorMessage(m_reader, m_LastErrorCode, m_lastError.Message);
                return null;
            }
        }

        /// <summary>
        /// Lähettää dataa prosessialyysaattoriin
        /// </summary>
        /// <param name="data"></param>
        public void Send(byte[] data)
        {
            // The same reset as in the timed Send; no wait follows, but any reply that arrives
            // still updates m_LastData through the handlers.
            lock (m_Buffer)
            {
                m_Buffer.Clear();
                m_LastData = null;
                m_lastError = null;
                m_Checktimeout.Reset();
            }

            byte[] msg = null;

            // sarjaväyläyhteys - testi jos yhteys olemassa
            if (m_comminicationType == ComminicationType.Serial)
            {
                if (m_serialport == null || !m_serialport.IsOpen)
                {
                    m_reader.m_isConnected = false;
                    m_LastErrorCode = 2001;
                    m_lastError = new System.IO.IOException(Resource.ERR_2001);
                    m_reader.SendErrorMessage(m_reader, m_LastErrorCode, m_lastError.Message);
                    return;
                }
                m_serialport.DiscardInBuffer();
                m_serialport.DiscardOutBuffer();
                
                msg = CreateProtocol(data);
                m_serialport.Write(msg, 0, msg.Length);

                return;
            }

     
            // The TCP checks run only when the recorded link type is not Serial; the serial branch
            // has already returned.
            if (m_socket == null)
            {
                m_LastErrorCode = 2002;
                m_lastError = new System.IO.IOException(Resource.ERR_2002);
                m_reader.SendErrorMessage(m_reader, m_LastErrorCode, m_lastError.Message);
                return;
            }
            if (m_socket.State != Win32SocketState.Connected)
            {
                m_LastErrorCode = 2002;
                m_lastError = new System.IO.IOException(Resource.ERR_2002);
                m_reader.SendErrorMessage(m_reader, m_LastErrorCode, m_lastError.Message);
                return;
            }
            msg = CreateProtocol(data);
            m_socket.Send(msg);
        }

        /// <summary>
        /// vapauttaa instanssin käyttämät resurssit
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The link to release is chosen by m_comminicationType; exceptions are swallowed,
                // and the finally block clears the byte buffer in every case.
                if (m_comminicationType == ComminicationType.Ethernet)
                {
                    m_socket.TryAgainConnection = false;
                    m_socket.Dispose();
                }
                else
                {
                    if (m_serialport.IsOpen) m_serialport.Close();
                    m_reader.m_isConnected = false;
                }
            }
            catch { }
            finally
            {
                m_Buffer.Clear();
            }
        }

        /// <summary>
        /// muodostaa analysaattorin väylän protokollan
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] CreateProtocol(byte[] data)
        {
            // Checksum over 0xFD, the device id, the length byte and the XOR of all payload bytes.
            // Example: DeviceId 1 and data {0x10,0x20} give 0xFD^0x01=0xFC, ^0x05=0xF9,
            // ^0x30=0xC9.
            byte crc = (byte)(0xFD ^ m_reader.DeviceId ^ (data.Length + 3) ^ XORByte(data));

            // crc juttu
            string tmp = String.Format("{0:X}", crc);
            byte[] crcBytes = System.Text.Encoding.ASCII.GetBytes(tmp);
            byte crcB1;
            byte crcB2;
            if (crcBytes.Length == 1)
            {
                // A single hex digit is padded with ASCII '0' (48) in front, so 0x0A is sent as
                // the two characters '0' and 'A'.
                crcB1 = 48;
                crcB2 = crcBytes[0];
            }
            else
            {
                crcB1 = crcBytes[0];
                crcB2 = crcBytes[1];
            }

            // tallennetaan protemallin mukaiseen taulukkoon
            byte[] _protocol = new byte[7 + data.Length];
            _protocol[0] = 2;
            _protocol[1] = 0xFF;
            _protocol[2] = m_reader.DeviceId;
            // The length byte counts the payload plus 3; Convert.ToByte throws OverflowException
            // above 255, so the payload is limited to 252 bytes.
            _protocol[3] = Convert.ToByte(data.Length + 3);
            Array.Copy(data, 0, _protocol, 4, data.Length);
            _protocol[_protocol.Length - 3] = crcB1;
            _protocol[_protocol.Length - 2] = crcB2;
            _protocol[_protocol.Length - 1] = 3;
            return _protocol;
        }

        /// <summary>
        /// XORs every byte together starting from zero; an empty array gives 0, so the checksum
        /// then depends only on the header values.
        /// </summary>
        private byte XORByte(byte[] _bytes)
        {
            byte crc = 0x00;
            foreach (byte _byte in _bytes)
            {
                crc = (byte)(crc ^ _byte);
            }
            return crc;
        }
    }
}
