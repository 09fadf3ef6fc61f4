// STAND-IN: this is not the ACS500 card reader (a device that can't be had here) but a small replacement of
// its side of the bus, written from the driver's side (AppManager.AddIns.ACS500 and DeviceComminication).
// It listens on 127.0.0.1, answers the frames STX FF id len data crc crc ETX as the readers with the ids it is
// given, keeps their state in memory and holds one simulated Mifare Classic 1K card in the field.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ReaderStandIn
{
    /// <summary>
    /// Readers on one TCP converter; tests start it in-process, Main runs it by hand
    /// </summary>
    public class ReaderStandIn
    {
        private class Reader
        {
            public byte Id;
            public TimeSpan Clock;
            public string Display = "";
            public bool Relay;
            public Dictionary<char, string> Settings = new Dictionary<char, string>();
            public Dictionary<string, byte[]> Logos = new Dictionary<string, byte[]>();
            public List<string> Logs = new List<string>();
            public Dictionary<char, Dictionary<string, string>> Lists = new Dictionary<char, Dictionary<string, string>>();
        }

        private static readonly Dictionary<char, string> SettingNames = new Dictionary<char, string>
        {
            { 'R', "relay time" }, { 'Y', "device type" }, { 'O', "orientation" }, { 'W', "work type" }, { 'H', "main device" },
            { 'K', "keypad" }, { 'P', "antipassback" }, { 'Z', "time control" }, { 'N', "sector info" }, { 'k', "encryption key" }
        };

        private static readonly Dictionary<char, string> ListNames = new Dictionary<char, string>
        {
            { 'c', "card list" }, { 'b', "black list" }, { 'w', "white list" }, { 'l', "lost list" }, { 'v', "visitor list" },
            { 'x', "cancel list" }, { 'y', "card types" }, { 'p', "permission types" }, { 't', "time tables" }
        };

        private Dictionary<byte, Reader> m_readers = new Dictionary<byte, Reader>();
        private List<Win32Socket> m_clients = new List<Win32Socket>();
        private TcpListener m_listener;
        private string m_card;
        private byte[][] m_blocks;

        /// <summary>
        /// Readers with these ids
        /// </summary>
        public ReaderStandIn(params byte[] deviceIds)
        {
            foreach (byte id in deviceIds)
                m_readers[id] = new Reader { Id = id };
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port
        /// </summary>
        public void Start(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();
            TcpListener listener = m_listener;
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket socket = listener.AcceptSocket();
                        lock (m_clients)
                            m_clients.Add(new Win32Socket(socket, new Win32DataProtocol(new byte[] { 2 }, new byte[] { 3 }), OnReceive));
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stops listening and closes every connection; the readers keep their state
        /// </summary>
        public void Stop()
        {
            m_listener.Stop();
            lock (m_clients)
            {
                foreach (Win32Socket client in m_clients)
                    client.Dispose();
                m_clients.Clear();
            }
        }

        /// <summary>
        /// Puts a new card (all keys FFFFFFFFFFFF) with this serial into the field; null takes the card away
        /// </summary>
        public void PutCard(string serial)
        {
            lock (m_readers)
            {
                m_card = serial;
                m_blocks = new byte[64][];
                for (int i = 0; i < m_blocks.Length; i++)
                    m_blocks[i] = FromHex(i % 4 == 3 ? "FFFFFFFFFFFFFF078069FFFFFFFFFFFF" : "00000000000000000000000000000000");
                Print("field", serial == null ? "no card" : "card " + serial);
            }
        }

        /// <summary>
        /// Records a log as a card swipe at the reader would: card number and the reader's time
        /// </summary>
        public void Swipe(byte deviceId, string card)
        {
            lock (m_readers)
            {
                Reader reader = m_readers[deviceId];
                reader.Logs.Add(card + ";" + (DateTime.Now + reader.Clock).ToString("yyyyMMddHHmmss"));
                Print("reader " + deviceId, "card " + card + " swiped, " + reader.Logs.Count + " log records");
            }
        }

        private void OnReceive(IWin32Socket sender, byte[] frame)
        {
            if (frame.Length < 6 || frame[0] != 0xFF || frame[2] != frame.Length - 2 || Crc(frame, frame.Length - 5) != Encoding.ASCII.GetString(frame, frame.Length - 2, 2))
            {
                Print("bus", "frame skipped (bad length or crc)");
                return;
            }
            string answer;
            lock (m_readers)
            {
                Reader reader;
                if (!m_readers.TryGetValue(frame[1], out reader))
                    return;
                try
                {
                    answer = Serve(reader, Encoding.ASCII.GetString(frame, 3, frame.Length - 5));
                }
                catch (Exception ex)
                {
                    answer = Refused(reader, "bad command", ex.Message);
                }
            }
            byte[] data = Encoding.ASCII.GetBytes(answer);
            byte[] reply = new byte[data.Length + 5];
            reply[0] = 0xFF;
            reply[1] = frame[1];
            reply[2] = (byte)(data.Length + 3);
            data.CopyTo(reply, 3);
            Encoding.ASCII.GetBytes(Crc(reply, data.Length)).CopyTo(reply, reply.Length - 2);
            sender.Send(reply);
        }

        /// <summary>
        /// The two hex digits that close a frame: FD xor id xor len xor the data bytes
        /// </summary>
        private static string Crc(byte[] frame, int dataLength)
        {
            byte crc = (byte)(0xFD ^ frame[1] ^ frame[2]);
            for (int i = 0; i < dataLength; i++)
                crc ^= frame[3 + i];
            return crc.ToString("X2");
        }

        private string Serve(Reader reader, string command)
        {
            string arg = command.Substring(1);
            string[] args = arg.Split(';');
            char code = command[0];
            switch (code)
            {
                case 'C':
                    return Done(reader, "check", "answered");
                case 'I':
                    byte id = byte.Parse(arg);
                    if (m_readers.ContainsKey(id))
                        return Refused(reader, "device id", "id " + id + " is taken");
                    m_readers.Remove(reader.Id);
                    m_readers[id] = reader;
                    reader.Id = id;
                    return Done(reader, "device id", "id is now " + id);
                case 'M':
                case 'E':
                    reader.Display = arg;
                    return Done(reader, code == 'M' ? "confirm message" : "error message", "display shows \"" + arg + "\"");
                case 'T':
                    reader.Clock = DateTime.ParseExact(arg, "yyyyMMddHHmmss", CultureInfo.InvariantCulture) - DateTime.Now;
                    return Done(reader, "set time", "clock set to " + arg);
                case 't':
                    return Done(reader, "get time", "clock read", (DateTime.Now + reader.Clock).ToString("yyyyMMddHHmmss"));
                case 'S':
                    reader.Relay = arg == "1";
                    return Done(reader, "relay", reader.Relay ? "relay on" : "relay off");
                case 's':
                    return Done(reader, "relay", "state read", reader.Relay ? "1" : "0");
                case 'L':
                    int size = (int.Parse(args[1]) * int.Parse(args[2]) + 7) / 8;
                    int offset = int.Parse(args[3]);
                    byte[] part = FromHex(args[4]);
                    byte[] logo;
                    if (offset == 0 || !reader.Logos.TryGetValue(args[0], out logo) || logo.Length != size)
                        logo = new byte[size];
                    Array.Copy(part, 0, logo, offset, part.Length);
                    reader.Logos[args[0]] = logo;
                    return Done(reader, "set logo", "logo " + args[0] + " (" + args[1] + "x" + args[2] + "): " + (offset + part.Length) + " of " + size + " bytes");
                case 'G':
                    if (!reader.Logos.ContainsKey(arg))
                        return Refused(reader, "show logo", "no logo " + arg);
                    reader.Display = "logo " + arg;
                    return Done(reader, "show logo", "display shows logo " + arg);
                case 'g':
                    if (reader.Logs.Count == 0)
                        return Refused(reader, "get log", "no log record");
                    return Done(reader, "get log", "sent " + reader.Logs[0], reader.Logs[0]);
                case 'n':
                    return Done(reader, "log count", reader.Logs.Count + " records", reader.Logs.Count.ToString());
                case 'X':
                    reader.Logs.Clear();
                    return Done(reader, "remove all logs", "log is empty");
                case 'D':
                    if (!reader.Logs.Remove(arg))
                        return Refused(reader, "remove log", "no record " + arg);
                    return Done(reader, "remove log", "removed " + arg + ", " + reader.Logs.Count + " left");
                case 'B':
                    reader.Logs.Add(arg);
                    return Done(reader, "restore log", "restored " + arg + ", " + reader.Logs.Count + " records");
                case 'A':
                    return ServeList(reader, '+', 't', args[0] + "." + args[3] + "." + args[5] + ";" + arg);
                case '+':
                case '-':
                case '#':
                case '0':
                case '?':
                    return ServeList(reader, code, command[1], command.Substring(2));
                case 'Q':
                    if (m_card == null)
                        return Refused(reader, "select card", "no card in the field");
                    return Done(reader, "select card", "card " + m_card, m_card);
                case 'r':
                case 'w':
                    return ServeBlock(reader, code == 'w', args);
            }
            if (!SettingNames.ContainsKey(code))
                return Refused(reader, "command " + code, "unknown command");
            reader.Settings[code] = arg;
            return Done(reader, SettingNames[code], SettingNames[code] + " = " + arg);
        }

        private string ServeList(Reader reader, char operation, char list, string arg)
        {
            string name = ListNames[list];
            Dictionary<string, string> entries;
            if (!reader.Lists.TryGetValue(list, out entries))
                reader.Lists[list] = entries = new Dictionary<string, string>();
            string[] parts = arg.Split(new char[] { ';' }, 2);
            string key = parts[0].ToUpperInvariant();
            switch (operation)
            {
                case '+':
                    if (key.Length == 0)
                        return Refused(reader, name, "nothing to add");
                    entries[key] = parts.Length > 1 ? parts[1] : "";
                    return Done(reader, name, "added " + key + ", " + entries.Count + " entries");
                case '-':
                    if (!entries.Remove(key))
                        return Refused(reader, name, key + " is not in the " + name);
                    return Done(reader, name, "removed " + key + ", " + entries.Count + " entries");
                case '#':
                    return Done(reader, name, entries.Count + " entries", entries.Count.ToString());
                case '0':
                    entries.Clear();
                    return Done(reader, name, "cleared");
            }
            foreach (string entry in entries.Keys)
                return Done(reader, name, "read " + entry, entry);
            return Refused(reader, name, "the " + name + " is empty");
        }

        private string ServeBlock(Reader reader, bool write, string[] args)
        {
            int sector = int.Parse(args[1]);
            int block = int.Parse(args[2]);
            string what = (write ? "write" : "read") + " sector " + sector + " block " + block;
            if (m_card == null)
                return Refused(reader, what, "no card in the field");
            if (sector > 15 || block > 3)
                return Refused(reader, what, "no such block");
            byte[] trailer = m_blocks[sector * 4 + 3];
            string cardKey = BitConverter.ToString(trailer, args[0][0] == 'A' ? 0 : 10, 6).Replace("-", "");
            if (!String.Equals(args[0].Substring(1), cardKey, StringComparison.OrdinalIgnoreCase))
                return Refused(reader, what, "login with key " + args[0][0] + " " + args[0].Substring(1) + " failed");
            if (!write)
                return Done(reader, what, "read", BitConverter.ToString(m_blocks[sector * 4 + block]).Replace("-", ""));
            byte[] data = FromHex(args[3]);
            if (data.Length != 16)
                return Refused(reader, what, "a block has 16 bytes");
            m_blocks[sector * 4 + block] = data;
            return Done(reader, what, "card " + m_card + " holds " + args[3]);
        }

        private static string Done(Reader reader, string command, string change, string answer = "")
        {
            Print("reader " + reader.Id, command + ": " + change);
            return "A" + answer;
        }

        private static string Refused(Reader reader, string command, string reason)
        {
            Print("reader " + reader.Id, command + ": refused, " + reason);
            return "R" + reason;
        }

        private static void Print(string who, string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " [" + who + "] " + line);
        }

        private static byte[] FromHex(string data)
        {
            byte[] buffer = new byte[data.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = Convert.ToByte(data.Substring(i * 2, 2), 16);
            return buffer;
        }

        /// <summary>
        /// ReaderStandIn port id [id ...]; then on the console: card SERIAL, card (takes it away), swipe CARD [id], quit
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ReaderStandIn.exe port deviceId [deviceId ...]");
                return;
            }
            List<byte> ids = new List<byte>();
            for (int i = 1; i < args.Length; i++)
                ids.Add(byte.Parse(args[i]));
            ReaderStandIn standIn = new ReaderStandIn(ids.ToArray());
            standIn.Start(int.Parse(args[0]));
            Console.WriteLine("Reader stand-in on 127.0.0.1:" + args[0] + ", readers " + String.Join(", ", args, 1, args.Length - 1));
            Console.WriteLine("Commands: card SERIAL | card | swipe CARD [id] | quit");
            string line;
            while ((line = Console.ReadLine()) != "quit")
            {
                if (line == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length > 0 && words[0] == "card")
                        standIn.PutCard(words.Length > 1 ? words[1].ToUpperInvariant() : null);
                    else if (words.Length > 1 && words[0] == "swipe")
                        standIn.Swipe(words.Length > 2 ? byte.Parse(words[2]) : ids[0], words[1].ToUpperInvariant());
                    else
                        Console.WriteLine("Commands: card SERIAL | card | swipe CARD [id] | quit");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            standIn.Stop();
        }
    }
}
